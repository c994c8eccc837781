/*
 * Infers how each PowerShell variable assignment should be declared in the converted program,
 * choosing a .NET type, an initial value or a descriptive parameter. Create inspects the
 * assignment's right-hand side in a fixed order: literal constants, $null, a New-Object command,
 * an Excel $wb.Worksheets.Item(n) call on a known workbook, and finally a type guessed from how
 * the variable is later passed to ChatGPT palette functions in the script text. FindMatche and
 * MatchingFunctionToGptFunction supply that text-based guess. CreateVarible then turns the result
 * into a Varible registered in the ClassConvertContext, unless one with the same name already
 * exists.
 */
using System.Collections;
using System.Data;
using System.Management.Automation.Language;
using System.Text.RegularExpressions;
using Helpers;
using PowerShellParser.Common;
using PowerShellCnv.Business.Models;
using SherpaCore.Models;
using Assignment = PowerShellParser.Common.Assignment;

namespace PowerShellCnv.Business
{
    /// <summary>
    /// Immutable description of one variable; `with` expressions copy it with a changed Param, as
    /// Create does for Excel and Word applications.
    /// </summary>
    internal record VarInfo
    {
        public const string ExcelApplicationType = "Excel.Application";
        public const string ExcelWorkbookType = "Excel.Workbook";
        public const string ExcelWorksheetType = "Excel.Worksheet";
        public const string ExcelRangeType = "Excel.Range";
        public const string WordApplicationType = "Word.Application";
        public const string WordDocumentType = "Word.Document";
        /// <summary>
        /// Scope prefix stripped from identifiers, matched case-insensitively, so "Global:x" also
        /// counts as global.
        /// </summary>
        public const string GlobalPrefix = "global:";
        public string Name { get; }
        public Type Type { get; init; }
        public string TypeName { get; init; }
        public bool IsComObject { get; }
        public bool IsGlobal { get; }
        /// <summary>
        /// Set true by the value and type constructors; CreateVarible then leaves the VarInfo off
        /// the Varible unless Value is also set.
        /// </summary>
        public bool IsSimpleCase { get; init; }
        /// <summary>
        /// Extra per-kind data, such as an InitConstantParam initial constant, a VisibleInfoParam
        /// or an ExcelWorksheetInfoParam.
        /// </summary>
        public object? Param { get; init; }
        /// <summary>
        /// Filled by the value constructor; when present, CreateVarible uses it ahead of Param as
        /// the initial value.
        /// </summary>
        public object? Value { get; init; }

        /// <summary>
        /// Type is taken from the runtime value, so a value returned by GetVarValue decides the
        /// declared type.
        /// </summary>
        private VarInfo(in bool isGlobal, in string name, in object val)
        {
            Name = name;
            Type = val.GetType();
            TypeName = Type.Name;
            IsGlobal = isGlobal;
            IsSimpleCase = true;
            Value = val;
        }

        /// <summary>
        /// For "New-Object -ComObject Excel.Application", TypeName is "Excel.Application" (the last
        /// element's text) and IsComObject is true because a -ComObject element is present in any
        /// case; Type stays object.
        /// </summary>
        private VarInfo(in bool isGlobal, in string name, in CommandAst commandAst)
        {
            Name = name;
            Type = typeof(object);
            TypeName = commandAst.CommandElements.Last().Extent.Text;
            IsGlobal = isGlobal;
            IsComObject = commandAst.CommandElements.FirstOrDefault(x => x.Extent.Text.Equals("-ComObject", StringComparison.OrdinalIgnoreCase)) != null;
        }

        /// <summary>
        /// Used when only the type is known; initConstant, if given, becomes Param and later the
        /// initial value.
        /// </summary>
        private VarInfo(in bool isGlobal, in string name, in Type type, in InitConstantParam? initConstant = null)
        {
            Name = name;
            Type = type;
            TypeName = Type.Name;
            IsGlobal = isGlobal;
            IsSimpleCase = true;
            Param = initConstant;
        }

        /// <summary>
        /// General form with IsSimpleCase false; Create uses it for Excel worksheets.
        /// </summary>
        public VarInfo(in bool isGlobal, in string name, in string typeName, in bool isComObject, in object param)
        {
            Name = name;
            Type = typeof(object);
            TypeName = typeName;
            IsGlobal = isGlobal;
            IsComObject = isComObject;
            Param = param;
        }

        /// <summary>
        /// "global:Total" gives (true, "Total") and "Total" gives (false, "Total"); only a leading
        /// prefix is removed.
        /// </summary>
        public static (bool IsGlobal, string VarName) GetIsGlobalAndVarName(in string varIdentifierName)
        {
            var isGlobal = varIdentifierName.StartsWith(GlobalPrefix, StringComparison.OrdinalIgnoreCase);
            var varName = isGlobal ? varIdentifierName[GlobalPrefix.Length..] : varIdentifierName;
            return (isGlobal, varName);
        }

