/*
 * Turns a selector string into native Selector XML. A PowerShell-quoted literal is first unquoted.
 * Text that is not XML, or that is already a single <Selector> element, comes back unchanged. Flat
 * fragments of supported tags, optionally inside one <uipath> wrapper, go to
 * ClassSelectorConverter, and its output is checked before it is returned. Unusable fragments or
 * converter output throw ArgumentException with an INVALID_SELECTOR_FORMAT message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Web;
using System.Xml.Linq;
using DiagramDesigner;

namespace PowerShellCnv.Business;

internal static class ClassSelectorNormalization
{
    internal static string Normalize(string value)
    {
        value = value ?? "";
        var trimmed = value.Trim();
        if (trimmed.StartsWith("\"") || trimmed.StartsWith("'"))
        {
            // The PowerShell tokenizer unquotes the literal, e.g. '<wnd app="a"/>' becomes <wnd
            // app="a"/>; parse errors, or anything other than exactly one string token, return the
            // input untouched.
            var tokens = PSParser.Tokenize(trimmed, out Collection<PSParseError> errors);
            if (errors.Count != 0 || tokens.Count != 1 || tokens[0].Type != PSTokenType.String)
            {
                return value;
            }
            trimmed = tokens[0].Content;
        }
        // Early returns give back the original value, not the trimmed or unquoted text.
        if (!trimmed.TrimStart().StartsWith("<"))
        {
            return value;
        }
        // The <input> wrapper lets several sibling fragments parse as one document; malformed
        // markup makes XElement.Parse throw.
        var input = XElement.Parse("<input>" + trimmed + "</input>");
        var nodes = input.Elements().ToArray();
        if (nodes.Length == 1 && nodes[0].Name == "Selector")
        {
            return value;
        }
        if (nodes.Length == 1 && nodes[0].Name == "uipath")
        {
            nodes = nodes[0].Elements().ToArray();
        }
        var supported = new[] { "wnd", "ctrl", "uia", "btn", "txt", "nav", "java", "html", "webctrl" };
        // Each fragment must be a leaf element with a supported tag, so an empty list or any
        // nested child is rejected.
        if (nodes.Length == 0 || nodes.Any(node => !supported.Contains(node.Name.ToString()) || node.HasElements))
        {
            throw new ArgumentException("INVALID_SELECTOR_FORMAT: expected native Selector XML or supported UiPath selector fragments");
        }
        foreach (var node in nodes)
        {
            if (string.Equals((string)node.Attribute("role"), "button", StringComparison.OrdinalIgnoreCase))
            {
                node.SetAttributeValue("role", "push button");
            }
        }
        var native = new ClassSelectorConverter().Convert(string.Concat(nodes.Select(node => node.ToString(SaveOptions.DisableFormatting))));
        var selector = string.IsNullOrWhiteSpace(native) ? null : XElement.Parse(native);
        // Output is usable only if it is a Selector with at least one UIElement or CSSElement
        // child and no UIElement named "Error in the selector".
        if (selector == null ||
            selector.Name != "Selector" ||
            !selector.Elements().Any(node => node.Name == "UIElement" || node.Name == "CSSElement") ||
            selector.Elements("UIElement").Any(node => (string)node.Attribute("Name") == "Error in the selector"))
        {
            throw new ArgumentException("INVALID_SELECTOR_FORMAT: UiPath conversion produced no usable native control selector");
        }
        return selector.ToString(SaveOptions.DisableFormatting);
    }
}
