using Helpers;
using PowerShellCnv.Business.Models;
using PowerShellParser.Common;
using SherpaCore.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace PowerShellCnv.Business.ConvertRules;
internal abstract class ClassRuleBase : IConvertRule
{
    private static readonly IReadOnlyDictionary<Type, (ClassRuleBase, MethodInfo)> RulesDic;
    static ClassRuleBase()
    {
        var types = typeof(ClassRuleBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ClassRuleBase)) && t.IsAbstract == false);
        var rules = new Dictionary<Type, (ClassRuleBase, MethodInfo)>();
        foreach (var t in types)
        {
            var baseType = t.BaseType;
            ClassShould.True(() => baseType.IsGenericType);
            var nodeType = baseType.GetGenericArguments().First();
            var instance = (ClassRuleBase)Activator.CreateInstance(t);
            var method = t.GetMethod("_convert", BindingFlags.NonPublic | BindingFlags.Instance);
            ClassShould.True(() => method != null);
            // Two rules for the same node type make Dictionary.Add throw inside the static
            // constructor, which surfaces as a TypeInitializationException on first use of the
            // class.
            rules.Add(nodeType, (instance, method));
        }
        RulesDic = rules;
    }
    public static RuleConvertResult Convert(in Node node, in ClassConvertContext context)
    {
        Type nodeType = node.GetType();
        if (RulesDic.ContainsKey(nodeType))
        {
            var (instance, method) = RulesDic[nodeType];
            // DoNotWrapExceptions lets exceptions from _convert propagate as thrown instead of
            // inside a TargetInvocationException.
            return (RuleConvertResult)method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, new object[] { node, context }, null);
        }
        else
        {
            return ToDoConvertResult.Create(node, context, "Unconverted code", ConvertStatusEm.Unconverted);
        }
    }
    protected RuleConvertResult _convertNode(in Node node, in ClassConvertContext context)
    {
        return Convert(node, context);
    }
    protected static bool setDisplayName(in Node node, in DesignerItem item, in ClassConvertContext context)
    {
        if (node.Ast != null && item != null && node.Ast.Extent.StartLineNumber > 1)
        {
            int i = node.Ast.Extent.StartLineNumber - 1;
            var comments = new List<string>();
            // Only an unbroken run of '#' lines directly above counts; a blank or code line stops
            // the scan, and Insert(0) keeps the lines in source order.
            while (--i >= 0)
            {
                var line = context.SourceCodeLines[i].TrimStart();
                if (line.StartsWith('#'))
                {
                    comments.Insert(0, line[1..].TrimStart());
                }
                else
                {
                    break;
                }
            }
            if (comments.Count > 0)
            {
                item.Content.DisplayName = string.Join(Environment.NewLine, comments);
                return true;
            }
        }
        return false;        
    }
}
