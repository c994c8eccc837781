/*
 * Runs a PowerShell script through Convertor with the shared toolbox palette, parses the XML it
 * returns, and offers test lookups over that XML: blocks by internal name, property values, where
 * a connector leads, and the diagram's variables. AssertWellFormed checks that the item graph is
 * reachable from Start and that no Critical message was logged. The small classes after it fill
 * the converter's cancellation, statistics and progress parameters; the progress one records each
 * step's start and end as text.
 */
using System.Xml.Linq;
using Helpers;
using PowerShellCnv.Business;
using PowerShellCnv.Business.Models;
using SherpaCore;

namespace PowerShellCnv.Business.Tests;

/// <summary>
/// A script converted through Convertor, read back from its XML.
/// </summary>
internal sealed class ClassDiagram
{
    /// <summary>
    /// Static, so the toolbox file is read once and shared by every diagram in the test run.
    /// </summary>
    public static readonly ClassBlocksPalette Palette = new(ClassBlocksPalette.DefaultToolboxFilePath);

    public ClassLogger Logger { get; } = new();
    public XElement Root { get; }
    /// <summary>
    /// Re-read from Root on each access; a missing DesignerItems section fails with
    /// NullReferenceException rather than returning an empty list.
    /// </summary>
    public List<XElement> Items => Root.Element("DesignerItems")!.Elements().ToList();
    public List<XElement> Connections => Root.Element("Connections")!.Elements().ToList();
    public List<XElement> Properties => Root.Element("Properties")!.Elements().ToList();

    public ClassDiagram(string script, IProgessCallback? progress = null, ICancellationCheck? cancellation = null)
    {
        // When no progress is passed, a recording one is created but not kept, so its Steps can be
        // inspected only by passing your own.
        var xml = new Convertor(Palette).Convert(script, new ConvertSettings(), Logger, cancellation ?? new ClassNoCancellation(),
            progress ?? new ClassRecordingProgress(), new ClassNoStatistics());
        Root = XElement.Parse(xml);
    }

    public IEnumerable<XElement> Blocks(string internalName) => Items.Where(i => (string?)i.Attribute("InternalName") == internalName);
    public XElement Single(string internalName) => Assert.Single(Blocks(internalName));
    public XElement Start => Single("Start");

    /// <summary>
    /// Throws unless the item has exactly one property with that name; returns its text.
    /// </summary>
    public static string Prop(XElement item, string name)
        => item.Element("Properties")!.Elements().Single(p => (string?)p.Attribute("Name") == name).Value;

    public static string[] Props(XElement item, params string[] names) => names.Select(n => Prop(item, n)).ToArray();

    /// <summary>The InvokeExpression block whose first expression this is.</summary>
    public XElement Invoke(string expression) => Blocks("InvokeExpression").Single(i => Prop(i, "Expression1") == expression);

    public XElement Property(string name) => Properties.Single(p => (string?)p.Attribute("Name") == name);

    /// <summary>The item that the connector of an item leads to.</summary>
    public XElement Next(XElement item, string connector = "Next")
    {
        // Fails the test unless exactly one connection leaves the item by that connector name.
        var connection = Assert.Single(Connections, c => c.Attribute("SourceID")!.Value == item.Attribute("ID")!.Value
                                                         && c.Attribute("SourceConnectorName")!.Value == connector);
        return Items.Single(i => i.Attribute("ID")!.Value == connection.Attribute("SinkID")!.Value);
    }

    public IEnumerable<string> OutConnectors(XElement item)
        => Connections.Where(c => c.Attribute("SourceID")!.Value == item.Attribute("ID")!.Value).Select(c => c.Attribute("SourceConnectorName")!.Value);

    public IEnumerable<LogMessage> Messages(MsgCategoryEm flag) => Logger.Messages.Where(m => m.Category.HasFlag(flag));

    /// <summary>Every item is reached from Start, every connection joins two items, nothing Critical is logged.</summary>
    public void AssertWellFormed()
    {
        var ids = Items.Select(i => i.Attribute("ID")!.Value).ToHashSet();
        Assert.All(Connections, c => Assert.True(ids.Contains(c.Attribute("SourceID")!.Value) && ids.Contains(c.Attribute("SinkID")!.Value), c.ToString()));
        // Fixed-point search: connections are rescanned until a pass adds no new id. For example,
        // with connections B→C then Start→B, pass 1 adds only B, pass 2 adds C, and pass 3 changes
        // nothing.
        var reached = new HashSet<string> { Start.Attribute("ID")!.Value };
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var c in Connections.Where(c => reached.Contains(c.Attribute("SourceID")!.Value)))
                changed |= reached.Add(c.Attribute("SinkID")!.Value);
        }
        Assert.All(Items, i => Assert.Contains(i.Attribute("ID")!.Value, reached));
        // HasFlag means a message whose category combines Critical with other flags also fails.
        Assert.Empty(Messages(MsgCategoryEm.Critical));
    }
}

internal sealed class ClassNoCancellation : ICancellationCheck
{
    public void Check() { }
}

internal sealed class ClassNoStatistics : IConvertStatistics
{
}

internal sealed class ClassRecordingProgress : IProgessCallback
{
    public List<string> Steps { get; } = [];
    /// <summary>
    /// Each read returns a new step, whose Start and End append "Convert.Start" and "Convert.End"
    /// to Steps in call order.
    /// </summary>
    public IStartEndCallback Convert => new ClassStep(this, nameof(Convert));
    public IStartEndCallback Link => new ClassStep(this, nameof(Link));
    public IStartEndCallback Arrangement => new ClassStep(this, nameof(Arrangement));
    public IStartEndCallback Save => new ClassStep(this, nameof(Save));

    private sealed class ClassStep(ClassRecordingProgress progress, string name) : IStartEndCallback
    {
        public Action Start => () => progress.Steps.Add(name + ".Start");
        public Action End => () => progress.Steps.Add(name + ".End");
    }
}
