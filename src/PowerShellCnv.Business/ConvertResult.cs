namespace PowerShellCnv.Business;

/// <summary>
/// Represents the result of a conversion process.
/// </summary>
/// <param name="SherpaProjectFilePath">The file path of the converted SHERPA project.</param>
public record ConvertResult(string SherpaProjectFilePath);
