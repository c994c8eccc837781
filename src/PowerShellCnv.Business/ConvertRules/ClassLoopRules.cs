/*
 * Converts PowerShell loop nodes (for, while, do-while, do-until and foreach) into designer blocks
 * taken from the palette. Each rule fills the block's properties with source text and converts the
 * loop body recursively through _convertNode. A for loop becomes a single "For" block only when
 * its initializer, condition and incrementor form a simple counting pattern. That pattern needs a
 * nonzero integer step whose direction matches the comparison. Any other for loop is rebuilt as
 * initializer blocks followed by a "While" block whose body ends with the incrementors, and
 * do-until reuses the do-while result with a negated condition.
 */
using System;
using System.Linq;
using System.Management.Automation.Language;
using Helpers;
using PowerShellParser.Common;
using SherpaCore;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

internal class ClassForRule : ClassNodeRule<ForStatement>
{
    /// <summary>
    /// Recognizes an incrementor that changes the loop index by a fixed integer: $i++ and $i-- give
    /// 1 and -1, $i += 2 gives 2, $i -= 3 gives -3, and $i = $i + (4) gives 4. Returns false with
    /// step 0 for any other shape.
    /// </summary>
    private static bool TryGetStep(Node incrementor, string index,
        out int step)
    {
        step = 0;
        // The unary form is matched on the parsed node tree, while the assignment forms below are
        // matched on the raw PowerShell AST.
        if (incrementor is PipelineExpression p && p.Elements.Count() == 1 &&
            p.Elements.First() is UnaryExpression ue && ue.Operand is IdentifierName { Name: var n } && n == index &&
            ue.Operator is "++" or "--")
        {
            step = ue.Operator == "++" ? 1 : -1;
            return true;
        }

        // The index name keeps its leading '$' but the AST UserPath does not, so the '$' is
        // trimmed before comparing.
        if (incrementor.Ast is AssignmentStatementAst { Left: VariableExpressionAst var, Right: CommandExpressionAst ce } stmt &&
            var.VariablePath.UserPath == index.TrimStart('$'))
        {
            string? val = null;
            var sign = 1;
            if (stmt.Operator is TokenKind.PlusEquals or TokenKind.MinusEquals)
            {
                val = ce.Expression.Extent.Text;
                sign = stmt.Operator == TokenKind.MinusEquals ? -1 : 1;
            }
            else if (stmt.Operator == TokenKind.Equals &&
                     ce.Expression is BinaryExpressionAst { Operator: TokenKind.Plus, Left: VariableExpressionAst var2 } be &&
                     var2.VariablePath.UserPath == var.VariablePath.UserPath)
            {
                // Only the "$i = $i + n" form is matched here, so the sign stays 1.
                val = be.Right.Extent.Text;
            }

            // Surrounding parentheses are stripped, so "(2)" parses as 2; a zero step is rejected,
            // as is any text that is not a plain integer, such as a variable or "1.5".
            if (val != null &&
                int.TryParse(val.Trim().Trim('(', ')'), out var integer) &&
                integer != 0)
            {
                step = sign * integer;
                return true;
            }
        }

        return false;
    }

