/*
 * Builds an IfCondition designer item from a PowerShell if statement and fills in its condition.
 * It reads optional error settings from a marker comment on the statement's first source line. It
 * then converts the then body, and the else body when there is one, into the if result's two
 * branches.
 */
using Helpers;
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

class ClassIfRule : ClassNodeRule<IfStatement>
{
    protected override RuleConvertResult _convert(in IfStatement node, in ClassConvertContext context)
    {
        // IF成分処理
        var headBlock = DesignerItem.Create(context.BlocksPalette, "IfCondition", null);
        var ifResult = new IfConvertResult() { HeadItem = headBlock, };
        ifResult.HeadItem.Content.Properties["Condition"].Value = convertCondition(node.Condition.OriginalSource);

        // IFに続くコメントをパース
        var firstLine = context.SourceCode
            .Substring(node.Ast!.Extent.StartOffset).GetLines().First();
        
        // An index of 0 is rejected as well as -1, so the marker only counts when some text comes
        // before it on the line. Splitting on single spaces means no value can contain a space,
        // and doubled spaces add empty parts. For example, "# ConnectorError A B C D" gives four
        // values, but "A  B C D" gives five, so only a warning is logged.
        var index = firstLine.LastIndexOf("# ConnectorError ");
        if (index > 0)
        {
            var parameters = firstLine.Substring(index + "# ConnectorError ".Length).Trim().Split(' ');
            if (parameters.Length == 4)
            {
                headBlock.Content.Properties["ErrorLevel"].Value = parameters[0].Trim();
                headBlock.Content.Properties["ReportLevel"].Value = parameters[1].Trim();
                headBlock.Content.Properties["ErrorDirection"].Value = parameters[2].Trim();
                headBlock.Content.Properties["ErrorMessage"].Value = parameters[3].Trim();
            }
            else
            {
                context.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"{firstLine}: the 'ConnectorError' comment should have 4 parameters.");
            }
        }

        // then節の変換
        var thenResult = _convertNode(node.Body, in context);
        ifResult.AddResult(in thenResult);

        // else
        if (node.ElseClause is not null)
        {
            var elseResult = _convertNode(node.ElseClause.Body, in context);
            ifResult.AddToElse(in elseResult);
        }
        setDisplayName(node, headBlock, in context);
        return ifResult;
    }
}
