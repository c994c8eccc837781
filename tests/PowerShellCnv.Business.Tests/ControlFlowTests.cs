/*
 * Checks how script control flow becomes connected diagram blocks: if/elseif/else, switch, for,
 * while, do, foreach, try/catch/finally, throw, break, continue and return. Each test builds a
 * ClassDiagram from PowerShell text and then walks it with Next. Next goes from one block to the
 * block it links to, either through the default link or through a named connector such as Yes, No,
 * Default, Iteration or Error. Invoke finds the block that holds a given expression, so the tests
 * can check where separate branches meet again. Most tests end with AssertWellFormed.
 */
using System.Xml.Linq;
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.Tests;

public class ControlFlowTests
{
    /// <summary>
    /// The null-forgiving operator only hides the warning: an item with no InternalName attribute
    /// throws when Value is read.
    /// </summary>
    private static string Name(XElement item) => item.Attribute("InternalName")!.Value;

    /// <summary>The first InvokeExpression's expression, or the block's name.</summary>
    private static string Show(XElement item) => Name(item) == "InvokeExpression" ? ClassDiagram.Prop(item, "Expression1") : Name(item);

    /// <summary>
    /// The first ConnectorError comment gives four values, which fill the if block's four error
    /// properties. The second gives only two, so an if block raises the "should have 4 parameters"
    /// warning for it.
    /// </summary>
    [Fact]
    public void If_elseif_else_branch_on_Yes_and_No_and_join_what_follows()
    {
        var diagram = new ClassDiagram("""
            if ($a -eq 1 -or $a -ne 2 -or $a -gt 3) { # ConnectorError 1 2 3 4
                $x.A()
            } elseif ($a -ge 4 -and $a -lt 5 -and $a -le 6) {
                $x.B()
            } else {
                $x.C()
            }
            if ($b) { } else { $x.D() }
            if ($c) { $x.E() } # ConnectorError 1 2
            $x.F()
            """);

        var first = diagram.Next(diagram.Start);
        // The PowerShell comparison operators -eq, -ne and -gt come out as ==, != and >, while -or
        // stays as written.
        Assert.Equal("$a == 1 -or $a != 2 -or $a > 3", ClassDiagram.Prop(first, "Condition"));
        Assert.Equal(["1", "2", "3", "4"], new[] { "ErrorLevel", "ReportLevel", "ErrorDirection", "ErrorMessage" }.Select(p => ClassDiagram.Prop(first, p)));
        var elseIf = diagram.Next(first, "No");
        Assert.Equal("$a >= 4 -and $a < 5 -and $a <= 6", ClassDiagram.Prop(elseIf, "Condition"));
        // The Yes connector of the first if leads to A. The elseif is a second IfCondition on the
        // first if's No connector, and its Yes and No lead to B and C.
        Assert.Equal(("$x.A()", "$x.B()", "$x.C()"), (Show(diagram.Next(first, "Yes")), Show(diagram.Next(elseIf, "Yes")), Show(diagram.Next(elseIf, "No"))));
        // All three branch ends, A, B and C, have to meet at the same next if block.
        var second = diagram.Next(diagram.Invoke("$x.A()"));
        Assert.All(new[] { "$x.B()", "$x.C()" }, e => Assert.Same(second, diagram.Next(diagram.Invoke(e))));
        // The empty then-branch of "if ($b)" links its Yes straight to the third if, which is also
        // where D continues.
        var third = diagram.Next(second, "Yes");
        Assert.Same(third, diagram.Next(diagram.Invoke("$x.D()")));
        // The third if has no else, so its No skips E and goes to F.
        Assert.Equal("$x.F()", Show(diagram.Next(third, "No")));
        Assert.Contains(diagram.Messages(MsgCategoryEm.Warrning), m => m.Message.Contains("should have 4 parameters"));
        Assert.Contains(diagram.Connections, c => c.Attribute("SourceConnectorName")!.Value == "No" && c.Attribute("SinkConnectorName")!.Value == "InputLeft");
        diagram.AssertWellFormed();
    }

