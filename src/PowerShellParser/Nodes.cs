using System.Management.Automation.Language;

namespace PowerShellParser.Common;

/// <summary>
/// A node of the tree built over PowerShell's own AST. The converter's rules dispatch on the exact runtime type
/// of a node, so every kind below is built only from the AST it names.
/// </summary>
/// <param name="ast">The PowerShell AST the node stands for (null only for synthetic nodes, e.g. the switch's <c>default</c> label).</param>
/// <param name="originalSource">The source text; defaults to the extent text of <paramref name="ast"/>.</param>
public abstract class Node(Ast? ast, string? originalSource = null)
{
    public Ast? Ast { get; } = ast;

    /// <summary>The source text of the node, as written.</summary>
    public string OriginalSource { get; } = originalSource ?? ast?.Extent.Text ?? "";

    /// <summary>The child nodes in source order.</summary>
    public virtual IEnumerable<Node> Children => [];

    /// <summary>This node if it matches, else the first match depth-first over the children in source order.</summary>
    public Node? Search(Func<Node, bool> predicate)
    {
        if (predicate(this))
            return this;

        foreach (var child in Children)
            if (child.Search(predicate) is Node found)
                return found;

        return null;
    }

    public override string ToString() => $"{GetType().Name}: {OriginalSource}";
}

/// <summary>Any AST without a node kind of its own; keeps its AST and its direct children.</summary>
public sealed class OtherNode(Ast? ast, IEnumerable<Node> children, string? originalSource = null) : Node(ast, originalSource)
{
    public override IEnumerable<Node> Children { get; } = children;
}

/// <summary>A variable (<c>$x</c> → Name <c>x</c>, <c>$global:x</c> → <c>global:x</c>), or the switch's <c>default</c> label.</summary>
public sealed class IdentifierName(Ast? ast, string name, string? originalSource = null) : Node(ast, originalSource)
{
    public string Name { get; } = name;
}

/// <summary>The statements of a script block (the root) or of a statement block.</summary>
public sealed class Block(Ast ast, IEnumerable<Node> statements) : Node(ast)
{
    public IEnumerable<Node> Statements { get; } = statements;
    public override IEnumerable<Node> Children => Statements;
}

/// <summary>An assignment with any operator (the AST is the <see cref="AssignmentStatementAst"/>).</summary>
public sealed class Assignment(AssignmentStatementAst ast, Node left, Node right) : Node(ast)
{
    public Node Left { get; } = left;

    /// <summary>The right side, a command expression unwrapped to its expression.</summary>
    public Node Right { get; } = right;

    public override IEnumerable<Node> Children => [Left, Right];
}

/// <summary>A typed assignment <c>[int]$n = 5</c> (the AST is the <see cref="AssignmentStatementAst"/>).</summary>
public sealed class VariableDeclaration(AssignmentStatementAst ast, string type, IEnumerable<VariableDeclarator> variables) : Node(ast)
{
    /// <summary>The type name as written, e.g. <c>int</c>, <c>System.String</c>.</summary>
    public string Type { get; } = type;

    public IEnumerable<VariableDeclarator> Variables { get; } = variables;
    public override IEnumerable<Node> Children => Variables;
}

/// <summary>One variable of a <see cref="VariableDeclaration"/>.</summary>
public sealed class VariableDeclarator(Ast ast, IdentifierName identifier, Node initializer) : Node(ast)
{
    public IdentifierName Identifier { get; } = identifier;

    /// <summary>The variable's name as in <see cref="IdentifierName.Name"/> (no <c>$</c>, scope kept).</summary>
    public string Name => Identifier.Name;

    public Node Initializer { get; } = initializer;
    public override IEnumerable<Node> Children => [Identifier, Initializer];
}

/// <summary>A pipeline, also with a single element.</summary>
public sealed class PipelineExpression(Ast ast, IEnumerable<Node> elements) : Node(ast)
{
    public IEnumerable<Node> Elements { get; } = elements;
    public override IEnumerable<Node> Children => Elements;
}

/// <summary>A method call (<see cref="Expression"/> is a <see cref="MemberAccess"/>) or a command (the command name).</summary>
public sealed class Invocation(Ast ast, Node expression, ArgumentList arguments) : Node(ast)
{
    public Node Expression { get; } = expression;
    public ArgumentList Arguments { get; } = arguments;
    public override IEnumerable<Node> Children => [Expression, .. Arguments.Arguments];
}

