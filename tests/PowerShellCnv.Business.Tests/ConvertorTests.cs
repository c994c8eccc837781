/*
 * Checks the whole path from a small script to a diagram. A top-level string assignment becomes a
 * property and not a block. Write-Host and Write-Output lines become blocks that hold their
 * argument. A comment above the if names that block. Both branches meet at one ReturnOrStop, and
 * every item gets its own position.
 */
namespace PowerShellCnv.Business.Tests;

public class ConvertorTests
{
    [Fact]
    public void Converts_a_script_into_a_connected_positioned_diagram()
    {
        var diagram = new ClassDiagram("""
            $name = "World"
            Write-Host "Hello $name"
            # Check the name
            if ($name -eq "World") {
                Write-Output "yes"
            } else {
                Write-Output "no"
            }
            """);

        // "$name = \"World\"" makes no block, so the first block after Start is the Write-Host
        // line.
        var hello = diagram.Next(diagram.Start);
        Assert.Equal("\"Hello $name\"", ClassDiagram.Prop(hello, "Value"));
        var check = diagram.Next(hello);
        Assert.Equal("IfCondition", check.Attribute("InternalName")!.Value);
        Assert.Equal("$name == \"World\"", ClassDiagram.Prop(check, "Condition"));
        Assert.Equal("Check the name", check.Attribute("DisplayName")!.Value);
        var yes = diagram.Next(check, "Yes");
        var no = diagram.Next(check, "No");
        Assert.Equal(["\"yes\"", "\"no\""], new[] { yes, no }.Select(i => ClassDiagram.Prop(i, "Value")));
        Assert.Equal("ReturnOrStop", diagram.Next(yes).Attribute("InternalName")!.Value);
        Assert.Same(diagram.Next(yes), diagram.Next(no));
        Assert.Equal(6, diagram.Items.Count);
        Assert.Equal(6, diagram.Items.Select(i => (i.Attribute("Left")!.Value, i.Attribute("Top")!.Value)).Distinct().Count());
        Assert.Equal("\"World\"", diagram.Property("name").Attribute("Value")!.Value);
        diagram.AssertWellFormed();
    }
}
