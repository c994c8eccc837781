/*
 * Checks the palette functions. CreateFuncsAsText lists them as PowerShell-style signatures
 * grouped by the prefix before the underscore. Calls to these functions in a script fill the
 * matching block's properties. The tests cover named, positional and parenthesised arguments,
 * literal and selector checks, preprocessing of call forms that do not fit a signature, and
 * CallDiagram. Problems come out as messages in the Critical, Warrning, ConvertingCritical and
 * PreProcessing categories.
 */
using System.Xml.Linq;
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.Tests;

public class PaletteFunctionTests
{
    [Fact]
    public void The_function_list_gives_each_function_once_grouped_by_prefix()
    {
        var text = new ClassChatGPTFunctionPalette(ClassDiagram.Palette).CreateFuncsAsText();

        // Groups are separated by an empty line, and each line inside a group is one function.
        var groups = text.Split(Environment.NewLine + Environment.NewLine).Select(g => g.Split(Environment.NewLine)).ToList();
        // The prefix is the text between "function " and the first underscore: "function
        // Files_ReadTextFile(...)" gives "Files".
        var prefixes = groups.Select(g => g[0]["function ".Length..g[0].IndexOf('_')]).ToList();
        Assert.Equal(["Files", "Loops", "Text", "UI"], prefixes);
        Assert.All(groups.Zip(prefixes), g => Assert.All(g.First, line => Assert.StartsWith($"function {g.Second}_", line)));
        // Four groups with five lines in total means each function appears exactly once.
        Assert.Equal(5, groups.Sum(g => g.Length));
        Assert.Contains("function Files_ReadTextFile([Text] $Path, [ref] [Text] $Result)", groups[0]);
    }

    [Fact]
    public void Calls_fill_the_block_named_positional_or_as_an_array_literal()
    {
        var diagram = new ClassDiagram("""
            Files_ReadTextFile -Path "a.txt" -Result ([ref]$r1)
            Files_ReadTextFile "b.txt" ([ref]$r2)
            Files_ReadTextFile("c.txt", [ref]$r3)
            Files_ReadTextFile -FilePath "d.txt" -Nope 1
            Files_ReadTextFile -Path
            Text_SplitText -Text "a,b" -Separators ",;" -Result ([ref]$parts)
            Loops_ManLoop -List ([ref]$l) -Hashtable ([ref]$h) -Table ([ref]$t)
            Files_OpenFileDialog -Title "Open" -Filter "*.txt" -Result ([ref]$file)
            $x.After()
            """);

        var reads = diagram.Blocks("ReadTextFile").Select(i => ClassDiagram.Props(i, "Path", "Result")).ToList();
        // The fourth call passes -FilePath and still fills Path, while the unknown -Nope gives a
        // Critical message. The fifth call names Path with no value, and both properties stay
        // empty.
        Assert.Equal([["\"a.txt\"", "$r1"], ["\"b.txt\"", "$r2"], ["\"c.txt\"", "$r3"], ["\"d.txt\"", ""], ["", ""]], reads);
        Assert.Equal(["Unknown parameter 'Nope' for 'Files_ReadTextFile'"], diagram.Messages(MsgCategoryEm.Critical).Select(m => m.Message));
        Assert.Contains(diagram.Messages(MsgCategoryEm.Warrning), m => m.Message.Contains("some wrong in the function arguments"));
        // The quoted Text value keeps its quotes, while Separators comes out as ",;" without them.
        Assert.Equal(["\"a,b\"", ",;", "$parts"], ClassDiagram.Props(diagram.Single("SplitText"), "Text", "Separators", "Result"));
        // Each ref argument of ManLoop fills both the Out and the In property of the same kind.
        Assert.Equal(["$l", "$h", "$t", "$l", "$h", "$t"], ClassDiagram.Props(diagram.Single("ManLoop"), "OutList", "OutHashtable", "OutTable", "InList", "InHashtable", "InTable"));
        var dialog = diagram.Single("OpenFileDialog");
        // The dialog's Cancel connector and its default link reach the same next block.
        Assert.Same(diagram.Next(dialog), diagram.Next(dialog, "Cancel"));
    }

    [Fact]
    public void Bool_and_Selector_properties_take_literals_and_usable_selectors_only()
    {
        var diagram = new ClassDiagram("""
            UI_Click -Selector "<wnd app='notepad.exe' title='Notepad' /><ctrl name='OK' role='button' />" -DoubleClick $true
            UI_Click -Selector "<Selector><UIElement Name='x' /></Selector>" -Button "Right" -DoubleClick $false
            UI_Click -Selector "<wnd />" -DoubleClick $false
            UI_Click -Selector "<Selector />" -DoubleClick $flag
            """);

        var clicks = diagram.Blocks("Click").ToList();
        // The first selector uses the wnd/ctrl form and comes back as a Selector element with one
        // UIElement per node. Only the window node carries ProcessName, and role 'button' becomes
        // ControlType "push button".
        var selector = XElement.Parse(ClassDiagram.Prop(clicks[0], "Selector"));
        Assert.Equal("Selector", selector.Name.LocalName);
        Assert.Equal(["notepad.exe", null], selector.Elements("UIElement").Select(e => (string?)e.Attribute("ProcessName")));
        Assert.Equal("push button", (string?)selector.Elements().Last().Attribute("ControlType"));
        Assert.Equal("True", ClassDiagram.Prop(clicks[0], "DoubleClick"));
        // A selector that is already in Selector/UIElement form is kept word for word.
        Assert.Equal(["<Selector><UIElement Name='x' /></Selector>", "Right", "False"], ClassDiagram.Props(clicks[1], "Selector", "Button", "DoubleClick"));
        Assert.Equal(2, diagram.Blocks("ToDoBlock").Count());
        Assert.Collection(diagram.Messages(MsgCategoryEm.ConvertingCritical),
            m => Assert.Contains("INVALID_SELECTOR_FORMAT", m.Message),
            m => Assert.Contains("BOOL_PROPERTY_REQUIRES_LITERAL: parameter 'DoubleClick' received '$flag'", m.Message));
    }