    [Fact]
    public void Switch_takes_five_cases_a_block_and_drops_a_trailing_break()
    {
        var diagram = new ClassDiagram("""
            switch ($v) {
                1 { $x.A(); break }
                2 { $x.B() }
                3 { $x.C() }
                4 { $x.D() }
                'five' { $x.E() }
                6 { $x.F() }
                default { $x.G() }
            }
            $x.H()
            """);

        var first = diagram.Next(diagram.Start);
        // The first switch block holds the tested value and only five case labels. The quoted
        // label 'five' keeps its quotes.
        Assert.Equal(["$v", "1", "2", "3", "4", "'five'"], new[] { "Statement", "Condition1", "Condition2", "Condition3", "Condition4", "Condition5" }.Select(p => ClassDiagram.Prop(first, p)));
        // Cases 1 to 5 leave through the connectors Yes1 to Yes5, in source order.
        Assert.Equal(["$x.A()", "$x.B()", "$x.C()", "$x.D()", "$x.E()"], Enumerable.Range(1, 5).Select(i => Show(diagram.Next(first, $"Yes{i}"))));
        // Case 6 does not fit in the first block, so it moves to a second SwitchCase on the first
        // block's Default, as that block's Condition1. The real default body, G, then hangs off
        // the second block's Default.
        var second = diagram.Next(first, "Default");
        Assert.Equal(("SwitchCase", "$v", "6"), (Name(second), ClassDiagram.Prop(second, "Statement"), ClassDiagram.Prop(second, "Condition1")));
        Assert.Equal(("$x.F()", "$x.G()"), (Show(diagram.Next(second, "Yes1")), Show(diagram.Next(second, "Default"))));
        var after = diagram.Invoke("$x.H()");
        // Every case body, including A with its trailing break, continues to H, so a trailing
        // break adds no block of its own.
        Assert.All("ABCDEFG", c => Assert.Same(after, diagram.Next(diagram.Invoke($"$x.{c}()"))));
        diagram.AssertWellFormed();

        var noDefault = new ClassDiagram("""
            switch ($v) { 1 { $x.A() } 4 { break } 5 { } }
            $x.B()
            do { switch ($v) { 2 { $x.C() } 6 { } } } while ($d)
            switch ($v) { 7 { break } 3 { $x.E() } }
            """);
        // A switch with no default links its Default straight to the statement after the switch.
        Assert.Same(noDefault.Invoke("$x.B()"), noDefault.Next(noDefault.Next(noDefault.Start), "Default"));
        var doSwitch = noDefault.Next(noDefault.Invoke("$x.B()"));
        var doCondition = noDefault.Next(noDefault.Invoke("$x.C()"));
        // Inside the do loop, both the missing default and the empty case 6 (Yes2) lead to the
        // loop's condition block.
        Assert.Same(doCondition, noDefault.Next(doSwitch, "Default"));
        Assert.Same(doCondition, noDefault.Next(doSwitch, "Yes2"));
        var lastSwitch = noDefault.Next(doCondition, "No");
        // The last switch has nothing after it, so its Default, and case 7, which holds only a
        // break, end at ReturnOrStop.
        Assert.Equal("ReturnOrStop", Name(noDefault.Next(lastSwitch, "Default")));
        Assert.Equal(("ReturnOrStop", "$x.E()"), (Name(noDefault.Next(lastSwitch, "Yes1")), Show(noDefault.Next(lastSwitch, "Yes2"))));
        // Case 4, which holds only a break, and the empty case 5 (Yes2 and Yes3) both fall through
        // to B.
        Assert.All(new[] { "Yes2", "Yes3" }, c => Assert.Same(noDefault.Invoke("$x.B()"), noDefault.Next(noDefault.Next(noDefault.Start), c)));
        noDefault.AssertWellFormed();
    }

