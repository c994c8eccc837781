namespace PowerShellCnv.Business.Sherpa;

/// <summary>
/// Internal names of the SHERPA blocks the arranger looks for.
/// </summary>
internal static class ConstInternalNames
{
    public const string Start = nameof(Start);
    public const string ReturnOrStop = nameof(ReturnOrStop);
    public const string IfCondition = nameof(IfCondition);
}
