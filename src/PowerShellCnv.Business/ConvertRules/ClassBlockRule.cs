/*
 * Converts a class block's statements into one sequence result by first cutting them into sections
 * and then converting each section. A section of neighbouring expressions and assignments is
 * handed as a whole to convertAssignmentsAndExpressions. Any other statement is converted alone
 * through _convertNode. A sequence that ends up empty is logged and replaced by the shared empty
 * result.
 */
using Helpers;
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

class ClassBlockRule : ClassNodeRule<Block>
{
    protected override RuleConvertResult _convert(in Block node, in ClassConvertContext context)
    {
        SequenceConvertResult sequenceResult = new();

        var nodes = node.Statements;
        var sectionList = nodes.SectioningBy((left, right) => (isExpression(left) || left is Assignment) &&
                                                              (isExpression(right) || right is Assignment)
                                                              && (left.Ast == null || right.Ast == null
                                                              || right.Ast.Extent.StartLineNumber <= left.Ast.Extent.EndLineNumber + 1))!;
        foreach (var sectionNodes in sectionList)
        {
            // assigment文と式を纏めて処理
            if (sectionNodes.First() is Assignment || isExpression(sectionNodes.First()))
            {
                var expressionResult = convertAssignmentsAndExpressions(in sectionNodes, in context);
                sequenceResult.AddResult(in expressionResult);
            }
            else
            {
                foreach (Node statement in sectionNodes)
                {
                    // クラスメソッドの場合、ブロックノードとFunctionノードで二回処理されるので
                    // 本来のバグ対策として関数名をチェックしてスルーする。
                    if (statement is MethodDeclaration methodDeclaration &&
                        context.ChatGPTFunctionPalette.FunctionsDic.ContainsKey(methodDeclaration.Name))
                    {
                        // スルー
                    }
                    else
                    {
                        var result = _convertNode(statement, in context);
                        sequenceResult.AddResult(in result);
                    }
                }
            }
        }

        if (sequenceResult.Results.Count() > 0)
            return sequenceResult;
        else
        {
            context.Logger.Add(MsgCategoryEm.ConvertingInfo, "Empty Sequence.");
            return EmptyConvertResult.Instance;
        }
    }
}
