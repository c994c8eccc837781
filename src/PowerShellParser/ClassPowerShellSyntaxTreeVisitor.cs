/*
 * Builds the Node tree over PowerShell's own AST. Visit parses the source, forwards each parse
 * error to the callback and passes the root ScriptBlockAst to Build. Build maps each AST kind to
 * its node class through one type switch and recurses into the children. Kinds that need more than
 * a one-to-one mapping go through helpers: typed assignments, member calls, unary operators,
 * if/elseif chains, switch defaults and bare throws. AST kinds without a case of their own become
 * an OtherNode over their direct children, and all building is static, keeping no state between
 * calls.
 */
using System.Management.Automation.Language;
using PowerShellParser.Common;

namespace PowerShellParser.PowerShell;

/// <summary>
/// Parses PowerShell source with PowerShell's own parser and builds the <see cref="Node"/> tree over its AST.
/// </summary>
public class ClassPowerShellSyntaxTreeVisitor
{
    /// <summary>
    /// Parses <paramref name="source"/>, reports each parse error through <paramref name="onError"/>
    /// (<c>(line N) message</c>) and returns the root <see cref="Block"/> (its Ast is the <see cref="ScriptBlockAst"/>),
    /// built from whatever AST the parser returned.
    /// </summary>
    public Node? Visit(in string source, Action<string> onError)
    {
        // The parser returns an AST even when the source has errors, so the errors are only
        // reported and the build still goes ahead.
        var root = Parser.ParseInput(source, out _, out ParseError[] errors);
        // StartLineNumber is 1-based, as in the parser's extents.
        foreach (var error in errors)
            onError($"(line {error.Extent.StartLineNumber}) {error.Message}");

        return Build(root);
    }

    /// <summary>
    /// Arms are tried from the top, so InvokeMemberExpressionAst, which derives from
    /// MemberExpressionAst, must stay above it or method calls would become plain member accesses.
    /// A CommandExpressionAst yields the node of its inner expression, so a one-element pipeline
    /// holds that node directly. A CommandAst with no elements, and any AST without an arm, fall to
    /// OtherNode. A for loop with no condition gets a synthetic $true.
    /// </summary>
    private static Node Build(Ast ast) => ast switch
    {
        ScriptBlockAst script => new Block(script, ScriptStatements(script).Select(Build).ToList()),
        StatementBlockAst block => BuildBlock(block),
        AssignmentStatementAst assignment => BuildAssignment(assignment),
        PipelineAst pipeline => new PipelineExpression(pipeline, pipeline.PipelineElements.Select(Build).ToList()),
        CommandExpressionAst command => Build(command.Expression),
        CommandAst { CommandElements.Count: > 0 } command => new Invocation(
            command,
            Build(command.CommandElements[0]),
            new ArgumentList(command.CommandElements.Skip(1).Select(Build).ToList())),
        InvokeMemberExpressionAst invoke => BuildInvokeMember(invoke),
        MemberExpressionAst member => new MemberAccess(member, Build(member.Expression), MemberName(member.Member)),
        VariableExpressionAst variable => BuildIdentifier(variable),
        ParenExpressionAst paren => new ParenthesizedExpression(paren, Build(paren.Pipeline)),
        BinaryExpressionAst binary => new BinaryExpression(
            binary, Build(binary.Left), MapOperator(binary.Operator), Build(binary.Right)),
        UnaryExpressionAst unary => BuildUnary(unary),
        IfStatementAst @if => BuildIf(@if, @if, 0),
        SwitchStatementAst @switch => BuildSwitch(@switch),
        ForStatementAst @for => new ForStatement(
            @for,
            @for.Initializer is null ? [] : [Build(@for.Initializer)],
            @for.Condition is null ? new IdentifierName(null, "true", "$true") : Build(@for.Condition),
            @for.Iterator is null ? [] : [Build(@for.Iterator)],
            BuildBlock(@for.Body)),
        WhileStatementAst @while => new While(@while, Build(@while.Condition), BuildBlock(@while.Body)),
        DoWhileStatementAst doWhile => new DoWhile(doWhile, Build(doWhile.Condition), BuildBlock(doWhile.Body)),
        DoUntilStatementAst doUntil => new DoUntil(doUntil, Build(doUntil.Condition), BuildBlock(doUntil.Body)),
        ForEachStatementAst forEach => new ForEachStatement(
            forEach, BuildIdentifier(forEach.Variable), Build(forEach.Condition), BuildBlock(forEach.Body)),
        TryStatementAst @try => new Try(
            @try,
            BuildBlock(@try.Body),
            @try.CatchClauses.Select(c => new CatchClause(c, BuildBlock(c.Body))).ToList(),
            @try.Finally is null ? null : new FinallyClause(@try.Finally, BuildBlock(@try.Finally))),
        ThrowStatementAst @throw => new Throw(@throw, @throw.Pipeline is null ? BareThrown(@throw) : Build(@throw.Pipeline)),
        BreakStatementAst @break => new Break(@break, @break.Label is null ? null : Build(@break.Label)),
        ContinueStatementAst @continue => new Continue(@continue, @continue.Label is null ? null : Build(@continue.Label)),
        ReturnStatementAst @return => new ReturnStatement(@return, @return.Pipeline is null ? null : Build(@return.Pipeline)),
        FunctionDefinitionAst function => new MethodDeclaration(
            function, (function.Parameters ?? []).Select(Build).ToList(), (Block)Build(function.Body)),
        _ => new OtherNode(ast, DirectChildren(ast).Select(Build).ToList()),
    };