    [Fact]
    public void For_loops_count_or_become_a_While_with_their_incrementor()
    {
        var diagram = new ClassDiagram("""
            for ($i = 0; $i -le 10; $i++) { $x.A($i) }
            for ($j = 10; $j -gt 0; $j -= 2) { $x.B($j) }
            for ($k = 1; $k -lt $n; $k = $k * 2) {
                if ($k -eq 4) { continue }
                if ($k -eq 8) { break }
                $x.C($k)
            }
            $x.D()
            """);

        var counting = diagram.Next(diagram.Start);
        // The loop from 0 while "-le 10" with $i++ becomes a counting loop: start 0, inclusive end
        // 10, step 1, index $i.
        Assert.Equal(["0", "10", "1", "$i"], new[] { "StartIndex", "EndIndex", "Step", "Index" }.Select(p => ClassDiagram.Prop(counting, p)));
        Assert.Equal("$x.A($i)", Show(diagram.Next(counting, "Index")));
        // The body hangs off the Index connector, and its last block links back to the loop.
        Assert.Same(counting, diagram.Next(diagram.Next(counting, "Index")));
        var down = diagram.Next(counting);
        // "-gt 0" is strict, so the inclusive end becomes "0 + 1". The step comes from "-= 2" as
        // -2.
        Assert.Equal(["10", "0 + 1", "-2", "$j"], new[] { "StartIndex", "EndIndex", "Step", "Index" }.Select(p => ClassDiagram.Prop(down, p)));

        // The third loop's step is "$k * 2", which is not a fixed step, so it becomes a While. Its
        // initializer is an Assign block shown as "Loop initializer", placed before the loop.
        var initializer = diagram.Next(down);
        Assert.Equal(("Loop initializer", "$k", "1"), (initializer.Attribute("DisplayName")!.Value, ClassDiagram.Prop(initializer, "Variable1"), ClassDiagram.Prop(initializer, "Expression1")));
        var loop = diagram.Next(initializer);
        Assert.Equal(("While", "$k < $n"), (Name(loop), ClassDiagram.Prop(loop, "Condition")));
        // The incrementor comes after the body's last block and links back to the While.
        var incrementor = diagram.Next(diagram.Invoke("$x.C($k)"));
        Assert.Equal(("Loop incrementor", "$k * 2"), (incrementor.Attribute("DisplayName")!.Value, ClassDiagram.Prop(incrementor, "Expression1")));
        Assert.Same(loop, diagram.Next(incrementor));
        var continueIf = diagram.Next(loop, "Iteration");
        // continue goes to the incrementor, not straight to the While, so $k still doubles.
        Assert.Same(incrementor, diagram.Next(continueIf, "Yes"));
        // The No of the continue-if leads to the break-if, and that block's Yes leaves the loop
        // for D.
        Assert.Equal("$x.D()", Show(diagram.Next(diagram.Next(continueIf, "No"), "Yes")));
        Assert.Equal("$x.D()", Show(diagram.Next(loop)));
        Assert.DoesNotContain(diagram.Items, i => Name(i) == "");
        diagram.AssertWellFormed();
    }

