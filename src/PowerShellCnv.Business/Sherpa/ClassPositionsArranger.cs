/*
 * Lays out the blocks of a converted process. Arrange resets every block to 0,0 and turns each
 * connection into an offset of its sink block from its source block, chosen by the source
 * connector's name. It then walks the graph depth-first from the Start block twice, once for tops
 * and once for lefts, summing the offsets along the current path. Last, it centres the blocks on
 * the widest width, places the Stop block past the bottom-right corner and stacks clusters not
 * linked to Start below it. RelativePosition holds the offsets these steps share, so
 * Arrange_Relative must run before both walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using PowerShellCnv.Business.ConvertRules;
using PowerShellCnv.Business.Models;
using SherpaCore.Models;

namespace PowerShellCnv.Business.Sherpa
{
    public class ClassPositionsArranger : DesignerItem.ClassFriendToArranger, IPositionsArranger
    {
        /// <summary>
        /// Vertical spacing between a block and the one under it, and between stacked clusters.
        /// </summary>
        private const int VerticalGap = 80;
        private const int HorizontalStep = 110;

        ///================================================================================================
        private static void SetTop(in DesignerItem item, int value)
        {
            // The parameter is in, which cannot be passed by ref, so it is copied to a local; the
            // function passed ignores its argument and returns value.
            var target = item;
            Func<int, int> change = _ => value;
            changeTop(ref target, ref change);
        }

        ///================================================================================================
        public void Arrange(in ProcessData root, in ClassConvertContext contex, in IReadOnlyDictionary<Guid, RuleConvertResult> idsResultsDic)
        {
            contex.Cancellation.Check();
            contex.ProgessCallback.Arrangement.Start();

            // Per-block offsets from the source block, all starting at 0; Arrange_Relative fills
            // them and the two walks read them.
            var relativeLeft = new RelativePosition(root.DesignerItems);
            var relativeTop = new RelativePosition(root.DesignerItems);
            // The reset matters because Arrange_Curr and the multi-input case of Arrange_Next keep
            // the larger of the current and the computed position, so old coordinates would
            // otherwise survive.
            foreach (var item in root.DesignerItems)
            {
                SetTop(item, 0);
                SetLeft(item, 0);
            }
            Arrange_Relative(root.Connections, root.DesignerItems, relativeLeft, relativeTop, idsResultsDic);


            contex.Cancellation.Check();
            // Each walk gets its own path dictionary and visited set, so each starts afresh from
            // Start and visits every reachable block once.
            Arrange_Curr(root.Start.HeadItem, root.Connections, root.DesignerItems, relativeLeft, relativeTop, new Dictionary<Guid, int>(), new HashSet<Guid>());


            contex.Cancellation.Check();
            Arrange_Next(root.Start.HeadItem, root.Connections, root.DesignerItems, relativeLeft, relativeTop, new Dictionary<Guid, int>(), new HashSet<Guid>());



            contex.Cancellation.Check();
            var maxWidth = root.DesignerItems.Max(i => i.Width);
            foreach (var i in root.DesignerItems)
            {
                contex.Cancellation.Check();
                var current = i;
                // Centres each block in a column as wide as the widest block: with maxWidth 200
                // and Width 120 the left grows by 40.
                Func<int, int> center = x => x + (maxWidth - i.Width) / 2;
                changeLeft(ref current, ref center);
            }


            var topMax = root.DesignerItems.Max(i => i.Top);
            var leftMax = root.DesignerItems.Max(i => i.Left);
            // Stop goes 180 below the lowest top and 210 right of the furthest left.
            SetTop(root.Stop.HeadItem, topMax + VerticalGap + 100);
            SetLeft(root.Stop.HeadItem, leftMax + HorizontalStep + 100);


            contex.Cancellation.Check();
            var edges = root.Connections.Select(c => (c.SourceID, c.SinkID));
            // Connection direction is dropped when blocks are grouped into clusters.
            var graph = new ClassUndirectedGraph<Guid>(edges);
            var clasters = graph.Clusterization();
            if (clasters.Count() > 1)
            {
                contex.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"The '{root.ProcessName} process': detected {clasters.Count()} unlinked clasters.", "");
                //Move all clasters except with Start
                contex.Cancellation.Check();
                var startId = root.Start.HeadItem.ID;
                // The first cluster holding Start's ID stays in place; every other cluster is
                // moved.
                var startClaster = clasters.First(claster => claster.Contains(startId));
                clasters = clasters.Where(claster => claster != startClaster);

                var designerItems = root.DesignerItems;
                var otherClasters = clasters.Select(c => designerItems.Where(i => c.Contains(i.ID)).ToList()).ToList();
                var startBlocks = designerItems.Where(i => startClaster.Contains(i.ID));

                // Each other cluster is shifted down by the running bottom plus 80, and the next
                // shift comes from the just-moved cluster's lowest bottom, so the clusters stack
                // in order.
                var topShift = startBlocks.Max(i => i.Bottom) + VerticalGap;
                foreach (var otherClaster in otherClasters)
                {
                    contex.Cancellation.Check();
                    otherClaster.ForEach(i =>
                    {
                        Func<int, int> shift = x => x + topShift;
                        changeTop(ref i, ref shift);
                    });
                    if (otherClaster != otherClasters.Last())
                    {
                        topShift = otherClaster.Max(i => i.Bottom) + VerticalGap;
                    }
                }
            }


        }

        ///================================================================================================
        public void ArrangeEmptyProject(in DesignerItem start, in DesignerItem stop)
        {
            // Both blocks must carry the expected internal names; Stop is then put one gap below
            // Start's height, with its Left unchanged.
            bool nameMatches = start.Content.InternalName == ConstInternalNames.Start;
            ClassShould.True(ref nameMatches);
            nameMatches = stop.Content.InternalName == ConstInternalNames.ReturnOrStop;
            ClassShould.True(ref nameMatches);
            SetTop(stop, start.Height + VerticalGap);
        }

        /// <summary>
        /// Explicit interface member that forwards to the public Arrange.
        /// </summary>
        void IPositionsArranger.Arrange(in ProcessData page, in ClassConvertContext contex, in IReadOnlyDictionary<Guid, RuleConvertResult> idsResultsDic) => Arrange(in page, in contex, in idsResultsDic);

        ///================================================================================================
        internal static void SetLeft(in DesignerItem item, int value)
        {
            var target = item;
            Func<int, int> change = _ => value;
            changeLeft(ref target, ref change);
        }

        ///================================================================================================
        private static void Arrange_Relative(in IEnumerable<Connection> connections, in IEnumerable<DesignerItem> designerItems, in RelativePosition relativeLeft, in RelativePosition relativeTop, in IReadOnlyDictionary<Guid, RuleConvertResult> idsResultsDic)
        {
            // Connections are applied in order, so when several reach the same sink, the last one
            // sets each offset it writes.
            foreach (var c in connections)
            {
                // Connections with an end lacking a convert result are skipped, as are those whose
                // source block is absent; a missing or duplicated sink makes Single throw.
                if (!idsResultsDic.ContainsKey(c.SourceID) || !idsResultsDic.ContainsKey(c.SinkID))
                {
                    continue;
                }

                var fromItem = designerItems.FirstOrDefault(i => i.ID == c.SourceID);
                if (fromItem == null)
                {
                    continue;
                }

                var toItem = designerItems.Single(i => i.ID == c.SinkID);
                // Side outputs put the sink one step right of the source, centred on it
                // vertically: a 100 by 60 source with a 40 high sink gives left 210 and top 10.
                if (c.SourceConnectorName == "No" || c.SourceConnectorName == "Out" || c.SourceConnectorName == "Iteration" || c.SourceConnectorName == "Item" || c.SourceConnectorName == "Row" || c.SourceConnectorName == "Index" || c.SourceConnectorName == "Error")
                {
                    relativeLeft[toItem] = fromItem.Width + HorizontalStep;
                    relativeTop[toItem] = (fromItem.Height - toItem.Height) / 2;

                    if (c.SourceConnectorName == "Error" && fromItem.Content.InternalName == "TryCatchContainer")
                    {
                        // An Error branch out of a TryCatchContainer goes 220 further right,
                        // giving 430 instead of 210.
                        relativeLeft[toItem] += 220;
                    }
                }
                else if (c.SourceConnectorName == "Yes1" || c.SourceConnectorName == "Yes2" || c.SourceConnectorName == "Yes3" || c.SourceConnectorName == "Yes4" || c.SourceConnectorName == "Yes5")
                {
                    relativeLeft[toItem] = fromItem.Width + HorizontalStep;

                    // The digit after Yes spreads branches right and down: a 100 wide, 60 high
                    // source with Yes2 gives left (100 + 110) * 2 + 10 = 430 and top 12 * 2 = 24.
                    var multiplier = int.Parse(c.SourceConnectorName.Substring("Yes".Length));
                    relativeLeft[toItem] *= multiplier;
                    relativeLeft[toItem] += 10;
                    var gap = fromItem.Height / 5;
                    relativeTop[toItem] = Math.Abs(gap) * multiplier;
                }

                else if (c.SourceConnectorName == "Next" || c.SourceConnectorName == "InOut" || c.SourceConnectorName == "Cancel" || c.SourceConnectorName == "Default" || c.SourceConnectorName == "Yes")
                {
                    // These outputs place the sink below the source only; its left offset keeps
                    // whatever an earlier connection set, 0 by default.
                    relativeTop[toItem] = fromItem.Height + VerticalGap;
                }
                else
                {
                    // Any other connector name aborts the whole arrangement.
                    throw new Exception("Unhandled SourceConnectorName: " + c.SourceConnectorName);
                }
            }
            foreach (var i in designerItems)
            {
                // For an If with both branches non-empty, the first Else block is pushed down by
                // the gap between the summed tops of the two branches; sums of 300 and 140 add
                // 160.
                if (i.Content.InternalName == ConstInternalNames.IfCondition//If
                    && idsResultsDic.ContainsKey(i.ID)
                    && idsResultsDic[i.ID] is IfConvertResult ifResult && ifResult.Results.Count() > 0 && ifResult.Else.Count() > 0)
                {
                    var sumTopIf = CalculateSumRelativeTopOnIf(ifResult.Results, relativeTop);
                    var sumTopElse = CalculateSumRelativeTopOnElse(ifResult.Else, relativeTop);

                    relativeTop[ifResult.Else.First().HeadItem] += Math.Abs(sumTopIf - sumTopElse);

                }
            }
        }

        /// <summary>
        /// Adds the relative tops of the branch head blocks, plus, recursively, the Results
        /// branches of nested Ifs that have both branches.
        /// </summary>
        private static int CalculateSumRelativeTopOnIf(in IEnumerable<RuleConvertResult> results, RelativePosition relativeTop)
        {
            var result = results.Sum(r => relativeTop[r.HeadItem]);
            foreach (var r in results)
            {
                if (r is IfConvertResult ifResult && ifResult.Results.Count() > 0 && ifResult.Else.Count() > 0)
                {
                    result += CalculateSumRelativeTopOnIf(ifResult.Results, relativeTop);
                }
            }
            return result;
        }
        /// <summary>
        /// Mirror of CalculateSumRelativeTopOnIf that follows only the Else branches of nested Ifs.
        /// </summary>
        private static int CalculateSumRelativeTopOnElse(in IEnumerable<RuleConvertResult> results, RelativePosition relativeTop)
        {
            var result = results.Sum(r => relativeTop[r.HeadItem]);
            foreach (var r in results)
            {
                if (r is IfConvertResult ifResult && ifResult.Results.Count() > 0 && ifResult.Else.Count() > 0)
                {
                    result += CalculateSumRelativeTopOnElse(ifResult.Else, relativeTop);
                }
            }
            return result;
        }

        ///================================================================================================
        private static void Arrange_Curr(DesignerItem item, in IEnumerable<Connection> connections, in IEnumerable<DesignerItem> designerItems,
            in RelativePosition relativeLeft, in RelativePosition relativeTop, in Dictionary<Guid, int> idRelativeTopDic, in HashSet<Guid> visitedItems)
        {
            // The visited set places each block once, by the first path that reaches it, and ends
            // cycles.
            if (visitedItems.Contains(item.ID))
            {
                return;
            }
            visitedItems.Add(item.ID);
            // Blocks are added here and removed on return, so the dictionary holds just the
            // current path and its sum is the offset from Start along it.
            idRelativeTopDic.Add(item.ID, relativeTop[item]);
            var value = idRelativeTopDic.Values.Sum();  //сумма смещений всех блоков от начального (левого верхнего) блока, например - от Start
            // Taking the max keeps a negative sum, from a sink taller than its source, no lower
            // than the present top, which is 0 for blocks reset in Arrange.
            SetTop(item, Math.Max(item.Top, value));

            var linked = connections.Where(c => c.SourceID == item.ID);
            foreach (var c in linked)
            {
                // Sinks that are not among the designer items are skipped.
                if (!designerItems.Any(i => i.ID == c.SinkID))
                {
                    continue;
                }
                var output = designerItems.Single(i => i.ID == c.SinkID);
                Arrange_Curr(output, connections, designerItems, relativeLeft, relativeTop, idRelativeTopDic, visitedItems);
            }

            idRelativeTopDic.Remove(item.ID);
        }


        ///================================================================================================
        private static void Arrange_Next(DesignerItem item, in IEnumerable<Connection> connections, in IEnumerable<DesignerItem> designerItems,
            in RelativePosition relativeLeft, in RelativePosition relativeTop, in Dictionary<Guid, int> idRelativeLeftDic, in HashSet<Guid> visitedItems)
        {
            if (visitedItems.Contains(item.ID))
            {
                return;
            }


            visitedItems.Add(item.ID);
            idRelativeLeftDic.Add(item.ID, relativeLeft[item]);
            var value = idRelativeLeftDic.Values.Sum();
            var count = connections.Where(c => c.SinkID == item.ID && c.SinkConnectorName == "Input").Count();  //Кол-во входов (блоков, подключенных к данному)
            // A block with at most one input takes the path sum exactly; one fed by several keeps
            // its present left if larger, which is 0 for blocks reset in Arrange.
            if (count <= 1)
            {
                SetLeft(item, value);
            }
            else
            {
                SetLeft(item, Math.Max(item.Left, value));
            }


            var linked = connections.Where(c => c.SourceID == item.ID);
            foreach (var c in linked)
            {
                if (!designerItems.Any(i => i.ID == c.SinkID))
                {
                    continue;
                }
                var output = designerItems.Single(i => i.ID == c.SinkID);
                Arrange_Next(output, connections, designerItems, relativeLeft, relativeTop, idRelativeLeftDic, visitedItems);
            }

            idRelativeLeftDic.Remove(item.ID);

        }
        /// <summary>
        /// Maps block ID to an offset on one axis; unknown blocks read as 0, and setting
        /// overwrites.
        /// </summary>
        private class RelativePosition
        {
            private readonly Dictionary<Guid, int> PositionsDic = new Dictionary<Guid, int>();
            public RelativePosition(IEnumerable<DesignerItem> items)
            {
                foreach (var i in items)
                {
                    this[i] = 0;
                }
            }
            public int this[DesignerItem item]
            {
                get => PositionsDic.ContainsKey(item.ID) ? PositionsDic[item.ID] : 0;
                set => PositionsDic[item.ID] = value;
            }
        }
    }
}