    /// <summary>
    /// Used wherever a node needs a Block rather than any Node, such as loop, try and else bodies.
    /// </summary>
    private static Block BuildBlock(StatementBlockAst block) => new(block, block.Statements.Select(Build).ToList());

    /// <summary>
    /// UserPath drops the $ but keeps any scope or drive prefix, so $global:x gives "global:x".
    /// </summary>
    private static IdentifierName BuildIdentifier(VariableExpressionAst variable)
        => new(variable, variable.VariablePath.UserPath);

    /// <summary>The statements of the script's named blocks, in source order (normally just the end block).</summary>
    private static IEnumerable<StatementAst> ScriptStatements(ScriptBlockAst script)
        => new[] { script.DynamicParamBlock, script.BeginBlock, script.ProcessBlock, script.EndBlock, script.CleanBlock }
            .OfType<NamedBlockAst>()
            .OrderBy(b => b.Extent.StartOffset)
            .SelectMany(b => b.Statements);

    /// <summary>The direct child ASTs, in source order.</summary>
    private static IEnumerable<Ast> DirectChildren(Ast ast)
        => ast.FindAll(a => a.Parent == ast, searchNestedScriptBlocks: true).OrderBy(a => a.Extent.StartOffset);

    /// <summary><c>[type]$x = value</c> gives a <see cref="VariableDeclaration"/>, anything else an <see cref="Assignment"/>.</summary>
    private static Node BuildAssignment(AssignmentStatementAst assignment)
    {
        // Only a plain "=" with a cast directly on a variable counts as a declaration; "+=" or a
        // double cast such as [int][string]$n = 5 falls through to Assignment.
        if (assignment.Operator == TokenKind.Equals &&
            assignment.Left is ConvertExpressionAst { Child: VariableExpressionAst variable } convert)
        {
            // The declarator's AST is the cast expression, so its source text is "[int]$n" rather
            // than the whole statement.
            var declarator = new VariableDeclarator(convert, BuildIdentifier(variable), Build(assignment.Right));
            // TypeName.Name is the name as written, unresolved, so [int] gives "int".
            return new VariableDeclaration(assignment, convert.Type.TypeName.Name, [declarator]);
        }

        // Both sides go through Build, so a right side that is a CommandExpressionAst arrives
        // already unwrapped to its expression.
        return new Assignment(assignment, Build(assignment.Left), Build(assignment.Right));
    }

