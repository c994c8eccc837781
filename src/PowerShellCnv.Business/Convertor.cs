/*
 * Drives a whole conversion. The PowerShell source is preprocessed and parsed into a node tree,
 * then converted by the rule set into results holding designer blocks. Those results are wrapped
 * into a process with start and stop parts, linked, laid out and serialized as XML. An instance
 * keeps only the blocks palette, so each call builds its own function palette, visitor and
 * context. The progress callbacks are invoked around conversion, arrangement and saving.
 */
using PowerShellCnv.Business.ConvertRules;
using PowerShellCnv.Business.Models;
using PowerShellCnv.Business.Sherpa;
using PowerShellParser;
using PowerShellParser.PowerShell;
using SherpaCore;
using SherpaCore.Models;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace PowerShellCnv.Business;

public enum ConvertStatusEm : int
{
    Ok,
    Unconverted,
    HalfConverted,
    Commented,
    Exception,
    Skip,
}


public interface IConvertor
{
    public const string MemoryFileName = "mmf1";
    public const string MemoryFileArgsSeparator = "=================";
    ConvertResult Convert(in string psSourceCode, in string sherpaResultProcessPath, in ConvertSettings settings, in ILogger logger,
        in Helpers.ICancellationCheck cancellation, in IProgessCallback progessCallback, in IConvertStatistics statistics);

    string Convert(in string psSourceCode, in ConvertSettings settings, in ILogger logger, in Helpers.ICancellationCheck cancellation,
        in IProgessCallback progessCallback, in IConvertStatistics statistics);
}

public interface IConvertStatistics
{
}

/// <summary>
/// Converts a PowerShell script into a SHERPA process diagram.
/// </summary>
public class Convertor : IConvertor
{
    private readonly ClassBlocksPalette BlocksPalette;

    public Convertor(ClassBlocksPalette blocksPalette)
    {
        BlocksPalette = blocksPalette;
    }

    public ConvertResult Convert(in string psSourceCode, in string sherpaResultProcessPath, in ConvertSettings settings, in ILogger logger,
        in Helpers.ICancellationCheck cancellation, in IProgessCallback progessCallback, in IConvertStatistics statistics)
    {
        // The process is named after the output file, so "out/Backup.xml" gives "Backup"; the XML
        // then overwrites any existing file at that path.
        var processName = Path.GetFileNameWithoutExtension(sherpaResultProcessPath);
        var xml = convert(psSourceCode, processName, settings, logger, cancellation, progessCallback, statistics);
        progessCallback.Save.Start();
        File.WriteAllText(sherpaResultProcessPath, xml);
        progessCallback.Save.End();
        return new ConvertResult(sherpaResultProcessPath);
    }

    public string Convert(in string psSourceCode, in ConvertSettings settings, in ILogger logger, in Helpers.ICancellationCheck cancellation,
        in IProgessCallback progessCallback, in IConvertStatistics statistics)
        => convert(psSourceCode, "Main", settings, logger, cancellation, progessCallback, statistics);

    private string convert(in string psSourceCode, in string processName, in ConvertSettings settings, ILogger logger,
        in Helpers.ICancellationCheck cancellation, in IProgessCallback progessCallback, in IConvertStatistics statistics)
    {
        var functions = new ClassChatGPTFunctionPalette(BlocksPalette);
        var visitor = new ClassPowerShellSyntaxTreeVisitor();
        var source = ClassPreProcessPowerShell.PreProcess(psSourceCode, functions, visitor, logger);
        // Parse messages are logged under PsParsingCritical, and the returned root is used as
        // non-null.
        var root = visitor.Visit(source, msg => logger.Add(MsgCategoryEm.PsParsingCritical, msg))!;
        var context = new ClassConvertContext(BlocksPalette, functions, settings, source, logger, cancellation, progessCallback, statistics);

        progessCallback.Convert.Start();
        var result = ClassRuleBase.Convert(root, context);
        progessCallback.Convert.End();

        var process = ProcessData.CreateFrom(result, context, processName);
        ILinker linker = new ClassLinker();
        linker.Link(process, result, context);

        // Maps each head block ID to its result across the start, body and stop parts so the
        // arranger can go from a block to its result. Results without a head are skipped, and a
        // repeated ID keeps the last result visited.
        var idsResultsDic = new Dictionary<Guid, RuleConvertResult>();
        foreach (var part in new[] { process.Start, result, process.Stop })
        {
            part.VisitAll(r =>
            {
                if (r.HeadItem != null)
                    idsResultsDic[r.HeadItem.ID] = r;
            });
        }
        IPositionsArranger arranger = new ClassPositionsArranger();
        arranger.Arrange(process, context, idsResultsDic);
        progessCallback.Arrangement.End();

        return process.ToXml();
    }
}

public interface IProgessCallback
{
    IStartEndCallback Convert { get; }
    IStartEndCallback Link { get; }
    IStartEndCallback Arrangement { get; }
    IStartEndCallback Save { get; }
}
public interface IStartEndCallback
{
    Action Start { get; }
    Action End { get; }
}
