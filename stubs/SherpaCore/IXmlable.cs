// Stand-in for SHERPA's core (the host designer): XML rendering contract.
namespace SherpaCore;

/// <summary>Which part of an element to render.</summary>
public enum TagRenderMode
{
    Normal,
    StartTag,
    EndTag,
    SelfClosing,
}

/// <summary>Something that writes itself as a diagram XML element.</summary>
public interface IXmlable
{
    string ToXml(TagRenderMode renderMode);
}