        /// <summary>
        /// VarInfo is null when the left side is not a plain identifier, when a $null-initialised
        /// variable is never mentioned again, or for an uninferred binary expression;
        /// IsAlreadyDefined is true only in the $null case.
        /// </summary>
        public static (VarInfo? VarInfo, bool IsAlreadyDefined) Create(
            in Assignment assignment,
            in ClassConvertContext context)
        {
            if (assignment.Left is IdentifierName vr)
            {
                var (isGlobal, varName) = GetIsGlobalAndVarName(vr.Name);

                var constantEx = assignment.Right.Ast as ConstantExpressionAst;

                if (constantEx != null)
                {
                    // String literals are passed through WrapWithQuotes so the constant keeps its
                    // quotes as source text; other literals keep their raw value, e.g. $n = 5
                    // gives Int32 and constant 5.
                    static object? varValueFromConstantExpression(in ConstantExpressionAst constantEx) =>
                        constantEx.StaticType == typeof(string) ? constantEx.Value?.ToString()?.WrapWithQuotes() :
                        constantEx.Value;

                    var runtimeType = constantEx.StaticType;

                    var initConstantParam = new InitConstantParam(varValueFromConstantExpression(in constantEx));

                    return (
                        new VarInfo(isGlobal, varName, runtimeType, initConstantParam),
                        IsAlreadyDefined: false);
                }

                // 初期値がNULLの場合、当変数が呼出関数での使用があるかを確認
                if (assignment.Right.OriginalSource?.ToLower() == "$null")
                {
                    // The variable's own assignment is one match, so a count of exactly one means
                    // nothing else in the script refers to it.
                    var matches = FindMatche(varName, sourceCode: context.SourceCode);

                    if (matches.Count == 1)
                    {
                        return (VarInfo: null, IsAlreadyDefined: true);
                    }

                    // Only text after the first mention is searched, so only calls that follow the
                    // variable's first appearance are considered.
                    var match = matches.First();
                    var laterSourceCode = context.SourceCode[(match.Index + match.Length)..];
                    var runtimeType = MatchingFunctionToGptFunction(varName, laterSourceCode, context.ChatGPTFunctionPalette) ?? typeof(object);

                    // An inferred type such as double gets its default from DiagramProperty.Types;
                    // an uninferred object type gets no constant.
                    var initConstant = runtimeType == typeof(object) ? null : DiagramProperty.Types.GetDefaultValue(ref runtimeType);

                    var initConstantParam = new InitConstantParam(initConstant);

                    return (
                        new VarInfo(isGlobal, varName, runtimeType, initConstantParam),
                        IsAlreadyDefined: false);
                }

                // A New-Object command takes priority over the worksheet and palette checks below.
                var vi = TryCreateVarInfoForComObject(varName, in assignment, isGlobal);

                if (vi == null)
                {
                    // Shape check for $wb.Worksheets.Item(n): an invocation of a member of a
                    // member of a plain identifier; the member names are compared textually by the
                    // StartsWith below.
                    if (assignment.Right is Invocation originalSourceInvocation &&
                        originalSourceInvocation.Expression is MemberAccess invokeMemberAccess &&
                        invokeMemberAccess.Expression is MemberAccess xlWorksheetsMemberAccess &&
                        xlWorksheetsMemberAccess.Expression is IdentifierName xlWorkbookIdentifier)
                    {
                        // Get idenifier variable infomation from $xl*.Worksheets.Item(*):
                        var xlWorkbook = context.FindVarible(xlWorkbookIdentifier.Name);

                        // Applies only when the workbook variable was already recorded with the
                        // Excel.Workbook type name; otherwise control reaches the object-typed
                        // fallback at the end.
                        if (xlWorkbook != null && xlWorkbook.VarInfo != null)
                        {
                            if (xlWorkbook.VarInfo.TypeName == ExcelWorkbookType)
                            {
                                // Sheet index case
                                if ((originalSourceInvocation?.Arguments.Arguments.Count() ?? 0) == 1 &&
                                    assignment.Right.OriginalSource.StartsWith($"${xlWorkbookIdentifier.Name}.Worksheets.Item("))
                                {
                                    // The index is kept as source text, so $wb.Worksheets.Item($i
                                    // + 1) yields "$i + 1" rather than a number.
                                    var sheetIndexExp = originalSourceInvocation.Arguments.Arguments.First().OriginalSource;
                                    var worksheetInfoParam = new ExcelWorksheetInfoParam(xlWorkbookIdentifier.Name, sheetIndexExp);

                                    return (
                                        new VarInfo(
                                            isGlobal,
                                            varName,
                                            typeName: ExcelWorksheetType,
                                            isComObject: false,
                                            param: worksheetInfoParam),
                                        IsAlreadyDefined: false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Searches with the name as written, including any global: prefix.
                        var matches = FindMatche(vr.Name, sourceCode: context.SourceCode);

                        var match = matches.First();
                        var laterSourceCode = context.SourceCode[(match.Index + match.Length)..];
                        var runtimeType = MatchingFunctionToGptFunction(varName, laterSourceCode, context.ChatGPTFunctionPalette);

                        if (runtimeType == null)
                        {
                            // その他のケースで推定出来ない
                            if (assignment.Right is BinaryExpression)
                            {
                                // このケースは後の分岐で再帰的に判定
                                return (vi, false);
                            }
                            else
                            {
                                // パイプライン

                                var hasVarible =
                                 assignment.Right.Ast?.FindAll(ast =>
                                    ast is VariableExpressionAst varAst &&
                                    !varAst.VariablePath.UserPath.Equals("null", StringComparison.OrdinalIgnoreCase) &&
                                    !varAst.VariablePath.UserPath.Equals("true", StringComparison.OrdinalIgnoreCase) &&
                                    !varAst.VariablePath.UserPath.Equals("false", StringComparison.OrdinalIgnoreCase), true)
                                    .Any();

                                // Variable references other than $null, $true and $false count
                                // here; a null Ast leaves hasVarible null, so the comparison with
                                // true sends that case to the constant branch.
                                if (hasVarible == true)
                                {
                                    // パイプラインで変数への参照は予測困難
                                    
                                    var pipelineAst = assignment.Right.Ast as PipelineAst;

                                    // A single-element pipeline holding a plain expression
                                    // contributes that expression's static type; any other shape
                                    // falls back to object.
                                    var cmdAst = pipelineAst?.PipelineElements.Count == 1 ? pipelineAst.PipelineElements[0] as CommandExpressionAst : null;
                                    var typeOfRS = cmdAst?.Expression.StaticType ?? typeof(object);

                                    return (new VarInfo(isGlobal, varName, typeOfRS), false);
                                }
                                else
                                {
                                    // パイプラインの左辺値だけを定数化して保持
                                    
                                    var right = assignment.OriginalSource;
                                    // Takes the text after the first '=' of the whole assignment,
                                    // so "$a = @(1, 2)" yields "@(1, 2)" for GetVarValue to
                                    // evaluate.
                                    var leftVarValue = right[(right.IndexOf('=')+1)..].TrimStart();

                                    // A null result skips this return and ends in the object-typed
                                    // fallback.
                                    if (ClassInvokePowerShell.GetVarValue(leftVarValue) is object valueMaybe)
                                    {
                                        vi = new VarInfo(isGlobal, varName, valueMaybe);
                                        return (vi, false);
                                    }
                                }
                            }

                        }
                        else
                        {
                            // Palette-based inference succeeded; the type is declared with no
                            // initial constant, so CreateVarible later uses the type's default.
                            vi = new VarInfo(isGlobal, varName, type: runtimeType);
                        }
                    }
                }
                else
                {
                    // Other New-Object type names keep a null Param.
                    if (vi.TypeName == ExcelApplicationType ||
                        vi.TypeName == WordApplicationType)
                    {
                        // Excel or Worgをいきなりビジブルにしない
                        vi = vi with { Param = new VisibleInfoParam(false) };
                    }
                }

                // Fallback for every branch that fell through, e.g. a worksheet call on a
                // non-workbook variable, typed object with no value.
                return (vi ?? new VarInfo(isGlobal, varName, typeof(object)), IsAlreadyDefined: false);
            }
            else
                return (null, false);
        }

        /// <summary>
        /// $xl = New-Object -ComObject Excel.Application
        /// </summary>
        internal static VarInfo? TryCreateVarInfoForComObject(
            in string name, in Assignment assignment, in bool isGlobal)
        {
            // Matches pipelines whose first command's first word is New-Object in any case, e.g.
            // "New-Object -ComObject Word.Application"; New-Object calls without -ComObject also
            // match.
            if (assignment.Right.Ast is PipelineAst pipelineAst &&
                pipelineAst.PipelineElements.Count() > 0 &&
                pipelineAst.PipelineElements.First() is CommandAst commandAst &&
                commandAst.CommandElements.Count() > 0 &&
                commandAst.CommandElements.First().Extent.Text.ToLower() == "new-object")
            {
                return new VarInfo(isGlobal, name, commandAst);
            }
            else
                return null;
        }

        /// <summary>
        /// Case-insensitive; for "count" it matches "$count", "${Count" and "$global:count" but not
        /// "$counter", because of the trailing word boundary.
        /// </summary>
        internal static MatchCollection FindMatche(in string varName, in string sourceCode)
        {
            Regex regex = new Regex(@"\$\{?(global:)?" + Regex.Escape(varName) + @"\b", RegexOptions.IgnoreCase);
            return regex.Matches(sourceCode);
        }

        /// <summary>
        /// 推測したラインタイム型を返す。
        /// 推測出来ない場合の返却値は、<see langword="null"/>
        /// </summary>
        internal static Type? MatchingFunctionToGptFunction(string varName, in string sourceCode, ClassChatGPTFunctionPalette funcsPalette)
        {
            // Finds a word followed by '(' and, later on the same line, a bracketed cast before
            // the variable, e.g. "Calc([string] $a, [int] $b)" gives func "Calc"; the captured
            // type itself is not used, only the argument position.
            Regex funcShortTypeRegex = new Regex(@"(?<func>\w+)\(.*\[(?<type>\w+)\]\s+\$" + Regex.Escape(varName) + @"\b", RegexOptions.IgnoreCase);
            var matches = funcShortTypeRegex.Matches(sourceCode);

            foreach (Match match in matches)
            {
                var groupFuncName = match.Groups["func"];

                var funcName = match.Groups["func"].Value;

                // Names absent from the palette give null and the match is skipped.
                ChatGPTFunction? chatFuncMaybe = funcsPalette[funcName];

                if (chatFuncMaybe != null)
                {
                    // from is just past the '(' and to is the first ')' after it.
                    int from = groupFuncName.Index + funcName.Length + 1;
                    int to = sourceCode.IndexOf(')', groupFuncName.Index + funcName.Length + 1);
                    var funcArguSource = sourceCode.SubstringBetween(ref from, ref to);
                    // For varName "b" in "Calc([string] $a, [int] $b)" the pieces are "[string]
                    // $a" and " [int] $b", giving position 1, the palette function's second
                    // argument.
                    var argumentPos =
                        funcArguSource.Split(',').ToList().FindIndex(x => Regex.IsMatch(x, @"\$" + Regex.Escape(varName) + @"\b", RegexOptions.IgnoreCase));

                    // A position beyond the palette function's declared arguments gives no type.
                    if (argumentPos >= 0 && argumentPos < chatFuncMaybe.Arguments.Count())
                    {
                        var argument = chatFuncMaybe.Arguments.ElementAt(argumentPos);
                        var valueType = argument.ValueType;

                        // Maps the palette argument's ValueType name; e.g. "Number" becomes
                        // double, and unknown names give null.
                        Type? runtimeTypeMaybe = valueType switch
                        {
                            "Text" => typeof(string),
                            "String" => typeof(string),
                            "Number" => typeof(double),
                            "Array" => typeof(Array),
                            "DateTime" => typeof(DateTime),
                            "List_of_Objects" => typeof(ArrayList),
                            "DataTable" => typeof(DataTable),
                            _ => null
                        };

                        // An unmapped ValueType does not stop the search; the next regex match is
                        // tried.
                        if (runtimeTypeMaybe != null)
                            return runtimeTypeMaybe;
                    }
                    else
                    {
                        // 推測出来るほどの対象が、そもそもない
                    }
                }
                else
                {
                    // ユーザ定義関数で推測できていない
                }
            }

            // Reached when no match led to a mapped palette argument.
            return null;
        }

        public Varible CreateVarible(in ClassConvertContext context)
        {
            // An existing variable of the same name wins, so a repeated assignment neither
            // redefines it nor changes its type.
            var varible = context.FindVarible(Name);

            if ( varible == null )
            {
                // Precedence is Value, then an InitConstantParam constant (which may itself be
                // null), then the default for Type; e.g. a VisibleInfoParam on an object type
                // gives null.
                var value =
                    this.Value ??
                    this.Param switch
                    {
                        InitConstantParam vc => vc.Constant,
                        _ => DefaultInitValual(this.Type)
                    };

                varible =
                    context.AddVarible(Name, Type, value,
                        varInfo: IsSimpleCase && this.Value == null ? null : this, // IsSimpleCaseは、ConsoleOutTextが出力されない場合もtrueの場合があるため。
                        IsGlobal);
            }

            return varible;
        }

        /// <summary>
        /// Strings become an empty quoted literal, value types their zero default such as 0.0 for
        /// double, and reference types like ArrayList or DataTable null.
        /// </summary>
        internal static object? DefaultInitValual(Type type) =>
            type switch
            {
                Type t when t == typeof(string) => "".WrapWithQuotes(),
                Type t when t.IsValueType == true => System.Activator.CreateInstance(t),
                _ => null
            };
    }
}
