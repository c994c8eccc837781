/*
 * Collects log messages in memory in insertion order and renders them as text; ClassCategoryLogger
 * forwards plain messages to any ILogger under one fixed category with an empty tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PowerShellCnv.Business.Models;
public record LogMessage(MsgCategoryEm Category, string Message, string Tag = "")
{
    /// <summary>
    /// The default category and an empty tag are left out, e.g. a non-default category C with
    /// message "done" and tag "x" gives "C: done | Tag: x".
    /// </summary>
    public override string ToString() => (Category == default ? "" : Category.ToString() + ": ") + Message + (string.IsNullOrEmpty(Tag) ? "" : " | Tag: " + Tag);
}
public class ClassLogger : ILogger
{
    private readonly List<LogMessage> _Messages = new();
    public IEnumerable<LogMessage> Messages => _Messages;
    public void Add(in MsgCategoryEm category, in string message, in string tag = "")
    {
        _Messages.Add(new LogMessage(category, message, tag));
    }
    public void AddUnique(MsgCategoryEm category, string message, string tag = "")
    {
        // A message is skipped only when category, text and tag all match an earlier one; Add
        // never checks.
        if (Messages.Any(m => m.Category == category && m.Message == message && m.Tag == tag) == false)
        {
            _Messages.Add(new LogMessage(category, message, tag));
        }
    }
    public void Clear() => _Messages.Clear();
    public string ToText()
    {
        var sb = new StringBuilder();
        foreach (var msg in Messages)
        {
            // AppendLine ends every message, the last included, with a newline.
            sb.AppendLine(msg.ToString());
        }
        return sb.ToString();
    }
}
public class ClassCategoryLogger
{
    private readonly ILogger Logger;
    private readonly MsgCategoryEm Category;
    public ClassCategoryLogger(in ILogger logger, in MsgCategoryEm category)
    {
        Logger = logger;
        Category = category;
    }
    public void Add(in string message) => Logger.Add(Category, message);
}
