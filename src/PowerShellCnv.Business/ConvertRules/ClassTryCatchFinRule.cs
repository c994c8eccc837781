/*
 * Converts a PowerShell try statement into a TryCatchContainer item. The try block's result goes
 * into the main results, followed by a ReturnOrStop item. Each catch block is converted and added
 * to the catch part in source order, and the finally body, when present, goes into the finally
 * part.
 */
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

class ClassTryCatchFinRule : ClassNodeRule<Try>
{
    protected override RuleConvertResult _convert(in Try node, in ClassConvertContext context)
    {
        // Pallet Items
        TryCatchConvertResult result = new() { HeadItem = DesignerItem.Create(context.BlocksPalette, "TryCatchContainer", null) };

        {

            // Try
            var tryResult = _convertNode(node.Block, in context);
            result.AddResult(tryResult);

            // add return or stop to try block
            var returnOrStop = new RuleConvertResult { HeadItem = DesignerItem.Create(context.BlocksPalette, "ReturnOrStop", null) };
            // It is appended right after the try body, so the ReturnOrStop item is the last entry
            // of the try branch.
            result.AddResult(returnOrStop);

            foreach (var cat in node.Catches)
            {
                var catResult = _convertNode(cat.Block, in context);
                result.AddToCatch(catResult);
            }

            if (node.Finally is not null)
            {
                var finallyResult = _convertNode(node.Finally.Body, in context);
                result.AddToFinally(finallyResult);
            }
        }

        setDisplayName(node, result.HeadItem, in context);
        return result;
    }
}
