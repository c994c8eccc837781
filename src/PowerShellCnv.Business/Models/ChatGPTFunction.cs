using SherpaCore.Models;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation.Language;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Helpers;

namespace PowerShellCnv.Business.Models
{
	public partial class ChatGPTFunction : GptFunc
	{
		public ChatGPTFunction(in string funcName, IEnumerable<GptFuncArgument> arguments, string internalName, string palettePrefix, bool isDerived)
			: base(in funcName, arguments, internalName, palettePrefix, isDerived)
		{
		}

		/// <summary>
		/// The GPT arguments of a toolbox item; with <paramref name="all"/> also its properties without a GPT name.
		/// </summary>
		private static IEnumerable<GptFuncArgument> getArguments(in ToolboxItemSettings item, ToolboxItemSettings? derivedItem, bool all)
			=> (derivedItem ?? item).Properties
				.Where(p => all || p.ChatGPTArgName != null)
				.Select(p => new GptFuncArgument(
					p.ChatGPTArgName ?? p.Name,
					p.Name,
					p.ChatGPTArgRegex == null ? null : new Regex(p.ChatGPTArgRegex, RegexOptions.IgnoreCase),
					p.Type,
					p.IsOut,
					p.ValueType))
				.ToList();

		/// <summary>
		/// The function name is the derived item's ProtoName, then the base item's ProtoName, then
		/// its ChatGPTFuncName. The internal name and palette prefix always come from the base
		/// item, and isDerived is true exactly when a derived item is supplied.
		/// </summary>
		public static ChatGPTFunction CreateFrom(in ToolboxItemSettings item, ToolboxItemSettings derivedItem)
		{
			var protoNameSp = derivedItem?.ProtoName ?? item.ProtoName ?? item.ChatGPTFuncName;
			return new ChatGPTFunction(
				in protoNameSp,
				getArguments(in item, derivedItem, false),
				item.InternalName,
				item.ChatGPTPalettePrefix,
				derivedItem != null)
			{ AllArguments = getArguments(in item, derivedItem, true).ToList() };
		}

		/// <summary>
		/// Every Selector-typed argument in AllArguments is rewritten in place, including ones the
		/// call never set. It runs after all assignments, so it sees the final values.
		/// </summary>
		private void normalizeSelectorArguments(in DesignerItem item)
		{
			foreach (var argument in AllArguments.Where(static argument => argument.Type == SherpaCoreBase.Models.PropertyTypeEm.Selector))
			{
				var property = item.Content.Properties[argument.PropertyName];
				property.Value = ClassSelectorNormalization.Normalize(property.Value);
			}
		}

