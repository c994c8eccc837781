using PowerShellParser.Common;

namespace PowerShellCnv.Business.ConvertRules;

internal record ForEachConvertResult : LoopConvertResult
{
    public override string OutIterationConnection => "Item";
}
internal record ForEachRowConvertResult : LoopConvertResult
{
    public override string OutIterationConnection => "Row";
}
internal record ContinueConvertResult : RuleConvertResult;
internal record BreakConvertResult : RuleConvertResult;
internal record ToDoConvertResult : ContainerConvertResult
{
    /// <summary>
    /// Builds an InvokeExpression block that carries the node's original source in Expression1, so
    /// unconverted code stays visible on the diagram; a null source becomes an empty string. The
    /// status argument, Unconverted by default, overrides the one set by the constructor because
    /// the object initializer runs after it.
    /// </summary>
    public static ToDoConvertResult Create(in Node node, in ClassConvertContext contex, in string displayName = "Unconverted code", in ConvertStatusEm status = ConvertStatusEm.Unconverted)
    {
        var item = SherpaCore.Models.DesignerItem.Create(contex.BlocksPalette, "InvokeExpression");
        item.Content.DisplayName = displayName;
        item.Content.Properties["Expression1"].Value = node.OriginalSource ?? "";
        return new ToDoConvertResult(in node) { HeadItem = item, Status = status, };
    }
    private ToDoConvertResult(in Node node)
    {
        Node = node;
        Status = ConvertStatusEm.Unconverted;
    }

    internal Node Node { get; }
    internal override SherpaCore.Models.DesignerItem? HeadItem { get; init; }

    /// <summary>
    /// Pre-order walk: the action sees this result first, then each child in _Results order, and
    /// each child recurses through its own VisitAll.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action)
    {
        action(this);
        _Results.ForEach(r => r.VisitAll(action));
    }
    /// <summary>
    /// Stops at the first match: if the predicate accepts this result, the children are never
    /// searched.
    /// </summary>
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate)
        => predicate(this)
        || visitAllSearch(predicate, _Results);
}

/// <summary>
/// Конвертация присвоения
/// </summary>
internal class ClassAssignmentRule : ClassNodeRule<Assignment>
{
    protected override RuleConvertResult _convert(in Assignment node, in ClassConvertContext context)
    {
        return convertAssignmentsAndExpressions(node, context);
    }
}
internal class ClassBreakRule : ClassNodeRule<Break>
{
    protected override RuleConvertResult _convert(in Break node, in ClassConvertContext context)
    {
        // The result carries only a blank head item; the BreakConvertResult type is what tells it
        // apart from a continue.
        return new BreakConvertResult { HeadItem = SherpaCore.Models.DesignerItem.CreateBlank(), };
    }
}
internal class ClassContinueRule : ClassNodeRule<Continue>
{
    protected override RuleConvertResult _convert(in Continue node, in ClassConvertContext context)
    {
        return new ContinueConvertResult { HeadItem = SherpaCore.Models.DesignerItem.CreateBlank(), };
    }
}
/// <summary>
/// Конвертация вызывова функции и выражения в блок Invocation
/// </summary>
internal abstract class ClassInvocationRuleBase<T> : ClassNodeRule<T> where T : Node
{
    /// <summary>
    /// Every subclass below shares this body, so invocations, pipelines, parenthesized, unary and
    /// binary expressions all go through the same conversion as assignments.
    /// </summary>
    protected override RuleConvertResult _convert(in T node, in ClassConvertContext context)
    {
        return convertAssignmentsAndExpressions(node, context);
    }
}
internal class ClassInvocationRule : ClassInvocationRuleBase<Invocation> { }
internal class ClassPipelineRule : ClassInvocationRuleBase<PipelineExpression> { }
internal class ClassParenthesizedExpressionRule : ClassInvocationRuleBase<ParenthesizedExpression> { }
internal class ClassPrefixUnaryExpressionRule : ClassInvocationRuleBase<PrefixUnaryExpression> { }
internal class ClassPostfixUnaryExpressionRule : ClassInvocationRuleBase<PostfixUnaryExpression> { }
internal class ClassBinaryExpressionRule : ClassInvocationRuleBase<BinaryExpression> { }

