/*
 * Converts a PowerShell switch into one or more chained SwitchCase designer items. Each section
 * becomes a CaseInfo, and the non-default cases are split into groups of at most five by their
 * 1-based index. Each group fills one item's Condition slots and case branches, and each further
 * item is added as a result of the item before it. A default section, if present, is converted
 * last and attached to the final item in the chain.
 */
using System;
using System.Linq;
using Helpers;
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

class ClassSwitchRule : ClassNodeRule<SwitchStatement>, ContainerConvertResult.IFriendToResulsAccess
{
    /// <summary>
    /// Index is the section's 1-based position among all sections, the default section included,
    /// and it is the value that drives the grouping into fives.
    /// </summary>
    private record CaseInfo(string Condition, Block Block, int Index, bool IsDefault);

    /// <summary>
    /// Converts a case body and, when the result is a container whose last result is a break,
    /// removes that break from the container's own result list through the friend access this class
    /// implements. A break anywhere other than the end is kept.
    /// </summary>
    private RuleConvertResult ConvertCaseBlock(in Block block, in ClassConvertContext context)
    {
        RuleConvertResult caseContainer = _convertNode(block, in context);

        // switchのbreak文は不要なので削除。
        if (caseContainer is ContainerConvertResult container &&
            container.Results.Count() > 0 &&
            container.Results.Last() is BreakConvertResult breakResult)
        {
            var list = ContainerConvertResult.IFriendToResulsAccess.getResultsList(in container);
            list.Remove(breakResult);
        }

        return caseContainer;
    }

    private void ConvertOneSwitchResult(in SwitchConvertResult switchResult, in string statement, in IEnumerable<CaseInfo> caseInfos, in ClassConvertContext context)
    {
        switchResult.HeadItem.Content.Properties["Statement"].Value = statement;

        foreach (var (caseInfo, index) in caseInfos.Select((x, i) => (x, i)))
        {
            var (caseCondition, caseBlock, caseIndex, caseIsDefault) = caseInfo;
            var caseContainer = ConvertCaseBlock(caseBlock, in context);
            // Slot numbers restart at Condition1 for every item, because index counts positions
            // within this group, not across the whole switch.
            switchResult.HeadItem.Content.Properties[$"Condition{index + 1}"].Value = caseCondition;
            switchResult.AddToCase(caseCondition, caseContainer);
        }
    }
    protected override RuleConvertResult _convert(in SwitchStatement node, in ClassConvertContext context)
    {
        var caseBlockList = node.Sections.Select((s, i) =>
        {
            // Each section must hold exactly one statement, which is cast to Block, and exactly
            // one label. A section counts as default only when that label is an IdentifierName
            // named default.
            ClassShould.True(() => s.Statements.Count() == 1);
            var caseBlick = (Block)s.Statements.First();
            ClassShould.True(() => s.Labels.Count() == 1);
            var name = s.Labels.First() as IdentifierName;
            bool isDefault = name != null && name.Name == "default";

            return new CaseInfo(s.OriginalSource, caseBlick, i + 1, isDefault);
        }).ToList();

        // switchは最大5件の条件があるので、5件ずつで分割
        int maxCaseCount = 5;
        // The predicate is false only at indices 5, 10, 15 and so on, and these mark the ends of
        // the groups of five slots per item.
        var caseBlockListList = caseBlockList
            .Where(ci => !ci.IsDefault)
            .SplitByTakeWhileWithLast(ci => ci.Index % maxCaseCount > 0)
            .ToList();

        // switch条件
        var statement = convertCondition(node.Expression.OriginalSource);

        //
        // 一個目のswitchResultをタテに(if-elseの如く)つなげていく
        //
        SwitchConvertResult firstResult = new() { HeadItem = DesignerItem.Create(context.BlocksPalette, "SwitchCase", null) }, preResult;
        firstResult.HeadItem.Content.Properties["Statement"].Value = statement;
        preResult = firstResult;
        if (caseBlockListList.Count() > 0)
        {
            ConvertOneSwitchResult(in firstResult, in statement, caseBlockListList.First(), in context);

            foreach (var sublist in caseBlockListList.Skip(1))
            {
                SwitchConvertResult switchResult = new() { HeadItem = DesignerItem.Create(context.BlocksPalette, "SwitchCase", null) };
                ConvertOneSwitchResult(in switchResult, in statement, sublist, in context);
                preResult.AddResult(switchResult);

                preResult = switchResult;
            }
        }

        // The default branch is attached to preResult, which is the last item in the chain, or to
        // the first item when there are no other cases.
        var defaultCi = caseBlockList.FirstOrDefault(ci => ci.IsDefault);
        if (defaultCi is not null)
        {
            var block = defaultCi.Block;
            var defaultResult = ConvertCaseBlock(block, in context);
            preResult.AddResult(defaultResult);
        }

        setDisplayName(node, firstResult.HeadItem, in context);
        return firstResult;
    }
}
