namespace PowerShellCnv.Business;

/// <summary>
/// Represents information about an Excel worksheet.
/// </summary>
/// <param name="Workbook">The name of the workbook.</param>
/// <param name="Sheet">The name of the worksheet.</param>
public record ExcelWorksheetInfoParam(string Workbook, string Sheet);
