// Stand-in for SHERPA's core (the host designer): builds one XML element as text.
using System.Text;
using System.Xml;

namespace SherpaCore;

/// <summary>Builds the text of one XML element: its attributes and raw inner XML.</summary>
public class ClassTagBuilder
{
    private readonly string _tagName;
    private readonly List<KeyValuePair<string, string>> _attributes = new();
    private string _innerHtml = "";

    public ClassTagBuilder(string tagName)
    {
        _tagName = XmlConvert.VerifyName(tagName);
    }

    /// <summary>Raw (already escaped) inner XML.</summary>
    public string InnerHtml
    {
        get => _innerHtml;
        set => _innerHtml = value ?? "";
    }

    /// <summary>Sets an attribute (replacing one of the same name); the value is escaped when rendered.</summary>
    internal ClassTagBuilder MergeAttribute(string name, string? value)
    {
        XmlConvert.VerifyName(name);
        var pair = new KeyValuePair<string, string>(name, value ?? "");
        var index = _attributes.FindIndex(a => a.Key == name);
        if (index >= 0)
            _attributes[index] = pair;
        else
            _attributes.Add(pair);
        return this;
    }

    public string ToString(TagRenderMode renderMode)
    {
        if (renderMode == TagRenderMode.EndTag)
            return $"</{_tagName}>";
        var sb = new StringBuilder("<").Append(_tagName);
        foreach (var (name, value) in _attributes)
            sb.Append(' ').Append(name).Append("=\"").Append(ClassXmlHelper.Escape(value, inAttribute: true)).Append('"');
        return renderMode switch
        {
            TagRenderMode.StartTag => sb.Append('>').ToString(),
            TagRenderMode.SelfClosing => sb.Append(" />").ToString(),
            _ => sb.Append('>').Append(_innerHtml).Append("</").Append(_tagName).Append('>').ToString(),
        };
    }

    public override string ToString() => ToString(TagRenderMode.Normal);
}
