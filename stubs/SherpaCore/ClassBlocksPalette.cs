// Stand-in for SHERPA's core (the host designer): the toolbox of blocks, loaded from the toolbox data file.
using System.Text.Json;
using System.Text.Json.Serialization;
using SherpaCore.Models;

namespace SherpaCore;

/// <summary>The blocks a diagram can use, read from a JSON toolbox file (an array of <see cref="ToolboxItemSettings"/>).</summary>
public class ClassBlocksPalette
{
    private const string ToolboxFileName = "SherpaToolbox.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IReadOnlyList<ToolboxItemSettings> _items;
    private readonly Dictionary<string, ToolboxItemSettings> _itemsByName;

    /// <summary>The toolbox file shipped beside this assembly.</summary>
    public static string DefaultToolboxFilePath { get; } = Path.Combine(AppContext.BaseDirectory, ToolboxFileName);

    public ClassBlocksPalette(string toolboxFilePath)
    {
        using var stream = File.OpenRead(toolboxFilePath);
        _items = JsonSerializer.Deserialize<List<ToolboxItemSettings>>(stream, JsonOptions)
                 ?? throw new InvalidDataException($"The toolbox file '{toolboxFilePath}' holds no blocks.");
        _itemsByName = _items.ToDictionary(item => item.InternalName);
    }

    /// <summary>
    /// Calls <paramref name="create"/> for each block that has a ChatGPT function, ordered by palette group
    /// (ChatGPTPalettePrefix, ordinal), then by file order. The second argument is the derived block
    /// (a block built on another); this toolbox has none, so it is always null.
    /// </summary>
    public IEnumerable<T> GetFuncs<T>(Func<ToolboxItemSettings, ToolboxItemSettings?, T> create)
    {
        return _items.Where(item => item.ChatGPTFuncName != null)
                     .OrderBy(item => item.ChatGPTPalettePrefix, StringComparer.Ordinal)
                     .Select(item => create(item, null))
                     .ToList();
    }

    /// <summary>The toolbox block with this internal name, or null.</summary>
    internal ToolboxItemSettings? FindItem(string internalName) => _itemsByName.GetValueOrDefault(internalName);
}
