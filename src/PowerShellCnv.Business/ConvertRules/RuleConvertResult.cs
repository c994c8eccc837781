using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Helpers;
using SherpaCore;
using SherpaCore.Models;

namespace PowerShellCnv.Business.ConvertRules;

/// <summary>
///     Main convert result class for all PowerShell node convertion to Sherpa blocks
/// </summary>
public record RuleConvertResult
{
    // Public members for record (with get accessors)
    // could be accessed in nodes linking process
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private RuleConvertResult? _Parent = null;

    /// <summary>
    /// Assigned after construction: ContainerConvertResult.AddResult sets it to the container each
    /// child is added to, so it is not init-only.
    /// </summary>
    internal RuleConvertResult? Parent { get => _Parent; set => _Parent = value; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ConvertStatusEm _Status = ConvertStatusEm.Ok;

    internal ConvertStatusEm Status
    {
        get => _Status;
        init => _Status = value;
    }

    internal string Name => ClassTypeNames.GetName(GetType()).TrimEnd("ConvertResult");
    internal string? NameHeadItem => HeadItem?.Content?.InternalName;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly DesignerItem? _HeadItem = null;

    /// <summary>
    /// The main item block (front block) builded from PowerShell node
    /// </summary>
    internal virtual DesignerItem? HeadItem { get => _HeadItem; init => _HeadItem = value; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool _HasConnectorErrorComment = false;

    /// <summary>
    /// Has errors in linking (connectors)
    /// See ConnectorBuilder.BuildConnector
    /// generally it set to false
    /// </summary>
    internal bool HasConnectorErrorComment { get => _HasConnectorErrorComment; init => _HasConnectorErrorComment = value; }

    /// <summary>
    /// Enumerates rule and children rules or results and execute action
    /// </summary>
    /// <param name="action">Action delegate to execute</param>
    internal virtual void VisitAll(Action<RuleConvertResult> action) => action.Invoke(this);

    /// <summary>
    /// Enumerates rule and children rules or results and search for all result/rule for which metod
    /// return true otherwhise returns false 
    /// </summary>
    /// <param name="predicate">Search delegate</param>
    internal virtual bool VisitAllSearch(Predicate<RuleConvertResult> predicate) => predicate.Invoke(this);

    /// <summary>
    /// Enumerates all convert results to find out with predicate is matching
    /// </summary>
    protected static bool visitAllSearch(Predicate<RuleConvertResult> predicate, IEnumerable<RuleConvertResult> results)
        => results.Any(r => predicate.Invoke(r) || r.VisitAllSearch(predicate));

    /// <summary>
    /// Search parent with match predicate (none-one-all mode)
    /// Search start from self to next up parents
    /// </summary>
    /// <param name="predicate">Predicate delegate</param>
    /// <returns>Result after parent search</returns>
    internal RuleConvertResult? SearchParent(in Func<RuleConvertResult, bool?> predicate)
        => predicate(this) switch
        {
            true => this,
            false => Parent?.SearchParent(in predicate),
            _ => null
        };

    /// <summary>
    /// Deepness of results convertion from top to this instance object
    /// </summary>
    /// <returns>Deep rank of convertion from top to this object</returns>
    internal int GetParentDeepness() => getParentDeepness(this);

    /// <summary>
    /// Convert result as flat enumeration with result tree reducing
    /// </summary>
    protected static IEnumerable<RuleConvertResult> toFlatResults(in RuleConvertResult result)
    {
        // Sequences are inlined recursively and empty results are dropped. A sequence nested in a
        // sequence therefore yields only its non-sequence leaves, in order.
        List<RuleConvertResult> resNew = new List<RuleConvertResult>();

        if (result is SequenceConvertResult seque)
            foreach (RuleConvertResult item in seque.Results.Where(r => r is not EmptyConvertResult))
            {
                // This cast is valid because this method always returns a List.
                List<RuleConvertResult> resConv = (List<RuleConvertResult>)toFlatResults(in item);

                if (resConv.Count > 0)
                    resNew.AddRange(resConv);
            }
        else if (result is not EmptyConvertResult)
            resNew.Add(result);

        return resNew;
    }

    // Record methods
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("RuleConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool PrintMembers(StringBuilder builder) => false;

    /// <summary>
    /// Hashes the same fields that Equals compares. Parent is hashed through its own GetHashCode,
    /// so hashing walks up the whole parent chain. A null Parent or HeadItem hashes as 0.
    /// </summary>
    public override int GetHashCode()
    {
        return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
        + EqualityComparer<RuleConvertResult>.Default.GetHashCode(_Parent!)) * -1521134295
        + EqualityComparer<ConvertStatusEm>.Default.GetHashCode(_Status)) * -1521134295
        + EqualityComparer<DesignerItem?>.Default.GetHashCode(_HeadItem!)) * -1521134295
        + EqualityComparer<bool>.Default.GetHashCode(_HasConnectorErrorComment);
    }

