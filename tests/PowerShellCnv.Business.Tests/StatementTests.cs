using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.Tests;

public class StatementTests
{
    /// <summary>
    /// Reads prefix1 to prefix10 and stops at the first empty value, so a block holding two
    /// expressions gives "$v.A()|$v.B()".
    /// </summary>
    private static string Values(System.Xml.Linq.XElement item, string prefix)
        => string.Join("|", Enumerable.Range(1, 10).Select(i => ClassDiagram.Prop(item, prefix + i)).TakeWhile(v => v != ""));

    [Fact]
    public void Neighbouring_assignments_and_expressions_share_blocks_of_at_most_ten()
    {
        // Eleven assignments: ten fill the first Assign block and the eleventh starts a second
        // one.
        var assignments = string.Join("\n", Enumerable.Range(1, 11).Select(i => $"$v{i} = $v + {i}"));
        var diagram = new ClassDiagram($"""
            {assignments}
            $v.A()
            $v.B()

            $v.C()
            $w = $v + 1
            """);

        var first = diagram.Next(diagram.Start);
        Assert.Equal(string.Join("|", Enumerable.Range(1, 10).Select(i => $"$v{i}")), Values(first, "Variable"));
        var second = diagram.Next(first);
        Assert.Equal("$v11", Values(second, "Variable"));
        var expressions = diagram.Next(second);
        Assert.Equal("$v.A()|$v.B()", Values(expressions, "Expression"));
        // The blank line before $v.C() ends the group, even though it is the same kind of
        // statement.
        var afterBlankLine = diagram.Next(expressions);
        Assert.Equal("$v.C()", Values(afterBlankLine, "Expression"));
        var assign = diagram.Next(afterBlankLine);
        Assert.Equal("Assign", assign.Attribute("InternalName")!.Value);
        Assert.Equal("$w", Values(assign, "Variable"));
        Assert.Equal("ReturnOrStop", diagram.Next(assign).Attribute("InternalName")!.Value);
        diagram.AssertWellFormed();
    }

    [Fact]
    public void A_top_level_constant_becomes_a_property_and_a_compound_assignment_an_expression()
    {
        var diagram = new ClassDiagram("""
            $count = 5
            $count += 2
            $global:seen = $null
            $x.Use($global:seen)
            """);

        Assert.Equal("5", diagram.Property("count").Attribute("Value")!.Value);
        Assert.Equal("True", diagram.Property("seen").Attribute("IsGlobal")!.Value);
        var assign = diagram.Single("Assign");
        Assert.Equal("$count", ClassDiagram.Prop(assign, "Variable1"));
        // "+=" becomes a plain assignment whose expression wraps the right side: "$count + (2)".
        Assert.Equal("$count + (2)", ClassDiagram.Prop(assign, "Expression1"));
    }

    [Fact]
    public void Typed_declarations_become_properties_of_their_SHERPA_type()
    {
        var diagram = new ClassDiagram("""
            [int]$n = 5
            [string]$s = "hi"
            [bool]$b = $true
            [decimal]$m = 1.5
            [datetime]$d = "2024-01-02"
            [array]$l = @(1, 2)
            [hashtable]$h = @{ a = 1 }
            [System.Collections.Generic.Dictionary[string,int]]$g = @{}
            [System.Data.DataTable]$t = $null
            [securestring]$p = "secret"
            [object]$o = 3
            """);

        var types = diagram.Properties.ToDictionary(p => p.Attribute("Name")!.Value, p => p.Attribute("Type")!.Value);
        Assert.Equal(new Dictionary<string, string>
        {
            ["n"] = "Number", ["s"] = "Text", ["b"] = "Logical", ["m"] = "Money", ["d"] = "DateTime", ["l"] = "List",
            ["h"] = "Hashtable", ["g"] = "Dictionary", ["t"] = "DataTable", ["p"] = "SecureString", ["o"] = "Object",
        }, types);
        Assert.Equal("5", diagram.Property("n").Attribute("Value")!.Value);
        // The string value is stored with its quotes escaped.
        Assert.Contains("\\\"hi\\\"", diagram.Property("s").Attribute("Value")!.Value);
        Assert.DoesNotContain("secret", diagram.Property("p").Attribute("Value")!.Value);
        // Every declaration is constant and becomes a property, so only two items are left in the
        // diagram.
        Assert.Equal(2, diagram.Items.Count);
    }

    [Fact]
    public void A_declaration_without_a_constant_becomes_an_Assign_block_and_an_unknown_type_fails()
    {
        var diagram = new ClassDiagram("""
            $x = 1
            # Compute k
            [int]$k = $x + 1
            """);

        var assign = diagram.Single("Assign");
        Assert.Equal(("$k", "$x + 1", "Compute k"),
            (ClassDiagram.Prop(assign, "Variable1"), ClassDiagram.Prop(assign, "Expression1"), assign.Attribute("DisplayName")!.Value));
        // The expression is not constant, so it becomes an Assign block, but the declared type
        // still gives the property its Number type.
        Assert.Equal("Number", diagram.Property("k").Attribute("Type")!.Value);
        // An unknown type name throws NotSupportedException instead of producing a diagram.
        Assert.Throws<NotSupportedException>(() => new ClassDiagram("[Foo.Bar]$z = 1"));
    }

    [Fact]
    public void Write_Host_and_Write_Output_log_and_unexpected_calls_are_critical()
    {
        var diagram = new ClassDiagram("""
            Write-Host "a"
            Write-Output $b
            Foo_Bar 1
            ReadTextFile "x"
            """);

        var logs = diagram.Blocks("Log").Select(l => ClassDiagram.Prop(l, "Value"));
        Assert.Equal(["\"a\"", "$b"], logs);
        var todo = diagram.Single("InvokeExpression");
        Assert.Equal("TODO: the AI could not understand what should be here, fix manualy please", ClassDiagram.Prop(todo, "Expression1"));
        Assert.Equal("TODO: the AI could not understand what should be here, fix manualy please", ClassDiagram.Prop(todo, "Expression2"));
        Assert.Equal(["Unexpected function call: Foo_Bar 1", "Unexpected function call: ReadTextFile \"x\""],
            diagram.Messages(MsgCategoryEm.ConvertingCritical).Select(m => m.Message));
    }

    [Fact]
    public void Comments_above_a_group_name_its_block()
    {
        var diagram = new ClassDiagram("""
            # Prepare
            # the values
            $a = $b + 1
            # Call it
            $a.Run()
            """);

        // Several comment lines above a group are joined with Environment.NewLine.
        Assert.Equal("Prepare" + Environment.NewLine + "the values", diagram.Single("Assign").Attribute("DisplayName")!.Value);
        Assert.Equal("Call it", diagram.Single("InvokeExpression").Attribute("DisplayName")!.Value);
    }

    [Fact]
    public void Unconverted_statements_keep_their_source_and_parse_errors_are_logged()
    {
        var diagram = new ClassDiagram("""
            function Helper { 1 }
            function Files_ReadTextFile { 2 }
            """);
        var todo = diagram.Single("InvokeExpression");
        // A function definition is kept as source in an "Unconverted code" block.
        Assert.Equal(("Unconverted code", "function Helper { 1 }"), (todo.Attribute("DisplayName")!.Value, ClassDiagram.Prop(todo, "Expression1")));

        var broken = new ClassDiagram("$x.Foo(");
        // A syntax error in the script is reported as a PsParsing message that carries the
        // parser's text.
        Assert.Contains(broken.Messages(MsgCategoryEm.PsParsing), m => m.Message.Contains("Missing ')'"));
    }
}
