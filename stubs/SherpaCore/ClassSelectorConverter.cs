// Stand-in for SHERPA's core (the host designer): converts UiPath selectors to SHERPA's native selector XML.
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DiagramDesigner;

/// <summary>
/// Converts UiPath selector fragments (e.g. <c>&lt;wnd app='notepad.exe' title='*Notepad' /&gt;&lt;ctrl name='OK' role='push button' /&gt;</c>)
/// to SHERPA's native <c>&lt;Selector&gt;</c>: a <c>UIElement</c> per window/control fragment and a <c>CSSElement</c> per web fragment.
/// A fragment that gives nothing usable becomes <c>&lt;UIElement Name="Error in the selector" /&gt;</c>.
/// </summary>
public class ClassSelectorConverter
{
    private const string ErrorName = "Error in the selector";

    private static readonly HashSet<string> UiTags = ["wnd", "ctrl", "uia", "btn", "txt", "java", "html"];

    /// <summary>UiPath attribute → UIElement attribute; when several give the same target, the first listed wins.</summary>
    private static readonly (string From, string To)[] UiAttributes =
    [
        ("app", "ProcessName"),
        ("cls", "ClassName"),
        ("title", "Name"),
        ("name", "Name"),
        ("aaname", "Name"),
        ("role", "ControlType"),
        ("automationid", "AutomationId"),
        ("id", "AutomationId"),
        ("idx", "Index"),
    ];

    /// <summary>webctrl attributes written as CSS attribute selectors.</summary>
    private static readonly string[] CssAttributes = ["name", "type", "href", "src", "title"];

    private static readonly Regex CssIdentifier = new(@"^-?[A-Za-z_][A-Za-z0-9_-]*$");

    public string Convert(string fragments)
    {
        var selector = new XElement("Selector");
        XElement input;
        try
        {
            input = XElement.Parse("<fragments>" + (fragments ?? "") + "</fragments>");
        }
        catch (XmlException)
        {
            selector.Add(ErrorElement());
            return selector.ToString(SaveOptions.DisableFormatting);
        }
        foreach (var node in input.Nodes())
        {
            if (node is XElement fragment)
                selector.Add(ConvertFragment(fragment));
            else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                selector.Add(ErrorElement());
        }
        return selector.ToString(SaveOptions.DisableFormatting);
    }

    private static XElement ConvertFragment(XElement fragment)
    {
        if (fragment.HasElements)
            return ErrorElement();
        var tag = fragment.Name.LocalName.ToLowerInvariant();
        var attributes = fragment.Attributes()
                                 .GroupBy(a => a.Name.LocalName.ToLowerInvariant())
                                 .ToDictionary(g => g.Key, g => g.First().Value);
        XElement? result = tag switch
        {
            "webctrl" => ConvertWebControl(attributes),
            "nav" => ConvertNavigation(attributes),
            _ when UiTags.Contains(tag) => ConvertUiElement(attributes),
            _ => null,
        };
        return result ?? ErrorElement();
    }

    private static XElement? ConvertUiElement(IReadOnlyDictionary<string, string> attributes)
    {
        var element = new XElement("UIElement");
        foreach (var (from, to) in UiAttributes)
        {
            if (element.Attribute(to) == null && attributes.TryGetValue(from, out var value) && value.Length > 0)
                element.SetAttributeValue(to, value);
        }
        return element.HasAttributes ? element : null;
    }

    /// <summary>A CSS selector from tag/id/class and a few attributes (or UiPath's own css-selector), plus Text (aaname) and Index (idx).</summary>
    private static XElement? ConvertWebControl(IReadOnlyDictionary<string, string> attributes)
    {
        string css;
        if (attributes.TryGetValue("css-selector", out var given) && !string.IsNullOrWhiteSpace(given))
        {
            css = given.Trim();
        }
        else
        {
            var sb = new StringBuilder();
            if (attributes.TryGetValue("tag", out var tag) && CssIdentifier.IsMatch(tag))
                sb.Append(tag.ToLowerInvariant());
            if (attributes.TryGetValue("id", out var id) && id.Length > 0)
                sb.Append(CssIdentifier.IsMatch(id) ? "#" + id : AttributeMatcher("id", id));
            if (attributes.TryGetValue("class", out var classes) && classes.Length > 0)
            {
                var names = classes.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                sb.Append(names.All(CssIdentifier.IsMatch)
                          ? string.Concat(names.Select(n => "." + n))
                          : AttributeMatcher("class", classes));
            }
            foreach (var name in CssAttributes)
            {
                if (attributes.TryGetValue(name, out var value))
                    sb.Append(AttributeMatcher(name, value));
            }
            css = sb.ToString();
        }
        if (css.Length == 0)
            return null;
        var element = new XElement("CSSElement", new XAttribute("Selector", css));
        if (attributes.TryGetValue("aaname", out var text) && text.Length > 0)
            element.SetAttributeValue("Text", text);
        if (attributes.TryGetValue("idx", out var index) && index.Length > 0)
            element.SetAttributeValue("Index", index);
        return element;
    }

    /// <summary><c>&lt;nav up='N' /&gt;</c>: go N levels up from the previous web element.</summary>
    private static XElement? ConvertNavigation(IReadOnlyDictionary<string, string> attributes)
        => attributes.TryGetValue("up", out var up) && int.TryParse(up, out var levels) && levels > 0
            ? new XElement("CSSElement", new XAttribute("Up", levels))
            : null;

    /// <summary>
    /// A CSS attribute selector for a UiPath value, whose '*' wildcards become a presence, prefix, suffix or
    /// substring match; "" when the value cannot be written so (empty, or a '*' inside). '?' is taken literally.
    /// </summary>
    private static string AttributeMatcher(string name, string value)
    {
        if (value.Length == 0)
            return "";
        if (value.Trim('*').Length == 0)
            return $"[{name}]";
        var core = value.Trim('*');
        if (core.Contains('*'))
            return "";
        var op = (value.StartsWith('*'), value.EndsWith('*')) switch
        {
            (false, false) => "=",
            (false, true) => "^=",
            (true, false) => "$=",
            (true, true) => "*=",
        };
        return $"[{name}{op}'{core.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\a ")}']";
    }

    private static XElement ErrorElement() => new("UIElement", new XAttribute("Name", ErrorName));
}