/// <summary>The arguments of an <see cref="Invocation"/>.</summary>
public sealed class ArgumentList(IEnumerable<Node> arguments)
{
    public IEnumerable<Node> Arguments { get; } = arguments;
}

/// <summary>A member access <c>$x.Member</c>; <see cref="Identifier"/> is the member's name.</summary>
public sealed class MemberAccess(Ast ast, Node expression, string identifier, string? originalSource = null)
    : Node(ast, originalSource)
{
    public Node Expression { get; } = expression;
    public string Identifier { get; } = identifier;
    public override IEnumerable<Node> Children => [Expression];
}

/// <summary>A parenthesized expression <c>( ... )</c>.</summary>
public sealed class ParenthesizedExpression(ParenExpressionAst ast, Node expression) : Node(ast)
{
    public Node Expression { get; } = expression;
    public override IEnumerable<Node> Children => [Expression];
}

/// <summary>The operator of a <see cref="BinaryExpression"/>; case-sensitive and -insensitive forms map alike.</summary>
public enum BinaryOperator
{
    Other,
    Add, Subtract, Multiply, Divide, Remainder,
    CompareEqual, CompareNotEqual, CompareLower, CompareLessOrEqual, CompareGreater, CompareGreaterOrEqual,
    Like, NotLike, Match, NotMatch, Contains, NotContains, In, NotIn, Replace, Split, Join,
    Is, IsNot, As,
    LogicalAnd, LogicalOr, LogicalXor,
    BitwiseAnd, BitwiseOr, BitwiseXor, ShiftLeft, ShiftRight,
    Format, Range, NullCoalesce,
}

public sealed class BinaryExpression(BinaryExpressionAst ast, Node left, BinaryOperator @operator, Node right) : Node(ast)
{
    public Node Left { get; } = left;
    public BinaryOperator Operator { get; } = @operator;
    public Node Right { get; } = right;
    public override IEnumerable<Node> Children => [Left, Right];
}

/// <summary>A unary expression; <see cref="Operator"/> is the operator's text (<c>++</c>, <c>--</c>, <c>-not</c>, <c>!</c>, <c>-</c>...).</summary>
public abstract class UnaryExpression(UnaryExpressionAst ast, Node operand, string @operator) : Node(ast)
{
    public Node Operand { get; } = operand;
    public string Operator { get; } = @operator;
    public override IEnumerable<Node> Children => [Operand];
}

public sealed class PrefixUnaryExpression(UnaryExpressionAst ast, Node operand, string @operator)
    : UnaryExpression(ast, operand, @operator);

public sealed class PostfixUnaryExpression(UnaryExpressionAst ast, Node operand, string @operator)
    : UnaryExpression(ast, operand, @operator);

/// <summary>An <c>if</c>; an <c>elseif</c> is an <see cref="IfStatement"/> in the <see cref="ElseClause"/>'s body.</summary>
public sealed class IfStatement(Ast ast, Node condition, Block body, ElseClause? elseClause) : Node(ast)
{
    public Node Condition { get; } = condition;
    public Block Body { get; } = body;
    public ElseClause? ElseClause { get; } = elseClause;
    public override IEnumerable<Node> Children => ElseClause is null ? [Condition, Body] : [Condition, Body, ElseClause];
}

/// <summary>The else part of an <see cref="IfStatement"/>: a <see cref="Block"/>, or an <see cref="IfStatement"/> for an elseif.</summary>
public sealed class ElseClause(Ast ast, Node body) : Node(ast)
{
    public Node Body { get; } = body;
    public override IEnumerable<Node> Children => [Body];
}

public sealed class SwitchStatement(SwitchStatementAst ast, Node expression, IEnumerable<SwitchSection> sections) : Node(ast)
{
    public Node Expression { get; } = expression;

    /// <summary>The clauses in source order, the <c>default</c> clause last.</summary>
    public IEnumerable<SwitchSection> Sections { get; } = sections;

    public override IEnumerable<Node> Children => [Expression, .. Sections];
}

