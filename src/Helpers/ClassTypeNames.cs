namespace Helpers;

public static class ClassTypeNames
{
    /// <summary>The type's C#-like name without the generic arity suffix, e.g. "IfConvertResult", "List&lt;Int32&gt;", "Int32[]".</summary>
    public static string GetName(Type type)
    {
        if (type.IsArray)
            return GetName(type.GetElementType()!) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
        if (!type.IsGenericType)
            return type.Name;
        var name = type.Name;
        int tick = name.IndexOf('`');
        if (tick >= 0) name = name[..tick];
        return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetName)) + ">";
    }
}
