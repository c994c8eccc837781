namespace PowerShellCnv.Business;

/// <summary>
/// Represents the parameter used to update the visibility information of an element used in SHERPA.
/// </summary>
/// <param name="IsVisible">A boolean value indicating whether the element is visible or not.</param>
public record VisibleInfoParam(bool IsVisible);
