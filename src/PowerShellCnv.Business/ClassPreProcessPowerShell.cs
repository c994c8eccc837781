/*
 * Rewrites PowerShell source line by line, reshaping calls to functions held in a
 * ClassChatGPTFunctionPalette. PreProcess splits the text into lines and passes blank and `#`
 * lines through. Every other line goes through regex cleanups of `$null` assignments, a trailing
 * Out-Null, a leading `[ref]` and `[prefix]::name` references. When a palette function name
 * appears in the line, the text from that name on has type annotations stripped outside strings
 * and comments, bare-word arguments given a `$` and trailing empty brackets dropped. An assignment
 * of the call to a variable is then turned into an out argument passed by `[ref]`, and odd shapes
 * are logged through the ILogger.
 */
using System.Management.Automation.Language;
using System.Text;
using System.Text.RegularExpressions;
using Helpers;
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using PowerShellParser.PowerShell;
using SherpaCore.Models;

namespace PowerShellCnv.Business
{
    /// <summary>
    /// Holds no state besides the read-only compiled regexes below, so each call works only on its
    /// arguments.
    /// </summary>
    internal static class ClassPreProcessPowerShell
    {
        /// <summary>
        /// Matches a whole `$null = $null` statement together with surrounding whitespace,
        /// indentation included, so PreProcess turns `    $null = $null` into a single space.
        /// </summary>
        private static readonly Regex NullAssignToNullRegex =
            new Regex(@"\s*\$null\s*=\s*\$null\s*", RegexOptions.Compiled);