    [Fact]
    public void While_do_while_do_until_and_foreach_loop_back_and_go_on()
    {
        var diagram = new ClassDiagram("""
            while ($w -lt 3) { $x.A() }
            do { $x.B() } while ($b -ne 0)
            do { $x.C() } until ($c)
            foreach ($item in $items) { $x.D($item) }
            """);

        var loop = diagram.Next(diagram.Start);
        Assert.Equal(("While", "$w < 3"), (Name(loop), ClassDiagram.Prop(loop, "Condition")));
        // The While's body hangs off the Iteration connector and loops back to it. The While's
        // default link exits the loop.
        Assert.Same(loop, diagram.Next(diagram.Next(loop, "Iteration")));
        var doBody = diagram.Next(loop);
        Assert.Equal("$x.B()", Show(doBody));
        // do-while has no While block. Its body comes first, then an IfCondition whose Yes jumps
        // back to the start of the body.
        var doCondition = diagram.Next(doBody);
        Assert.Equal(("IfCondition", "$b != 0"), (Name(doCondition), ClassDiagram.Prop(doCondition, "Condition")));
        Assert.Same(doBody, diagram.Next(doCondition, "Yes"));
        var untilBody = diagram.Next(doCondition, "No");
        var untilCondition = diagram.Next(untilBody);
        // until negates its condition, wrapping it as "-not (...)" so that Yes still means
        // "repeat".
        Assert.Equal("-not ($c)", ClassDiagram.Prop(untilCondition, "Condition"));
        Assert.Same(untilBody, diagram.Next(untilCondition, "Yes"));
        var forEach = diagram.Next(untilCondition, "No");
        Assert.Equal(("ForeachList", "$items", "$item"), (Name(forEach), ClassDiagram.Prop(forEach, "Items"), ClassDiagram.Prop(forEach, "Item")));
        // A foreach body hangs off the Item connector and returns to the ForeachList block.
        Assert.Same(forEach, diagram.Next(diagram.Next(forEach, "Item")));
        Assert.Equal("ReturnOrStop", Name(diagram.Next(forEach)));
        // Only the real while loop creates a While block; do loops never do.
        Assert.DoesNotContain(diagram.Items, i => Name(i) == "While" && i != loop);
        diagram.AssertWellFormed();

        // In an if/elseif with no else inside a do loop, A, C and the elseif's No all have to
        // reach the same loop condition.
        var lastIf = new ClassDiagram("do { if ($a) { $x.A() } elseif ($c) { $x.C() } } while ($b)");
        var lastCondition = lastIf.Next(lastIf.Invoke("$x.A()"));
        Assert.Same(lastCondition, lastIf.Next(lastIf.Next(lastIf.Next(lastIf.Start), "No"), "No"));
        Assert.Same(lastCondition, lastIf.Next(lastIf.Invoke("$x.C()")));
    }

    [Fact]
    public void Try_catch_finally_throw_and_return_nested_in_loops_and_switches()
    {
        var diagram = new ClassDiagram("""
            try {
                $x.A()
                if ($a) { throw "bad" }
            } catch {
                $x.B()
            } finally {
                $x.C()
            }
            foreach ($i in $list) {
                switch ($i) {
                    1 { while ($true) { if ($q) { break } else { $x.D() } } }
                    default { return }
                }
            }
            $x.E()
            """);

        var container = diagram.Next(diagram.Start);
        Assert.Equal("TryCatchContainer", Name(container));
        // The container's default link goes into the try body: first A, then the if that holds the
        // throw.
        var throwIf = diagram.Next(diagram.Next(container));
        var abort = diagram.Next(throwIf, "Yes");
        // throw becomes a FullAbort block carrying the thrown expression, quotes included, with
        // exception type System.
        Assert.Equal(("FullAbort", "\"bad\"", "System"), (Name(abort), ClassDiagram.Prop(abort, "ThrowException"), ClassDiagram.Prop(abort, "TypeException")));
        // The try body ends in its own ReturnOrStop, reached from the throw-if's No.
        Assert.Equal("ReturnOrStop", Name(diagram.Next(throwIf, "No")));
        Assert.Equal("$x.B()", Show(diagram.Next(container, "Error")));
        // The catch body hangs off Error. The finally body follows Out, and the end of the catch
        // body joins it too.
        var finallyBody = diagram.Next(container, "Out");
        Assert.Same(finallyBody, diagram.Next(diagram.Invoke("$x.B()")));
        var forEach = diagram.Next(finallyBody);
        var switchCase = diagram.Next(forEach, "Item");
        // return inside the switch default becomes ReturnOrStop.
        Assert.Equal("ReturnOrStop", Name(diagram.Next(switchCase, "Default")));
        var loop = diagram.Next(switchCase, "Yes1");
        var breakIf = diagram.Next(loop, "Iteration");
        // break inside the inner while leaves that loop and its switch case, and comes back to the
        // foreach. The while's normal exit goes there too.
        Assert.Same(forEach, diagram.Next(breakIf, "Yes"));
        Assert.Same(forEach, diagram.Next(loop));
        Assert.Equal("$x.E()", Show(diagram.Next(forEach)));
        diagram.AssertWellFormed();
    }
}
