namespace PowerShellCnv.Business;

/// <summary>
/// Represents the parameter used to initialize a constant value in SHERPA.
/// </summary>
/// <param name="Constant">The constant value to be initialized.</param>
public record InitConstantParam(object Constant);
