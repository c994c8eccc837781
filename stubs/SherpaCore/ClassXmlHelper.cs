// Stand-in for SHERPA's core (the host designer): XML text helpers.
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SherpaCore;

public static class ClassXmlHelper
{
    /// <summary>Returns the same XML element, indented.</summary>
    /// <remarks>Whitespace between elements is layout and is redone; whitespace that is an element's whole text is a value and is kept.</remarks>
    public static string XmlIdent(string xml)
    {
        var root = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
        var layout = root.DescendantNodes()
                         .OfType<XText>()
                         .Where(t => t is not XCData && string.IsNullOrWhiteSpace(t.Value) && t.Parent!.Elements().Any())
                         .ToList();
        foreach (var text in layout)
            text.Remove();
        return root.ToString();
    }

    /// <summary>Escapes text for element content or a double-quoted attribute; characters XML cannot hold become U+FFFD.</summary>
    internal static string Escape(string? text, bool inAttribute)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"' when inAttribute: sb.Append("&quot;"); break;
                case '\r': sb.Append("&#xD;"); break;
                case '\n' when inAttribute: sb.Append("&#xA;"); break;
                case '\t' when inAttribute: sb.Append("&#x9;"); break;
                default:
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append(c).Append(text[++i]);
                    }
                    else
                    {
                        sb.Append(XmlConvert.IsXmlChar(c) ? c : '\uFFFD');
                    }
                    break;
            }
        }
        return sb.ToString();
    }
}
