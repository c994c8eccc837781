// Stand-in for SHERPA's core (the host designer): a block offered to ChatGPT as a PowerShell function.
using System.Text.RegularExpressions;
using SherpaCoreBase.Models;

namespace SherpaCore.Models;

/// <summary>One argument of a ChatGPT function and the block property it fills.</summary>
/// <param name="FuncArgName">The argument's name in the function.</param>
/// <param name="PropertyName">The block property it fills.</param>
/// <param name="FuncArgGptRx">Other parameter names ChatGPT uses for it, if any.</param>
/// <param name="IsOut">ChatGPT passes it as <c>[ref]$var</c>.</param>
/// <param name="ValueType">The SHERPA value type shown in the prototype.</param>
public record GptFuncArgument(string FuncArgName, string PropertyName, Regex? FuncArgGptRx, PropertyTypeEm Type, bool IsOut, string ValueType);

/// <summary>A block offered to ChatGPT as a function.</summary>
public class GptFunc
{
    private readonly IEnumerable<GptFuncArgument>? _allArguments;

    public GptFunc(in string funcName, IEnumerable<GptFuncArgument> arguments, string internalName, string palettePrefix, bool isDerived)
    {
        FuncName = funcName;
        Arguments = arguments;
        InternalName = internalName;
        PalettePrefix = palettePrefix;
        IsDerived = isDerived;
    }

    public string FuncName { get; }
    /// <summary>The arguments of the prototype, in order.</summary>
    public IEnumerable<GptFuncArgument> Arguments { get; }
    /// <summary>Every argument the function accepts by name; <see cref="Arguments"/> unless set.</summary>
    public IEnumerable<GptFuncArgument> AllArguments
    {
        get => _allArguments ?? Arguments;
        init => _allArguments = value;
    }
    public string InternalName { get; }
    public string PalettePrefix { get; }
    public bool IsDerived { get; }

    /// <summary>The prototype line for the ChatGPT prompt, e.g. <c>function Files_OpenFileDialog([Text] $Title, [ref] [Text] $Result)</c>.</summary>
    public string ToText()
        => $"function {FuncName}({string.Join(", ", Arguments.Select(a => $"{(a.IsOut ? "[ref] " : "")}[{a.ValueType}] ${a.FuncArgName}"))})";
}
