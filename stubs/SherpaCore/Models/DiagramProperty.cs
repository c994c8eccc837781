// Stand-in for SHERPA's core (the host designer): a variable (parameter) of a diagram.
using System.Collections;
using System.Globalization;

namespace SherpaCore.Models;

/// <summary>How a diagram parameter is passed.</summary>
public enum ParamDirectionEm
{
    In,
    Out,
    InOut,
}

/// <summary>A variable of a diagram: its SHERPA type, its default and current value as text, its scope and direction.</summary>
public record DiagramProperty : IXmlable
{
    private DiagramProperty() { }

    public string Name { get; init; } = "";
    /// <summary>The SHERPA type name (e.g. "Text", "Object").</summary>
    public string Type { get; init; } = "";
    public string DefaultValue { get; init; } = "";
    public string Value { get; init; } = "";
    public bool IsGlobal { get; init; }
    public ParamDirectionEm Direction { get; init; }
    public int Order { get; init; }

    /// <summary>
    /// A property whose DefaultValue and Value are <paramref name="value"/> as text: null → "", a string as is,
    /// a bool as "True"/"False", a number or date in the invariant culture, anything else through <see cref="ClassBinarySerializer"/>.
    /// </summary>
    public static DiagramProperty Create(string name, object? value, TypeInfo typeInfo, bool isGlobal, ParamDirectionEm direction, int order)
    {
        var text = ValueToText(value);
        return new DiagramProperty
        {
            Name = name,
            Type = typeInfo.Name,
            DefaultValue = text,
            Value = text,
            IsGlobal = isGlobal,
            Direction = direction,
            Order = order,
        };
    }

    private static string ValueToText(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "True" : "False",
        char c => c.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        object other => ClassBinarySerializer.Serialize(in other),
    };

    /// <remarks>The element has no content, so Normal renders it self-closing.</remarks>
    public string ToXml(TagRenderMode renderMode)
    {
        var tag = new ClassTagBuilder("Property");
        tag.MergeAttribute(nameof(Name), Name)
           .MergeAttribute(nameof(Type), Type)
           .MergeAttribute(nameof(DefaultValue), DefaultValue)
           .MergeAttribute(nameof(Value), Value)
           .MergeAttribute(nameof(IsGlobal), IsGlobal ? "True" : "False")
           .MergeAttribute(nameof(Direction), Direction.ToString())
           .MergeAttribute(nameof(Order), Order.ToString(CultureInfo.InvariantCulture));
        return tag.ToString(renderMode == TagRenderMode.Normal ? TagRenderMode.SelfClosing : renderMode);
    }

    /// <summary>A runtime type and its SHERPA type name.</summary>
    public record TypeInfo(System.Type ClrType, string Name);

    public static class Types
    {
        /// <summary>
        /// The default value of a runtime type: "" for string, an empty array for arrays and <see cref="Array"/>,
        /// the zero value of a value type, a new empty instance of a class with a public parameterless constructor
        /// (ArrayList, Hashtable, DataTable, ...), and null for object, interfaces, abstract and other classes.
        /// </summary>
        public static object? GetDefaultValue(ref System.Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            if (type == typeof(string))
                return "";
            if (type == typeof(object))
                return null;
            if (type == typeof(Array))
                return Array.Empty<object>();
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType()!, new int[type.GetArrayRank()]);
            if (type.IsValueType)
                return type.ContainsGenericParameters ? null : Activator.CreateInstance(type);
            if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters || type.GetConstructor(System.Type.EmptyTypes) is null)
                return null;
            return Activator.CreateInstance(type);
        }
    }
}