/// <summary>
/// Конвертация блока Throw
/// </summary>
internal class ClassThrowRule : ClassNodeRule<Throw>
{
    protected override RuleConvertResult _convert(in Throw node, in ClassConvertContext context)
    {
        // A throw becomes a FullAbort block whose ThrowException property holds the thrown
        // statement's source text, while nameof(System) sets the exception type to the literal
        // text "System".
        var item = SherpaCore.Models.DesignerItem.Create(context.BlocksPalette, BlockNameSm.FullAbort);
        item.Content.Properties[BlockPropertyNameSm.ThrowException].Value = node.Statement.OriginalSource!;
        item.Content.Properties[BlockPropertyNameSm.TypeException].Value = nameof(System);

        return new ThrowConvertResult { HeadItem = item, };
    }
}
/// <summary>
/// Конвертация объявления переменных. Если есть инициализатор, то добавляется блок присвоения
/// </summary>
internal class ClassVariableDeclarationRule : ClassNodeRule<VariableDeclaration>
{
    /// <summary>
    /// Maps a declared type name, compared case-insensitively, to the CLR type that holds the value
    /// and the diagram's variable type name. Example: "Int32" lowers to "int32" and yields (double,
    /// "Number"), so every numeric type, integer or not, is stored as double.
    /// </summary>
    private static (Type type, string sherpaVarType) ResolveType(string name)
    {
        switch (name.ToLowerInvariant())
        {
            // PowerShell [string] / [System.String]
            case "text":
            case "string":
            case "system.string":
                return (typeof(string), "Text");

            // PowerShell [int]/[double]/[float] и прочие числовые типы
            case "number":
            case "byte":
            case "sbyte":
            case "short":
            case "ushort":
            case "int":
            case "uint":
            case "long":
            case "ulong":
            case "float":
            case "single":
            case "double":
            case "int16":
            case "int32":
            case "int64":
            case "uint16":
            case "uint32":
            case "uint64":
            case "system.byte":
            case "system.sbyte":
            case "system.int16":
            case "system.int32":
            case "system.int64":
            case "system.uint16":
            case "system.uint32":
            case "system.uint64":
            case "system.single":
            case "system.double":
                return (typeof(double), "Number");

            // PowerShell [bool] / [System.Boolean]
            case "logical":
            case "bool":
            case "boolean":
            case "system.boolean":
                return (typeof(bool), "Logical");

            // PowerShell [decimal] / [System.Decimal]
            case "money":
            case "decimal":
            case "system.decimal":
                return (typeof(decimal), "Money");

            // PowerShell [datetime] / [System.DateTime]
            case "datetime":
            case "system.datetime":
                return (typeof(DateTime), "DateTime");

            // PowerShell [array] / [System.Collections.ArrayList]
            case "list":
            case "array":
            case "arraylist":
            case "system.collections.arraylist":
                return (typeof(System.Collections.ArrayList), "List");

            // PowerShell [System.Collections.Hashtable]
            case "hashtable":
            case "system.collections.hashtable":
                return (typeof(System.Collections.Hashtable), "Hashtable");

            // PowerShell [System.Collections.Generic.Dictionary[System.Object,System.Object]]
            case "dictionary":
                return (typeof(Dictionary<object, object>), "Dictionary");

            case "datatable":
            case "system.data.datatable":
                return (typeof(System.Data.DataTable), "DataTable");

            // PowerShell [SecureString] / [System.Security.SecureString]
            case "password":
            case "securestring":
            case "system.security.securestring":
                return (typeof(System.Security.SecureString), "SecureString");

            // PowerShell [object] / [PSObject], включая неявный object.
            case "object":
            case "psobject":
            case "system.object":
                return (typeof(object), "Object");

            default:
                // Names not listed are resolved through PowerShell's type lookup, so "string[]"
                // resolves to an array and yields List. IList is tested before IDictionary, so a
                // type implementing both becomes List. An unresolved name gives a null type,
                // matches no case and ends in NotSupportedException.
                var resolvedType = new System.Management.Automation.PSTypeName(name).Type;
                switch (resolvedType)
                {
                    case { IsArray: true }:
                    case not null when typeof(System.Collections.IList).IsAssignableFrom(resolvedType):
                        return (typeof(System.Collections.ArrayList), "List");
                    case not null when typeof(System.Collections.IDictionary).IsAssignableFrom(resolvedType):
                        return (typeof(Dictionary<object, object>), "Dictionary");
                    default:
                        break;
                }
                throw new NotSupportedException($"Тип объявления '[{name}]' не поддерживается переменными диаграммы.");
        }
    }