    /// <summary><c>$ws.Cells.Item(2, 3)</c> → Invocation(MemberAccess(<c>$ws.Cells</c>, "Item"), [2, 3]).</summary>
    private static Invocation BuildInvokeMember(InvokeMemberExpressionAst invoke)
    {
        var text = invoke.Extent.Text;
        // This is the member's end, relative to the call's start; e.g. in "$ws.Cells.Item(2, 3)"
        // the member "Item" ends at 14, so the cut is "$ws.Cells.Item". The clamp keeps the slice
        // inside the text.
        var memberEnd = Math.Clamp(invoke.Member.Extent.EndOffset - invoke.Extent.StartOffset, 0, text.Length);
        // The member access's source then excludes the argument list, while the Invocation keeps
        // the whole call text.
        var member = new MemberAccess(invoke, Build(invoke.Expression), MemberName(invoke.Member), text[..memberEnd]);
        // A null Arguments gives an empty ArgumentList instead of a null one.
        return new Invocation(invoke, member, new ArgumentList((invoke.Arguments ?? []).Select(Build).ToList()));
    }

    /// <summary>
    /// A plain name is a StringConstantExpressionAst whose Value has no quotes, so $x.'Name' gives
    /// Name. A computed member such as $x.($n) keeps its raw text "($n)".
    /// </summary>
    private static string MemberName(CommandElementAst member)
        => member is StringConstantExpressionAst constant ? constant.Value : member.Extent.Text;

    /// <summary>
    /// Only postfix ++ and -- get the postfix type. Every other token, prefix ++ and -- included,
    /// becomes prefix with the token's text, e.g. "-not".
    /// </summary>
    private static UnaryExpression BuildUnary(UnaryExpressionAst unary) => unary.TokenKind switch
    {
        TokenKind.PostfixPlusPlus => new PostfixUnaryExpression(unary, Build(unary.Child), "++"),
        TokenKind.PostfixMinusMinus => new PostfixUnaryExpression(unary, Build(unary.Child), "--"),
        var kind => new PrefixUnaryExpression(unary, Build(unary.Child), kind.Text()),
    };

    /// <summary>
    /// The if from clause <paramref name="index"/> on; the remaining clauses nest in the else clause.
    /// A nested elseif's Ast is its condition, which starts on the elseif's line.
    /// </summary>
    private static IfStatement BuildIf(IfStatementAst ifAst, Ast nodeAst, int index)
    {
        // Each clause is a (condition, body) tuple; index 0 is the if and later indexes are the
        // elseifs.
        var (condition, body) = ifAst.Clauses[index];
        ElseClause? elseClause = null;
        // Each further clause nests in the previous one's else, so "if a {} elseif b {} else {}"
        // gives If(a) whose else holds If(b), and that inner if's else holds the final block.
        if (index + 1 < ifAst.Clauses.Count)
        {
            var nextCondition = ifAst.Clauses[index + 1].Item1;
            // The clause tuple has no AST for the elseif itself, so the else clause and the nested
            // if both take the next condition as their AST.
            elseClause = new ElseClause(nextCondition, BuildIf(ifAst, nextCondition, index + 1));
        }
        else if (ifAst.ElseClause is not null)
            elseClause = new ElseClause(ifAst.ElseClause, BuildBlock(ifAst.ElseClause));

        // The outermost if keeps the IfStatementAst passed from Build; the nested ones carry their
        // condition's AST.
        return new IfStatement(nodeAst, Build(condition), BuildBlock(body), elseClause);
    }

    /// <summary>The clauses in source order, then the default clause (label <c>default</c>).</summary>
    private static SwitchStatement BuildSwitch(SwitchStatementAst switchAst)
    {
        // Each label (Item1) is built like any other expression. The default clause is not among
        // Clauses; it is appended last with a synthetic "default" label that has no AST.
        var sections = switchAst.Clauses
            .Select(c => new SwitchSection(Build(c.Item1), BuildBlock(c.Item2)))
            .ToList();
        if (switchAst.Default is not null)
            sections.Add(new SwitchSection(new IdentifierName(null, "default", "default"), BuildBlock(switchAst.Default)));

        // A switch with no condition gets an empty OtherNode, so Expression is never null.
        var expression = switchAst.Condition is null ? new OtherNode(null, [], "") : Build(switchAst.Condition);
        return new SwitchStatement(switchAst, expression, sections);
    }