    [Fact]
    public void Preprocessing_mends_ChatGPT_call_shapes()
    {
        var diagram = new ClassDiagram("""
            $r1 = Files_ReadTextFile -Path "a.txt"
            $r2 = Files_OpenFileDialog
            $r3 = Text_SplitText("a,b", ",")
            $r4 = Files_ReadTextFile("d.txt")
            Files_ReadTextFile([Text] "e.txt", [ref] [Text] $r5)
            Files_ReadTextFile(path, [ref]$r6)
            Files_ReadTextFile -Path "g.txt" -Result ([ref]$r7) | Out-Null
            $null = Files_ReadTextFile -Path "h.txt" -Result ([ref]$r8)
            $null = $null
            [Files]::ReadTextFile -Path "i.txt" -Result ([ref]$r9)
            # [Files]::ReadTextFile | Out-Null
            [Files_ReadTextFile]::Invoke("j.txt", [ref]$r10)
            """);

        var reads = diagram.Blocks("ReadTextFile").Select(i => ClassDiagram.Props(i, "Path", "Result")).ToList();
        // The preprocessor turns an assigned return value into Result, removes [Text] and [ref]
        // [Text] annotations, turns a bare path into $path, and drops "| Out-Null" and "$null =".
        // It also rewrites the [Files]::ReadTextFile and [Files_ReadTextFile]::Invoke forms into
        // ordinary calls.
        Assert.Equal([["\"a.txt\"", "$r1"], ["\"d.txt\"", ""], ["\"e.txt\"", "$r5"], ["$path", "$r6"], ["\"g.txt\"", "$r7"],
                      ["\"h.txt\"", "$r8"], ["\"i.txt\"", "$r9"], ["\"j.txt\"", "$r10"]], reads);
        // The commented line above the last call becomes that block's display name.
        Assert.Equal("[Files]::ReadTextFile | Out-Null", diagram.Blocks("ReadTextFile").Last().Attribute("DisplayName")!.Value);
        Assert.Equal("$r2", ClassDiagram.Prop(diagram.Single("OpenFileDialog"), "Result"));
        Assert.Equal(["\"a,b\"", ",", "$r3"], ClassDiagram.Props(diagram.Single("SplitText"), "Text", "Separators", "Result"));
        // "$r4 = Files_ReadTextFile(\"d.txt\")" keeps its path and loses its Result, and it is the
        // only call reported as strange.
        Assert.Equal(["PreProcessor: Strange code: $r4 = Files_ReadTextFile(\"d.txt\")"], diagram.Messages(MsgCategoryEm.PreProcessing).Select(m => m.Message));
        Assert.Equal(12, diagram.Items.Count);
    }

    [Fact]
    public void CallDiagram_becomes_a_ProcessContainer_and_Diagram_PointConnector_a_PointConnector()
    {
        var diagram = new ClassDiagram("""
            CallDiagram -DiagramName "Sub" -InParams @{a = 1} -OutParams @{b = 'res'}
            CallDiagram -InParams @{a = 1}
            CallDiagram -InParams @{a = 1}
            Diagram_PointConnector
            """);

        var calls = diagram.Blocks("ProcessContainer").ToList();
        Assert.Equal("\"Sub\"", ClassDiagram.Prop(calls[0], "DiagramName"));
        // ProcessArguments holds HTML-encoded JSON inside quotes, so the test decodes it and trims
        // the quotes before comparing.
        var arguments = System.Net.WebUtility.HtmlDecode(ClassDiagram.Prop(calls[0], "ProcessArguments")).Trim('"');
        Assert.Equal("""[{"Name":"a","Direction":"In","ClrType":"Object","Value":"1"},{"Name":"b","Direction":"Out","ClrType":"Object","Value":"res"}]""", arguments);
        // A call without -DiagramName keeps the warning text as its display name. Two calls lack
        // the name, yet only one matching warning is expected.
        Assert.Equal("not found the '-DiagramName' param", calls[1].Attribute("DisplayName")!.Value);
        Assert.Single(diagram.Messages(MsgCategoryEm.Warrning), m => m.Message.StartsWith("not found the '-DiagramName' param"));
        Assert.Single(diagram.Blocks("PointConnector"));
        diagram.AssertWellFormed();
    }
}
