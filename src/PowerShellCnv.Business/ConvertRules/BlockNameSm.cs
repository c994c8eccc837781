namespace PowerShellCnv.Business.ConvertRules;

/// <summary>
/// Internal names of the SHERPA blocks created by the rules.
/// </summary>
internal static class BlockNameSm
{
    public const string Assign = nameof(Assign);
    public const string FullAbort = nameof(FullAbort);
    public const string ReturnOrStop = nameof(ReturnOrStop);
}

/// <summary>
/// Names of the SHERPA block properties set by the rules.
/// </summary>
internal static class BlockPropertyNameSm
{
    public const string Variable1 = nameof(Variable1);
    public const string Expression1 = nameof(Expression1);
    public const string ThrowException = nameof(ThrowException);
    public const string TypeException = nameof(TypeException);
}