        /// <summary>
        /// Captures the whitespace just before `$null =` and everything after it to the line end;
        /// the match is not anchored, so text before that whitespace stays in the line.
        /// </summary>
        private static readonly Regex NullAssignToSomethingRegex =
            new Regex(@"(?<spaces>\s*)\$null\s*=\s*(?<rhs>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Applied only to the right side of a `$null =` match, to spot chained assignments such as
        /// `$a = Get-Thing`.
        /// </summary>
        private static readonly Regex VarAssignToSomethingRegex =
            new Regex(@"(?<spaces>\s*)(?<var>\$\w+)\s*=\s*(?<rhs>.*)", RegexOptions.Compiled);

        /// <summary>
        /// Matches `$var = name` where name is a bare word followed by `(`, whitespace or the line
        /// end, e.g. `$r = Foo($a)` gives var `$r` and func `Foo`.
        /// </summary>
        private static readonly Regex VarAssignToFuncRegex = new Regex(@"(?<spaces>\s*)(?<var>\$\w+)\s*=\s*(?<func>\w+)(\(|\s+|$)", RegexOptions.Compiled);

        /// <summary>
        /// The word boundary keeps `$ResultCode` from matching, while `$Result` and `$Result.Count`
        /// do match.
        /// </summary>
        private static readonly Regex ResultVarRegex = new Regex(@"\$Result\b", RegexOptions.Compiled);
        /// <summary>
        /// Finds two-word alternatives such as `[int or string]` so their spaces can become
        /// underscores, after which ArgTypeRegex sees a single word and removes them.
        /// </summary>
        private static readonly Regex OrInTypeRegex = new Regex(@"(?<type>\[\w+\s+or\s+\w+\])", RegexOptions.Compiled);
        /// <summary>
        /// A one-word or `a/b` type in brackets, except `[ref]`, followed by one character that is
        /// not a colon; the colon check keeps `[Type]::Member`, and the tail character is put back
        /// unchanged. A type at the very end of the text has no tail and is not matched.
        /// </summary>
        private static readonly Regex ArgTypeRegex = new Regex(@"(?<type>\[(?!ref\b)(\w+|(\w+/\w+))\])(?<tail>[^:])", RegexOptions.Compiled);
        /// <summary>
        /// A `[ref]` plus the whitespace after it at the start of a line or after a line break;
        /// only the ref group is removed, so indentation stays.
        /// </summary>
        private static readonly Regex StartRefRegex = new Regex(@"(^|\r|\n)\s*(?<ref>\[ref\]\s+)", RegexOptions.Compiled);
        private static readonly Regex PrefixNameRegex = new Regex(@"(?<prefix>\[\w+\])(?<colon2>::)(?<name>\w+)", RegexOptions.Compiled);
        private static readonly Regex WordRegex = new Regex(@"^\w+$", RegexOptions.Compiled);
        /// <summary>
        /// Needs exactly one space between the pipe and Out-Null; only such a tail at the end of
        /// the line is removed.
        /// </summary>
        private static readonly Regex OutnullTailRegex = new Regex(@"\| Out-Null\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Static call form `[Foo]::Invoke` at the start of the text; PreProcess keeps only the
        /// captured name, so `[Foo]::Invoke(1)` becomes `Foo(1)`.
        /// </summary>
        private static readonly Regex FuncInvokeRegex = new Regex(@"^\[(?<func>\w+)\]::Invoke", RegexOptions.Compiled);
        /// <summary>
        /// Empty brackets at the end, so `Foo ()` becomes `Foo`, turning an argumentless call into
        /// a plain command invocation.
        /// </summary>
        private static readonly Regex EndBraketsRegex = new Regex(@"\s*\(\s*\)\s*$", RegexOptions.Compiled);


        /// <summary>
        /// Removes a `$null =` discard: a chained assignment is kept as just its right side, a
        /// right side starting with `$` is turned around, and anything else simply loses the `$null
        /// =` part.
        /// </summary>
        private static string NullAssignToSomethingReplace(in string line)
        {
            Match nullAssignToSomethingMatch = NullAssignToSomethingRegex.Match(line);
            if (!nullAssignToSomethingMatch.Success)
            {
                return line;
            }

            string rhs = nullAssignToSomethingMatch.Groups["rhs"].Value;
            Match varAssignToSomethingMatch = VarAssignToSomethingRegex.Match(rhs);
            if (varAssignToSomethingMatch.Success)
            {
                // Example: `  $null = $a = Foo` returns `$a = Foo`; the indentation captured
                // before `$null` is not kept on this path.
                return rhs;
            }

            // Example: `  $null = $x` becomes `  $x = $null`, while `  $null = Get-Thing 1`
            // becomes `  Get-Thing 1`.
            return rhs.TrimStart().StartsWith('$')
                ? NullAssignToSomethingRegex.Replace(line, @"${spaces}${rhs} = $null")
                : NullAssignToSomethingRegex.Replace(line, @"${spaces}${rhs}");
        }

        /// <summary>
        /// Rewrites `[prefix]::name` references whose name equals a palette function's
        /// InternalName; lines that do not start with `[` after indentation are returned as is.
        /// </summary>
        private static string PrefixNameLineReplace(
            in string line,
            in IReadOnlyDictionary<string, ChatGPTFunction> functionsDic,
            in ILogger logger)
        {
            string line2 = line;
            
            if (line.TrimStart().StartsWith('['))
            {
                MatchCollection matches = PrefixNameRegex.Matches(line2);
                foreach (Match match in matches)
                {
                    string name = match.Groups["name"].Value;
                    // Linear search over all palette functions for each match; an unknown name is
                    // left untouched.
                    ChatGPTFunction? item =
                        functionsDic.Values.FirstOrDefault(
                            f => f.InternalName == name);
                    if (item == null)
                    {
                        continue;
                    }

                    // The new text is the first item UnwrapSqureBrakets returns for the bracketed
                    // prefix, an underscore, then the name.
                    string val = match.Groups["prefix"].Value.UnwrapSqureBrakets().Item1 + "_" + name;
                    // A mismatch with the palette's FuncName is only logged as info; the
                    // replacement below still uses the built text.
                    if (item.FuncName != val)
                    {
                        logger.Add(
                            MsgCategoryEm.PreProcessingInfo,
                            $"PreProcessor: Strange code: {match.Value}",
                            "");
                    }

                    // String.Replace changes every occurrence of the matched text in the line, not
                    // just this match's position.
                    line2 = line2.Replace(match.Value, val);
                }
            }

            return line2;
        }

        /// <summary>
        /// One parsed call: the palette function, where its dictionary key was found in the line,
        /// whether arguments are `-Name value` pairs, and each argument's text with a null name for
        /// positional ones.
        /// </summary>
        private record ChatGPTFuncCall(
            ChatGPTFunction func, int funcIndex, bool isArgsNamed, IEnumerable<(string? nameOrNull, string text)> args);

        /// <summary>
        /// Returns null unless the line holds exactly one statement that is a single command whose
        /// first word equals the function's FuncName.
        /// </summary>
        private static ChatGPTFuncCall? ParseChatGPTFuncCall(
            in string line,
            in ClassChatGPTFunctionPalette chatGPTFunctionPalette,
            in ClassPowerShellSyntaxTreeVisitor powerShellSyntaxTreeVisitor)
        {
            ChatGPTFunction? func = null;
            int funcIndex = -1;
            // The first dictionary key found anywhere in the line picks the function, so with
            // several keys present the result depends on the dictionary's enumeration order.
            foreach (var (key, value) in chatGPTFunctionPalette.FunctionsDic)
            {
                funcIndex = line.IndexOf(key);
                if (funcIndex >= 0)
                {
                    func = value;
                    break;
                }
            }

            if (func == null)
            {
                return null;
            }

            // Parse messages are dropped here, whereas VarAssignToFuncReplace logs them as
            // warnings.
            Node? node = powerShellSyntaxTreeVisitor.Visit(in line, _ =>  { });
            CommandAst? funcCommandAst =
                (node?.Ast is ScriptBlockAst { EndBlock.Statements.Count: 1 } scriptBlockAst)
                && scriptBlockAst.EndBlock.Statements.First() is PipelineAst { PipelineElements.Count: 1 } pipelineAst
                && pipelineAst.PipelineElements.First() is CommandAst { CommandElements.Count: > 0 } commandAst
                    && commandAst.CommandElements.First() is StringConstantExpressionAst{Value: var funcName}
                        && funcName == func.FuncName
                    ? commandAst
                    : null;
            if (funcCommandAst == null)
            {
                return null;
            }
            var commandElements = funcCommandAst.CommandElements.Skip(1).ToList();
            if (commandElements.Count() == 0)
            {
                return new ChatGPTFuncCall(func, funcIndex, false, new (string?, string)[]{});
            }
            else if (commandElements.Count() == 1
                && commandElements.First() is ParenExpressionAst { Pipeline: PipelineAst { PipelineElements.Count: 1 } parenExprPipeline }
                    && parenExprPipeline.PipelineElements.First() is CommandExpressionAst commandExprAst
                    && commandExprAst.Expression is ArrayLiteralAst arrayLiteral)
            {
                // `Foo (a, b)` form: one parenthesised array literal whose element texts become
                // positional arguments; a single bracketed value is not an array literal and, with
                // an odd element count, ends in the null result.
                return new ChatGPTFuncCall(
                    func, funcIndex, false,
                    arrayLiteral.Elements.Select(e => (nameOrNull: (string?)null, text: e.Extent.Text)).ToList());
            }
            else if (commandElements.Count() % 2 == 0 
                && commandElements.First()
                    is CommandParameterAst { Extent.Text: var text } && text.StartsWith('-'))
            {
                // Elements are read as (parameter, value) pairs, e.g. `Foo -A 1 -B $x` gives (A,
                // 1) and (B, $x).
                List<(string?, string)> argsList = new ();
                for (int i = 0; i < commandElements.Count() / 2; ++i)
                {
                    CommandParameterAst argName = (CommandParameterAst)commandElements.ElementAt(i * 2);
                    CommandElementAst argValue = commandElements.ElementAt(i * 2 + 1);
                    argsList.Add((argName.ParameterName, argValue.Extent.Text));
                }
                return new ChatGPTFuncCall(func, funcIndex, true, argsList);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Turns `$var = Func ...` into a call that hands `$var` to the function's single out
        /// argument by `[ref]`; the returned line keeps the captured indentation but not `$var =`
        /// or any text before the match.
        /// </summary>
        private static string VarAssignToFuncReplace(
            in string line,
            in ClassChatGPTFunctionPalette chatGPTFunctionPalette,
            in ClassPowerShellSyntaxTreeVisitor powerShellSyntaxTreeVisitor,
            in ILogger logger)
        {
            Match varAssignToFuncMatch = VarAssignToFuncRegex.Match(line);
            if (!varAssignToFuncMatch.Success)
            {
                return line;
            }

            Group funcGroup = varAssignToFuncMatch.Groups["func"];
            // Lookup goes through the palette indexer with the captured word; a null result leaves
            // the line unchanged.
            ChatGPTFunction func = chatGPTFunctionPalette[funcGroup.Value];
            if (func == null)
            {
                return line;
            }

            string varName = varAssignToFuncMatch.Groups["var"].Value;
            if (varName.StartsWith('$'))
            {
                varName = varName.Substring(1);
            }

            // rhs starts at the function name, so the AST offsets used below are relative to rhs.
            string rhs = line.Substring(funcGroup.Index);

            ClassCategoryLogger addMessageToLog = new(
                logger,
                MsgCategoryEm.PreProcessingWarrning);

            Node? node = powerShellSyntaxTreeVisitor.Visit(in rhs, msg => addMessageToLog.Add(msg));
            CommandAst? funcCommandAst =
                (node?.Ast is ScriptBlockAst { EndBlock.Statements.Count: 1 } scriptBlockAst)
                && scriptBlockAst.EndBlock.Statements.First() is PipelineAst { PipelineElements.Count: 1 } pipelineAst
                && pipelineAst.PipelineElements.First() is CommandAst { CommandElements.Count: > 0 } commandAst
                    && commandAst.CommandElements.First() is StringConstantExpressionAst{Value: var funcName}
                        && funcName == func.FuncName
                    ? commandAst
                    : null;
            // Not a single plain command of this function, e.g. a pipeline: log it and only rename
            // `$Result`.
            if (funcCommandAst == null)
            {
                rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
            }
            else
            {
                var commandElements = funcCommandAst.CommandElements.Skip(1).ToList();
                // Text after the command within rhs, such as a trailing comment, is appended back
                // after the rewrite.
                string tail = rhs.Substring(funcCommandAst.Extent.EndOffset);
                // Out arguments of the function; each rewrite below requires exactly one of them.
                var gptFuncArguments = func.Arguments.Where(a => a.IsOut);
                if (commandElements.Count() == 0)
                {
                    if (gptFuncArguments.Count() == 1)
                    {
                        // Example: with out argument Value, `$r = GetX` becomes `GetX -Value
                        // ([ref]$r)`.
                        rhs = $"{func.FuncName} -{gptFuncArguments.First().FuncArgName} ([ref]${varName}){tail}";
                    }
                    else
                    {
                        rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
                    }
                }
                else if (commandElements.Count() == 1
                    && commandElements.First() is ParenExpressionAst { Pipeline: PipelineAst { PipelineElements.Count: 1 } parenExprPipeline }
                        && parenExprPipeline.PipelineElements.First() is CommandExpressionAst commandExprAst
                        && commandExprAst.Expression is ArrayLiteralAst arrayLiteral)
                {
                    if (gptFuncArguments.Count() == 1)
                    {
                        // All arguments already supplied, the out one included, so only `$Result`
                        // inside the call is renamed to the variable.
                        if (arrayLiteral.Elements.Count == func.Arguments.Count())
                        {
                            rhs = AddResultAssignment(rhs, varAssignToFuncMatch, func);
                        }
                        else if (arrayLiteral.Elements.Count == func.Arguments.Count() - 1)
                        {
                            // One argument short means the out slot is filled here: with arguments
                            // (A, Out, C), `$r = Foo($a, $c)` becomes `Foo($a, [ref] $r, $c)`.
                            var argValues = arrayLiteral.Elements.Select(e => e.Extent.Text).ToList();
                            argValues.Insert(
                                func.Arguments.FindIndex(a => a.IsOut),
                                $"[ref] ${varName}");
                            rhs = $"{func.FuncName}({string.Join(", ", argValues)}){tail}";
                        }
                        else
                        {
                            rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
                        }
                    }
                    else
                    {
                        rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
                    }
                }
                else if (commandElements.Count() % 2 == 0 
                    && commandElements.First()
                        is CommandParameterAst { Extent.Text: var text } && text.StartsWith('-'))
                {
                    if (gptFuncArguments.Count() == 1)
                    {
                        // Named form: the out parameter goes right after the command and before
                        // the tail, e.g. `$r = Foo -A 1` becomes `Foo -A 1 -Value ([ref]$r)` for
                        // out argument Value.
                        rhs = rhs.Insert(funcCommandAst.Extent.EndOffset, $" -{gptFuncArguments.First().FuncArgName} ([ref]${varName})");
                    }
                    else
                    {
                        rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
                    }
                }
                else
                {
                    rhs = AssignToFunc(line, rhs, varAssignToFuncMatch, func, logger);
                }
            }

            // Every branch drops the `$var =` part, so the variable survives only through the
            // inserted `[ref]` or the `$Result` rename.
            return $"{varAssignToFuncMatch.Groups["spaces"].Value}{rhs}";
        }

        /// <summary>
        /// Replaces each `$Result` in rhs with the assigned variable as written, dollar included,
        /// but only when the function declares an argument named Result. Example: `Foo($a,
        /// [ref]$Result)` assigned to `$r` gives `Foo($a, [ref]$r)`.
        /// </summary>
        internal static string AddResultAssignment(in string rhs, in Match match, in ChatGPTFunction func)
        {
            string varName = match.Groups["var"].Value;
            if (varName.StartsWith('$'))
            {
                varName = varName.Substring(1);
            }

            if (func.Arguments.Any(a => a.FuncArgName == "Result" || a.FuncArgName == varName))
            {
                if (func.Arguments.Any(a => a.FuncArgName == "Result"))
                {
                    return ResultVarRegex.Replace(rhs, match.Groups["var"].Value);
                }
            }

            return rhs;
        }

        /// <summary>
        /// Fallback for unexpected call shapes: logs the whole line as info, then applies the
        /// `$Result` rename.
        /// </summary>
        internal static string AssignToFunc(
            in string line, in string rhs, in Match match, in ChatGPTFunction func, in ILogger logger)
        {
            logger.Add(MsgCategoryEm.PreProcessingInfo, $"PreProcessor: Strange code: {line}", "");
            return AddResultAssignment(rhs, match, func);
        }

        /// <summary>
        /// Parses the call with ParseChatGPTFuncCall and puts `$` before each argument that is a
        /// bare word not starting with a digit, keeping any `[ref]` prefix; the line is rebuilt
        /// only if some argument changed.
        /// </summary>
        private static string AddDollarToArgsIfAbsent(
            in string line, in ClassChatGPTFunctionPalette chatGPTFunctionPalette, in ClassPowerShellSyntaxTreeVisitor powerShellSyntaxTreeVisitor)
        {
            ChatGPTFuncCall? funcCall = ParseChatGPTFuncCall(line, chatGPTFunctionPalette, powerShellSyntaxTreeVisitor);
            if (funcCall == null)
            {
                return line;
            }
            
            List<string> argValues = new();
            bool wereVariablesFixed = false;
            foreach (var (name, text) in funcCall.args)
            {
                // Only the text right after `[ref]` is tested, and the part up to and including
                // `[ref]` is put back in front afterwards.
                int index = text.IndexOf("[ref]");
                string argText = index >= 0 ? text.Substring(index + "[ref]".Length) : text;
                if (WordRegex.Match(argText).Success
                    && argText.Length > 0 && !char.IsDigit(argText.First()))
                {
                    argText = $"${argText}";
                    wereVariablesFixed = true;
                }

                if (index >= 0)
                {
                    argText = text.Substring(0, index) + argText;
                }

                if (funcCall.isArgsNamed)
                {
                    argText = $"-{name} {argText}";
                }

                argValues.Add(argText);
            }

            if (!wereVariablesFixed)
            {
                return line;
            }
            // Rebuilds as `Func -a $x -b 2` for named calls or `Func($x, 2)` for positional ones,
            // from the argument texts alone.
            return $"{funcCall.func.FuncName}{(funcCall.isArgsNamed ? " " : "(")}{string.Join(funcCall.isArgsNamed ? " " : ", ", argValues)}{(funcCall.isArgsNamed ? "" : ")")}";
        }

        /// <summary>
        /// String-based variant used by PreProcess: needs the text to be exactly FuncName, `(`,
        /// arguments and a closing `)`, with as many comma-separated arguments as the function
        /// declares; otherwise the line is returned unchanged.
        /// </summary>
        private static string AddDollarToArgsIfAbsent_old(
            in string line, in ClassChatGPTFunctionPalette chatGPTFunctionPalette)
        {
            int lparenIndex = line.IndexOf('(');
            if (lparenIndex <= 0)
            {
                return line;
            }

            string funcName = line.Substring(0, lparenIndex);
            ChatGPTFunction? func = chatGPTFunctionPalette.FunctionsDic.Values.FirstOrDefault(f => f.FuncName == funcName);
            if (func == null)
            {
                return line;
            }

            string args = line.Substring(lparenIndex + 1).Trim();
            if (!args.EndsWith(')'))
            {
                return line;
            }

            args = args.TrimEnd(")", 1);
            // `Foo()` yields one empty argument, so it passes the count check only for a
            // one-argument function.
            var argValues = args.Split(',').Select(a => a.Trim());
            if (argValues.Count() != func.Arguments.Count())
            {
                return line;
            }

            List<string> fixedArgValues = new();
            bool wereVariablesFixed = false;
            foreach (string argValue in argValues)
            {
                // For `[ref]  y` the index moves past `[ref]` and the whitespace after it, so text
                // is `y` and the part kept in front is `[ref]  `.
                int index = argValue.IndexOf("[ref]");
                string text = argValue;
                if (index >= 0)
                {
                    index += "[ref]".Length;
                    text = argValue.Substring(index);
                    index += text.Length - text.TrimStart().Length;
                    text = argValue.Substring(index);
                }

                // Example: `Foo(x, [ref] y, 5)` for a three-argument function becomes `Foo($x,
                // [ref] $y, 5)`; `5` starts with a digit and `$z` fails the word test.
                if (WordRegex.Match(text).Success
                    && text.Length > 0 && !char.IsDigit(text.First()))
                {
                    text = $"${text}";
                    wereVariablesFixed = true;
                }

                // Without `[ref]` the index is still -1, so nothing is put in front.
                if (index >= 0)
                {
                    text = argValue.Substring(0, index) + text;
                }

                fixedArgValues.Add(text);
            }

            if (!wereVariablesFixed)
            {
                return line;
            }
            // Arguments are rejoined with `, `, so spacing inside the brackets is normalised.
            return $"{func.FuncName}({string.Join(", ", fixedArgValues)})";
        }

        /// <summary>
        /// Strips type annotations from code parts only: the PowerShell tokenizer finds string,
        /// here-string and comment tokens, their text is copied verbatim, and RemoveArgumentTypes
        /// runs on the gaps between them. Parse errors are ignored and the tokens are used anyway.
        /// </summary>
        private static string RewriteArgumentTypes(string source)
        {
            Parser.ParseInput(source, out Token[] tokens, out ParseError[] _);
            var stringAndCommentTokens = tokens.Where(
                                      token => token.Kind == TokenKind.StringLiteral ||
                                               token.Kind == TokenKind.StringExpandable ||
                                               token.Kind == TokenKind.HereStringLiteral ||
                                               token.Kind == TokenKind.HereStringExpandable ||
                                               token.Kind == TokenKind.Comment)
                .ToList();
            StringBuilder output = new StringBuilder();
            int position = 0;
            foreach (Token item in stringAndCommentTokens)
            {
                int start = item.Extent.StartOffset;
                int end = item.Extent.EndOffset;
                // A token beginning before text already copied is skipped so nothing is emitted
                // twice.
                if (start < position)
                {
                    continue;
                }

                output.Append(RemoveArgumentTypes(source.Substring(position, start - position)));
                output.Append(source.Substring(start, end - start));
                position = end;
            }
            // The remainder after the last string or comment token is cleaned too; with no such
            // tokens the whole input goes through RemoveArgumentTypes.
            output.Append(RemoveArgumentTypes(source.Substring(position)));
            return output.ToString();
        }

        /// <summary>
        /// Returns the first palette name found as a substring of the line with its first index, or
        /// (null, -1); with several names present the pick follows HashSet enumeration order, which
        /// is not defined.
        /// </summary>
        private static (string?, int) GetFuncNameWithIndex(in string line, in HashSet<string> funcNamesSet)
        {
            foreach (string funcName in funcNamesSet)
            {
                int funcIndex = line.IndexOf(funcName);
                if (funcIndex >= 0)
                {
                    return (funcName, funcIndex);
                }
            }

            return (null, -1);
        }

        /// <summary>
        /// The order of the passes matters: `[int or string]` becomes `[int_or_string]`, a single
        /// word for ArgTypeRegex, so `Foo([int or string] $b, [string]$a)` ends as `Foo( $b, $a)`.
        /// </summary>
        internal static string RemoveArgumentTypes(string value)
        {
            string result = value.Replace("[List of Objects]", "");

            result = result.ReplaceGroup(OrInTypeRegex, "type", g => g.Replace(" ", "_"));

            result = result.ReplaceGroups(
                ArgTypeRegex,
                ("type", g => ""),
                ("tail", g => g));
            return result;
        }

        public static string PreProcess(
            in string psSourceCode,
            in ClassChatGPTFunctionPalette chatGPTFunctionPalette,
            in ClassPowerShellSyntaxTreeVisitor powerShellSyntaxTreeVisitor,
            in ILogger logger)
        {
            StringBuilder psSourceCodeB = new StringBuilder();
            // FuncName values, used to find where a palette call starts in each line.
            HashSet<string> funcNamesSet = chatGPTFunctionPalette.FunctionsDic.Values.Select(f => f.FuncName).ToHashSet();

            // CRLF and lone CR are turned into LF before splitting, and AppendLine writes every
            // line back with its own line break, so the result always ends with one.
            string[] psSourceCodeLines = psSourceCode.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string line in psSourceCodeLines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    psSourceCodeB.AppendLine();
                    continue;
                }

                // Only whole-line comments skip processing; trailing comments on code lines go
                // through the rewrites, where RewriteArgumentTypes leaves them intact.
                if (line.TrimStart().StartsWith('#'))
                {
                    psSourceCodeB.AppendLine(line);
                    continue;
                }

                string line2 = line;
                
                // Dropping a leading `[ref]` first lets the assignment rewrites below see the
                // variable at the start of the line.
                line2 = line2.ReplaceGroup(StartRefRegex, "ref", g => "");

                line2 = NullAssignToNullRegex.Replace(line2, " ");
                line2 = OutnullTailRegex.Replace(line2, "");
                line2 = NullAssignToSomethingReplace(line2);

                // It's because of cmdlets (using static) give us their members as:
                // [DerivedBlocks]::DerivedBlocks_Format_Core_TypeRegistration_ps1_FamilyType
                // while they are actually DerivedBlocks.Format_Core_TypeRegistration_ps1_FamilyType
                line2 = line2.Replace("DerivedBlocks_", "").Replace("[DerivedBlocks]::", "");

                // Member names are using prefix such as `[metastring]::OSPath`
                line2 = PrefixNameLineReplace(line2, chatGPTFunctionPalette.FunctionsDic, logger);

                // Only the position is used; without a palette name the line is kept as the
                // cleanups above left it.
                int funcIndex = GetFuncNameWithIndex(line2, funcNamesSet).Item2;
                if (funcIndex >= 0)
                {
                    string prefix;
                    // `[Foo]::Invoke(...)` form: the `[` belongs to the call, so the prefix ends
                    // before it and the static call is reduced to `Foo(...)`.
                    if (funcIndex > 0 && line2[funcIndex - 1] == '[' && FuncInvokeRegex.IsMatch(line2.Substring(funcIndex - 1)))
                    {
                        prefix = line2.Substring(0, funcIndex - 1);
                        line2 = line2.Substring(funcIndex - 1);
                        line2 = FuncInvokeRegex.Replace(line2, @"${func}");
                    }
                    else
                    {
                        // Everything before the name, such as `$r = `, is held back so the
                        // argument rewrites see only the call itself.
                        prefix = line2.Substring(0, funcIndex);
                        line2 = line2.Substring(funcIndex);
                    }

                    line2 = RewriteArgumentTypes(line2);

                    // The string-based dollar fix matches only when the text starts exactly with
                    // FuncName and `(`, which the split above ensures for the name.
                    line2 = AddDollarToArgsIfAbsent_old(line2, chatGPTFunctionPalette);

                    line2 = EndBraketsRegex.Replace(line2, "");

                    // The held-back prefix is restored before VarAssignToFuncReplace, which needs
                    // the `$var =` part to move the variable into the call.
                    line2 = $"{prefix}{line2}";

                    line2 = VarAssignToFuncReplace(line2, chatGPTFunctionPalette, powerShellSyntaxTreeVisitor, logger);
                }

                psSourceCodeB.AppendLine(line2);
            }

            return psSourceCodeB.ToString();
        }
    }
}