    /// <summary>
    /// Decides whether an initializer can be evaluated ahead of time. Literals and
    /// $null/$true/$false count, as do arrays, hashtables, parentheses, single-element pipelines,
    /// binary operators, unary +, -, -not, -bnot, strings with embedded expressions, and casts to
    /// primitive, string, decimal or DateTime, each only when all their parts are constant.
    /// Anything else, such as a command call or another variable, makes the whole expression
    /// non-constant.
    /// </summary>
    private static bool IsConstant(System.Management.Automation.Language.Ast ast) => ast switch
    {
        System.Management.Automation.Language.ConstantExpressionAst => true,
        System.Management.Automation.Language.VariableExpressionAst variable
            => new[] { "null", "true", "false" }
                .Contains(variable.VariablePath.UserPath, StringComparer.OrdinalIgnoreCase),
        System.Management.Automation.Language.CommandExpressionAst command => IsConstant(command.Expression),
        System.Management.Automation.Language.PipelineAst pipeline
            => pipeline.PipelineElements.Count == 1 && IsConstant(pipeline.PipelineElements[0]),
        System.Management.Automation.Language.StatementBlockAst block => block.Statements.All(IsConstant),
        System.Management.Automation.Language.ParenExpressionAst paren => IsConstant(paren.Pipeline),
        System.Management.Automation.Language.ArrayLiteralAst array => array.Elements.All(IsConstant),
        System.Management.Automation.Language.ArrayExpressionAst array => IsConstant(array.SubExpression),
        System.Management.Automation.Language.HashtableAst hashtable
            => hashtable.KeyValuePairs.All(p => IsConstant(p.Item1) && IsConstant(p.Item2)),
        System.Management.Automation.Language.BinaryExpressionAst binary
            => IsConstant(binary.Left) && IsConstant(binary.Right),
        System.Management.Automation.Language.UnaryExpressionAst unary
            => unary.TokenKind is System.Management.Automation.Language.TokenKind.Plus
                or System.Management.Automation.Language.TokenKind.Minus
                or System.Management.Automation.Language.TokenKind.Not
                or System.Management.Automation.Language.TokenKind.Bnot
               && IsConstant(unary.Child),
        System.Management.Automation.Language.ExpandableStringExpressionAst text
            => text.NestedExpressions.All(IsConstant),
        System.Management.Automation.Language.ConvertExpressionAst convert => IsConstant(convert.Child)
            && convert.Type.TypeName.GetReflectionType() is { } reflectionType
            && (reflectionType.IsPrimitive || reflectionType == typeof(string)
                || reflectionType == typeof(decimal) || reflectionType == typeof(DateTime)),
        _ => false
    };

