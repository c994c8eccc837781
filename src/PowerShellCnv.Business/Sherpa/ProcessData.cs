/*
 * Builds one process diagram from a conversion result and serializes it to XML. CreateFrom
 * collects designer items in order: the Start block, each non-null HeadItem visited in the result,
 * then the ReturnOrStop block. It then turns the context's variables into diagram properties and
 * drops connections whose source or sink item is absent, logging each as a warning. ToXml writes a
 * Root element holding DesignerItems, Connections and Properties. ClassFriendToLinker gives
 * derived classes access to the private item and connection lists.
 */
using Helpers;
using PowerShellCnv.Business.ConvertRules;
using PowerShellCnv.Business.Models;
using SherpaCore;
using SherpaCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerShellCnv.Business.Sherpa;

public class ProcessData : IXmlable
{
    private readonly List<DesignerItem> _DesignerItems = new();
    private readonly ConnectionsList _Connections = new();
    private readonly IList<DiagramProperty> _Properties = new List<DiagramProperty>();
    internal IEnumerable<DesignerItem> DesignerItems => _DesignerItems;
    internal IEnumerable<Connection> Connections => _Connections;
    internal IEnumerable<DiagramProperty> Properties => _Properties;
    internal string ProcessName { get; }
    internal RuleConvertResult Start { get; }
    internal RuleConvertResult Stop { get; }
    private ProcessData(in string processName, in RuleConvertResult start, in RuleConvertResult stop)
    {
        ProcessName = processName;
        Start = start;
        Stop = stop;
    }
    internal static ProcessData CreateFrom(in RuleConvertResult convertResult, ClassConvertContext contex, in string processName)
    {
        var p = new ProcessData(processName,
                                new RuleConvertResult() { HeadItem = DesignerItem.Create(contex.BlocksPalette, "Start") },
                                new RuleConvertResult() { HeadItem = DesignerItem.Create(contex.BlocksPalette, "ReturnOrStop") });
        p._DesignerItems.Add(p.Start.HeadItem);
        // A null HeadItem is logged and left out rather than added as a null entry.
        convertResult.VisitAll(r =>
        {
            if (r.HeadItem == null)
            {
                contex.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"Detected RuleConvertResult ({r.GetType().Name}) with null HeadItem.", "");
            }
            else
            {
                p._DesignerItems.Add(r.HeadItem);
            }
        });
        p._DesignerItems.Add(p.Stop.HeadItem);

