/*
 * Checks how Office COM automation becomes dedicated Excel and Word blocks, how goto and labels
 * become links, and how ConnectorError comments set error levels. Each test compares block
 * properties, read through Props in the order of the names given, with the values the script
 * implies.
 */
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.Tests;

public class OfficeAndJumpTests
{
    [Fact]
    public void Excel_automation_becomes_Excel_blocks()
    {
        var diagram = new ClassDiagram("""
            $xl = New-Object -ComObject Excel.Application
            $xl.Visible = $true
            $wb = $xl.Workbooks.Open("C:\a.xlsx")
            $ws = $wb.Worksheets.Item(1)
            $v = $ws.Cells.Item(2, 3).Text
            $rg = $ws.UsedRange
            $rows = $rg.Rows.Count
            $cols = $rg.Columns.Count
            $wb.Close()
            """);

        // "$xl.Visible = $true" leaves no block. It only shows up as Visible "True" on the open
        // block.
        Assert.DoesNotContain(diagram.Items, i => i.Descendants("Property").Any(p => p.Value.Contains(".Visible")));
        // The open block joins the application variable, the workbook variable, the quoted path,
        // UseCOM True and Visible True.
        Assert.Equal(["$xl", "$wb", "True", "\"C:\\a.xlsx\"", "True"],
            ClassDiagram.Props(diagram.Single("OpenExcelDocument"), "ExcelInstance", "ExcelWorkbookInstance", "UseCOM", "Path", "Visible"));
        // The chain Worksheets.Item(1).Cells.Item(2, 3).Text becomes worksheet 1, row 2, column 3,
        // and $v receives the result.
        Assert.Equal(["$wb", "1", "2", "3", "$v"], ClassDiagram.Props(diagram.Single("GetExcelCellValue"), "ExcelWorkbookInstance", "Worksheet", "Row", "Col", "Result"));
        Assert.Equal(["$wb", "1", "$rows", "$cols"], ClassDiagram.Props(diagram.Single("GetExcelCountColRow"), "ExcelWorkbookInstance", "Worksheet", "RowCount", "ColumnCount"));
        // Close only knows the workbook, so ExcelInstance is $null.
        Assert.Equal(["$null", "$wb"], ClassDiagram.Props(diagram.Single("CloseExcelDocument"), "ExcelInstance", "ExcelWorkbookInstance"));
        // Each assigned variable becomes a property, listed without the $ sign in the order it is
        // first assigned.
        Assert.Equal(["xl", "wb", "ws", "v", "rg", "rows", "cols"], diagram.Properties.Select(p => p.Attribute("Name")!.Value));
        diagram.AssertWellFormed();

        // $app never comes from "New-Object -ComObject", so these Open calls are not recognised
        // and stay as expressions of one Assign block.
        var unknownApp = new ClassDiagram("""
            $wb = $app.Workbooks.Open("C:\a.xlsx")
            $doc = $app.Documents.Open("C:\a.docx")
            """);
        Assert.Equal(["$app.Workbooks.Open(\"C:\\a.xlsx\")", "$app.Documents.Open(\"C:\\a.docx\")"],
            ClassDiagram.Props(unknownApp.Single("Assign"), "Expression1", "Expression2"));
    }

    [Fact]
    public void Word_automation_becomes_Word_blocks()
    {
        var diagram = new ClassDiagram("""
            $word = New-Object -ComObject Word.Application
            $doc = $word.Documents.Open("C:\a.docx")
            $doc.SaveAs([ref]"C:\b.docx")
            $doc.SaveAs("C:\c.docx")
            $doc.Close()
            """);

        var open = diagram.Single("OpenWordDocument");
        // No Visible assignment appears for Word, so Visible is False.
        Assert.Equal(["$word", "$doc", "True", "\"C:\\a.docx\"", "False"], ClassDiagram.Props(open, "WordInstance", "WordDocumentInstance", "UseCOM", "Path", "Visible"));
        var save = diagram.Next(open);
        // The [ref] cast on the SaveAs path is dropped, leaving only the quoted path.
        Assert.Equal(["$null", "$doc", "\"C:\\b.docx\""], ClassDiagram.Props(save, "WordInstance", "WordDocumentInstance", "Path"));
        var saveString = diagram.Next(save);
        // A SaveAs with a plain string also becomes SaveWordDocument.
        Assert.Equal(["SaveWordDocument", "\"C:\\c.docx\""], [saveString.Attribute("InternalName")!.Value, ClassDiagram.Prop(saveString, "Path")]);
        Assert.Equal(["$null", "$doc"], ClassDiagram.Props(diagram.Next(saveString), "WordInstance", "WordDocumentInstance"));
        Assert.Equal("CloseWordDocument", diagram.Next(saveString).Attribute("InternalName")!.Value);
    }

