// Stand-in for SHERPA's core (the host designer): stores a variable's value together with its type.
using System.Security;
using Newtonsoft.Json;

namespace SherpaCore;

/// <summary>
/// Turns a value into a string that holds the value and its type. BinaryFormatter is gone from .NET,
/// so this writes JSON: <c>{"Type":"System.Collections.Hashtable","Value":{...}}</c>.
/// </summary>
public static class ClassBinarySerializer
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Formatting = Formatting.None,
    };

    /// <remarks>A <see cref="SecureString"/> keeps only its type: its secret is never written (Value is null).</remarks>
    public static string Serialize(in object value)
    {
        object? shown = value is SecureString ? null : value;
        return JsonConvert.SerializeObject(new { Type = value?.GetType().FullName, Value = shown }, Settings);
    }
}
