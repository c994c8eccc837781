// Stand-in for SHERPA's core (the host designer): the content (name, properties, connectors) of a placed block.
using SherpaCoreBase.Models;

namespace SherpaCore.Models;

/// <summary>What a placed block holds: its names, its property values and its out connectors.</summary>
public class DesignerItemContent
{
    private string _displayName;

    internal DesignerItemContent(string internalName, string displayName, IEnumerable<DesignerItemProperty> properties, IEnumerable<string> outConnectors)
    {
        InternalName = internalName;
        _displayName = displayName;
        // Insertion order is kept (nothing is ever removed), so the XML lists properties in toolbox order.
        Properties = properties.ToDictionary(p => p.Name, StringComparer.Ordinal);
        ConnectorsSettings = outConnectors.Select((name, index) => (name, index))
                                          .ToDictionary(c => c.name, c => c.index, StringComparer.Ordinal);
    }

    public string InternalName { get; }

    public string DisplayName
    {
        get => _displayName;
        set => _displayName = value ?? "";
    }

    /// <summary>The block's properties by name.</summary>
    public IReadOnlyDictionary<string, DesignerItemProperty> Properties { get; }

    /// <summary>The block's OUT connectors: name → position among them.</summary>
    public IReadOnlyDictionary<string, int> ConnectorsSettings { get; }
}

/// <summary>One property value of a placed block.</summary>
public class DesignerItemProperty
{
    private string _value;

    internal DesignerItemProperty(string name, PropertyTypeEm type, string defaultValue)
    {
        Name = name;
        Type = type;
        _value = defaultValue ?? "";
    }

    public string Name { get; }
    public PropertyTypeEm Type { get; }

    /// <summary>The value as text; never null (null is stored as "").</summary>
    public string Value
    {
        get => _value;
        set => _value = value ?? "";
    }
}
