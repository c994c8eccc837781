// The library's example: converts a PowerShell script into a SHERPA process diagram.
//   dotnet run --project example -- <script.ps1>               prints the diagram's XML, then the log
//   dotnet run --project example -- <script.ps1> <result.xml>  saves the XML there, prints its path and the log
//   dotnet run --project example -- --functions                prints the block functions for the ChatGPT prompt
using Helpers;
using PowerShellCnv.Business;
using PowerShellCnv.Business.Models;
using SherpaCore;

var palette = new ClassBlocksPalette(ClassBlocksPalette.DefaultToolboxFilePath);
if (args is ["--functions"])
{
    Console.WriteLine(new ClassChatGPTFunctionPalette(palette).CreateFuncsAsText());
    return 0;
}
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: <script.ps1> [<result.xml>] | --functions");
    return 2;
}

var source = File.ReadAllText(args[0]);
var logger = new ClassLogger();
IConvertor convertor = new Convertor(palette);
var cancellation = new CancellationCheck();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
if (args.Length == 2)
{
    var result = convertor.Convert(source, args[1], new ConvertSettings(), logger, cancellation, new ProgessCallback(), new ConvertStatistics());
    Console.WriteLine(result.SherpaProjectFilePath);
}
else
{
    Console.WriteLine(convertor.Convert(source, new ConvertSettings(), logger, cancellation, new ProgessCallback(), new ConvertStatistics()));
}
Console.Write(logger.ToText());
return 0;

class CancellationCheck : ICancellationCheck
{
    private volatile bool Canceled;
    public void Cancel() => Canceled = true;
    public void Check()
    {
        if (Canceled)
            throw new OperationCanceledException();
    }
}

class StartEndCallback(string step) : IStartEndCallback
{
    public Action Start => () => Console.Error.WriteLine($"{step}...");
    public Action End => () => Console.Error.WriteLine($"{step} done");
}

class ProgessCallback : IProgessCallback
{
    public IStartEndCallback Convert { get; } = new StartEndCallback("Convert");
    public IStartEndCallback Link { get; } = new StartEndCallback("Link");
    public IStartEndCallback Arrangement { get; } = new StartEndCallback("Arrangement");
    public IStartEndCallback Save { get; } = new StartEndCallback("Save");
}

class ConvertStatistics : IConvertStatistics
{
}
