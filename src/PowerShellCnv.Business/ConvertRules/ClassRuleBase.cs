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
    private static readonly IReadOnlyDictionary<Type, (ClassRuleBase, MethodInfo)> PaletteDic;
    static ClassRuleBase()
    {
        var types = typeof(ClassRuleBase).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ClassRuleBase)) && t.IsAbstract == false);
        var da = new Dictionary<Type, (ClassRuleBase, MethodInfo)>();
        foreach (var t in types)
        {
            var baseType = t.BaseType;
            ClassShould.True(() => baseType.IsGenericType);
            var tabacon_type = baseType.GetGenericArguments().First();
            var instance = (ClassRuleBase)Activator.CreateInstance(t);
            var method = t.GetMethod("_convert", BindingFlags.NonPublic | BindingFlags.Instance);
            ClassShould.True(() => method != null);
            da.Add(tabacon_type, (instance, method));
        }
        PaletteDic = da;
    }
    public static RuleConvertResult Convert(in Node node, in ClassConvertContext context)
    {
        Type nodeType = node.GetType();
        if (PaletteDic.ContainsKey(nodeType))
        {
            var (instance, method) = PaletteDic[nodeType];
            var r = (RuleConvertResult)method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, new object[] { node, context }, null);
            return r;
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
            while ((i = i - 1) >= 0)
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
