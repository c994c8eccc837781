using SherpaCore;
using SherpaCore.Models;

namespace PowerShellCnv.Business.Models;

/// <summary>
/// Placeholder of a goto: ClassLinker joins what leads to it to its label, or replaces it by an abort.
/// </summary>
internal class GotoDesignerItem : DesignerItem
{
    public GotoDesignerItem(in string labelName, string? source, ClassBlocksPalette palette)
        : base(palette, "PointConnector")
    {
        LabelName = labelName;
        Content.DisplayName = source ?? labelName;
    }

    public string LabelName { get; }
    public bool IsAbort { get; private set; }

    public interface IFriendToSetIsAbort
    {
        protected static void setIsAbort(GotoDesignerItem item) => item.IsAbort = true;
    }
}

/// <summary>
/// Placeholder of a label: ClassLinker removes it, joining what leads to it to what follows it.
/// </summary>
internal class LabelDesignerItem : DesignerItem
{
    public LabelDesignerItem(in string labelName, string? source, ClassBlocksPalette palette)
        : base(palette, "PointConnector")
    {
        LabelName = labelName;
        Content.DisplayName = source ?? labelName;
    }

    public string LabelName { get; }
}