    [Fact]
    public void Goto_joins_to_the_label_and_out_of_a_try_becomes_an_abort()
    {
        var diagram = new ClassDiagram("""
            if ($a) {
                goto Finish
            }
            $x.B()
            Finish:
            $x.C()
            try {
                $x.D()
                goto Out
            } catch {
                $x.E()
            }
            Out:
            $x.F()
            """);

        var check = diagram.Next(diagram.Start);
        // "goto Finish" inside the if links the if's Yes straight to C, the block after the label,
        // skipping B. B also continues to C.
        Assert.Same(diagram.Invoke("$x.C()"), diagram.Next(check, "Yes"));
        Assert.Same(diagram.Invoke("$x.C()"), diagram.Next(diagram.Invoke("$x.B()")));
        // A goto that leaves a try body becomes an AbortContainer, whose next block is the one
        // after the label Out.
        var abort = diagram.Next(diagram.Invoke("$x.D()"));
        Assert.Equal("AbortContainer", abort.Attribute("InternalName")!.Value);
        Assert.Same(diagram.Invoke("$x.F()"), diagram.Next(abort));
        // Jumps are resolved into direct links, so no PointConnector blocks remain.
        Assert.Empty(diagram.Blocks("PointConnector"));
        diagram.AssertWellFormed();

        var unmatched = new ClassDiagram("""
            goto Nowhere
            Unused:
            $x.G()
            """);
        // An unmatched goto and an unused label each give a Linking message; Take(2) compares only
        // the first two.
        Assert.Equal(["There is goto to unknown labels: Nowhere", "There is labels without goto: Unused"],
            unmatched.Messages(MsgCategoryEm.Linking).Select(m => m.Message).Take(2));

        // Colons in a path or a string, and the word goto inside a string, must not be read as
        // labels or jumps, so no Linking message comes up.
        var colons = new ClassDiagram("""
            Remove-Item "C:\Temp\old.txt"
            $list.Add("key: value")
            $log.Add("please goto settings")
            """);
        Assert.Equal(["Remove-Item \"C:\\Temp\\old.txt\"", "$list.Add(\"key: value\")", "$log.Add(\"please goto settings\")"],
            ClassDiagram.Props(colons.Single("InvokeExpression"), "Expression1", "Expression2", "Expression3"));
        Assert.Empty(colons.Messages(MsgCategoryEm.Linking));
    }

    [Fact]
    public void ConnectorError_comments_set_levels_and_an_if_on_a_flag_becomes_the_Error_branch()
    {
        // "if ($flag)" right after a block that has ConnectorError is folded into that block. Its
        // then-branch becomes the Error connector, its else-branch the default link, and $flag
        // becomes ErrorMessage.
        var diagram = new ClassDiagram("""
            $x.A() # ConnectorError 1 2
            if ($flag) {
                $x.Err()
            } else {
                $x.Ok()
            }
            $t = Files_ReadTextFile -Path "a.txt" # ConnectorError 3 4
            $r = $y + 1 # ConnectorError 5
            """);

        var block = diagram.Invoke("$x.A()");
        Assert.Equal(["1", "2", "$flag"], ClassDiagram.Props(block, "ErrorLevel", "ReportLevel", "ErrorMessage"));
        Assert.Same(diagram.Invoke("$x.Err()"), diagram.Next(block, "Error"));
        Assert.Same(diagram.Invoke("$x.Ok()"), diagram.Next(block));
        Assert.Empty(diagram.Blocks("IfCondition"));
        Assert.Equal(["\"a.txt\"", "$t", "3", "4"], ClassDiagram.Props(diagram.Single("ReadTextFile"), "Path", "Result", "ErrorLevel", "ReportLevel"));
        // An ordinary block needs exactly two ConnectorError values. With one value the warning
        // quotes the whole source line.
        Assert.Equal(["$r = $y + 1 # ConnectorError 5: the 'ConnectorError' comment should have 2 parameters."],
            diagram.Messages(MsgCategoryEm.Warrning).Select(m => m.Message));
        diagram.AssertWellFormed();
    }
}