/// <summary>A switch clause: one label, one <see cref="Block"/>; its source is the label's text.</summary>
public sealed class SwitchSection(Node label, Block block) : Node(label.Ast, label.OriginalSource)
{
    public IEnumerable<Node> Labels { get; } = [label];
    public IEnumerable<Node> Statements { get; } = [block];
    public override IEnumerable<Node> Children => [.. Labels, .. Statements];
}

public sealed class ForStatement(ForStatementAst ast, IEnumerable<Node> initializers, Node condition,
    IEnumerable<Node> incrementors, Block statement) : Node(ast)
{
    public IEnumerable<Node> Initializers { get; } = initializers;

    /// <summary>The condition; <c>$true</c> (no AST) when the loop has none.</summary>
    public Node Condition { get; } = condition;

    public IEnumerable<Node> Incrementors { get; } = incrementors;
    public Block Statement { get; } = statement;
    public override IEnumerable<Node> Children => [.. Initializers, Condition, .. Incrementors, Statement];
}

public sealed class While(WhileStatementAst ast, Node condition, Block statement) : Node(ast)
{
    public Node Condition { get; } = condition;
    public Block Statement { get; } = statement;
    public override IEnumerable<Node> Children => [Condition, Statement];
}

public sealed class DoWhile(DoWhileStatementAst ast, Node condition, Block statement) : Node(ast)
{
    public Node Condition { get; } = condition;
    public Block Statement { get; } = statement;
    public override IEnumerable<Node> Children => [Statement, Condition];
}

public sealed class DoUntil(DoUntilStatementAst ast, Node condition, Block statement) : Node(ast)
{
    public Node Condition { get; } = condition;
    public Block Statement { get; } = statement;
    public override IEnumerable<Node> Children => [Statement, Condition];
}

/// <summary><c>foreach ($item in $items) { }</c>: Identifier <c>$item</c>, Expression <c>$items</c>.</summary>
public sealed class ForEachStatement(ForEachStatementAst ast, IdentifierName identifier, Node expression, Block statement)
    : Node(ast)
{
    public IdentifierName Identifier { get; } = identifier;
    public Node Expression { get; } = expression;
    public Block Statement { get; } = statement;
    public override IEnumerable<Node> Children => [Identifier, Expression, Statement];
}

public sealed class Try(TryStatementAst ast, Block block, IEnumerable<CatchClause> catches, FinallyClause? @finally) : Node(ast)
{
    public Block Block { get; } = block;
    public IEnumerable<CatchClause> Catches { get; } = catches;
    public FinallyClause? Finally { get; } = @finally;
    public override IEnumerable<Node> Children => Finally is null ? [Block, .. Catches] : [Block, .. Catches, Finally];
}

public sealed class CatchClause(CatchClauseAst ast, Block block) : Node(ast)
{
    public Block Block { get; } = block;
    public override IEnumerable<Node> Children => [Block];
}

public sealed class FinallyClause(StatementBlockAst ast, Block body) : Node(ast)
{
    public Block Body { get; } = body;
    public override IEnumerable<Node> Children => [Body];
}

/// <summary><c>throw X</c>; for a bare <c>throw</c> the statement is <c>$_</c> inside a catch, else empty (neither with an AST).</summary>
public sealed class Throw(ThrowStatementAst ast, Node statement) : Node(ast)
{
    public Node Statement { get; } = statement;
    public override IEnumerable<Node> Children => [Statement];
}

public sealed class Break(BreakStatementAst ast, Node? label) : Node(ast)
{
    public Node? Label { get; } = label;
    public override IEnumerable<Node> Children => Label is null ? [] : [Label];
}

public sealed class Continue(ContinueStatementAst ast, Node? label) : Node(ast)
{
    public Node? Label { get; } = label;
    public override IEnumerable<Node> Children => Label is null ? [] : [Label];
}

public sealed class ReturnStatement(ReturnStatementAst ast, Node? expression) : Node(ast)
{
    public Node? Expression { get; } = expression;
    public override IEnumerable<Node> Children => Expression is null ? [] : [Expression];
}

/// <summary>A function definition.</summary>
public sealed class MethodDeclaration(FunctionDefinitionAst ast, IEnumerable<Node> parameters, Block body) : Node(ast)
{
    public string Name { get; } = ast.Name;
    public IEnumerable<Node> Parameters { get; } = parameters;
    public Block Body { get; } = body;
    public override IEnumerable<Node> Children => [.. Parameters, Body];
}
