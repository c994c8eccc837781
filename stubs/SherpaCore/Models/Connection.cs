// Stand-in for SHERPA's core (the host designer): a link between two placed blocks.
namespace SherpaCore.Models;

/// <summary>A link from an out connector of one item to an in connector of another.</summary>
public record Connection(Guid SourceID, Guid SinkID, string SourceConnectorName, string SinkConnectorName) : IXmlable
{
    /// <remarks>The element has no content, so Normal renders it self-closing.</remarks>
    public string ToXml(TagRenderMode renderMode)
    {
        var tag = new ClassTagBuilder(nameof(Connection));
        tag.MergeAttribute(nameof(SourceID), SourceID.ToString())
           .MergeAttribute(nameof(SinkID), SinkID.ToString())
           .MergeAttribute(nameof(SourceConnectorName), SourceConnectorName)
           .MergeAttribute(nameof(SinkConnectorName), SinkConnectorName);
        return tag.ToString(renderMode == TagRenderMode.Normal ? TagRenderMode.SelfClosing : renderMode);
    }
}