        foreach (var item in contex.SherpaVaribles)
        {
            contex.Cancellation.Check();
            // A variable without a declared type name becomes an Object property; otherwise the
            // declared name is used in the TypeInfo and, via the with expression below, as Type.
            var type_info = item.DeclaredTypeName == null ? new DiagramProperty.TypeInfo(typeof(object), "Object") :
                                                            new DiagramProperty.TypeInfo(item.Type, item.DeclaredTypeName);
            // Every variable becomes an input property with order 40000 and keeps its IsGlobal
            // flag.
            var par = DiagramProperty.Create(item.Name,
                                             item.Value,
                                             type_info,
                                             isGlobal: item.IsGlobal,
                                             direction: ParamDirectionEm.In,
                                             order: 40000);
            if (item.DeclaredTypeName  != null) 
                par = par with { Type = item.DeclaredTypeName };
            if (item.DeclaredTypeName == "Text")
            {
                // Text values become a quoted literal with inner quotes doubled, e.g. say "hi"
                // becomes "say ""hi""", and null becomes ""; that string is serialized and used as
                // both default and current value.
                var s0 = "\"" + (item.Value?.ToString() ?? "").Replace("\"", "\"\"") + "\"";
                object o = s0;
                var s = ClassBinarySerializer.Serialize(in o);
                par = par with { DefaultValue = s, Value = s };
            }
            // A non-null Object value is serialized as is; a null one keeps the Value passed to
            // DiagramProperty.Create.
            if (item.DeclaredTypeName == "Object" && item.Value != null)
            {
                object o = item.Value;
                var s = ClassBinarySerializer.Serialize(in o);
                par = par with { DefaultValue = s, Value = s };
            }
            p._Properties.Add(par);
        }
        // Invalid connections are gathered first and removed after the loop, since removing from
        // the list while enumerating it would throw InvalidOperationException.
        var invalid_connetions = new HashSet<Connection>();
        foreach (var conn in p.Connections)
        {
            contex.Cancellation.Check();
            // Endpoints are matched by ID against all collected items, Start and ReturnOrStop
            // included.
            var source_item = p.DesignerItems.FirstOrDefault(i => i.ID == conn.SourceID);
            var sink_item = p.DesignerItems.FirstOrDefault(i => i.ID == conn.SinkID);
            if (source_item == null || sink_item == null)
            {
                invalid_connetions.Add(conn);
                var s0 = conn.SourceID.ToString();
                var s1 = conn.SinkID.ToString();
                contex.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"Removed invalid connection {conn.SourceConnectorName}(\"{s0}\"-{(source_item == null ? "absent item!!!" : source_item.Content.InternalName)}) --> {conn.SinkConnectorName}(\"{s1}\"-{(sink_item == null ? "absent item!!!" : sink_item.Content.InternalName)}) in the \"{p.ProcessName}\" process.", "");
            }
        }
        foreach (var conn in invalid_connetions)
        {
            p._Connections.Remove(conn);
        }
        return p;
    }
    public string ToXml(TagRenderMode renderMode = TagRenderMode.Normal)
    {
        // DesignerItems
        var items_tag = new ClassTagBuilder($"{nameof(DesignerItems)}");
        foreach (var item in DesignerItems)
        {
            items_tag.InnerHtml += item.ToXml(TagRenderMode.Normal);
        }
        var result = new ClassTagBuilder("Root")
        {
            InnerHtml = items_tag.ToString(TagRenderMode.Normal),
        };
        // Connections
        var connections_tag = new ClassTagBuilder($"{nameof(Connections)}");
        foreach (var conn in Connections)
        {
            connections_tag.InnerHtml += conn.ToXml(TagRenderMode.Normal);
        }
        // Connections and Properties fall back to self-closing tags when empty, while
        // DesignerItems always uses Normal mode.
        result.InnerHtml += connections_tag.ToString(Connections.Count() > 0 ? TagRenderMode.Normal : TagRenderMode.SelfClosing);
        // Properties        
        var properties_tag = new ClassTagBuilder($"{nameof(Properties)}");
        foreach (var prop in _Properties)
        {
            properties_tag.InnerHtml += prop.ToXml(TagRenderMode.SelfClosing);
        }
        result.InnerHtml += properties_tag.ToString(_Properties.Count > 0 ? TagRenderMode.Normal : TagRenderMode.SelfClosing);
        // The XML declaration is prepended after the root markup passes through
        // ClassXmlHelper.XmlIdent.
        return @$"<?xml version=""1.0"" encoding=""utf-8""?>{Environment.NewLine}{ClassXmlHelper.XmlIdent(result.ToString(renderMode))}";
    }
    public class ClassFriendToLinker
    {
        /// <summary>
        /// Being nested in ProcessData lets these protected static accessors reach the private
        /// lists, but only from classes derived from ClassFriendToLinker.
        /// </summary>
        protected static ConnectionsList get_Connections(in ProcessData page) => page._Connections;
        protected static IList<DesignerItem> get_DesignerItems(in ProcessData page) => page._DesignerItems;
    }
    public class ConnectionsList : List<Connection>
    {
        /// <summary>
        /// The new Add is internal and hides List&lt;Connection&gt;.Add only for calls made through
        /// a ConnectionsList reference.
        /// </summary>
        internal new void Add(Connection c) => base.Add(c);
    }
}
