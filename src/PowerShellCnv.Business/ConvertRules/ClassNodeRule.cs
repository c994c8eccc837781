using System.Text.RegularExpressions;
using System.Web;
using System.Management.Automation.Language;
using Newtonsoft.Json;

using SherpaCore;
using SherpaCore.Models;
using PowerShellParser.Common;
using Helpers;

using static System.StringSplitOptions;
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business.ConvertRules;

/// <summary>
/// Provides base functionality for converting PowerShell Abstract Syntax Tree (AST) nodes
/// of a specific type <typeparamref name="T"/> into SherpaCore designer items.
/// Inherits shared conversion utilities from <see cref="ClassRuleBase"/>.
/// </summary>
/// <typeparam name="T">The specific type of PowerShell <see cref="Node"/> this rule handles.</typeparam>
internal abstract class ClassNodeRule<T> : ClassRuleBase
    where T : Node
{
    /// <remarks>
    /// The high-performance <see cref="Regex"/> instance for matching goto statements. The label name is captured in the <c>label</c> group.
    /// </remarks>
    private static readonly Regex GotoRegex
        = new(@"^\s*goto\s+(?<label>[\w\s]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <remarks>
    /// The high-performance Regex instance for matching label statements. The label name is captured in the <c>label</c> group.
    /// </remarks>
    private static readonly Regex LabelRegex
        = new(@"^\s*(?<label>[\w\s]+)\s*:\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <remarks>
    /// The high-performance Regex instance for matching Excel workbook open statements. The variable name is captured in the <c>varName</c> group.
    /// </remarks>
    private static readonly Regex OpenWbRegex
        = new(@"^\$(?<varName>[_a-zA-Z][_a-zA-Z0-9]*)\.Workbooks\.Open\(", RegexOptions.Compiled);

    /// <remarks>
    /// The high-performance Regex instance for matching Word document open statements. The variable name is captured in the <c>varName</c> group.
    /// </remarks>
    private static readonly Regex OpenDocRegex
        = new(@"^\$(?<varName>[_a-zA-Z][_a-zA-Z0-9]*)\.Documents\.Open\(", RegexOptions.Compiled);

    /// <remarks>
    /// The high-performance Regex instance for matching first func name. The function name is captured in the <c>fName</c> group.
    /// </remarks>
    private static readonly Regex FuncNameRegex
        = new(@"^(?<fName>[\w//\\]+)", RegexOptions.Compiled);

    /// <summary>
    /// A list of comparison operator replacement rules, converting PowerShell comparison operators to C# equivalents.
    /// </summary>
    /// <remarks>
    /// This list is used by <see cref="convertCondition"/> to transform PowerShell conditional expressions into C# syntax.
    /// Each rule uses a case-insensitive, compiled <see cref="Regex"/> to match common PowerShell comparison operators and replace them with C# syntax.
    /// This instance is initialized once and reused for efficiency.
    /// </remarks>
    private static readonly IEnumerable<ComparisonReplacment> ComparisonReplacments = new (string From, string To)[]
    {
        (@"\s-(eq)\s", " == "),
        (@"\s-(ne)\s", " != "),
        (@"\s-(gt)\s", " > "),
        (@"\s-(ge)\s", " >= "),
        (@"\s-(lt)\s", " < "),
        (@"\s-(le)\s", " <= "),
    }.Select(x => new ComparisonReplacment(new Regex(x.From, RegexOptions.IgnoreCase | RegexOptions.Compiled), x.To)).ToList();

    // Placed instead of code that could not be converted
    private const string TodoMessage = "TODO: the AI could not understand what should be here, fix manualy please";

    /// <summary>
    /// Must be implemented by derived classes to convert the specified PowerShell node into
    /// a rule-specific conversion result, using SherpaCore.
    /// </summary>
    protected abstract RuleConvertResult _convert(in T node, in ClassConvertContext context);

    /// <summary>
    /// Determines whether the given <see cref="Node"/> is a valid PowerShell expression suitable
    /// for assigning to a SherpaCore parameter of type Expression.
    /// </summary>
    /// <param name="node">The PowerShell Abstract Syntax Tree (AST) node to check.</param>
    /// <returns>
    /// <c>true</c> if the node is one of the supported expression types: method call,
    /// parenthesized expression, unary prefix/postfix expression, or binary expression;
    /// otherwise, <c>false</c>.
    /// </returns>
    protected static bool isExpression(Node node)
        => node is Invocation or PipelineExpression or ParenthesizedExpression
                or PrefixUnaryExpression or PostfixUnaryExpression or BinaryExpression;


    /// <summary>
    /// Converts a PowerShell AST node containing assignments and expressions
    /// into SherpaCore "Assign" items, grouping consecutive assignments up to ten per item.
    /// </summary>
    /// <param name="node">
    /// The PowerShell AST node representing assignments and expressions to convert.
    /// </param>
    /// <param name="context">
    /// A <see cref="ClassConvertContext"/> that provides conversion state, logging, and palette access.
    /// </param>
    /// <returns>
    /// A <see cref="SequenceConvertResult"/> containing one or more conversion results.
    /// </returns>
    protected static RuleConvertResult convertAssignmentsAndExpressions(in Node node, in ClassConvertContext context)
    {
        IEnumerable<Node> nodes = new Node[] { node };
        return convertAssignmentsAndExpressions(in nodes, in context);
    }

    /// <summary>
    /// Converts a PowerShell AST node containing assignments and expressions
    /// into SherpaCore "Assign" items, grouping consecutive assignments up to ten per item.
    /// </summary>
    /// <param name="nodes">
    /// The PowerShell AST nodes representing assignments and expressions to convert.
    /// </param>
    /// <param name="context">
    /// A <see cref="ClassConvertContext"/> that provides conversion state, logging, and palette access.
    /// </param>
    /// <returns>
    /// A <see cref="SequenceConvertResult"/> containing one or more conversion results.
    /// </returns>
    protected static RuleConvertResult convertAssignmentsAndExpressions(in IEnumerable<Node> nodes, in ClassConvertContext context)
    {
        // Walks the nodes in order while the accumulator holds one run of a single kind, either
        // all assignments or all expressions, and a change of kind flushes it. A node that becomes
        // its own item flushes the run first, so the output keeps source order. A linked list is
        // used so that look-ahead can mark later nodes as already converted, and those nodes are
        // skipped here.
        SequenceConvertResult result = new();
        List<Node> accumulator = new();
        LinkedList<ClassNodeEx> nodesQueue = new(nodes.Select(x => new ClassNodeEx(x)));
        // Passed to the helpers so that they flush pending nodes before adding their own item.
        Action<ClassConvertContext> pushAccumulatorAction = ctx => pushAccumulatorToResult(result, accumulator, ctx);
        for (var current = nodesQueue.First; current != null; current = current.Next)
        {
            if (current.Value.WasConverted)
                continue;

            Node node = current.Value.Node;

            if (node is Assignment assignment)
            {
                (VarInfo? varInfo, var isLeftSimpleAndRightIsNotSimpl) = VarInfo.Create(in assignment, in context);

                if (varInfo != null)
                {
                    if (tryConvertVariableCreationInInit(
                                                in current, 
                                                in result, 
                                                in context, 
                                                varInfo,
                                                in pushAccumulatorAction))
                        continue;

                    // The first assignment to an unknown plain identifier declares the variable.
                    if (assignment.Left is IdentifierName leftIdentifier &&
                        context.FindVarible(varInfo.Name) == null)
                    {
                        varInfo.CreateVarible(in context);
                        // A simple constant initialisation at the script's top level only declares
                        // the variable; no Assign item is produced for it.
                        if (varInfo.IsSimpleCase && varInfo.Param is InitConstantParam &&
                            assignment.Ast?.Parent is NamedBlockAst { Parent: ScriptBlockAst { Parent: null } })
                        {
                            continue;
                        }
                    }
                }

                // When VarInfo.Create reports this case, the assignment produces no item.
                if (isLeftSimpleAndRightIsNotSimpl)
                    continue;

                // The accumulator holds expressions, so they are flushed before a run of
                // assignments starts.
                if (accumulator.Count > 0 && accumulator.First() is not Assignment)
                    pushAccumulatorToResult(in result, accumulator, in context);

                accumulator.Add(assignment);
            }
            else
            {
                if (tryConvertDesingerItem(
                            in current,
                            in result,
                            in context,
                            in pushAccumulatorAction))
                    continue;

                if (accumulator.Count > 0 && !isExpression(accumulator.First()))
                    pushAccumulatorToResult(in result, accumulator, in context);

                accumulator.Add(node);
            }
        }



        // Flushes the last run. An empty accumulator adds nothing.
        pushAccumulatorToResult(in result, accumulator, in context);

        return result;
    }

    /// <summary>
    /// Reads "# ConnectorError &lt;ErrorLevel&gt; &lt;ReportLevel&gt;" from the node's first source
    /// line into the item, logging a warning when the item lacks a property or the count is not 2.
    /// Returns true whenever the marker is present after column 0, even if the parameters were
    /// rejected.
    /// </summary>
    internal static bool ConvertConnectorError(in Node node, in DesignerItem item, in ClassConvertContext context)
    {
        if (node.Ast == null)
            return false;

        var code = context.SourceCode.Substring(node.Ast.Extent.StartOffset).GetLines().First();
        var connectorErrorIndex = code.LastIndexOf("# ConnectorError ");

        if (connectorErrorIndex > 0)
        {
            // Split on single spaces, so extra spaces change the parameter count.
            var errList = code.Substring(connectorErrorIndex + "# ConnectorError ".Length)
                              .Trim().Split(' ');
            if (errList.Length == 2)
            {
                if (item.Content.Properties.ContainsKey("ErrorLevel"))
                    item.Content.Properties["ErrorLevel"].Value = errList[0].Trim();
                else
                    context.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"{code}: the {item.Content.InternalName} block has'nt {"ErrorLevel"} property.");

                if (item.Content.Properties.ContainsKey("ReportLevel"))
                    item.Content.Properties["ReportLevel"].Value = errList[1].Trim();
                else
                    context.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"{code}: the {item.Content.InternalName} block has'nt {"ReportLevel"} property.");
            }
            else
                context.Logger.Add(MsgCategoryEm.ConvertingWarrning, $"{code}: the 'ConnectorError' comment should have 2 parameters.");
        }

        // For an unimplemented InvokeExpression, an ordinary comment before the marker becomes the
        // display name. For example, "Foo # open file # ConnectorError Stop Log" gives the display
        // name "open file".
        if (item.Content.InternalName == "InvokeExpression" && item.Content.Properties["Expression1"].Value == "NotImplemented")
        {
            if (connectorErrorIndex > 0)
                code = code.Substring(0, connectorErrorIndex);

            var commentIndex = code.IndexOf('#');
            if (commentIndex > 0)
                item.Content.DisplayName = code.Substring(commentIndex + 1).Trim();
        }

        setDisplayName(in node, in item, in context);

        return connectorErrorIndex > 0;
    }


    #region Support function

    /// <summary>
    /// Converts a condition string into C# syntax by applying <see cref="ComparisonReplacments"/>.
    /// </summary>
    /// <param name="psCondition">A condition string.</param>
    /// <returns>A condition string in C# syntax.</returns>
    protected static string convertCondition(in string psCondition)
    {
        // Rules apply in list order to the raw text, including quoted parts. Each operator needs
        // whitespace on both sides. For example, "$a -eq 1 -and $b -gt 2" becomes "$a == 1 -and $b
        // > 2", and "-and" is left as it is.
        var condition = psCondition;
        foreach (var item in ComparisonReplacments)
            condition = item.From.Replace(condition, item.To);

        return condition;
    }
    #endregion

    /// <summary>
    /// Checks whether the code of the provided PowerShell AST node starts with a function call
    /// that cannot be converted, and logs it as critical.
    /// </summary>
    /// <param name="node">
    /// The AST node to evaluate.
    /// </param>
    /// <param name="isUnderliningConsider">
    /// Not used by the check.
    /// </param>
    /// <param name="context">
    /// Conversion context.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the function name contains '_', '/' or '\' or refers to a palette function, 
    /// otherwise <see langword="false"/>.
    /// </returns>
    internal static bool ConvertUnderliningFunctionCall(
        in Node node, in ClassConvertContext context, in bool isUnderliningConsider)
    {
        var code = node.OriginalSource;
        return ConvertUnderliningFunctionCall(code, context, isUnderliningConsider);
    }

    /// <inheritdoc cref="ConvertUnderliningFunctionCall(in Node, in ClassConvertContext, in bool)"/>
    /// <param name="isUnderliningConsider">
    /// Not used by the check.
    /// </param>
    internal static bool ConvertUnderliningFunctionCall(
        in string code, in ClassConvertContext context, in bool isUnderliningConsider)
    {
        if (!string.IsNullOrEmpty(code))
        {
            // The name is the leading run of word characters, '/' and '\'. Text starting with '$'
            // never matches, so variables and member expressions are never flagged.
            var funcMatch = FuncNameRegex.Match(code);
            if (funcMatch.Success)
            {
                var fName = funcMatch.Groups["fName"].Value;
                // A leading digit means arithmetic, not a call. For example, "10/2" matches the
                // pattern but is not flagged.
                if (!char.IsDigit(fName.First()))
                {
                    // A palette prefix or internal name anywhere inside the name flags it, not
                    // only an exact match.
                    if (fName.Contains('_') || fName.Contains('/') || fName.Contains('\\') ||
                        context.ChatGPTFunctionPalette.FunctionsDic.Values.Any(
                                    f => fName.Contains(f.PalettePrefix) || fName.Contains(f.InternalName)))
                    {
                        context.Logger.Add(MsgCategoryEm.ConvertingCritical, $"Unexpected function call: {code}", fName);
                        return true;
                    }                    
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Groups a sequence of PowerShell AST nodes into batches of up to ten,
    /// converts each batch into a SherpaCore "Assign" or "InvokeExpression" item,
    /// and collects the results in a <see cref="SequenceConvertResult"/>.
    /// </summary>
    /// <param name="sequenceResult">
    /// The container that accumulates all conversion results.
    /// </param>
    /// <param name="accumulator">
    /// The PowerShell AST nodes to convert.
    /// </param>
    /// <param name="context">
    /// Conversion context.
    /// </param>
    internal static void pushAccumulatorToResult(
        in SequenceConvertResult sequenceResult, 
        in List<Node> accumulator, 
        in ClassConvertContext context)
    {
        // The exact type of the first node decides the path, so callers must keep each accumulator
        // to one kind. The list is cleared afterwards so the caller can reuse it.
        if (accumulator.Count > 0)
        {
            if (accumulator.First().GetType() == typeof(Assignment))
                convertNodesToAssignItems(in sequenceResult, accumulator.Cast<Assignment>(), context);
            else
                convertNodesToExpressionItems(in sequenceResult, accumulator, context);

            accumulator.Clear();
        }
    }

    /// <summary>
    /// Ceiling division with zero kept as zero. With maxCount 10: 0 gives 0, 10 gives 1, 11 gives
    /// 2, and 25 gives 3.
    /// </summary>
    internal static int calcGroupsCount(in int count, in int maxCount)
    {
        var gc = count / maxCount;
        return gc == 0
                    ? count == 0 ? 0 : 1
                    : count % maxCount == 0 ? gc : gc + 1;
    }


    /// <summary>
    /// Each InvokeExpression item holds at most ten expressions, in Expression1 to Expression10.
    /// </summary>
    internal static void convertNodesToExpressionItems(
        in SequenceConvertResult sequenceResult, 
        in IEnumerable<Node> nodes, 
        ClassConvertContext context)
    {
        var nodeList = nodes.ToList();
        int expressionsCount = nodeList.Count();
        int maxExpressionsCnt = 10;
        int expItemCount = calcGroupsCount(expressionsCount, maxExpressionsCnt);
        for (int i = 0; i < expItemCount; i++)
        {
            var expressionsPart = nodeList.Skip(i * maxExpressionsCnt).Take(maxExpressionsCnt);
            convertNodesToExpressionItems_part(in sequenceResult, in expressionsPart, in context);
        }
    }

    /// <summary>
    /// Detect and converts goto statements.
    /// </summary>
    /// <param name="node">The PowerShell <see cref="Node"/> that should be converted.</param>
    /// <param name="context">Conversin context.</param>
    internal static GotoResult? convertGoto(in Node node, in ClassConvertContext context)
    {
        var match = GotoRegex.Match(node.OriginalSource ?? "");
        if (match.Success)
        {
            var labelName = match.Groups["label"].Value.Trim();
            var headItem = new GotoDesignerItem(in labelName, node.OriginalSource, context.BlocksPalette);

            return new GotoResult { HeadItem = headItem, LabelName = labelName };
        }

        return null;
    }

    /// <summary>
    /// Detect and converts label.
    /// </summary>
    /// <param name="node">The PowerShell <see cref="Node"/> that should be converted.</param>
    /// <param name="context">Conversin context.</param>
    internal static LabelResult? convertLabel(in Node node, in ClassConvertContext context)
    {
        var match = GotoRegex.Match(node.OriginalSource ?? "");
        match = LabelRegex.Match(node.OriginalSource ?? "");
        if (match.Success)
        {
            var labelName = match.Groups["label"].Value.Trim();
            var headItem = new LabelDesignerItem(in labelName, node.OriginalSource, context.BlocksPalette);

            return new LabelResult { HeadItem = headItem, LabelName = labelName };
        }

        return null;
    }

    /// <summary>
    /// Converts part of PowerShell nodes to one expression item
    /// </summary>
    /// <param name="sequenceResult">Container for items.</param>
    /// <param name="nodes">A node part for the one expression item.</param>
    /// <param name="context">Conversin context.</param>
    internal static void convertNodesToExpressionItems_part(
        in SequenceConvertResult sequenceResult, 
        in IEnumerable<Node> nodes, 
        in ClassConvertContext context)
    {
        // A label or goto ends the current item. Any pending expressions are emitted first, then
        // the label or goto, and then a fresh item is started, so the order is kept. An item is
        // emitted only if it holds at least one expression. Its ConnectorError is read from the
        // last expression placed in it.
        DesignerItem item = DesignerItem.Create(context.BlocksPalette, "InvokeExpression");
        int expCounter = 1;
        Node? previousNode = null;
        for (int i = 0; i < nodes.Count(); i++)
        {
            var node = nodes.ElementAt(i);

            ClassShould.True(() => isExpression(node));

            if (convertLabel(node, context) is LabelResult label)
            {
                if (expCounter > 1)
                {
                    sequenceResult.AddResult(new RuleConvertResult { HeadItem = item, HasConnectorErrorComment = ConvertConnectorError(previousNode!, item, context) });
                    item = DesignerItem.Create(context.BlocksPalette, "InvokeExpression");
                    expCounter = 1;
                }

                sequenceResult.AddResult(label);
            }
            else if (convertGoto(node, context) is GotoResult gotoResult)
            {
                if (expCounter > 1)
                {
                    sequenceResult.AddResult(new RuleConvertResult { HeadItem = item, HasConnectorErrorComment = ConvertConnectorError(previousNode!, item, context) });
                    item = DesignerItem.Create(context.BlocksPalette, "InvokeExpression");
                    expCounter = 1;
                }

                sequenceResult.AddResult(gotoResult);
            }
            else
            {
                var property = item.Content.Properties[$"Expression{expCounter}"];
                property.Value = ConvertUnderliningFunctionCall(node, context, true) ? TodoMessage : node.OriginalSource ?? "";
                expCounter++;
                previousNode = node;
            }
        }

        if (expCounter > 1)
            sequenceResult.AddResult(new RuleConvertResult { HeadItem = item, HasConnectorErrorComment = ConvertConnectorError(previousNode!, item, context) });

    }

    /// <summary>
    /// Converts a <see cref="T:IEnumerable{Assignment}"/> into 
    /// one or more "Assign" <see cref="DesignerItem"/> instances,
    /// each containing up to ten assignments.
    /// </summary>
    /// <param name="sequenceResult">
    /// The container that will collect all conversion results.
    /// </param>
    /// <param name="nodes">
    /// The PowerShell AST nodes representing variable assignments to convert.
    /// </param>
    /// <param name="context">
    /// Conversin context.
    /// </param>
    /// <remarks>
    /// Internally divides the assignment list into groups of ten and
    /// calls <see cref="convertNodesToAssignItem_part"/> for each group.
    /// The resulting item is then added to <paramref name="sequenceResult"/>.
    /// </remarks>
    internal static void convertNodesToAssignItems(in SequenceConvertResult sequenceResult, in IEnumerable<Assignment> nodes, ClassConvertContext context)
    {
        var assignments = nodes;
        int assCount = assignments.Count();
        int assCounter = 10;
        int assItemCount = calcGroupsCount(assCount, assCounter);
        for (int i = 0; i < assItemCount; i++)
        {
            var assignmentsPart = assignments.Skip(i * assCounter).Take(assCounter);
            RuleConvertResult res = convertNodesToAssignItem_part(in assignmentsPart, context);
            sequenceResult.AddResult(res);
        }
    }

    /// <summary>
    /// Converts part of PowerShell variable assignment nodes into a single "Assign" <see cref="DesignerItem"/>.
    /// </summary>
    /// <param name="assignments">
    /// A part of variable assignment nodes to be converted into one "Assign" item.
    /// </param>
    /// <param name="context">
    /// Conversin context.
    /// </param>
    /// <returns>
    /// A <see cref="RuleConvertResult"/> containing the newly created "Assign" item.
    /// </returns>
    /// <remarks>
    /// Each assignment is mapped to properties within the item's content, with the index incremented
    /// for each subsequent assignment.
    /// </remarks>
    internal static RuleConvertResult convertNodesToAssignItem_part(in IEnumerable<Assignment> assignments, in ClassConvertContext context)
    {
        // Each assignment fills one Variable{n} and Expression{n} pair, with n counting up from 1.
        // The ConnectorError comment is taken from the group's first assignment.
        DesignerItem item = DesignerItem.Create(context.BlocksPalette, "Assign");
        int index = 1;
        foreach (Assignment ass in assignments)
        {
            item.Content.Properties[$"Variable{index}"].Value = ass.Left.OriginalSource;
            item.Content.Properties[$"Expression{index}"].Value = ConvertUnderliningFunctionCall(ass.Right, context, false) ? TodoMessage : ass.Right.OriginalSource;

            // A compound assignment becomes a plain expression with the right side in parentheses
            // to keep precedence. For example, "$x *= 1 + 2" becomes "$x * (1 + 2)".
            if (ass.Ast is AssignmentStatementAst ast &&
                    ast.Operator != TokenKind.Equals &&
                    item.Content.Properties[$"Expression{index}"].Value != TodoMessage)
            {
                var opSymbol =
                         ast.Operator switch
                         {
                             TokenKind.PlusEquals => "+",
                             TokenKind.MinusEquals => "-",
                             TokenKind.MultiplyEquals => "*",
                             TokenKind.DivideEquals => "/",
                             TokenKind.RemainderEquals => "%",
                             _ => throw new NotSupportedException($"Unsupported assignment operator: {ast.Operator}")
                         };

                // Unsupported operators, and compound assignment to anything other than a plain
                // variable such as "$a.b += 1", throw NotSupportedException.
                if (ast.Left is not VariableExpressionAst)
                    throw new NotSupportedException($"Compound assignment requires a simple variable target: {ast.Extent.Text}");

                item.Content.Properties[$"Expression{index}"].Value = $"{ass.Left.OriginalSource} {opSymbol} ({ass.Right.OriginalSource})";
            }



            // The target variable is declared after the assignment has been mapped.
            VarInfo.Create(in ass, in context).VarInfo?.CreateVarible(in context);

            index++;
        }

        return new RuleConvertResult
        {
            HeadItem = item,
            HasConnectorErrorComment = ConvertConnectorError(assignments.First(), item, context)
        };
    }

    /// <summary>
    /// Pushes the accumulated nodes to the result and then adds the given item.
    /// </summary>
    internal static void pushItemResult(
                        in DesignerItem                         item,
                        in SequenceConvertResult                sequenceResult,
                        in ClassConvertContext                  context,
                        in Action<ClassConvertContext>          pushAccumulatorAction,
                        in Node?                                node = null)
    {
        // ConnectorError is evaluated before the flush. The accumulated nodes are then added ahead
        // of this item, so the output order matches the source.
        RuleConvertResult result = new()
        {
            HeadItem = item,
            HasConnectorErrorComment = node != null && ConvertConnectorError(node, item, context)
        };

        pushAccumulatorAction.Invoke(context);
        sequenceResult.AddResult(result);
    }

    /// <summary>
    /// Returns true only when the assignment was turned into its own item. A false return after
    /// declaring a variable lets the caller handle the assignment as a normal one.
    /// </summary>
    private static bool tryConvertVariableCreationInInit(
                                in LinkedListNode<ClassNodeEx>  assignmentListNode,
                                in SequenceConvertResult        sequenceResult,
                                in ClassConvertContext          context,
                                VarInfo                         varInfo,
                                in Action<ClassConvertContext>  pushAccumulatorAction )
    {
        var currentAssignment = (Assignment)assignmentListNode.Value.Node;
        if (varInfo.TypeName == "Excel.Application")
        {
            // Lets ignore the $excel.Visible so setting the Visibility parameter in init method.

            for (var node = assignmentListNode.Next; node != null; node = node.Next)
            {
                // Only the consecutive assignments that follow are scanned. The scan stops at the
                // first non-assignment or at the first ".Visible" assignment.
                if (node.Value.Node is not Assignment assignment1)
                    break;

                // The target must be exactly "$<name>.Visible", compared with case. The value is
                // compared after lowercasing, so "$True" is also accepted.
                if (assignment1.Left.OriginalSource == $"${varInfo.Name}.Visible")
                {
                    //lets process all assignment
                    var partAssignment = (Assignment)node.Value.Node;
                    var rightValue = partAssignment.Right.OriginalSource.ToLower();
                    if (rightValue is "$true" or "$false")
                    {
                        // The leading '$' is stripped, so "$true" parses as true. The Visible
                        // assignment is marked converted and is skipped later.
                        bool isVisible = bool.Parse(partAssignment.Right.OriginalSource.ToLower().Substring(1));
                        varInfo = varInfo with { Param = ((VisibleInfoParam)varInfo.Param) with { IsVisible = isVisible } };
                        node.Value.WasConverted = true;
                    }

                    break;
                }
            }



            varInfo.CreateVarible(in context);
        }
        else if (varInfo.TypeName == "Word.Application")
        {
            // Lets ignore the $word.Visible so setting the Visibility parameter in init method.

            for (var node = assignmentListNode.Next; node != null && node.Value.Node is Assignment; node = node.Next)
            {
                var assignment1 = (Assignment)node.Value.Node;
                if (assignment1.Left.OriginalSource == $"${varInfo.Name}.Visible")
                {
                    //lets process all assignment
                    var partAssignment = (Assignment)node.Value.Node;
                    var rightValue = partAssignment.Right.OriginalSource.ToLower();
                    if (rightValue is "$true" or "$false")
                    {
                        bool isVisible = bool.Parse(partAssignment.Right.OriginalSource.ToLower().Substring(1));
                        varInfo = varInfo with { Param = ((VisibleInfoParam)varInfo.Param) with { IsVisible = isVisible } };
                        node.Value.WasConverted = true;
                    }

                    break;
                }
            }

            varInfo.CreateVarible(in context);
        }
        else if (currentAssignment.Left is IdentifierName &&
            currentAssignment.Right is Invocation invRight &&
            invRight.Arguments.Arguments.Count() == 1 &&
            OpenWbRegex.IsMatch(currentAssignment.Right.OriginalSource))
        {
            // Handles "$wb = $excel.Workbooks.Open(path)" when $excel is a known
            // Excel.Application. The workbook variable is declared if missing, and the Visible
            // value is taken from the application's init parameter.
            var match = OpenWbRegex.Match(currentAssignment.Right.OriginalSource);
            var excelVarName = match.Groups["varName"].Value;
            var excelVar = context.FindVarible(excelVarName);
            if (excelVar?.VarInfo?.TypeName != VarInfo.ExcelApplicationType)
                return false;

            // Create excel document variable and instance
            varInfo = excelVar.VarInfo;
            var assignmentMemberVariable = ((IdentifierName)currentAssignment.Left).Name;

            (bool isGlobalWV, string wvName) =
                                    VarInfo.GetIsGlobalAndVarName(in assignmentMemberVariable);

            // Only the first open declares the workbook variable; reopening into the same name
            // reuses it.
            if (!context.IsVaribleExists(wvName))
                context.AddVarible(in wvName, typeof(object), null, new VarInfo(isGlobalWV, wvName, "Excel.Workbook", varInfo.IsComObject, null), in isGlobalWV);


            DesignerItem openExcelDocumentItem = DesignerItem.Create(context.BlocksPalette, "OpenExcelDocument");// Create excel using block
            openExcelDocumentItem.Content.Properties["ExcelInstance"].Value = $"${varInfo.Name}";
            openExcelDocumentItem.Content.Properties["ExcelWorkbookInstance"].Value = currentAssignment.Left.OriginalSource;
            openExcelDocumentItem.Content.Properties["UseCOM"].Value = varInfo.IsComObject.ToString().FirstCharToUpper();
            openExcelDocumentItem.Content.Properties["Path"].Value = ((Invocation)currentAssignment.Right).Arguments.Arguments.First().OriginalSource;
            openExcelDocumentItem.Content.Properties["Visible"].Value = ((VisibleInfoParam)varInfo.Param).IsVisible.ToString().FirstCharToUpper();

            pushItemResult(openExcelDocumentItem, sequenceResult, context, pushAccumulatorAction, currentAssignment);

            return true;
        }

        if (currentAssignment.Left is IdentifierName &&
            currentAssignment.Right is Invocation invRightDoc &&
            invRightDoc.Arguments.Arguments.Count() == 1 &&
            OpenDocRegex.IsMatch(currentAssignment.Right.OriginalSource))
        {
            var match = OpenDocRegex.Match(currentAssignment.Right.OriginalSource);
            var wordVarName = match.Groups["varName"].Value;
            var wordVar = context.FindVarible(wordVarName);
            if (wordVar?.VarInfo?.TypeName != VarInfo.WordApplicationType)
                return false;

            // Create word document variable and instance
            varInfo = wordVar.VarInfo;
            var assignmentMemberVariable = ((IdentifierName)currentAssignment.Left).Name;

            (bool isGlobalWV, string wvName) =
                                    VarInfo.GetIsGlobalAndVarName(in assignmentMemberVariable);

            if (!context.IsVaribleExists(wvName))
                context.AddVarible(in wvName, typeof(object), null, new VarInfo(isGlobalWV, wvName, "Word.Document", varInfo.IsComObject, null), in isGlobalWV);


            DesignerItem openWordDocItem = DesignerItem.Create(context.BlocksPalette, "OpenWordDocument");// Create word using block
            openWordDocItem.Content.Properties["WordInstance"].Value = $"${varInfo.Name}";
            openWordDocItem.Content.Properties["WordDocumentInstance"].Value = currentAssignment.Left.OriginalSource;
            openWordDocItem.Content.Properties["UseCOM"].Value = varInfo.IsComObject.ToString().FirstCharToUpper();
            openWordDocItem.Content.Properties["Path"].Value = ((Invocation)currentAssignment.Right).Arguments.Arguments.First().OriginalSource;
            openWordDocItem.Content.Properties["Visible"].Value = ((VisibleInfoParam)varInfo.Param).IsVisible.ToString().FirstCharToUpper();

            pushItemResult(openWordDocItem, sequenceResult, context, pushAccumulatorAction, currentAssignment);

            return true;
        }

        // Simple assignments of non-COM values.
        if (varInfo.IsComObject == false &&
            varInfo.IsSimpleCase)
        {
            if (varInfo.Value != null)
            {
                varInfo.CreateVarible(in context);
            }
            else if (currentAssignment.Right is MemberAccess rightMemberAccess &&
                currentAssignment.Right.Search(n => n is IdentifierName) is IdentifierName rightIdentifier &&
                context.FindVarible(rightIdentifier.Name) is Varible rightVariable &&
                rightVariable.VarInfo != null)
            {
                // Handles "$v = $ws.Cells.Item(r, c).Text" or ".Value" on a known worksheet,
                // emitting GetExcelCellValue with Row r and Col c. ".Text" makes $v a string.
                // "$ws.UsedRange" only declares an Excel.Range variable that carries the
                // worksheet's parameter, and it produces no item.
                if (rightVariable.VarInfo.TypeName == "Excel.Worksheet")
                {
                    if (rightMemberAccess.Expression is Invocation rightInvocation &&
                        rightInvocation.Expression is MemberAccess leftMemberAccess &&
                        leftMemberAccess.Expression is MemberAccess)
                    {
                        if (rightMemberAccess.Identifier is "Text" or "Value" &&
                            currentAssignment.Right.OriginalSource.StartsWith($"${rightVariable.Name}.Cells.Item(") &&
                            rightInvocation.Arguments.Arguments.Count() == 2)
                        {
                            var excelWSInfoParam = (ExcelWorksheetInfoParam)rightVariable.VarInfo.Param;
                            DesignerItem getExcelExpressionItem = DesignerItem.Create(context.BlocksPalette, "GetExcelCellValue");
                            getExcelExpressionItem.Content.Properties["ExcelWorkbookInstance"].Value = $"${excelWSInfoParam.Workbook}";
                            getExcelExpressionItem.Content.Properties["Worksheet"].Value = excelWSInfoParam.Sheet;
                            getExcelExpressionItem.Content.Properties["Row"].Value = rightInvocation.Arguments.Arguments.First().OriginalSource;
                            getExcelExpressionItem.Content.Properties["Col"].Value = rightInvocation.Arguments.Arguments.Last().OriginalSource;
                            getExcelExpressionItem.Content.Properties["Result"].Value = $"${varInfo.Name}";

                            pushItemResult(getExcelExpressionItem, sequenceResult, context, pushAccumulatorAction, currentAssignment);

                            // its ~ des_var <string> = $excel_cell;
                            if (rightMemberAccess.Identifier == "Text")
                            {
                                varInfo = varInfo with { Type = typeof(string), TypeName = typeof(string).Name };
                            }

                            // Create excel cell varible
                            varInfo.CreateVarible(in context);

                            return true;
                        }
                    }
                    else if (currentAssignment.Right.OriginalSource == $"${rightVariable.Name}.UsedRange")
                    {
                        // Create excel range instance
                        // $VarName.[RowCount | ColumnCount]
                        (varInfo with { TypeName = "Excel.Range", IsSimpleCase = false, Param = rightVariable.VarInfo.Param })
                            .CreateVarible(in context);
                    }
                }
                else if (rightVariable.VarInfo.TypeName == "Excel.Range")
                {
                    // Handles a Rows.Count and Columns.Count pair on a known range. For example,
                    // "$r = $rng.Rows.Count" immediately followed by "$c = $rng.Columns.Count", in
                    // either order, becomes one GetExcelCountColRow item and the second assignment
                    // is consumed.
                    bool? isRow = null;
                    bool? isOtherRowColumn = null;
                    var otherName = "";

                    // Create int var
                    if (currentAssignment.Right.OriginalSource == $"${rightVariable.Name}.Rows.Count" ||
                        currentAssignment.Right.OriginalSource == $"${rightVariable.Name}.Columns.Count")
                    {
                        // ~$VarName.Rows.Count -> _booleanvar_ = true
                        // ~$VarName.Columns.Count -> _booleanvar_ = false
                        (varInfo with { Type = typeof(int), TypeName = typeof(int).Name })
                            .CreateVarible(in context);

                        isRow = currentAssignment.Right.OriginalSource == $"${rightVariable.Name}.Rows.Count";
                    }

                    // Lets ignore  ~$VarName.Rows.Count -> var1 and set the DesignerItem GetExcelCountColRow.RowCount
                    if (assignmentListNode.Next != null &&
                        assignmentListNode.Next.Value.Node is Assignment otherAss &&
                        otherAss.Left is IdentifierName otherVar &&
                        (otherAss.Right.OriginalSource == $"${rightVariable.Name}.Rows.Count" ||
                         otherAss.Right.OriginalSource == $"${rightVariable.Name}.Columns.Count"))
                    {
                        // declarated other int var
                        otherName = otherVar.Name;
                        // The second variable is declared whenever the next assignment reads a
                        // count, even when the pair does not merge below.
                        context.AddVarible(otherName, typeof(int), 0, null, false);

                        isOtherRowColumn = otherAss.Right.OriginalSource == $"${rightVariable.Name}.Rows.Count";
                    }

                    // A merge needs one Rows and one Columns count. Two of the same kind stay
                    // separate assignments.
                    if (isRow.HasValue && isOtherRowColumn.HasValue && isRow.Value != isOtherRowColumn.Value)
                    {
                        // ignore setting for var
                        assignmentListNode.Next!.Value.WasConverted = true;

                        // create designer item 
                        var excelWSInfoParam = (ExcelWorksheetInfoParam)rightVariable.VarInfo.Param;
                        DesignerItem getExcelExpressionItem = DesignerItem.Create(context.BlocksPalette, "GetExcelCountColRow");
                        getExcelExpressionItem.Content.Properties["ExcelWorkbookInstance"].Value = $"${excelWSInfoParam.Workbook}";
                        getExcelExpressionItem.Content.Properties["Worksheet"].Value = excelWSInfoParam.Sheet;
                        getExcelExpressionItem.Content.Properties["RowCount"].Value = $"${(isRow.Value ? varInfo.Name : otherName)}";
                        getExcelExpressionItem.Content.Properties["ColumnCount"].Value = $"${(isRow.Value ? otherName : varInfo.Name)}";

                        pushItemResult(getExcelExpressionItem, sequenceResult, context, pushAccumulatorAction, currentAssignment);

                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when the node became its own item: a log, a Close or SaveAs on a known workbook
    /// or document, a point connector, a diagram call, or a palette function call. Unknown commands
    /// return false.
    /// </summary>
    private static bool tryConvertDesingerItem(
                in LinkedListNode<ClassNodeEx>  listNode,
                in SequenceConvertResult        sequenceResult,
                in ClassConvertContext          context,
                in Action<ClassConvertContext>  pushAccumulatorAction )
    {
        var node = listNode.Value.Node;
        if (isLogging(node))
        {
            DesignerItem logItem = DesignerItem.Create(context.BlocksPalette, "Log");
            var logValue = node.OriginalSource?.TrimStart("Write-Host")?.TrimStart("Write-Output")?.Trim() ?? "";
            logItem.Content.Properties["Value"].Value = ConvertUnderliningFunctionCall(logValue, context, false) ? "!!! Unexpected Log !!!" : logValue;

            pushItemResult(logItem, sequenceResult, context, pushAccumulatorAction);
            return true;
        }

        if (node.Ast is PipelineAst pipeline &&
            pipeline.PipelineElements.Count() == 1)
        {
            // Only a single method call on a variable is considered, such as "$doc.Close()" or
            // "$doc.SaveAs(path)".
            if (pipeline.PipelineElements.First() is CommandExpressionAst { Expression: InvokeMemberExpressionAst argMember1 } &&
                argMember1.Expression is VariableExpressionAst argVariable1)
            {
                if (context.FindVarible(argVariable1.VariablePath.UserPath) is Varible varible &&
                    varible.VarInfo != null)
                {
                    if (varible.VarInfo.TypeName == "Excel.Workbook")
                    {
                        if (argMember1.Member.Extent.Text == "Close")
                        {
                            DesignerItem closeExcelDocumentItem = DesignerItem.Create(context.BlocksPalette, "CloseExcelDocument");
                            closeExcelDocumentItem.Content.Properties["ExcelInstance"].Value = "$null";
                            closeExcelDocumentItem.Content.Properties["ExcelWorkbookInstance"].Value = $"${varible.Name}";

                            pushItemResult(closeExcelDocumentItem, sequenceResult, context, pushAccumulatorAction, node);

                            return true;
                        }
                    }
                    else if (varible.VarInfo.TypeName == "Word.Document")
                    {
                        if (argMember1.Member.Extent.Text == "Close")
                        {
                            DesignerItem closeWordDocumentItem = DesignerItem.Create(context.BlocksPalette, "CloseWordDocument");
                            closeWordDocumentItem.Content.Properties["WordInstance"].Value = "$null";
                            closeWordDocumentItem.Content.Properties["WordDocumentInstance"].Value = $"${varible.Name}";

                            pushItemResult(closeWordDocumentItem, sequenceResult, context, pushAccumulatorAction, node);
                            return true;
                        }

                        if (argMember1.Member.Extent.Text == "SaveAs" &&
                            argMember1.Arguments.Count() == 1)
                        {
                            DesignerItem saveWordDocumentItem = DesignerItem.Create(context.BlocksPalette, "SaveWordDocument");
                            saveWordDocumentItem.Content.Properties["WordInstance"].Value = "$null";
                            saveWordDocumentItem.Content.Properties["WordDocumentInstance"].Value = $"${varible.Name}";
                            var arg1 = argMember1.Arguments.First();
                            // A cast such as "[string]$p" is unwrapped, so Path receives "$p".
                            saveWordDocumentItem.Content.Properties["Path"].Value = ((arg1 as ConvertExpressionAst)?.Child ?? arg1).Extent.Text;

                            pushItemResult(saveWordDocumentItem, sequenceResult, context, pushAccumulatorAction, node);
                            return true;
                        }
                    }
                }
            }
            else if (pipeline.PipelineElements.First() is CommandAst comandAst &&
                    comandAst.CommandElements.First() is StringConstantExpressionAst argStringConstant)
            {
                // "Diagram_PointConnector" becomes a PointConnector only when it has no arguments.
                // Otherwise it goes through the specific-process and palette lookups.
                DesignerItem? designerItem =
                            argStringConstant.Value == "Diagram_PointConnector" && comandAst.CommandElements.Count == 1
                                ? DesignerItem.Create(context.BlocksPalette, "PointConnector")
                                : TryConvertSpecificProcesses(argStringConstant, comandAst, context);
                if (designerItem == null)
                {
                    var paletteFunction = context.ChatGPTFunctionPalette[argStringConstant.Value];
                    if (paletteFunction == null)
                    {
                        return false;
                    }

                    designerItem = paletteFunction.CreateItem(comandAst, context);
                }

                pushItemResult(designerItem, sequenceResult, context, pushAccumulatorAction, node);

                return true;
            }
        }

        return false;
    }

    #region Logic helpers

    /// <summary>
    /// The prefix check is case-sensitive, so "write-host" is not treated as logging.
    /// </summary>
    internal static bool isLogging(in Node node) => node.OriginalSource!.StartsWith("Write-Host") || node.OriginalSource!.StartsWith("Write-Output");

    /// <summary>
    /// Finds an element whose text equals argName exactly, such as "-DiagramName", and returns the
    /// element after it. The form "-DiagramName:x" is a single element and is not found. A warning
    /// is logged only when a logger is given and there are arguments.
    /// </summary>
    internal static CommandElementAst? findArgument(
                                            string argName,
                                            in IReadOnlyList<CommandElementAst> args,
                                            in ILogger? logger = null)
    {
        int idx = args.FindIndex(a => a.Extent.Text == argName);
        if (idx >= 0 && args.Count > (idx + 1))
        {
            return args[idx + 1];
        }
        else if (logger != null && args.Count() > 0)
        {
            var lineText = args.First().Parent.Extent.Text;
            logger.Add(
                        MsgCategoryEm.ConvertingWarrning,
                        $"not found the '{argName}' argument in '{lineText}' code.");
        }

        return null;
    }

    internal static HashtableAst? findHashtableArgument(
                                            in string argName,
                                            in IReadOnlyList<CommandElementAst> args,
                                            in ILogger logger)
    {
        // No logger is passed here, so a missing argument is silent. Only an argument of the wrong
        // kind is reported.
        if (findArgument(argName, args) is var arg && arg != null)
        {
            if (arg is HashtableAst hashtable)
            {
                return hashtable;
            }

            var lineText = args.First().Parent.Extent.Text;
            logger.Add(
                        MsgCategoryEm.ConvertingWarrning,
                        $"the '{argName}' is not Hashtable in '{lineText}' code.");
        }

        return null;
    }

    /// <summary>
    /// In-arguments come first, then out-arguments, and all are typed "Object". In values keep
    /// their raw text, quotes included, while out values have their quotes removed. The JSON is
    /// HTML-encoded and wrapped in quotes. Returns null when there are no pairs.
    /// </summary>
    internal static string? getProcessArguments(in HashtableAst? inArgsHashtable, in HashtableAst? outArgsHashtable)
    {
        List<ProcessArgument> prcArgs = [];


        if (inArgsHashtable != null)
        {
            foreach (var pair in inArgsHashtable.KeyValuePairs)
            {
                prcArgs.Add(new(
                            pair.Item1.Extent.Text.UnwrapQuotes(),
                            ProcessArgumentDirectionEm.In,
                            "Object",
                            pair.Item2.Extent.Text));
            }
        }

        if (outArgsHashtable != null)
        {
            foreach (var pair in outArgsHashtable.KeyValuePairs)
            {
                prcArgs.Add(new(
                            pair.Item1.Extent.Text.UnwrapQuotes(),
                            ProcessArgumentDirectionEm.Out,
                            "Object",
                            pair.Item2.Extent.Text.UnwrapQuotes().Trim('\'')));
            }
        }

        if (prcArgs.Count > 0)
        {
            var jsn = JsonConvert.SerializeObject(prcArgs);
            return HttpUtility.HtmlEncode(jsn).WrapWithQuotes();
        }

        return null;
    }

    internal static DesignerItem? TryConvertSpecificProcesses(
                                        in StringConstantExpressionAst stringConstant,
                                        in CommandAst command,
                                        in ClassConvertContext context)
    {
        // Only "CallDiagram" is handled; every other command returns null.
        if (stringConstant.Value == "CallDiagram")
        {
            var item = DesignerItem.Create(context.BlocksPalette, "ProcessContainer");

            var commandElements = command.CommandElements.Skip(1).ToList();

            var diagramNameArgEl = findArgument("-DiagramName", commandElements);
            if (diagramNameArgEl == null)
            {
                // When the name is missing, the message goes into the display name and a warning
                // is logged once per distinct line.
                item.Content.DisplayName = "not found the '-DiagramName' param";
                context.Logger.AddUnique(
                            MsgCategoryEm.ConvertingWarrning,
                            $"{item.Content.DisplayName} in the '{command.Extent.Text}' line.");
            }
            else
            {
                item.Content.Properties["DiagramName"].Value = diagramNameArgEl.Extent.Text;
            }

            // -InParams
            var inParams = findHashtableArgument("-InParams", commandElements, context.Logger);

            // -OutParams
            var outParams = findHashtableArgument("-OutParams", commandElements, context.Logger);

            // '[{"Name":"input","Direction":"In","ClrType":"String","Value":"input value"},{"Name":"output","Direction":"Out","ClrType":"String"}]'
            if (getProcessArguments(in inParams, in outParams) is string jsonText)
            {
                item.Content.Properties["ProcessArguments"].Value = jsonText;
            }

            return item;
        }

        return null;
    }

    #endregion

    /// <summary>
    /// Represents an internal node extended with conversion state metadata.
    /// </summary>
    /// <remarks>
    /// This class is used internally by conversion rules to combine each PowerShell
    /// node with additional flags (e.g. whether it was already converted).
    /// </remarks>
    private class ClassNodeEx
    {
        /// <summary>
        /// Creates an extended node wrapper.
        /// </summary>
        /// <param name="node">The original PowerShell node.</param>
        /// <param name="wasConverted">Indicates if the node was already converted.</param>
        public ClassNodeEx(Node node, bool wasConverted = false)
        {
            Node = node;
            WasConverted = wasConverted;
        }

        /// <summary>
        /// Gets the original PowerShell node.
        /// </summary>
        public Node Node { get; }

        /// <summary>
        /// Gets or sets whether the node was already converted.
        /// </summary>
        public bool WasConverted { get; set; }
    }

    /// <summary>
    /// A comparison operator replacement rule.
    /// </summary>
    /// <param name="From">The pattern of the PowerShell operator.</param>
    /// <param name="To">The C# operator.</param>
    private record ComparisonReplacment(Regex From, string To);
}