    protected override RuleConvertResult _convert(in ForStatement node, in ClassConvertContext context)
    {
        // Every one of these checks must pass for the single For block; failing any of them falls
        // through to the while rewrite below.
        if (node.Initializers.Count() == 1 &&
            node.Initializers.First() is Assignment assignment &&
            assignment.Left is IdentifierName iterator &&
            node.Incrementors.Count() == 1 &&
            TryGetStep(node.Incrementors.First(), iterator.Name, out var signedStep) &&
            node.Condition is PipelineExpression condition &&
            condition.Elements.Count() == 1 &&
            condition.Elements.First() is BinaryExpression be &&
            (be.Operator is PowerShellParser.Common.BinaryOperator.CompareLessOrEqual
                          or PowerShellParser.Common.BinaryOperator.CompareLower
                          or PowerShellParser.Common.BinaryOperator.CompareGreaterOrEqual
                          or PowerShellParser.Common.BinaryOperator.CompareGreater) &&
            be.Left is IdentifierName iterator2 && iterator.Name == iterator2.Name)
        {
            // adder gives the direction the comparison expects, and suffix turns a strict bound
            // into an inclusive end index: "$i -lt 10" yields EndIndex "10 - 1", and "$i -gt 0"
            // yields "0 + 1".
            var (adder, suffix) = be.Operator switch
            {
                PowerShellParser.Common.BinaryOperator.CompareLessOrEqual => (1, ""),
                PowerShellParser.Common.BinaryOperator.CompareLower => (1, " - 1"),
                PowerShellParser.Common.BinaryOperator.CompareGreaterOrEqual => (-1, ""),
                PowerShellParser.Common.BinaryOperator.CompareGreater => (-1, " + 1"),
                _ => throw new Exception($"Unexpected binary expression type in For condition: {condition.OriginalSource}")
            };
            // The step must move toward the bound: "$i -lt 10" with "$i--" compares sign 1 with
            // sign -1, so it falls through to the while rewrite instead.
            if (Math.Sign(adder) == Math.Sign(signedStep))
            {
                var item = DesignerItem.Create(context.BlocksPalette, "For");
                item.Content.Properties["StartIndex"].Value = assignment.Right.Ast.Extent.Text;
                item.Content.Properties["EndIndex"].Value = be.Right.Ast.Extent.Text + suffix;
                item.Content.Properties["Step"].Value = signedStep.ToString();
                item.Content.Properties["Index"].Value = iterator.OriginalSource;

                var forResult = new ForConvertResult { HeadItem = item };
                forResult.AddResult(_convertNode(node.Statement, context));
                return forResult;
            }
        }

        // Fallback rewrite: for (init; cond; inc) becomes the initializer blocks, then While(cond)
        // { body; incrementors }.
        var preSequence = new SequenceConvertResult();
        foreach (var initializer in node.Initializers)
        {
            var initializerResult = _convertNode(initializer, context);
            initializerResult.HeadItem.Content.DisplayName = "Loop initializer";
            preSequence.AddResult(initializerResult);
        }

        // The first incrementor is converted once, kept in FirtsIncrementor, and appended after
        // the body further down.
        var whileResult = new WhileConvertResult
        {
            HeadItem = DesignerItem.Create(context.BlocksPalette, "While"),
            FirtsIncrementor = node.Incrementors.Count() > 0
                                   ? _convertNode(node.Incrementors.First(), context)
                                   : null
        };
        // The While condition is built from the original condition text through convertCondition,
        // as in the while and do-while rules.
        whileResult.HeadItem.Content.Properties["Condition"].Value = convertCondition(node.Condition.OriginalSource);
        whileResult.AddResult(_convertNode(node.Statement, context));
        if (whileResult.FirtsIncrementor != null)
        {
            whileResult.FirtsIncrementor.HeadItem.Content.DisplayName = "Loop incrementor";
            whileResult.AddResult(whileResult.FirtsIncrementor);
        }

        // Incrementors after the first are converted and appended in source order after the first
        // one.
        foreach (var incrementor in node.Incrementors.Skip(1))
        {
            var incrementorResult = _convertNode(incrementor, context);
            incrementorResult.HeadItem.Content.DisplayName = "Loop incrementor";
            whileResult.AddResult(incrementorResult);
        }

        // When initializers exist, the wrapping sequence is returned, and setDisplayName is not
        // applied to the While head.
        if (preSequence.Results.Count() > 0)
        {
            preSequence.AddResult(whileResult);
            return preSequence;
        }

        setDisplayName(node, whileResult.HeadItem, context);

        return whileResult;
    }
}

internal class ClassWhileRule : ClassNodeRule<PowerShellParser.Common.While>
{
    protected override RuleConvertResult _convert(in PowerShellParser.Common.While node, in ClassConvertContext context)
    {
        var result = new WhileConvertResult
        {
            HeadItem = DesignerItem.Create(context.BlocksPalette, "While")
        };
        result.HeadItem.Content.Properties["Condition"].Value = convertCondition(node.Condition.OriginalSource);
        result.AddResult(_convertNode(node.Statement, context));

        setDisplayName(node, result.HeadItem, context);

        return result;
    }
}

internal class ClassDoWhileRule : ClassNodeRule<DoWhile>
{
    protected override RuleConvertResult _convert(in DoWhile node, in ClassConvertContext context)
    {
        var result = new DoWhileConvertResult
        {
            HeadItem = DesignerItem.Create(context.BlocksPalette, "While"),
        };
        result.HeadItem.Content.Properties["Condition"].Value = convertCondition(node.Condition.OriginalSource);
        result.AddResult(_convertNode(node.Statement, context));

        setDisplayName(node, result.HeadItem, context);

        return result;
    }
}

internal class ClassDoUntilRule : ClassNodeRule<DoUntil>
{
    protected override RuleConvertResult _convert(in DoUntil node, in ClassConvertContext context)
    {
        var result = new DoWhileConvertResult
        {
            HeadItem = DesignerItem.Create(context.BlocksPalette, "While")
        };
        // Do-until repeats until its condition is true, so the while-style block gets the negated
        // condition; the parentheses keep the original expression grouped under -not.
        result.HeadItem.Content.Properties["Condition"].Value = $"-not ({node.Condition.OriginalSource})";
        result.AddResult(_convertNode(node.Statement, context));

        setDisplayName(node, result.HeadItem, context);

        return result;
    }
}

internal class ClassForEachRule : ClassNodeRule<ForEachStatement>
{
    protected override RuleConvertResult _convert(in ForEachStatement node, in ClassConvertContext context)
    {
        var result = new ForEachConvertResult
        {
            HeadItem = DesignerItem.Create(context.BlocksPalette, "ForeachList")
        };
        // The collection and item variable are copied as source text, unconverted.
        result.HeadItem.Content.Properties["Items"].Value = node.Expression.OriginalSource;
        result.HeadItem.Content.Properties["Item"].Value = node.Identifier.OriginalSource;
        result.AddResult(_convertNode(node.Statement, context));

        setDisplayName(node, result.HeadItem, context);

        return result;
    }
}