    /// <summary>
    /// Parent is compared with Equals, so comparing two results also compares their ancestors.
    /// </summary>
    public virtual bool Equals(RuleConvertResult? other)
    {
        return (object)this == other || other is not null 
                                     && EqualityContract == other.EqualityContract 
                                     && EqualityComparer<RuleConvertResult>.Default.Equals(_Parent, other._Parent) 
                                     && EqualityComparer<ConvertStatusEm>.Default.Equals(_Status, other._Status) 
                                     && EqualityComparer<DesignerItem?>.Default.Equals(_HeadItem, other._HeadItem) 
                                     && EqualityComparer<bool>.Default.Equals(_HasConnectorErrorComment, 
                                                                              other._HasConnectorErrorComment);
    }

    /// <summary>
    /// Copy constructor used by 'with'. The copy shares the same Parent and HeadItem instances as
    /// the original.
    /// </summary>
    protected RuleConvertResult(RuleConvertResult original)
    {
        _Parent              = original._Parent;
        _Status              = original._Status;
        _HeadItem            = original._HeadItem;
        _HasConnectorErrorComment = original._HasConnectorErrorComment;
    }
    public RuleConvertResult()
    {
    }

    /// <summary>
    /// Counts this node as well. Example: a root with no parent gives 1, and its direct child gives
    /// 2.
    /// </summary>
    internal static int getParentDeepness(RuleConvertResult? result, int deepness = 0)
        => result is null ? deepness : getParentDeepness(result.Parent, deepness + 1);
}

/// <summary>
/// Empty instance no result or not the result expected
/// should be discarded and not processed
/// </summary>
internal record EmptyConvertResult : RuleConvertResult
{
    /// <summary>
    /// Shared singleton. Containers and flattening recognise it by type and discard it.
    /// </summary>
    public static readonly EmptyConvertResult Instance = new EmptyConvertResult();

    private EmptyConvertResult()
    {
    }
}

/// <summary>
/// Base convert result class for all results holders
/// </summary>
internal abstract record ContainerConvertResult : RuleConvertResult
{
    protected readonly List<RuleConvertResult> _Results;

    public IEnumerable<RuleConvertResult> Results => _Results;

    public virtual void AddResult(in RuleConvertResult result)
    {
        // Empty results are ignored, and sequences are flattened. The resulting children attach
        // directly to this container, and their Parent is reassigned to it.
        if (result is not EmptyConvertResult)
        {
            foreach (RuleConvertResult convertResult in toFlatResults(in result))
            {
                convertResult.Parent = this;
                _Results.Add(convertResult);
            }
        }
    }

    /// <summary>
    /// A container's head is the head of its first child. This throws when the container has no
    /// results.
    /// </summary>
    internal override DesignerItem HeadItem => _Results.First().HeadItem!;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("ContainerConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("Results = ");
        builder.Append(Results);
        return true;
    }

    /// <summary>
    /// The list is hashed and compared by reference, not by content.
    /// </summary>
    public override int GetHashCode() 
        => base.GetHashCode() * -1521134295 + EqualityComparer<List<RuleConvertResult>>.Default.GetHashCode(_Results);

    public virtual bool Equals(ContainerConvertResult? other)
        => (object)this == other || base.Equals(other) && EqualityComparer<List<RuleConvertResult>>.Default.Equals(_Results, other._Results);

    protected ContainerConvertResult(ContainerConvertResult original) : base(original)
    {
        // The copy shares the same list instance, so adding a result to either record changes
        // both.
        _Results = original._Results;
    }

    protected ContainerConvertResult() => _Results = new List<RuleConvertResult>();

    /// <summary>
    /// A protected static interface member is reachable only from types that implement the
    /// interface. Implementing it is how ClassLinker gets the mutable list.
    /// </summary>
    public interface IFriendToResulsAccess
    {
        protected static IList<RuleConvertResult> getResultsList(in ContainerConvertResult convertResult){
            return convertResult._Results;
        }
    }
}

/// <summary>
/// Rules sequence, in the variable, no block but a sequence of rules blocks
/// useful for PowerShell complex CompositeCommand output syntax results
/// </summary>
internal record SequenceConvertResult : ContainerConvertResult
{
    /// <summary>
    /// Visits the children only, never the sequence itself.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action) => _Results.ForEach(r => r.VisitAll(action));

    /// <summary>
    /// Also skips the sequence itself. For leaf children, the shared helper may run the predicate
    /// twice on the same item, so predicates should tolerate repeated calls.
    /// </summary>
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate) => visitAllSearch(predicate, _Results);

    #region Record methods
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("SequenceConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);
    public override int GetHashCode() => base.GetHashCode();
    public virtual bool Equals(SequenceConvertResult? other)
    {
        return (object)this == other || base.Equals(other);
    }
    protected SequenceConvertResult(SequenceConvertResult original) : base(original)
    {
    }
    public SequenceConvertResult() { }

    #endregion Record methods
}
