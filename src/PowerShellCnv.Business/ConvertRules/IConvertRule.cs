namespace PowerShellCnv.Business.ConvertRules;

/// <summary>
/// Rule that converts a PowerShell node into SHERPA blocks.
/// </summary>
internal interface IConvertRule
{
}
