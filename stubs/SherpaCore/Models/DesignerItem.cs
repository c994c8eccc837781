// Stand-in for SHERPA's core (the host designer): a block placed on a diagram.
using System.Globalization;

namespace SherpaCore.Models;

/// <summary>A block placed on a diagram, built from its toolbox entry.</summary>
public class DesignerItem : IXmlable
{
    private const string NextConnector = "Next";

    /// <summary>Builds the item from the toolbox block <paramref name="internalName"/>.</summary>
    /// <exception cref="ArgumentException">The toolbox has no such block.</exception>
    protected DesignerItem(in ClassBlocksPalette palette, in string internalName, in Guid? id = null)
    {
        ArgumentNullException.ThrowIfNull(palette);
        var settings = palette.FindItem(internalName ?? "")
                       ?? throw new ArgumentException($"The toolbox has no '{internalName}' block.", nameof(internalName));
        ID = id ?? Guid.NewGuid();
        Width = settings.Width;
        Height = settings.Height;
        Content = new DesignerItemContent(
            settings.InternalName,
            string.IsNullOrEmpty(settings.DisplayName) ? settings.InternalName : settings.DisplayName,
            settings.Properties.Select(p => new DesignerItemProperty(p.Name, p.Type, p.DefaultValue)),
            settings.Connectors);
    }

    private DesignerItem()
    {
        ID = Guid.NewGuid();
        Content = new DesignerItemContent("", "", [], [NextConnector]);
    }

    public static DesignerItem Create(in ClassBlocksPalette palette, in string internalName, in Guid? id = null)
        => new(in palette, in internalName, in id);

    /// <summary>An item of no block (no properties, size 0) with a Next connector: a placeholder.</summary>
    public static DesignerItem CreateBlank() => new();

    public Guid ID { get; }
    public DesignerItemContent Content { get; }
    public int Width { get; }
    public int Height { get; }
    public int Top { get; private set; }
    public int Left { get; private set; }
    public int Bottom => Top + Height;
    /// <summary>The block has a "Next" out connector.</summary>
    public bool CanHasNext => Content.ConnectorsSettings.ContainsKey(NextConnector);

    /// <summary>A connection from this item's <paramref name="sourceConnectorName"/> to <paramref name="sink"/>.</summary>
    public Connection To(DesignerItem sink, string sourceConnectorName, string sinkConnectorName)
        => To(sink.ID, sourceConnectorName, sinkConnectorName);

    public Connection To(Guid sinkId, string sourceConnectorName, string sinkConnectorName)
        => new(ID, sinkId, sourceConnectorName, sinkConnectorName);

    /// <summary>A connection into this item from the item <paramref name="sourceId"/>.</summary>
    public Connection From(Guid sourceId, string sourceConnectorName, string sinkConnectorName)
        => new(sourceId, ID, sourceConnectorName, sinkConnectorName);

    public string ToXml(TagRenderMode renderMode)
    {
        var properties = new ClassTagBuilder("Properties");
        foreach (var property in Content.Properties.Values)
        {
            var tag = new ClassTagBuilder("Property") { InnerHtml = ClassXmlHelper.Escape(property.Value, inAttribute: false) };
            tag.MergeAttribute("Name", property.Name);
            properties.InnerHtml += tag.ToString(TagRenderMode.Normal);
        }
        var item = new ClassTagBuilder(nameof(DesignerItem))
        {
            InnerHtml = properties.ToString(Content.Properties.Count > 0 ? TagRenderMode.Normal : TagRenderMode.SelfClosing),
        };
        item.MergeAttribute(nameof(ID), ID.ToString())
            .MergeAttribute(nameof(Content.InternalName), Content.InternalName)
            .MergeAttribute(nameof(Content.DisplayName), Content.DisplayName)
            .MergeAttribute(nameof(Left), Left.ToString(CultureInfo.InvariantCulture))
            .MergeAttribute(nameof(Top), Top.ToString(CultureInfo.InvariantCulture))
            .MergeAttribute(nameof(Width), Width.ToString(CultureInfo.InvariantCulture))
            .MergeAttribute(nameof(Height), Height.ToString(CultureInfo.InvariantCulture));
        return item.ToString(renderMode);
    }

    /// <summary>Gives a positions arranger (a derived class) the right to move items.</summary>
    public class ClassFriendToArranger
    {
        protected ClassFriendToArranger() { }

        protected static void changeTop(ref DesignerItem item, ref Func<int, int> change) => item.Top = change(item.Top);

        protected static void changeLeft(ref DesignerItem item, ref Func<int, int> change) => item.Left = change(item.Left);
    }
}