    /// <summary>
    /// Tries to compute a constant initializer's value converted to the target type, and returns
    /// false whenever the value must be left to a run-time Assign block. A given sourceAst wins
    /// over the node's own Ast, and the text comes from its extent, falling back to the node's
    /// original source.
    /// </summary>
    private static bool TryGetInitialValue(Node initializer, Type type, out object? value, System.Management.Automation.Language.Ast? sourceAst = null)
    {
        value = null;
        var ast = sourceAst ?? initializer.Ast;
        var expression = ast?.Extent.Text ?? initializer.OriginalSource;

        // An empty array literal for a list is answered directly, before the constant check and
        // without starting PowerShell.
        if (type == typeof(System.Collections.ArrayList) && expression?.Trim() == "@()")
        {
            value = new System.Collections.ArrayList();
            return true;
        }
        if (ast is null || !IsConstant(ast))
            return false;

        try
        {
            // A fresh PowerShell instance runs the expression with errors made terminating, so a
            // failing expression raises a RuntimeException and lands in the catch below.
            using var powerShell = System.Management.Automation.PowerShell.Create();
            // Keep a one-item array wrapper. PowerShell otherwise unwraps
            // single-element array literals while evaluating `,(@('x'))`.
            var results = powerShell
                .AddScript("$ErrorActionPreference = 'Stop'; ,(" + expression + ")")
                .Invoke();
            // With the comma wrapper a whole value arrives as one result; for example, @('a','b')
            // comes back as a single object[]. More than one result or any recorded error rejects
            // the initial value.
            if (powerShell.HadErrors || results.Count > 1)
                return false;

            var raw = results.FirstOrDefault()?.BaseObject;
            // A non-string enumerable is not taken as the initial value of an Object variable.
            if (type == typeof(object) && raw is System.Collections.IEnumerable and not string)
                return false;
            // A null result still counts as a value: Object stays null, Text becomes "", and other
            // types get a default instance, e.g. 0.0 for Number or an empty ArrayList for List.
            if (raw is null)
            {
                value = type == typeof(object)
                    ? null
                    : type == typeof(string)
                        ? ""
                        : Activator.CreateInstance(type);
                return true;
            }
            // Collections are copied item by item into the containers the diagram types use, and a
            // string for a SecureString is appended character by character.
            if (type == typeof(System.Collections.ArrayList) && raw is System.Collections.IEnumerable list and not string)
            {
                var arrayList = new System.Collections.ArrayList();
                foreach (var item in list)
                    arrayList.Add(item);
                value = arrayList;
            }
            else if (type == typeof(Dictionary<object, object>) && raw is System.Collections.IDictionary dictionary)
            {
                var values = new Dictionary<object, object>();
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                    values.Add(entry.Key, entry.Value);
                value = values;
            }
            else if (type == typeof(System.Security.SecureString) && raw is string text)
            {
                var secure = new System.Security.SecureString();
                foreach (var character in text)
                    secure.AppendChar(character);
                value = secure;
            }
            else
                value = System.Management.Automation.LanguagePrimitives.ConvertTo(
                    raw, type, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (
            exception is System.Management.Automation.RuntimeException
                or ArgumentException or InvalidCastException)
        {
            return false;
        }
    }

    protected override RuleConvertResult _convert(in VariableDeclaration node, in ClassConvertContext context)
    {
        // Unsupported type names throw here, before any variable is declared.
        var (type, sherpaVarType) = ResolveType(node.Type);

        SequenceConvertResult sequence = new();
        foreach (var v in node.Variables)
        {
            (var isGlobal, var varName) = VarInfo.GetIsGlobalAndVarName(v.Name);
            object? initialValue = null;
            // An initial value is stored only when the context does not yet know the name, the
            // declaration sits directly in a named block of the top-level script block (not inside
            // a function or a nested statement block), and the right-hand side passes
            // TryGetInitialValue, which is only tried when the first two checks hold.
            bool initialValueDefined = context.FindVarible(varName) is null
                && node.Ast?.Parent is System.Management.Automation.Language.NamedBlockAst { Parent: System.Management.Automation.Language.ScriptBlockAst { Parent: null } }
                && TryGetInitialValue(
                    v.Initializer,
                    type,
                    out initialValue,
                    (node.Ast as System.Management.Automation.Language.AssignmentStatementAst)?.Right);
            context.DeclareVariable(varName, type, sherpaVarType, isGlobal,
                initialValueDefined, initialValue);

            if (initialValueDefined)
                continue;

            // Without a stored value the assignment becomes an Assign block targeting '$' plus the
            // name; a blank initializer text falls back to the assignment's right side, and
            // "$null" is used when the text is still null.
            var item = SherpaCore.Models.DesignerItem.Create(context.BlocksPalette, BlockNameSm.Assign);
            item.Content.Properties[BlockPropertyNameSm.Variable1].Value = '$' + v.Name;
            var expression = v.Initializer.OriginalSource;
            if (string.IsNullOrWhiteSpace(expression)
                && node.Ast is System.Management.Automation.Language.AssignmentStatementAst assignment)
                expression = assignment.Right.Extent.Text;
            item.Content.Properties[BlockPropertyNameSm.Expression1].Value = expression ?? "$null";

            setDisplayName(node, item, context);

            sequence.AddResult(new() { HeadItem = item, });
        }
        // When every variable got an initial value, no block is produced and the shared empty
        // result replaces an empty sequence.
        return sequence.Results.Any() ? sequence : EmptyConvertResult.Instance;
    }
}