		public DesignerItem CreateItem(in CommandAst command, in ClassConvertContext context, in Guid? id = null)
		{
			ExpressionAst callArg;
			DesignerItem item = DesignerItem.Create(context.BlocksPalette, InternalName, in id);
			try
			{
				// Named-parameter call, detected when the first element after the command name is
				// a parameter. For example, Foo -Name 'a' -Count 3 gives the list [-Name, 'a',
				// -Count, 3], which is read as the pairs (0,1) and (2,3).
				if (command.CommandElements.Count > 1 && command.CommandElements[1] is CommandParameterAst)
				{
					var callArgs = command.CommandElements.Skip(1).ToList();
					// A parameter without a value, such as a switch, makes the count odd, and the
					// call is rejected before anything is assigned.
					if (callArgs.Count % 2 != 0)
						return CreateItem_ErrorConverting(item, context, FuncName);
					for (int i = 0; i < callArgs.Count; i += 2)
					{
						if (!(callArgs[i] is CommandParameterAst parameter) ||
							(callArg = callArgs[i + 1] as ExpressionAst) is null)
							return CreateItem_ErrorConverting(item, context, FuncName);
						// The lookup uses AllArguments, so a property without a GPT name can still
						// be set by its property name. A parameter matches by GPT name, by
						// property name, or by the argument's regex.
						var argument = AllArguments.FirstOrDefault(a
							=> a.FuncArgName.IgnoreCaseEquals(parameter.ParameterName)
							|| a.PropertyName.IgnoreCaseEquals(parameter.ParameterName)
							|| a.FuncArgGptRx?.IsMatch(parameter.ParameterName) == true);
						if (argument is null)
						{
							context.Logger.Add(
								MsgCategoryEm.ConvertingCritical,
								$"Unknown parameter '{parameter.ParameterName}' for '{FuncName}'");
							continue;
						}
						// An argument wrapped in parentheses that holds a single expression, such
						// as ('a'), is unwrapped to that expression.
						if (callArg is ParenExpressionAst parenExpr &&
							parenExpr.Pipeline is PipelineAst pipeAst &&
							pipeAst.PipelineElements.Count == 1 &&
							pipeAst.PipelineElements[0] is CommandExpressionAst commandAst)
						{
							callArg = commandAst.Expression;
						}
						var callArgValue = getCallArgValue(callArg);
						// getCallArgValue keeps a string's quotes, so array-typed properties store
						// the unquoted content instead. A constant's Value is used directly, and
						// any other expression has its quotes stripped.
						if (argument.Type is SherpaCoreBase.Models.PropertyTypeEm.ArrayOfString or SherpaCoreBase.Models.PropertyTypeEm.ArrayOfIntegersString)
						{
							callArgValue = callArg is StringConstantExpressionAst constantExpression
								? constantExpression.Value
								: callArgValue.UnwrapQuotes();
						}
						if (argument.Type is SherpaCoreBase.Models.PropertyTypeEm.Selector or SherpaCoreBase.Models.PropertyTypeEm.Combobox_Enum
							&& callArg is StringConstantExpressionAst stringExpression)
						{
							callArgValue = stringExpression.Value;
						}
						callArgValue = fail_if_bool_argument_is_not_literal(argument.Type, callArgValue, argument.FuncArgName);
						item.Content.Properties[argument.PropertyName].Value = callArgValue;
						setManLoopProps(in item, in argument, in callArgValue);
					}
					normalizeSelectorArguments(in item);
					return item;
				}
				else if (command.CommandElements.Count > 1)
				{
					// Single parenthesized argument, as in Foo ('a','b'). If the pipeline's
					// element is not a command expression, the parenthesized expression itself is
					// examined instead.
					if (command.CommandElements.Count == 2 && command.CommandElements.Last() is ParenExpressionAst pipeExpr)
					{
						var pipeline = (PipelineAst)pipeExpr.Pipeline;
						Expression<Func<bool>> expr = () => pipeline.PipelineElements.Count == 1;
						ClassShould.True(ref expr);
						var arrayExpr = (pipeline.PipelineElements.First() as CommandExpressionAst)?.Expression ?? pipeExpr;
						if (arrayExpr is ArrayLiteralAst arrayLiteral)
						{
							// Array-literal arguments are matched against Arguments, the GPT-named
							// list only, not AllArguments.
							CreateItem_ProcessArrLiter(Arguments, in item, in arrayLiteral, in context);
						}
						else if (arrayExpr is ExpressionAst expressionAst)
						{
							if (Arguments.Count() == 0)
								context.Logger.Add(
									MsgCategoryEm.ConvertingWarrning,
									"In " + command.Extent.Text + " expected 0 arguments");
							else if (Arguments.Count() == 1 || Arguments.Count() == 2)
							{
								if (Arguments.Count() == 2)
									context.Logger.Add(
										MsgCategoryEm.ConvertingWarrning,
										"In " + command.Extent.Text + " expected 2 arguments");
								// A cast such as [int]$x stores only $x.
								if (arrayExpr is ConvertExpressionAst convert)
								{
									item.Content.Properties[Arguments.First().PropertyName].Value =
										convert.Child.Extent.Text;
								}
								else
								{
									item.Content.Properties[Arguments.First().PropertyName].Value =
										expressionAst.Extent.Text;
								}
							}
							else
							{
								return CreateItem_ErrorConverting(item, context, FuncName);
							}
						}
					}
					else
					{
						// Positional call: the elements after the command name are the arguments
						// in order.
						var callArgsWithoutFuncName = command.CommandElements.Skip(1).ToList();
						if (callArgsWithoutFuncName.Count == 1 &&
							callArgsWithoutFuncName.First() is ArrayLiteralAst arrayLiteral)
						{
							CreateItem_ProcessArrLiter(Arguments, in item, in arrayLiteral, in context);
						}
						else if (callArgsWithoutFuncName.Count() > Arguments.Count() &&
								 callArgsWithoutFuncName.Count() % 2 == 0 && callArgsWithoutFuncName.First() is CommandParameterAst)
						{
							var argNames = callArgsWithoutFuncName.Where((a, i) => i % 2 == 0).Cast<CommandParameterAst>().ToList();
							for (int j = 0; j < Arguments.Count() && 2 * j < callArgsWithoutFuncName.Count(); j++)
							{
								var arg = Arguments.ElementAt(j);
								var j1 = argNames.FindIndex(a => a.ParameterName.IgnoreCaseEquals(arg.FuncArgName));
								if (j1 < 0)
								{
									j1 = findIndexArgNameByRex(arg, argNames, context);
									if (j1 < 0)
									{
										j1 = findIndexArgNameByTypeName(arg, argNames, context);
										if (j1 < 0)
										{
											context.Logger.Add(
												MsgCategoryEm.ConvertingWarrning,
												$"'{nameof(CreateItem)}' warrning for '{InternalName}' block: absent the '{arg.FuncArgName}' argument.");
											continue;
										}
									}
								}
								var j2 = 2 * j1;
								if (j2 + 1 >= callArgsWithoutFuncName.Count())
									return CreateItem_ErrorConverting(item, context, FuncName);
								callArg = (ExpressionAst) callArgsWithoutFuncName[j2 + 1];
								if (callArg is ParenExpressionAst parenExpr &&
								    parenExpr.Pipeline is PipelineAst pipeAst &&
								    pipeAst.PipelineElements.Count() == 1 &&
								    pipeAst.PipelineElements.First() is CommandExpressionAst commandAst &&
								    commandAst.Expression is ConvertExpressionAst convExpr &&
								    convExpr.Attribute.Extent.Text.ToLower() == "[ref]")
								{
									callArg = convExpr.Child;
								}
								var callArgValue = getCallArgValue(callArg);
								item.Content.Properties[arg.PropertyName].Value =
									fail_if_bool_argument_is_not_literal(arg.Type, callArgValue, arg.FuncArgName);
								setManLoopProps(in item, in arg, in callArgValue);
							}
							if (callArgsWithoutFuncName.Count() > 2 * Arguments.Count())
								{
									context.Logger.Add(
										MsgCategoryEm.ConvertingWarrning,
										$"'{nameof(CreateItem)}' warrning for '{InternalName}' block: extra arguments.");
								}
						}
						else if (callArgsWithoutFuncName.Count() >= Arguments.Count())
						{
							for (int j = 0; j < Arguments.Count(); j++)
							{
								var arg = Arguments.ElementAt(j);
								callArg = (ExpressionAst)callArgsWithoutFuncName[j];
								// A ([ref]$x) argument is reduced to $x and is accepted only where
								// the matching argument is an output.
								if (callArg is ParenExpressionAst parenExpr &&
									parenExpr.Pipeline is PipelineAst pipeAst &&
									pipeAst.PipelineElements.Count() == 1 &&
									pipeAst.PipelineElements.First() is CommandExpressionAst commandAst &&
									commandAst.Expression is ConvertExpressionAst convExpr &&
									convExpr.Attribute.Extent.Text.ToLower() == "[ref]")
								{
									callArg = convExpr.Child;
									if (!arg.IsOut)
										return CreateItem_ErrorConverting(item, context, FuncName);
								}
								var callArgValue = getCallArgValue(callArg);
								item.Content.Properties[arg.PropertyName].Value =
									fail_if_bool_argument_is_not_literal(arg.Type, callArgValue, arg.FuncArgName);
								setManLoopProps(in item, in arg, in callArgValue);
							}
							if (callArgsWithoutFuncName.Count() > Arguments.Count())
								context.Logger.Add(
									MsgCategoryEm.ConvertingWarrning,
									$"'{nameof(CreateItem)}' warrning for '{InternalName}' block: extra arguments.");
						}
						else
						{
							return CreateItem_ErrorConverting(item, context, FuncName);
						}
					}
				}
				else
				{
					// this just blocks without arguments
				}
				// Skipped by every early return through CreateItem_ErrorConverting, so rejected
				// calls keep their selector values unnormalized.
				normalizeSelectorArguments(in item);
			}
			catch (Exception exc)
			{
				context.Logger.Add(
					MsgCategoryEm.ConvertingCritical,
					$"'{nameof(CreateItem)}' exception for '{InternalName}' block: {exc.Message}");
				// The partially filled block is discarded and replaced by a placeholder whose
				// display name names the failed block.
				item = DesignerItem.Create(context.BlocksPalette, "ToDoBlock", in id);
				item.Content.DisplayName = "Was Exception at creating the '" + InternalName + "' Block.";
			}

			return item;
		}

