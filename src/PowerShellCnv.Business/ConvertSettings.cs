namespace PowerShellCnv.Business;

/// <summary>
/// Represents the settings of a conversion.
/// </summary>
public record ConvertSettings;
