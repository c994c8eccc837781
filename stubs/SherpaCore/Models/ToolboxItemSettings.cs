// Stand-in for SHERPA's core (the host designer): one block of the toolbox, as read from the toolbox data file.
using SherpaCoreBase.Models;

namespace SherpaCore.Models;

/// <summary>A block of the toolbox: its look, its out connectors, its properties and, if any, its ChatGPT function.</summary>
public class ToolboxItemSettings
{
    public string InternalName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>An explicit function prototype name, if the block has one.</summary>
    public string? ProtoName { get; init; }
    /// <summary>The block's function name in the ChatGPT prompt (e.g. "Files_OpenFileDialog"); null = not offered to ChatGPT.</summary>
    public string? ChatGPTFuncName { get; init; }
    /// <summary>The palette group of the block's ChatGPT function (e.g. "Files").</summary>
    public string ChatGPTPalettePrefix { get; init; } = "";
    public int Width { get; init; } = 160;
    public int Height { get; init; } = 60;
    /// <summary>Names of the block's OUT connectors (e.g. "Next", "Error").</summary>
    public IReadOnlyList<string> Connectors { get; init; } = [];
    public IReadOnlyList<ToolboxPropertySettings> Properties { get; init; } = [];
}

/// <summary>A property of a toolbox block and, if offered to ChatGPT, the function argument it is.</summary>
public class ToolboxPropertySettings
{
    public string Name { get; init; } = "";
    public PropertyTypeEm Type { get; init; } = PropertyTypeEm.Text;
    public string DefaultValue { get; init; } = "";
    /// <summary>The argument's name in the ChatGPT function; null = not offered to ChatGPT.</summary>
    public string? ChatGPTArgName { get; init; }
    /// <summary>A regex (matched case-insensitively) of other parameter names ChatGPT uses for this argument.</summary>
    public string? ChatGPTArgRegex { get; init; }
    /// <summary>An out argument: ChatGPT passes it as <c>[ref]$var</c>.</summary>
    public bool IsOut { get; init; }
    /// <summary>The SHERPA value type shown in the prototype (e.g. "Text", "Number", "Logical", "List_of_Objects").</summary>
    public string ValueType { get; init; } = "";
}