		/// <summary>
		/// Only Bool-typed properties are checked, and other types pass through unchanged. Quotes
		/// are removed by UnwrapQuotes, and then a leading $ is trimmed, so $true becomes true,
		/// parses, and is stored as True, while $flag becomes flag, fails to parse, and throws.
		/// </summary>
		internal static string fail_if_bool_argument_is_not_literal(SherpaCoreBase.Models.PropertyTypeEm type, string value, string parameter)
		{
			if (type != SherpaCoreBase.Models.PropertyTypeEm.Bool) return value;
			if (bool.TryParse(value.UnwrapQuotes().TrimStart('$'), out var parsed)) return parsed ? "True" : "False";
			throw new InvalidOperationException("BOOL_PROPERTY_REQUIRES_LITERAL: parameter '" + parameter + "' received '" + value + "'. This block's Bool property accepts only literal $true or $false, not a variable or expression. Use the known literal, or branch into blocks with explicit boolean settings when the value is dynamic. Diagram conversion was rejected; no runnable replacement was produced.");
		}

		/// <summary>
		/// With equal counts every element is assigned by position. Otherwise, after a warning, the
		/// first case applies when exactly one element is [ref]$var and exactly one argument is an
		/// output, pairing the two. With several of each, every output argument takes the [ref]
		/// element whose variable name, without $, equals its GPT name ignoring case. Failing both,
		/// when the only output is the last argument and fewer elements were given, the leading
		/// elements are assigned by position. For example, arguments A, B and Result(out) with
		/// elements 'x','y' set A='x' and B='y' and leave Result unset.
		/// </summary>
		internal static void CreateItem_ProcessArrLiter(in IEnumerable<GptFuncArgument> arguments, in DesignerItem item, in ArrayLiteralAst arrayLiteral, in ClassConvertContext context)
		{
			if (arguments.Count() == arrayLiteral.Elements.Count)
			{
				CreateItem_ProcessArrLiterI(in arguments, in item, in arrayLiteral, arguments.Count());
			}
			else
			{
				context.Logger.Add(
					MsgCategoryEm.ConvertingWarrning,
					$"'{nameof(CreateItem)}' warrning for '{item.Content.InternalName}' block: expected {arguments.Count()} arguments but call with {arrayLiteral.Elements.Count}.");
				var argumentsRef = arrayLiteral.Elements
							.Where(e =>
								e is ConvertExpressionAst expr &&
								expr.Attribute.Extent.Text.ToLower() == "[ref]" &&
								expr.Child.Extent.Text.StartsWith("$"))
							.Cast<ConvertExpressionAst>();
				var outArg = arguments.Where(a => a.IsOut).ToList();
				if (argumentsRef.Count() == 1 && outArg.Count() == 1)
				{
					var argValue = getCallArgValue(argumentsRef.First());
					var arg1 = outArg.First();
					item.Content.Properties[arg1.PropertyName].Value = argValue;
					setManLoopProps(in item, in arg1, in argValue);
				}
				else if (argumentsRef.Count() > 0 && outArg.Count() > 0)
				{
					foreach (GptFuncArgument arg in arguments.Where(a => a.IsOut))
					{
						var argExpr = argumentsRef.FirstOrDefault(p => p.Child.Extent.Text.Substring(1).ToLower() == arg.FuncArgName.ToLower());
						if (argExpr != null)
						{
							var argValue = getCallArgValue(argExpr);
							item.Content.Properties[arg.PropertyName].Value = argValue;
							setManLoopProps(in item, in arg, in argValue);
						}
					}
				}
				else if (outArg.Count() == 1 && arguments.Last() == outArg.First() &&
						 arrayLiteral.Elements.Count < arguments.Count())
				{
					CreateItem_ProcessArrLiterI(in arguments, in item, in arrayLiteral, arrayLiteral.Elements.Count);
				}
			}
		}
		/// <summary>
		/// Pairs the first argumentsCount arguments with array elements by index, so the caller
		/// must pass a count no larger than either list. Array-typed values are unquoted, and Bool
		/// values are checked as in the named path.
		/// </summary>
		internal static void CreateItem_ProcessArrLiterI(in IEnumerable<GptFuncArgument> arguments, in DesignerItem item, in ArrayLiteralAst arrayLiteral, in int argumentsCount)
		{
			for (int j = 0; j < argumentsCount; j++)
			{
				GptFuncArgument arg = arguments.ElementAt(j);
				ExpressionAst callArg = arrayLiteral.Elements[j];
				var callArgValue = getCallArgValue(callArg);
				if (arg.Type is SherpaCoreBase.Models.PropertyTypeEm.ArrayOfString or SherpaCoreBase.Models.PropertyTypeEm.ArrayOfIntegersString)
				{
					callArgValue = callArgValue.UnwrapQuotes();
				}
				item.Content.Properties[arg.PropertyName].Value =
					fail_if_bool_argument_is_not_literal(arg.Type, callArgValue, arg.FuncArgName);
				setManLoopProps(in item, in arg, in callArgValue);
			}
		}
		/// <summary>
		/// Returns source text, not evaluated values. For example, ([int]$x) and [int]$x both give
		/// $x, and 'abc' gives 'abc' with its quotes.
		/// </summary>
		internal static string getCallArgValue(ExpressionAst callArg)
		{
			if (callArg is ParenExpressionAst parenExpr &&
				parenExpr.Pipeline is PipelineAst pipeAst &&
				pipeAst.PipelineElements.Count() == 1 &&
				pipeAst.PipelineElements.First() is CommandExpressionAst commandAst)
			{
				callArg = commandAst.Expression;
			}
			return callArg switch
			{
				ConvertExpressionAst extExpr => extExpr.Child.Extent.Text,
				VariableExpressionAst varExpr => varExpr.Extent.Text,
				_ => callArg.Extent.Text
			};
		}
		/// <summary>
		/// For a ManLoop block, each output collection value is copied to its matching input
		/// property (OutList to InList, OutHashtable to InHashtable, OutTable to InTable). Other
		/// blocks and other properties are left alone.
		/// </summary>
		internal static void setManLoopProps(in DesignerItem item, in GptFuncArgument arg, in string callArgValue)
		{
			if (item.Content.InternalName == "ManLoop")
			{
				if (arg.PropertyName == "OutList")
				{
					item.Content.Properties["InList"].Value = callArgValue;
				}
				else if (arg.PropertyName == "OutHashtable")
				{
					item.Content.Properties["InHashtable"].Value = callArgValue;
				}
				else if (arg.PropertyName == "OutTable")
				{
					item.Content.Properties["InTable"].Value = callArgValue;
				}
			}
		}
		/// <summary>
		/// Logs a warning tagged with the prototype name and hands the item back unchanged, so
		/// callers can return it directly.
		/// </summary>
		internal static DesignerItem CreateItem_ErrorConverting(in DesignerItem item, in ClassConvertContext context, in string prototypeName)
		{
			context.Logger.Add(MsgCategoryEm.ConvertingWarrning,
				$"'{nameof(CreateItem)}' warrning for '{item.Content.InternalName}' some wrong in the function arguments.", prototypeName);
			return item;
		}

