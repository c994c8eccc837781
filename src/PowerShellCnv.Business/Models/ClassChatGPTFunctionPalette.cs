/*
 * Exposes the blocks palette's functions as ChatGPTFunction objects keyed by FuncName, built
 * lazily on first access, and renders them as one text block grouped by palette prefix.
 */
using SherpaCore;
using SherpaCore.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace PowerShellCnv.Business.Models;

public partial class ClassChatGPTFunctionPalette
{
    private readonly Lazy<IReadOnlyDictionary<string, ChatGPTFunction>> _FunctionsDic;
    public ClassChatGPTFunctionPalette(ClassBlocksPalette blocksPalette)
    {
        // The dictionary is built only on the first read; a duplicate FuncName makes ToDictionary
        // throw at that point.
        _FunctionsDic = new(() => InitDic(blocksPalette));
    }
    public IReadOnlyDictionary<string, ChatGPTFunction> FunctionsDic => _FunctionsDic.Value;
    /// <summary>
    /// Returns null for an unknown key instead of throwing.
    /// </summary>
    public ChatGPTFunction? this[string key] => _FunctionsDic.Value.GetValueOrDefault(key);
    private static IReadOnlyDictionary<string, ChatGPTFunction> InitDic(in ClassBlocksPalette blocksPalette)
    {
        var function_items = blocksPalette.GetFuncs((item, derivedItem) => ChatGPTFunction.CreateFrom(item, derivedItem));
        return new ReadOnlyDictionary<string, ChatGPTFunction>(function_items.ToDictionary(x => x.FuncName, x => x));
    }
    public string CreateFuncsAsText()
    {
        var sb = new StringBuilder();
        string palettePrefix = "";
        foreach (var func in FunctionsDic.Values)
        {
            // A blank line is added whenever the prefix differs from the previous function's,
            // except before the first output; functions sharing a prefix form one group only when
            // enumerated next to each other.
            if (func.PalettePrefix != palettePrefix)
            {
                if (sb.Length > 0)
                    sb.AppendLine();
                palettePrefix = func.PalettePrefix;
            }
            sb.Append(func.ToText()).AppendLine();
        }
        return sb.ToString().TrimEnd();
    }
}
