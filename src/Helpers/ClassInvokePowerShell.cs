using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;

namespace Helpers;

/// <summary>Evaluates constant PowerShell expressions without running commands or reading variables.</summary>
public static class ClassInvokePowerShell
{
    private static readonly Type[] SafeTypes =
        [typeof(string), typeof(char), typeof(bool), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(object)];

    /// <summary>The value PowerShell computes for a constant expression such as "1 + 2" or "@(1, 2)", else null.</summary>
    public static object? GetVarValue(string expression)
    {
        if (!IsConstantExpression(expression)) return null;
        try
        {
            var state = InitialSessionState.Create(); // no commands, providers or variables at all
            state.LanguageMode = PSLanguageMode.ConstrainedLanguage;
            using var powerShell = PowerShell.Create(state);
            // ",(...)" keeps a one-item array from being unwrapped; the line break keeps a trailing comment out of the parens.
            var results = powerShell.AddScript(",(" + expression + "\n)").Invoke();
            if (powerShell.HadErrors || results.Count != 1) return null;
            return results[0]?.BaseObject;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsConstantExpression(string expression)
    {
        var script = Parser.ParseInput(expression, out _, out var errors);
        if (errors.Length > 0
            || script.ParamBlock != null || script.BeginBlock != null || script.ProcessBlock != null
            || script.DynamicParamBlock != null || script.CleanBlock != null
            || script.UsingStatements.Count > 0 || script.ScriptRequirements != null
            || script.EndBlock is not { Statements.Count: 1, Traps: null } end
            || end.Statements[0] is not PipelineAst { PipelineElements: [CommandExpressionAst { Redirections.Count: 0 }] })
            return false;
        return !script.FindAll(ast => !IsAllowed(ast), true).Any();
    }

    private static bool IsAllowed(Ast ast) => ast switch
    {
        CommandAst or MemberExpressionAst or ScriptBlockExpressionAst or UsingExpressionAst => false,
        VariableExpressionAst variable => variable.VariablePath.UserPath.ToLowerInvariant() is "true" or "false" or "null"
                                          && !variable.Splatted,
        // Conversions may run constructors ([IO.StreamWriter]'file'), so only plain value types are allowed.
        ConvertExpressionAst convert => IsSafeType(convert.Type.TypeName),
        TypeExpressionAst type => IsSafeType(type.TypeName),
        AttributedExpressionAst => false,
        _ => true,
    };

    private static bool IsSafeType(ITypeName typeName)
    {
        var type = typeName.GetReflectionType();
        while (type is { IsArray: true }) type = type.GetElementType();
        return type != null && (type.IsPrimitive || SafeTypes.Contains(type));
    }
}
