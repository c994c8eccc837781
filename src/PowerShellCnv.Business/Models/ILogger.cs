/*
 * Collects categorized log messages with optional tags, which can be cleared or rendered together
 * as text.
 */
using System.Collections.Generic;

namespace PowerShellCnv.Business.Models;

public interface ILogger
{
    IEnumerable<LogMessage> Messages { get; }
    void Add(in MsgCategoryEm category, in string message, in string tag = "");
    void AddUnique(MsgCategoryEm category, string message, string tag = "");
    void Clear();
    string ToText();
}
