/*
 * Assertion helpers that throw the InvalidOperationException built by Failed. The
 * CallerArgumentExpression overloads put the caller's condition text into the message. The ref
 * overloads give a generic message, or the expression tree's body text.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Helpers;

/// <summary>Assertions that throw InvalidOperationException when they fail.</summary>
public static class ClassShould
{
    public static void True(bool condition, [CallerArgumentExpression(nameof(condition))] string? text = null)
    {
        if (!condition) throw Failed(text, true);
    }

    /// <summary>
    /// The delegate runs once, only inside this call.
    /// </summary>
    public static void True(Func<bool> condition, [CallerArgumentExpression(nameof(condition))] string? text = null)
    {
        if (!condition()) throw Failed(text, true);
    }

    public static void True(ref bool condition)
    {
        if (!condition) throw Failed(null, true);
    }

    /// <summary>
    /// The expression tree is compiled again on every call; its Body's text becomes the message.
    /// </summary>
    public static void True(ref Expression<Func<bool>> condition)
    {
        if (!condition.Compile()()) throw Failed(condition.Body.ToString(), true);
    }

    public static void False(bool condition, [CallerArgumentExpression(nameof(condition))] string? text = null)
    {
        if (condition) throw Failed(text, false);
    }

    /// <summary>
    /// A supplied exception is thrown as it is; only a null one falls back to the generic message.
    /// </summary>
    public static void False(ref bool condition, ref Exception? exception)
    {
        if (condition) throw exception ?? Failed(null, false);
    }

    /// <summary>
    /// A null or empty text gives the generic form, e.g. a failing True(ref ok) throws "Assertion
    /// failed: the condition should be true."
    /// </summary>
    private static InvalidOperationException Failed(string? text, bool expected) =>
        new(string.IsNullOrEmpty(text)
            ? $"Assertion failed: the condition should be {(expected ? "true" : "false")}."
            : $"Assertion failed: '{text}' should be {(expected ? "true" : "false")}.");
}