		/// <summary>
		/// Returns an index into argsNames, the parameter-name list, which the caller doubles to
		/// reach the value element. With no regex it reports -1, and with several matches it warns
		/// and takes the first.
		/// </summary>
		private int findIndexArgNameByRex(in GptFuncArgument arg, in List<CommandParameterAst> argsNames, in ClassConvertContext context)
		{
			if (arg.FuncArgGptRx == null) return -1;
			var regex = arg.FuncArgGptRx;
			var j1s = argsNames.FindAllIndexes(c => regex.IsMatch(c.ParameterName));
			if (j1s.Count() > 1)
			{
				context.Logger.Add(
					MsgCategoryEm.ConvertingWarrning,
					$"'{nameof(CreateItem)}' warrning for '{InternalName}' block: ambiguous regex (by '{regex}') searching of the '{arg.FuncArgName}' argument.");
			}
			return j1s.Count() >= 1 ? j1s.First() : -1;
		}
		/// <summary>
		/// Matches a parameter named after the argument's value type, compared ignoring case. With
		/// several matches it warns and takes the first, and with none it returns -1.
		/// </summary>
		private int findIndexArgNameByTypeName(in GptFuncArgument arg, in List<CommandParameterAst> argsNames, in ClassConvertContext context)
		{
			var argNameByType = arg.ValueType.ToString();
			var j1s = argsNames.FindAllIndexes(c => c.ParameterName.IgnoreCaseEquals(argNameByType));
			if (j1s.Count() > 1)
			{
				context.Logger.Add(
					MsgCategoryEm.ConvertingWarrning,
					$"'{nameof(CreateItem)}' warrning for '{InternalName}' block: ambiguous type-namе (by '{argNameByType}') searching of the '{arg.FuncArgName}' argument.");
			}
			return j1s.Count() >= 1 ? j1s.First() : -1;
		}

	}
}
