/*
 * Converts a PowerShell return statement into a single ReturnOrStop block; none of the statement's
 * fields are read, so any returned value is not carried over.
 */
using PowerShellParser.Common;

namespace PowerShellCnv.Business.ConvertRules.Singles;

/// <summary>
/// Конвертация блока Return
/// </summary>
internal class ClassReturnRule : ClassNodeRule<ReturnStatement>
{
    protected override RuleConvertResult _convert(in ReturnStatement node, in ClassConvertContext context)
    {
        var designerItem = SherpaCore.Models.DesignerItem.Create(context.BlocksPalette, BlockNameSm.ReturnOrStop);
        var result = new RuleConvertResult { HeadItem = designerItem, };
        return result;
    }
}
