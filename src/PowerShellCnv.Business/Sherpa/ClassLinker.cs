/*
 * Builds the flow graph of a process page from a tree of conversion results, then rewrites that
 * graph into blocks the page can hold. Link runs a fixed sequence of passes. linkResults joins
 * each sibling's exits to the next sibling's head and each container head to its first children.
 * LinkFreeItemsToStop sends every exit still open to the stop item. Later passes remove continue,
 * break, goto and label items, turn do-while loops into an If with a back edge, and fold a
 * variable-test If into the preceding block's Error exit. All passes change the same page lists
 * and rely on earlier edges, so their order matters.
 */
using Helpers;
using PowerShellCnv.Business.ConvertRules;
using PowerShellCnv.Business.Models;
using SherpaCore;
using SherpaCore.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PowerShellCnv.Business.Sherpa
{
    /// <summary>
    /// The friend base class and interfaces listed here are the ones whose static accessors the
    /// methods below call. Through them the class reaches the page's mutable item and connection
    /// lists, the result and branch lists inside the tree, and the goto abort flag. All helpers are
    /// static and keep no state between calls.
    /// </summary>
    public class ClassLinker : ProcessData.ClassFriendToLinker, ILinker, GotoDesignerItem.IFriendToSetIsAbort, ContainerConvertResult.IFriendToResulsAccess, IfConvertResult.IFriendToBranchesAccess, SwitchConvertResult.IFriendToBranchesAccess
    {
        /// <summary>
        /// Accepts a condition that is exactly one variable reference, case-insensitively: a dollar
        /// sign, then a letter or underscore, then letters, digits or underscores. For example
        /// "$ok" and "$_Err1" match, while "$x -eq 1" and "$a.b" do not.
        /// </summary>
        private static Regex VarRegex = new Regex("^\\$[_a-z][_a-z0-9]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Runs the linking passes over sherpaPage for the tree rooted at convertResult and checks
        /// for cancellation between stages. Edges are created first, so the later passes can rely
        /// on each block having its exit edges when they delete or replace blocks and reroute the
        /// edges around them.
        /// </summary>
        public void Link(ProcessData sherpaPage, in RuleConvertResult convertResult,in ClassConvertContext contex)
        {
            contex.Cancellation.Check();
            contex.ProgessCallback.Link.Start();
            // Wires the inner structure of the tree: sibling sequences and edges from container
            // heads to their children. Exits of the last block of the outermost chain stay open at
            // this point.
            LinkResults(in convertResult, ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage), contex.Cancellation);
            contex.Cancellation.Check();
            // An empty conversion has no head item to enter, so the page's own Start result is
            // walked instead and its open exits go straight to the stop item.
            if (convertResult is EmptyConvertResult)
            {
                LinkFreeItemsToStop(sherpaPage.Start, sherpaPage.Stop.HeadItem, ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage));
            }
            else
            {
                // Enters the converted flow from the start block's Next exit, then closes every
                // exit left open anywhere in the tree onto the stop item.
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(sherpaPage.Start.HeadItem.To(convertResult.HeadItem, "Next", "Input"));
                contex.Cancellation.Check();
                LinkFreeItemsToStop(convertResult, sherpaPage.Stop.HeadItem, ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage));
            }
            contex.Cancellation.Check();
            // Runs after LinkFreeItemsToStop because a break is redirected to the target of its
            // loop's Next edge. That edge must exist by then, even when the loop is the last block
            // and the edge leads to stop.
            convertResult.VisitAll(r => RemoveContinueBreakAndReconnectItems(in sherpaPage, r));
            contex.Cancellation.Check();
            //mmmmmmm!  ref on lambda
            var blocksPalette = contex.BlocksPalette;
            var logger = contex.Logger;

            // Do-while rewriting works on edges produced above: the loop head's Iteration and Next
            // edges, and the back edges from the body's last blocks.
            convertResult.VisitAll(r => ReplaceDoWhileToIfAndReconnectItems(in sherpaPage, r,in blocksPalette, in logger));
            // Goto handling runs in this order. First, gotos that must leave a try body are marked
            // as aborts. Next, goto edges are rerouted to their labels, and the abort gotos that
            // remain are swapped for AbortContainer items. Last, labels are removed, so their
            // incoming edges pass on to each label's successor.
            MarkGotoAsAbort(in convertResult);
            RemoveGotosWithReconnectToLabel(in sherpaPage, in convertResult, contex.Logger);
            ReplaceGotoToAbort(in sherpaPage, in convertResult, contex.BlocksPalette);
            RemoveLabels(in sherpaPage, in convertResult, contex.Logger);
            // Stop items are cleaned after all removals, since earlier passes can leave a stop
            // with no incoming edge or with edges from blocks no longer on the page.
            RemoveUnusedStops(in sherpaPage);
            // Folding If blocks into Error exits comes last and reads the final edges around each
            // If.
            RemoveIfsErrorAndReconnectItems(in sherpaPage, in convertResult);
            contex.Cancellation.Check();
            contex.ProgessCallback.Link.End();
        }

        /// <summary>
        /// Returns "Input" when the target item is a ReturnOrStop block, and the requested
        /// connector otherwise. Edges that would land on the InputLeft of a stop therefore use its
        /// Input connector.
        /// </summary>
        private static string FixInConnector(in DesignerItem item,in string inConnector) => item.Content.InternalName == "ReturnOrStop" ? "Input": inConnector;

        /// <summary>
        /// Connects every exit through which control can leave convertResult to next. It recurses
        /// into the last member of each branch, because a nested block's exits are the exits of its
        /// last inner block, and an empty branch connects straight from the head's branch
        /// connector. Example: an If whose Yes branch ends in a block that can have a next, with an
        /// empty Else, adds that block's Next -&gt; next and the If's No -&gt; next.
        /// </summary>
        private static void LinkNextTo(in RuleConvertResult convertResult,in DesignerItem next, in ProcessData.ConnectionsList connections)
        {
            switch (convertResult)
            {
                case IfConvertResult ifResult:
                    {
                        // An empty Yes branch means the If head itself is the last step on that
                        // path.
                        if (!ifResult.Results.Any())
                        {
                            connections.Add(ifResult.HeadItem.To(next, "Yes", "Input"));
                        }
                        else
                        {
                            RuleConvertResult lastBranchItem = ifResult.Results.Last();
                            LinkNextTo(in lastBranchItem, in next, in connections);
                        }
                        if (!ifResult.Else.Any())
                        {
                            // The No edge normally enters next from the left; FixInConnector
                            // switches it to Input when next is a stop block.
                            connections.Add(ifResult.HeadItem.To(next, "No", FixInConnector(in next, "InputLeft")));
                        }
                        else
                        {
                            RuleConvertResult lastElseItem = ifResult.Else.Last();
                            LinkNextTo(in lastElseItem, in next, in connections);
                        }

                        break;
                    }
                case TryCatchConvertResult tryCatchResult:
                    {
                        // With a finally block, only the finally's last items lead on. linkResults
                        // already routes the head's Out exit and the catch's last items into the
                        // finally's first item.
                        if (tryCatchResult.Finally.Any())
                        {
                            RuleConvertResult lastFinalyItem = tryCatchResult.Finally.Last();
                            LinkNextTo(in lastFinalyItem, in next, in connections);
                        }
                        else
                        {
                            // Without a finally, the head's Out exit leads on directly. So do the
                            // catch's last items or, when there is no catch, the head's Error
                            // exit.
                            connections.Add(tryCatchResult.HeadItem.To(next, "Out", "InputLeft"));
                            if (tryCatchResult.Catch.Any())
                            {
                                RuleConvertResult lastItem = tryCatchResult.Catch.Last();
                                LinkNextTo(in lastItem, in next, in connections);
                            }
                            else
                            {
                                connections.Add(tryCatchResult.HeadItem.To(next, "Error", "Input"));
                            }
                        }

                    }
                    break;
                case SwitchConvertResult switchResult:
                    {

                        // Case connectors are numbered Yes1, Yes2, … in the order of AllCasesKeys.
                        // i also advances for empty cases, so each number matches the case's
                        // position, the same numbering linkResults and LinkFreeItemsToStop use.
                        int i = 1;
                        foreach (var caseKey in switchResult.AllCasesKeys)
                        {
                            var caseResults = switchResult[caseKey];
                            if (!caseResults.Any())
                                connections.Add(switchResult.HeadItem.To(next, $"Yes{i}", "Input"));
                            else
                            {
                                var lastCaseItem = caseResults.Last();
                                LinkNextTo(in lastCaseItem, in next, in connections);
                            }
                            i++;
                        }
                        // Results holds the default branch; when it is empty, the Default
                        // connector itself leads on.
                        if (switchResult.Results.Any())
                        {
                            var lastCaseItem = switchResult.Results.Last();
                            LinkNextTo(in lastCaseItem, in next, in connections);
                        }
                        else
                            connections.Add(switchResult.HeadItem.To(next, "Default", "Input"));
                        break;
                    }
                case SequenceConvertResult sequenceResult:
                    {
                        // An empty sequence adds nothing here, so any open exit is closed later by
                        // LinkFreeItemsToStop.
                        if (sequenceResult.Results.Any())
                        {
                            RuleConvertResult lastItem = sequenceResult.Results.Last();
                            LinkNextTo(in lastItem, in next, in connections);
                        }
                        break;
                    }
                case TrivialIfResult trivialIfResult:
                    {
                        // Both outcomes of a trivial If go to the same next block, each on its own
                        // connector.
                        connections.Add(trivialIfResult.HeadItem.To(next, "Yes", "Input"));
                        connections.Add(trivialIfResult.HeadItem.To(next, "No", "Input"));
                        break;
                    }
                default:
                    // Blocks that cannot have a successor get no outgoing edge here.
                    if (convertResult.HeadItem.CanHasNext)
                    {
                        connections.Add(convertResult.HeadItem.To(next, "Next", "Input"));

                        // An OpenFileDialog block also has a Cancel exit, which continues to the
                        // same next block as Next.
                        if (convertResult.HeadItem.Content?.InternalName == "OpenFileDialog")
                        {
                            connections.Add(convertResult.HeadItem.To(next, "Cancel", "Input"));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Treats the root as a one-element sequence: the root's internal edges are built, and
        /// nothing is linked before it.
        /// </summary>
        private static void LinkResults(in RuleConvertResult rootResult,in ProcessData.ConnectionsList connections, in ICancellationCheck cancellation) => linkResults(new[] { rootResult }, in connections, in cancellation);


        /// <summary>
        /// Walks a sibling list in order. Each result after the first receives its predecessor's
        /// exits via LinkNextTo, and each result's inner lists are linked recursively, with the
        /// head joined to the first child on the connector that enters that list. Exits of the last
        /// sibling are left to the caller: a loop back edge, a finally, or LinkFreeItemsToStop. The
        /// type tests run from specific kinds down to the plain container, so each result takes at
        /// most one branch.
        /// </summary>
        private static void linkResults(in IEnumerable<RuleConvertResult> results,in ProcessData.ConnectionsList connections,in ICancellationCheck cancellation)
        {
            if (results.Count() == 0)
                return;
            RuleConvertResult previous = null;
            foreach (var result in results)
            {
                cancellation.Check();
                if (previous is not null)
                    LinkNextTo(in previous, result.HeadItem, in connections);
                if (result is ConvertRules.TryCatchConvertResult tryCatchRes)
                {
                    // Try body and catch body are linked as separate chains; the head enters the
                    // try body on Next and the catch body on Error from the left. Results.First()
                    // throws on an empty try body, so a try result is expected to hold at least
                    // one block.
                    linkResults(tryCatchRes.Results, in connections, in cancellation);
                    linkResults(tryCatchRes.Catch, in connections, in cancellation);
                    connections.Add(tryCatchRes.HeadItem.To(tryCatchRes.Results.First().HeadItem, "Next", "Input"));
                    if (tryCatchRes.Catch.Count() > 0)
                        connections.Add(tryCatchRes.HeadItem.To(tryCatchRes.Catch.First().HeadItem, "Error", "InputLeft"));

                    // With a finally, the head's Out exit enters it, and the catch's last items
                    // are joined to its first item as well.
                    if (tryCatchRes.Finally.Count() > 0)
                    {
                        linkResults(tryCatchRes.Finally, in connections, in cancellation);
                        connections.Add(tryCatchRes.HeadItem.To(tryCatchRes.Finally.First().HeadItem , "Out", "InputLeft"));
                        if (tryCatchRes.Catch.Count() > 0)
                        {
                            LinkNextTo(tryCatchRes.Catch.Last(), tryCatchRes.Finally.First().HeadItem, connections);
                        }

                    }

                }
                else
                if (result is ConvertRules.IfConvertResult ifRes)
                {
                    if (ifRes.Results.Count() > 0)
                    {
                        connections.Add(ifRes.HeadItem.To(ifRes.Results.First().HeadItem, "Yes", "Input"));
                        linkResults(ifRes.Results,in connections,in cancellation);
                    }

                    if (ifRes.Else.Count() > 0)
                    {
                        connections.Add(ifRes.HeadItem.To(ifRes.Else.First().HeadItem, "No", "InputLeft"));
                        linkResults(ifRes.Else,in connections, in cancellation);
                    }

                }
                else
                if (result is ConvertRules.LoopConvertResult loopRes)
                {
                    if (loopRes.Results.Count() > 0)
                    {
                        // The head enters the body on the loop's own iteration connector, and the
                        // body's last exits are joined back to the head, closing the cycle. The
                        // head's Next exit remains free for the block after the loop.
                        connections.Add(loopRes.HeadItem.To(loopRes.Results.First().HeadItem,loopRes.OutIterationConnection , "InputLeft"));
                        linkResults(loopRes.Results,in connections,in cancellation);
                        LinkNextTo(loopRes.Results.Last(), loopRes.HeadItem, connections);
                    }
                }
                else
                if (result is ConvertRules.SwitchConvertResult switchResult)
                {
                    // Cases use the Yes{i} numbering shared with LinkNextTo. An empty case gets no
                    // entry edge here; its connector is closed later by LinkNextTo or
                    // LinkFreeItemsToStop.
                    int i = 1;
                    foreach (var key in switchResult.AllCasesKeys)
                    {
                        var casesRsults = switchResult[key];
                        linkResults(casesRsults, connections, cancellation);
                        if (casesRsults.Any())
                            connections.Add(switchResult.HeadItem.To(casesRsults.First().HeadItem, $"Yes{i}", "InputLeft"));
                        i++;
                    }
                    // Results is the default branch, entered on the Default connector.
                    linkResults(switchResult.Results, connections, cancellation);
                    if (switchResult.Results.Count() > 0)
                        connections.Add(switchResult.HeadItem.To(switchResult.Results.First().HeadItem, "Default", "Input"));

                }
                else
                if(result is ConvertRules.ToDoConvertResult fillBoxRes)
                {
                    // Only CollapseContainer to-do blocks get their inner blocks linked, entered
                    // from the head on Next; First() requires at least one child. Other to-do
                    // results are handled as single blocks.
                    if(fillBoxRes.HeadItem.Content.InternalName == "CollapseContainer")
                        {
                        connections.Add(fillBoxRes.HeadItem.To(fillBoxRes.Results.First().HeadItem, "Next", "Input"));
                        linkResults(fillBoxRes.Results, in connections, in cancellation);
                    }
                }else
                if(result is ConvertRules.ContainerConvertResult cont)
                {
                    // A plain container has no head edge into its children; its list is only
                    // linked as a sequence.
                    linkResults(cont.Results, connections, cancellation);
                }

                previous = result;
            }

        }

        /// <summary>
        /// Swaps oldItem for newItem on the page and moves every edge that ended or started at
        /// oldItem onto newItem, keeping connector names. Each edge selection is copied with ToList
        /// before its loop, so the live connection list can change during iteration. Each edge is
        /// re-added as a copy made with a with expression. The result tree is not touched.
        /// </summary>
        private static void ReplaceItem(in DesignerItem oldItem, in DesignerItem newItem, in ProcessData sherpaPage)
        {
            ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(oldItem);
            ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Add(newItem);
            //Replace on connections where item is sink
            var oldId = oldItem.ID;
            foreach (var connect in sherpaPage.Connections.Where(c => c.SinkID == oldId).ToList())
            {
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(connect);
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(connect with { SinkID = newItem.ID});
            }
            //Replace on connections where item is source
            foreach (var connect in sherpaPage.Connections.Where(c => c.SourceID == oldId).ToList())
            {
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(connect);
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(connect with { SourceID = newItem.ID});
            }
        }

        /// <summary>
        /// Deletes item from the page and from its owner list in the result tree, splicing out its
        /// single outgoing edge. Every edge that entered item is redirected to that edge's target,
        /// and the target's ID is returned. Example: with A -Next-&gt; label -Next-&gt; B, removing
        /// the label leaves A -Next-&gt; B. With zero or several outgoing edges nothing is removed;
        /// the problem is logged, written into the item's DisplayName so it shows on the page, and
        /// null is returned.
        /// </summary>
        private static Guid? RemoveItem(in DesignerItem item, in ProcessData sherpaPage,in RuleConvertResult convertResult, in ILogger logger)
        {
            var itemId = item.ID;

            // outConnections is a deferred query. It is counted, then read with First before any
            // connection is removed, so both steps see the same single edge.
            var outConnections = sherpaPage.Connections.Where(c => c.SourceID == itemId);
            var outConnectionCount = outConnections.Count();
            if (outConnectionCount == 0)
            {
                logger.Add(MsgCategoryEm.Converting, $"No out connections at removing {item.Content.InternalName} : {item.ID}", "");
                item.Content.DisplayName = $"Error at removing: No out connections";
                return null;
            }
            if (outConnectionCount > 1)
            {
                logger.Add(MsgCategoryEm.Converting, $"More then 1 {outConnectionCount} out connections at removing {item.Content.InternalName} : {item.ID}", "");
                item.Content.DisplayName = $"Error at removing: More then 1 {outConnectionCount} out connections at removing";
                return null;
            }

            RuleConvertResult itemRes = null;
            // The callback records the tree node whose head item has the same ID as item.
            convertResult.VisitAllSearch(r => { if (r.HeadItem.ID == itemId) { itemRes = r; return true; } else return false; });

            var ownerListFound = GetOwnerListFor(itemRes);
            if (ownerListFound != null)
            {
                // Dropping the node from its owner list keeps the tree in step with the page.
                // RemoveIfsErrorAndReconnectItems relies on this when it looks up an If's previous
                // sibling.
                ownerListFound.Remove(itemRes);
            }

            ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(item);
            var outConnection = outConnections.First();
            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(outConnection);
            // Incoming edges keep their source and source connector and only change their target.
            var inConnections = sherpaPage.Connections.Where(c => c.SinkID == itemId).ToList();
            foreach (var inConnection in inConnections)
            {
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(inConnection);
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(inConnection with { SinkID = outConnection.SinkID });
            }
            return outConnection.SinkID;
        }

        /// <summary>
        /// Visits every result in the tree and connects each exit that still has no edge to the
        /// stop item, so no path ends in an open connector. An exit counts as open when no
        /// connection from the item uses that source connector name. Loop kinds are checked only on
        /// Next, because their iteration edge was made by linkResults.
        /// </summary>
        private static void LinkFreeItemsToStop(in RuleConvertResult convertResult,DesignerItem stop, ProcessData.ConnectionsList connections) => convertResult.VisitAll(
                r =>
                {
                    var item = r.HeadItem;
                    switch (r)
                    {

                        case IfConvertResult:
                            {
                                var yesItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Yes");
                                if (yesItem is null)
                                    connections.Add(item.To(stop, "Yes", "Input"));
                                var noItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "No");
                                if (noItem is null)
                                    connections.Add(item.To(stop, "No", FixInConnector(in stop, "InputLeft")));
                                break;
                            }
                        case SwitchConvertResult switchRes:
                            {
                                // Default and each of Yes1 to YesN, N being the number of cases,
                                // are closed separately, matching the numbering used when linking.
                                if (!connections.Any(c => c.SourceID == item.ID && c.SourceConnectorName == "Default"))
                                    connections.Add(item.To(stop, "Default", "Input"));
                                for (int i = 1; i <= switchRes.AllCasesKeys.Count(); i++)
                                    if (!connections.Any(c => c.SourceID == item.ID && c.SourceConnectorName == $"Yes{i}"))
                                        connections.Add(item.To(stop, $"Yes{i}", "Input"));
                                break;
                            }
                        // A loop head gets a Next edge to stop when nothing follows the loop;
                        // break rerouting later reads this edge.
                        case WhileConvertResult:
                            {
                                var nextItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Next");
                                if (nextItem is null)
                                {
                                    connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }
                        case DoWhileConvertResult:
                            {
                                var nextItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Next");
                                if (nextItem is null)
                                {
                                    connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }

                        case ForConvertResult:
                            {
                                var nextItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Next");
                                if (nextItem is null)
                                {
                                    connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }
                        case ForEachConvertResult:
                            {
                                var nextItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Next");
                                if (nextItem is null)
                                {
                                    connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }
                        case ForEachRowConvertResult:
                            {
                                var nextItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Next");
                                if (nextItem is null)
                                {
                                    connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }
                        case ConvertRules.ToDoConvertResult:
                            {
                                // A CollapseContainer exits on Out, entering the stop from the
                                // left. Other to-do blocks get Next only if they have no outgoing
                                // edge at all.
                                if (item.Content.InternalName== "CollapseContainer")
                                {
                                    var outItem = connections.FirstOrDefault(c => c.SourceID == item.ID && c.SourceConnectorName == "Out");
                                    if (outItem is null)
                                        connections.Add(item.To(stop, "Out", "InputLeft"));
                                }
                                else
                                {
                                    if (item.CanHasNext && !connections.Any(c => c.SourceID == item.ID))
                                        connections.Add(item.To(stop, "Next", "Input"));
                                }
                                break;
                            }
                        default:
                            // Other blocks get Next to stop only when they can have a successor
                            // and have no outgoing edge of any kind.
                            if (item.CanHasNext && !connections.Any(c => c.SourceID == item.ID))
                            {
                                // Blocks directly inside a CollapseContainer are left open.
                                var parent = r.Parent as ToDoConvertResult;
                                if (parent?.HeadItem.Content.InternalName == "CollapseContainer")
                                {
                                    break;
                                }
                                // A goto that nothing enters is not linked to stop.
                                if (r is GotoResult && connections.All(c =>c.SinkID != item.ID ))
                                {
                                    break;
                                }
                                connections.Add(item.To(stop, "Next", "Input"));
                            }
                            break;

                    }
                });



        /// <summary>
        /// Folds the pattern of a block followed by an If on one variable into that block's own
        /// Error exit. An If qualifies when its parent is a container and its condition matches
        /// VarRegex. The sibling just before it must have HasConnectorErrorComment set and an Error
        /// connector in its content. Example: P -Next-&gt; If($failed), Yes -&gt; H, No -&gt; N
        /// becomes P -Next-&gt; N and P -Error-&gt; H, with "$failed" stored as P's ErrorMessage
        /// and the If item removed from the page.
        /// </summary>
        private static void RemoveIfsErrorAndReconnectItems(in ProcessData sherpaPage, in RuleConvertResult rootResult)
        {
            List<(IfConvertResult ifRes, Connection yesConn, Connection noConn)> ifs = new();
            ProcessData.ConnectionsList connections = ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage);
            // Candidates are collected first and rewritten afterwards, so the connection list is
            // not changed while the tree is visited.
            rootResult.VisitAll(r =>
            {
                if (r is IfConvertResult ifResult && ifResult.Parent is ContainerConvertResult)
                {
                    // Exactly one Yes and one No edge are expected from the If head; Single throws
                    // when there are none or several.
                    var yesConn = connections.Single(c => c.SourceID == ifResult.HeadItem.ID && c.SourceConnectorName == "Yes");
                    if (yesConn is null)
                        return; // if there is no Yes connection or error

                    var noConn = connections.Single(c => c.SourceID == ifResult.HeadItem.ID && c.SourceConnectorName == "No");
                    if (noConn is null)
                        return; // if there is no No connection or error

                    // should be var comes from a $condition statement (single var only!)
                    string condition = ifResult.HeadItem.Content.Properties["Condition"].Value.Trim();
                    if (VarRegex.IsMatch(condition))
                        ifs.Add((ifResult, yesConn, noConn));
                }
            });

            foreach (var (ifRes, yesConn, noConn) in ifs)
            {
                var ownerList = GetOwnerListFor(ifRes);
                if(ownerList is null)
                {
                    continue;
                }

                // Only an If with a sibling before it in the same list can be folded; an If first
                // in its list is left unchanged.
                int ifPos = ownerList.IndexOf(ifRes);
                if (ifPos > 0)
                {
                    // get previous item in the condition line
                    RuleConvertResult prev = ownerList[ifPos-1];
                    if (prev.HasConnectorErrorComment)
                    {
                        // If Condition results status flag
                        if (prev.HeadItem.Content.ConnectorsSettings.ContainsKey("Error"))
                        {
                            
                            string condition = ifRes.HeadItem.Content.Properties["Condition"].Value.Trim();

                            // The trimmed condition text becomes the previous block's ErrorMessage
                            // value.
                            prev.HeadItem.Content.Properties["ErrorMessage"].Value = condition;

                            // Tweak connections
                            // Connections without error
                            var removedConns = connections.Where(c=> c.SourceID == prev.HeadItem.ID).ToList();
                            ClassShould.False(removedConns.Any(c => c.SourceConnectorName == "Error"));
                            connections.Remove(yesConn);
                            connections.Remove(noConn);

                            // The previous block's edge into the If keeps its source connector but
                            // now ends where the If's No edge led.
                            var inConn = removedConns.Single(c => c.SinkID == ifRes.HeadItem.ID);
                            connections.Remove(inConn);

                            var noBlockItem = sherpaPage.DesignerItems.Single(i => i.ID == noConn.SinkID);
                            connections.Add(inConn with { SinkID = noBlockItem.ID });

                            var yesBlockItem = sherpaPage.DesignerItems.Single(i => i.ID == yesConn.SinkID);

                            // Connect item directly to Yes-Branch
                            connections.Add(prev.HeadItem.To(yesBlockItem.ID, "Error", "Input"));

                            // Remove If-block, allready not needed
                            ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(ifRes.HeadItem);
                        }

                    }


                }
            }

        }


        /// <summary>
        /// Returns the mutable list inside convertRes's parent that contains convertRes, so callers
        /// can remove it or find its neighbours. It returns null when there is no parent or no list
        /// holds it. The parent's main results list is tried first, then If branches, switch cases,
        /// and the try-catch Catch and Finally lists. The parent must be a ContainerConvertResult,
        /// and Catch and Finally must be List instances, since the casts throw otherwise.
        /// </summary>
        private static IList<RuleConvertResult> GetOwnerListFor(in RuleConvertResult convertRes)
        {
            RuleConvertResult ownerRes = convertRes.Parent;
            if (ownerRes is null)
                return null;
            var ownerResContainer = (ContainerConvertResult)ownerRes;
            var ownerList = ContainerConvertResult.IFriendToResulsAccess.getResultsList(in ownerResContainer);
            if (ownerList.Contains(convertRes))
                return ownerList;
            if (ownerRes is IfConvertResult ownerIfRes)
            {
                ownerList = IfConvertResult.IFriendToBranchesAccess.getOwnerListFor(in ownerIfRes, in convertRes);
                if (ownerList is not null)
                    return ownerList;
            }
            if (ownerRes is SwitchConvertResult ownerSwitchRes)
            {
                ownerList = SwitchConvertResult.IFriendToBranchesAccess.getOwnerListFor(in ownerSwitchRes, in convertRes);
                if (ownerList is not null)
                    return ownerList;
            }
            if (ownerRes is TryCatchConvertResult ownerTryCatchRes)
            {
                if (ownerTryCatchRes.Catch.Contains(convertRes))
                    return (List<RuleConvertResult>)ownerTryCatchRes.Catch;
                if (ownerTryCatchRes.Finally.Contains(convertRes))
                    return (List<RuleConvertResult>)ownerTryCatchRes.Finally;
            }
            return null;
        }

        /// <summary>
        /// Deletes ReturnOrStop blocks that nothing enters. Edges into a stop whose source is no
        /// longer on the page are removed first, so a stop reached only from deleted blocks is
        /// removed too. Items are scanned from the end so RemoveAt does not shift the indices still
        /// to be visited.
        /// </summary>
        private static void RemoveUnusedStops(in ProcessData sherpaPage)
        {
            var designerItems = ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage);
            // The set of item IDs is built once, for the first stop that has incoming edges, and
            // reflects the items at that moment.
            Lazy<HashSet<Guid>> itemIds = new Lazy<HashSet<Guid>>(() => designerItems.Select(i => i.ID).ToHashSet());
            for (int i = designerItems.Count - 1; i >= 0; i--)
            {
                var item = designerItems[i];
                if (item.Content.InternalName == "ReturnOrStop")
                {

                    var connections = sherpaPage.Connections.Where(c => c.SinkID == item.ID).ToList();
                    if (connections.Count == 0)
                    {
                        designerItems.RemoveAt(i);
                        continue;
                    }
                    var removeItem = true;
                    foreach (var conn in connections)
                    {
                        if (!itemIds.Value.Contains(conn.SourceID))
                        {
                            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(conn);
                            continue;
                        }

                        if (removeItem)
                            removeItem = false;
                    }
                    if(removeItem)
                        designerItems.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reroutes goto blocks onto their labels by name. Gotos are grouped by LabelName and
        /// labels indexed by name; a duplicate label name throws. Label names no label defines, and
        /// labels no goto uses, are logged, and gotos to a missing label are skipped.
        /// </summary>
        private static void RemoveGotosWithReconnectToLabel(in ProcessData sherpaPage,in RuleConvertResult convertResult,in ILogger logger)
        {
            // find connections into from GOTO to LABEL
            var gotoLabels = new Dictionary<string, IList<GotoDesignerItem>>();
            foreach (var gotoItem in sherpaPage.DesignerItems.Where(i => i is GotoDesignerItem).Cast<GotoDesignerItem>())
            {
                if (gotoLabels.ContainsKey(gotoItem.LabelName))
                {
                    gotoLabels[gotoItem.LabelName].Add(gotoItem);
                }
                else
                {
                    gotoLabels.Add(gotoItem.LabelName, new List<GotoDesignerItem> { gotoItem });
                }
            }

            var labels = new Dictionary<string, DesignerItem>();
            foreach (var labelItem in sherpaPage.DesignerItems.Where(i => i is LabelDesignerItem).Cast<LabelDesignerItem>())
            {
                if (labels.ContainsKey(labelItem.LabelName))
                {
                    throw new Exception("Duplicate label with the same name: " + labelItem.LabelName);
                }

                labels.Add(labelItem.LabelName, labelItem);
            }


            var searchRes = gotoLabels.Keys.Except(labels.Keys).ToList();
            if (searchRes.Count() > 0)
            {
                logger.Add(MsgCategoryEm.Linking, "There is goto to unknown labels: " + string.Join(", ", searchRes), "");
            }

            searchRes = labels.Keys.Except(gotoLabels.Keys).ToList();
            if (searchRes.Count() > 0)
            {
                logger.Add(MsgCategoryEm.Linking, "There is labels without goto: " + string.Join(", ", searchRes), "");
            }

            foreach (var gotoLabel in gotoLabels)
            {
                foreach (var gotoItem in gotoLabel.Value)
                {
                    if (!labels.ContainsKey(gotoLabel.Key))
                    {
                        logger.AddUnique(MsgCategoryEm.Linking, "not found goto " + gotoLabel.Key + " to remove.", "");
                        continue;
                    }
                    var labelItem = labels[gotoLabel.Key];


                    // An abort goto keeps its place, and its own outgoing edges are pointed at the
                    // label. ReplaceGotoToAbort later swaps it for an AbortContainer that carries
                    // these edges.
                    if (gotoItem.IsAbort)
                    {
                        var abortConnections = sherpaPage.Connections.Where(c => c.SourceID == gotoItem.ID).ToList();
                        foreach (var connection in abortConnections)
                        {
                            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(connection);
                            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(connection with { SinkID = labelItem.ID});
                        }
                    }
                    else
                    {
                        // For a normal goto, every edge that entered it now enters the label
                        // instead.
                        var inConnection = sherpaPage.Connections.Where(c => c.SinkID == gotoItem.ID).ToList();

                        foreach (var connection in inConnection)
                        {
                            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(connection);
                            ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(connection with { SinkID = labelItem.ID});
                        }
                        // Its incoming edges already point at the label, so RemoveItem only drops
                        // the goto, its single outgoing edge and its tree node. The returned
                        // target is not needed.
                        RemoveItem(gotoItem, sherpaPage, convertResult, logger);
                        
                    }
                }


            }
        }

        /// <summary>
        /// Sets IsAbort on each goto that lies inside the try body of an enclosing try-catch whose
        /// try body does not hold its label, so the jump has to leave that try block. Gotos are
        /// collected before any flag is set. Only the try body (Results) is searched, so a goto in
        /// a catch or finally block does not match that try-catch.
        /// </summary>
        private static void MarkGotoAsAbort(in RuleConvertResult rootResult)
        {
            List<GotoResult> gotos = new();
            rootResult.VisitAll(r =>
            {
                if (r is GotoResult g)
                    gotos.Add(g);
            });

            foreach (var gotoResult in gotos)
            {
                // SearchParent gets a predicate that accepts a TryCatchConvertResult only if the
                // goto is somewhere under its try body.
                var tryCatch = gotoResult.SearchParent(r => r is TryCatchConvertResult tc
                    ? tc.Results.Any(r1 => r1.VisitAllSearch(r2 => r2 == gotoResult))
                    : false) as TryCatchConvertResult;
                if (tryCatch != null)
                {
                    if (!tryCatch.Results.Any(r => r.VisitAllSearch(r1 => r1 is LabelResult nr && nr.LabelName == gotoResult.LabelName)))
                    {
                        //Goto is in try-block but its label is not, so it should be abort
                        GotoDesignerItem.IFriendToSetIsAbort.setIsAbort((GotoDesignerItem)gotoResult.HeadItem);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces each goto marked IsAbort with a new AbortContainer block from the palette,
        /// moving all the goto's edges onto it through ReplaceItem. It runs after
        /// RemoveGotosWithReconnectToLabel, so those edges already lead to the label.
        /// </summary>
        private static void ReplaceGotoToAbort(in ProcessData sherpaPage,in RuleConvertResult rootResult,in ClassBlocksPalette blocksPalette)
        {
            List<GotoResult> gotos = new();
            rootResult.VisitAll(r =>
            {
                if (r is GotoResult g && ((GotoDesignerItem)g.HeadItem).IsAbort)
                    gotos.Add(g);
            });
            foreach (var gotoResult in gotos)
            {
                var item = DesignerItem.Create(in blocksPalette, "AbortContainer");
                ReplaceItem(gotoResult.HeadItem, item, sherpaPage);
            }
        }

        /// <summary>
        /// Removes every label block. RemoveItem splices each label's incoming edges onto its
        /// single successor, so jumps rerouted to a label end on the block after it. The item list
        /// is copied with ToList because RemoveItem changes it.
        /// </summary>
        private static void RemoveLabels(in ProcessData sherpaPage, in RuleConvertResult convertResult, in ILogger logger)
        {
            var designerItems = ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage);
            foreach (var item in designerItems.ToList())
            {
                if (item is LabelDesignerItem)
                {
                    RemoveItem(item, sherpaPage, convertResult, logger);
                }
            }
        }

        /// <summary>
        /// Called for each tree node; deletes continue and break blocks and reroutes the edges that
        /// entered them. A continue goes to the enclosing loop's FirtsIncrementor if it has one,
        /// otherwise to the loop head. A break goes to the block the loop's Next edge leads to.
        /// Edges leaving the deleted block, such as a Next to stop added by LinkFreeItemsToStop,
        /// are dropped.
        /// </summary>
        private static void RemoveContinueBreakAndReconnectItems(in ProcessData sherpaPage,in RuleConvertResult convertResult)
        {
            if (convertResult is ContinueConvertResult)
            {
                DesignerItem continueItem = convertResult.HeadItem;
                ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(continueItem);

                LoopConvertResult loop = (LoopConvertResult)convertResult.SearchParent(r => r is LoopConvertResult);
                // Incoming edges are saved before RemoveAll, so they can be recreated with the
                // same source and source connector, now ending on the new target's Input.
                var inConnections = sherpaPage.Connections.Where(c => c.SinkID == continueItem.ID).ToList();
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SourceID == continueItem.ID);
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SinkID == continueItem.ID);
                foreach (var c in inConnections)
                {
                    if (loop.FirtsIncrementor is null)
                        ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(loop.HeadItem.From(c.SourceID, c.SourceConnectorName, "Input"));
                    else
                        ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(loop.FirtsIncrementor.HeadItem.From(c.SourceID, c.SourceConnectorName, "Input"));
                }
            }
            else
            if (convertResult is BreakConvertResult)
            {
                DesignerItem breakItem = convertResult.HeadItem;
                ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(breakItem);

                RuleConvertResult loop = convertResult.SearchParent(r => r is LoopConvertResult);
                // Single requires exactly one Next edge from the loop head. LinkFreeItemsToStop
                // adds one to stop when nothing follows the loop.
                var loopNextConnection = sherpaPage.Connections.Single(c => c.SourceID == loop.HeadItem.ID && c.SourceConnectorName == "Next");
                var afterLoopItem = sherpaPage.DesignerItems.Single(i => i.ID == loopNextConnection.SinkID);

                var inConnections = sherpaPage.Connections.Where(c => c.SinkID == breakItem.ID).ToList();
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SourceID == breakItem.ID);
                ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SinkID == breakItem.ID);
                foreach (var c in inConnections)
                {
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(afterLoopItem.From(c.SourceID, c.SourceConnectorName, "Input"));
                }
            }
        }

        /// <summary>
        /// Rewrites a do-while so the body runs first. Entry edges go to the first body block, and
        /// the body's last blocks go to a new If made by CreateIfItem. The If's Yes exit loops to
        /// the former iteration target and its No exit leads to the former Next target. Example: X
        /// -&gt; DoWhile -Iteration-&gt; B1 … Bn -&gt; DoWhile, DoWhile -Next-&gt; Y becomes X
        /// -&gt; B1 … Bn -&gt; If, If -Yes-&gt; B1, If -No-&gt; Y.
        /// </summary>
        private static void ReplaceDoWhileToIfAndReconnectItems(in ProcessData sherpaPage, in RuleConvertResult convertResult, in ClassBlocksPalette blocksPalette,in ILogger logger)
        {
            if (convertResult is DoWhileConvertResult doWhileResult)
            {
                DesignerItem doWhileItem = doWhileResult.HeadItem;
                // Snapshots of both lists are taken before any change, so the catch block can
                // restore them.
                var designerItemsBefore = sherpaPage.DesignerItems.ToList();
                var connectionsBefore = sherpaPage.Connections.ToList();
                try
                {
                    // Last items are computed before the page changes. An empty body makes Last()
                    // throw, which leads to the rollback.
                    var lastIterationItems = GetContainerLastItems(doWhileResult);

                    ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Remove(doWhileItem);
                    var ifItem = doWhileResult.CreateIfItem(blocksPalette);
                    ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage).Add(ifItem);

                    // Single requires exactly one Iteration edge, and below exactly one Next edge,
                    // from the loop head.
                    var oldIterationConnection = sherpaPage.Connections.Single(c => c.SourceID == doWhileItem.ID && c.SourceConnectorName == "Iteration");
                    
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(oldIterationConnection);
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(ifItem.To(oldIterationConnection.SinkID, "Yes", "Input"));

                    var oldNextConnection = sherpaPage.Connections.Single(c => c.SourceID == doWhileItem.ID && c.SourceConnectorName == "Next");
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(oldNextConnection);
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(ifItem.To(oldNextConnection.SinkID, "No", "InputLeft"));
                    if (lastIterationItems.Count() == 0)
                    {
                        logger.Add(MsgCategoryEm.LinkingWarrning, $"Not found last items for DoWhile ({doWhileItem.ID})","");
                    }
                    foreach (var lastItemRes in lastIterationItems)
                    {
                        var lastIterationItem = lastItemRes.HeadItem;
                        
                        // Back edges are moved to the If before the remaining incoming edges are
                        // redirected below. Otherwise those back edges would also go to the first
                        // body block and skip the condition test.
                        var lastIterationConnential = sherpaPage.Connections.FirstOrDefault(c=> c.SourceID == lastIterationItem.ID && c.SinkID == doWhileItem.ID);
                        if (lastIterationConnential is null)
                        {
                            logger.Add(MsgCategoryEm.LinkingWarrning, $"Not found connection for last item ({lastIterationItem.ID})  for DoWhile ({doWhileItem.ID})","");
                            continue;
                        }
                        ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Remove(lastIterationConnential);
                        // Keeps the last block's own source connector, for example Next or an If
                        // branch connector.
                        ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(lastIterationItem.To(ifItem,lastIterationConnential.SourceConnectorName, "Input"));
                    }
                    // What still enters the loop head now comes from before the loop. These edges
                    // go to the first body block, so the body runs once before the test.
                    var inConnectoinsOfDoWhileItem = sherpaPage.Connections.Where(c => c.SinkID == doWhileItem.ID).ToList();
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SourceID == doWhileItem.ID);
                    ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).RemoveAll(c => c.SinkID == doWhileItem.ID);
                    var firstIterationItem = doWhileResult.Results.First().HeadItem;
                    foreach (var c in inConnectoinsOfDoWhileItem)
                    {
                        ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage).Add(firstIterationItem.From(c.SourceID, c.SourceConnectorName, "Input"));
                    }
                }catch(Exception e)
                {
                    logger.Add(MsgCategoryEm.LinkingCritical, $"Exception for DoWhile:" + Environment.NewLine + $"  {e}" + Environment.NewLine, "");
                    var designerItems = ProcessData.ClassFriendToLinker.get_DesignerItems(in sherpaPage);
                    // Clearing and refilling the same list objects restores the page's items and
                    // connections to their snapshot contents. The original loop item then stays in
                    // place, and its DisplayName carries the error.
                    designerItems.Clear();
                    designerItemsBefore.ForEach(designerItems.Add);
                    var connections = ProcessData.ClassFriendToLinker.get_Connections(in sherpaPage);
                    connections.Clear();
                    connections.AddRange(connectionsBefore);
                    //If exception  on the more complex case, then we should not change it at all.
                    //This case is unsafe for linking 
                    doWhileItem.Content.DisplayName = $"Error({e.Message}) at DoWhile converting, so 'While'(but should DoWhile!) cycle used instead of DoWhile.";
                }
            }

        }

        /// <summary>
        /// Returns the blocks whose exits end a container's flow, taken from its last child; Last()
        /// throws on an empty Results list.
        /// </summary>
        private static IEnumerable<RuleConvertResult> GetContainerLastItems(in ContainerConvertResult containerConvertRes) => GetLastItems(containerConvertRes.Results.Last());

        /// <summary>
        /// Finds the blocks whose exits leave lastResult. For an If: the Else branch's last blocks,
        /// or the If itself when Else is empty because its No exit leaves directly, plus the Yes
        /// branch's last blocks when that branch is not empty. A switch handles its default branch
        /// and each case the same way, with the switch standing in for an empty one, so it can be
        /// listed more than once. Any other result, or an If or switch that yielded nothing, counts
        /// as its own last block.
        /// </summary>
        private static IEnumerable<RuleConvertResult> GetLastItems(in RuleConvertResult lastResult)
        {
            List<RuleConvertResult> lastItems = new();
            if (lastResult is IfConvertResult ifResult)
            {
                if (ifResult.Else.Count() > 0)
                    AddContainerLastItems(lastItems, ifResult.Else.Last());
                else
                    lastItems.Add(ifResult);
                if (ifResult.Results.Count() > 0)
                    AddContainerLastItems(lastItems, ifResult.Results.Last());
            }
            else
            if (lastResult is SwitchConvertResult switchResult)
            {
                if (switchResult.Results.Count() > 0)
                    AddContainerLastItems(lastItems, switchResult.Results.Last());
                else
                    lastItems.Add(switchResult);
                foreach (var caseKey in switchResult.AllCasesKeys)
                {
                    var caseResults = switchResult[caseKey];
                    if (caseResults.Count() > 0)
                        AddContainerLastItems(lastItems, caseResults.Last());
                    else
                        lastItems.Add(switchResult);
                }
            }
            if (lastItems.Count() == 0)
                lastItems.Add(lastResult);
            return lastItems;
        }

        /// <summary>
        /// Descends into a branch's last result. If and switch results branch again, other
        /// containers yield the last items of their own last child, and a plain block is its own
        /// last item.
        /// </summary>
        private static void AddContainerLastItems(in List<RuleConvertResult> convertItems, in RuleConvertResult convertRes)
        {
            if (convertRes is IfConvertResult or SwitchConvertResult)
                convertItems.AddRange(GetLastItems(convertRes));
            else
            if (convertRes is ContainerConvertResult containerRes)
                convertItems.AddRange(GetContainerLastItems(containerRes));
            else
                convertItems.Add(convertRes);
        }
    }
}
