using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PowerShellCnv.Business.Models;

[JsonConverter(typeof(StringEnumConverter))]
public enum ProcessArgumentDirectionEm
{
    In,
    Out,
}

/// <summary>
/// An argument of a called process (the ProcessContainer block's ProcessArguments).
/// </summary>
public record ProcessArgument(string Name, ProcessArgumentDirectionEm Direction, string ClrType, string Value);
