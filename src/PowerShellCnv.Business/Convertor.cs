using PowerShellCnv.Business.Models;
using PowerShellParser;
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