    /// <summary>What a bare <c>throw</c> throws: <c>$_</c> in a catch or trap, else nothing.</summary>
    private static Node BareThrown(ThrowStatementAst throwAst)
    {
        // Walks up only to the nearest script block. So in "catch { function f { throw } }" the
        // walk stops at f's body and the throw gets the empty node, not $_.
        for (var parent = throwAst.Parent; parent is not null and not ScriptBlockAst; parent = parent.Parent)
            if (parent is CatchClauseAst or TrapStatementAst)
                return new IdentifierName(null, "_", "$_");

        // With no catch or trap around it, the thrown value is an empty node with no AST and empty
        // source.
        return new OtherNode(null, [], "");
    }

    /// <summary>
    /// Case-insensitive (I) and case-sensitive (C) forms map to the same operator, so the
    /// distinction is lost here; any token not listed gives Other.
    /// </summary>
    private static BinaryOperator MapOperator(TokenKind kind) => kind switch
    {
        TokenKind.Plus => BinaryOperator.Add,
        TokenKind.Minus => BinaryOperator.Subtract,
        TokenKind.Multiply => BinaryOperator.Multiply,
        TokenKind.Divide => BinaryOperator.Divide,
        TokenKind.Rem => BinaryOperator.Remainder,
        TokenKind.Ieq or TokenKind.Ceq => BinaryOperator.CompareEqual,
        TokenKind.Ine or TokenKind.Cne => BinaryOperator.CompareNotEqual,
        TokenKind.Ilt or TokenKind.Clt => BinaryOperator.CompareLower,
        TokenKind.Ile or TokenKind.Cle => BinaryOperator.CompareLessOrEqual,
        TokenKind.Igt or TokenKind.Cgt => BinaryOperator.CompareGreater,
        TokenKind.Ige or TokenKind.Cge => BinaryOperator.CompareGreaterOrEqual,
        TokenKind.Ilike or TokenKind.Clike => BinaryOperator.Like,
        TokenKind.Inotlike or TokenKind.Cnotlike => BinaryOperator.NotLike,
        TokenKind.Imatch or TokenKind.Cmatch => BinaryOperator.Match,
        TokenKind.Inotmatch or TokenKind.Cnotmatch => BinaryOperator.NotMatch,
        TokenKind.Icontains or TokenKind.Ccontains => BinaryOperator.Contains,
        TokenKind.Inotcontains or TokenKind.Cnotcontains => BinaryOperator.NotContains,
        TokenKind.Iin or TokenKind.Cin => BinaryOperator.In,
        TokenKind.Inotin or TokenKind.Cnotin => BinaryOperator.NotIn,
        TokenKind.Ireplace or TokenKind.Creplace => BinaryOperator.Replace,
        TokenKind.Isplit or TokenKind.Csplit => BinaryOperator.Split,
        TokenKind.Join => BinaryOperator.Join,
        TokenKind.Is => BinaryOperator.Is,
        TokenKind.IsNot => BinaryOperator.IsNot,
        TokenKind.As => BinaryOperator.As,
        TokenKind.And => BinaryOperator.LogicalAnd,
        TokenKind.Or => BinaryOperator.LogicalOr,
        TokenKind.Xor => BinaryOperator.LogicalXor,
        TokenKind.Band => BinaryOperator.BitwiseAnd,
        TokenKind.Bor => BinaryOperator.BitwiseOr,
        TokenKind.Bxor => BinaryOperator.BitwiseXor,
        TokenKind.Shl => BinaryOperator.ShiftLeft,
        TokenKind.Shr => BinaryOperator.ShiftRight,
        TokenKind.Format => BinaryOperator.Format,
        TokenKind.DotDot => BinaryOperator.Range,
        TokenKind.QuestionQuestion => BinaryOperator.NullCoalesce,
        _ => BinaryOperator.Other,
    };
}
