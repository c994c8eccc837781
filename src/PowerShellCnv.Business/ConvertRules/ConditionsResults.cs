/*
 * Defines the result nodes built for converted control structures: if/else, switch cases,
 * try/catch/finally, loops, goto, labels, throws and stop markers. Container results keep extra
 * branch lists beside the inherited _Results, and their Add methods flatten each incoming result
 * with RuleConvertResult.toFlatResults, set each piece's Parent to the container and append it.
 * VisitAll visits a node, then _Results, then each branch list, and VisitAllSearch uses the same
 * order but stops at the first match. Copy constructors used by with assign the source's lists, so
 * a copy and its source share branch contents.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using PowerShellParser;

using SherpaCore;
using SherpaCore.Models;

using Helpers;
using System;

namespace PowerShellCnv.Business.ConvertRules;

/// <summary>
/// Estructura de datos que relaciona varios resultados de conversión dentro de un único bloque de control "If"
/// </summary>
internal record IfConvertResult :  ContainerConvertResult {
    /// <summary>
    /// Else-branch children, kept apart from the then-branch children in the inherited _Results and
    /// filled through AddToElse.
    /// </summary>
    readonly List<RuleConvertResult> _Else = [];
    /// <summary>
    /// Backing field for HeadItem; IsAllwaysTrue reads the Condition property of this item, so it
    /// must be set before that property is used.
    /// </summary>
    readonly DesignerItem? _HeadItem;
    public IEnumerable<RuleConvertResult> Else=> _Else;
    /// <summary>
    /// An EmptyConvertResult adds nothing. Any other result is flattened, and each piece is
    /// appended in the order toFlatResults yields, with this result as its Parent.
    /// </summary>
    public void AddToElse(in RuleConvertResult result) {
        if (result is not EmptyConvertResult) { 
            foreach (RuleConvertResult res in RuleConvertResult.toFlatResults(in result))  { 
                res.Parent= this; _Else.Add(res); 
            };
        }
    }
    #region RuleConvertResult
    /// <summary>
    /// Init-only override: the head item is fixed when the record is created and is carried into
    /// with-copies by the copy constructor.
    /// </summary>
    internal override DesignerItem? HeadItem { get => _HeadItem; init => _HeadItem = value; }
    /// <summary>
    /// Pre-order walk: action runs on this node first, then recursively on each then-branch child,
    /// then on each else child, so this node is seen before any of its children.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action) {
        action(this);
        _Results.ForEach(r=>r.VisitAll(action));
        _Else.ForEach(r=>r.VisitAll(action));
    }
    /// <summary>
    /// Uses the same order as VisitAll, but || stops at the first node for which predicate is true.
    /// The else list is searched only when nothing in _Results matched.
    /// </summary>
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate) 
        => predicate(this) || visitAllSearch(predicate,_Results)|| visitAllSearch(predicate,_Else);
    #endregion RuleConvertResult
    /// <summary>
    /// Find if the condition is allways true.
    /// </summary>
    internal bool IsAllwaysTrue => (string)HeadItem!.Content.Properties["Condition"].Value! == "$True";
    #region To keep friendship between classes without modifiers
    /// <summary>
    /// Just to be used by BlockConverter. Needed for mantain firendship betwen  "IfConvertResult"  and 
    /// the different kind of "xyzBranchConvertResult"
    /// </summary>
    public interface IFriendToBranchesAccess {
        /// <summary>
        /// Returns the list inside ifRes that holds convertRes, checking _Results before _Else, and
        /// returns null when neither holds it. Contains compares with Equals rather than by
        /// reference, so a value-equal result also matches, and the first list that holds one wins.
        /// </summary>
        protected static IList<RuleConvertResult>? getOwnerListFor(in IfConvertResult ifRes,in RuleConvertResult convertRes){
            if (ifRes._Results.Contains(convertRes)) return ifRes._Results;
            if (ifRes._Else.Contains(convertRes)) return ifRes._Else; ;
            return null;
        }
    }
    #endregion  To keep friendship between classes without modifiers

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        // Builds text in the usual record shape, e.g. "IfConvertResult { ...base members..., Else
        // = ... }". This PrintMembers returns true, so a space always comes before the closing
        // brace.
        StringBuilder builder =new();
        builder.Append("IfConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // Base members come first, and the comma is added only when the base printed something.
        // Else is appended as an object, so the output shows the sequence's own ToString, not its
        // items.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("Else = ");
        builder.Append(Else);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode(){
        // Folds in the base hash, then _Else, then _HeadItem: each step multiplies the running
        // value by the same constant and adds the next hash. List<T> does not override
        // GetHashCode, so the list part depends on the list instance, not its contents.
        return ((base.GetHashCode() * -1521134295) + EqualityComparer<List<RuleConvertResult>>.Default.GetHashCode(_Else))
                * -1521134295 + EqualityComparer<DesignerItem>.Default.GetHashCode(_HeadItem);
    }
    /// <inheritdoc/>
    public virtual bool Equals(IfConvertResult? other) 
        => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<List<RuleConvertResult>>.Default.Equals(_Else, other._Else) && EqualityComparer<DesignerItem>.Default.Equals(_HeadItem, other._HeadItem));
    /// <inheritdoc/>
    protected IfConvertResult(IfConvertResult original) : base(original) { _Else = original._Else; _HeadItem = original._HeadItem; }//just for with
    /// <inheritdoc/>
    public IfConvertResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Marker result with no members of its own. Its record methods only forward to RuleConvertResult,
/// apart from ToString, which prints this type's name.
/// </summary>
internal record TrivialIfResult : RuleConvertResult{
    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        // Wraps the base members in braces after the type name. The space before '}' is written
        // only when PrintMembers returns true.
        StringBuilder builder =new();
        builder.Append("TrivialIfResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) 
        => base.PrintMembers(builder);

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode();
    /// <inheritdoc/>
    public virtual bool Equals(TrivialIfResult? other) 
        =>base.Equals(other);

    /// <inheritdoc/>
    protected TrivialIfResult(TrivialIfResult original) : base(original) {  }
    /// <inheritdoc/>
    public TrivialIfResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Used to break the execution nominally, not as an error, so used to break execution into loops, iterations, etc...
/// </summary>
internal record ShouldStopResult : TrivialIfResult{
    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        // Needed because the inherited ToString writes the literal "TrivialIfResult"; without this
        // override a stop result would print under its parent's name.
        StringBuilder builder =new();
        builder.Append("ShouldStopResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) 
        => base.PrintMembers(builder);

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode();
    /// <inheritdoc/>
    public virtual bool Equals(ShouldStopResult? other) 
        => base.Equals(other);

    /// <inheritdoc/>
    protected ShouldStopResult(ShouldStopResult original) : base(original) {  }
    /// <inheritdoc/>
    public ShouldStopResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Result that carries a jump target name in LabelName. The name takes part in printing, hashing
/// and equality, so two gotos to different labels are not equal.
/// </summary>
internal record GotoResult : RuleConvertResult{
    readonly string _LabelName;
    /// <summary>
    /// Init-only, so the name is fixed at creation. The parameterless constructor gives it a
    /// non-null default when no initializer sets it.
    /// </summary>
    public string LabelName { get=> _LabelName; init => _LabelName = value; }
    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("GotoResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // Appends LabelName after the base members, with a comma only if the base printed any.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("LabelName = ");
        builder.Append(LabelName);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_LabelName);
    /// <inheritdoc/>
    public virtual bool Equals(GotoResult? other) 
        => ReferenceEquals(this, other) || 
           (base.Equals(other) && EqualityComparer<string>.Default.Equals(_LabelName, other._LabelName));

    /// <inheritdoc/>
    protected GotoResult(GotoResult original) : base(original) { _LabelName = original._LabelName; }
    /// <inheritdoc/>
    public GotoResult() : base() { _LabelName = string.Empty;}//just for ctor
    #endregion
}
/// <summary>
/// Holds a label name under the same printing, hashing and equality rules as GotoResult, with its
/// own type name in ToString.
/// </summary>
internal record LabelResult : RuleConvertResult{
    readonly string _LabelName;
    public string LabelName { get=> _LabelName; init => _LabelName = value; }
    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("LabelResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // Appends LabelName after the base members, with a comma only if the base printed any.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("LabelName = ");
        builder.Append(LabelName);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_LabelName);
    /// <inheritdoc/>
    public virtual bool Equals(LabelResult? other) 
        => ReferenceEquals(this, other) || 
           (base.Equals(other) && EqualityComparer<string>.Default.Equals(_LabelName, other._LabelName));

    /// <inheritdoc/>
    protected LabelResult(LabelResult original) : base(original) { _LabelName = original._LabelName; }
    /// <inheritdoc/>

    public LabelResult() : base() { _LabelName = string.Empty; }//just for ctor
    #endregion
}
/// <summary>
/// Estructura de datos que relaciona varios resultados de conversión dentro de un único bloque de control "Switch"
/// </summary>
internal record SwitchConvertResult :ContainerConvertResult  {
    /// <summary>
    /// Máximo número de casos que puede mostrar el diagrama de la app
    /// </summary>
    public const int MaxCases= 5;
    /// <summary>
    /// Algunos casos pueden estar vacíos, por esto se guarda en un diccionario cada caso y su estructura de conversión
    /// </summary>
    readonly Dictionary<string, List<RuleConvertResult>> CasesDic = [];
    /// <summary>
    /// Backing field for the init-only HeadItem below; with-copies take it unchanged.
    /// </summary>
    readonly DesignerItem? _HeadItem;
    #region Members
    /// <summary>
    /// Keys come in the dictionary's enumeration order. A key exists once AddToCase has been called
    /// with it, even if only an EmptyConvertResult was passed.
    /// </summary>
    public IEnumerable<string> AllCasesKeys => CasesDic.Keys;
    /// <summary>
    /// Throws KeyNotFoundException for a key never passed to AddToCase. A case created with only
    /// empty results yields an empty sequence.
    /// </summary>
    public IEnumerable<RuleConvertResult> this[string caseKey] => CasesDic[caseKey];
    /// <summary>
    /// A new key gets an empty list only after ClassShould.True is given CasesDic.Count &lt;
    /// MaxCases. With five keys present, a sixth distinct key passes false, while a key already
    /// present skips the check. An EmptyConvertResult still registers its key but adds nothing.
    /// </summary>
    public void AddToCase(in string caseKey,in RuleConvertResult result) {
        if (!CasesDic.ContainsKey(caseKey)) {
            ClassShould.True(CasesDic.Count<MaxCases);
            CasesDic[caseKey] = [];
        }
        if (result is not EmptyConvertResult) { 
            foreach (RuleConvertResult res in RuleConvertResult.toFlatResults(in result))  { 
                // Each flattened piece is reparented to this switch before it joins the case list.
                res.Parent= this; CasesDic[caseKey].Add(res); 
            };
        }
    }

    #endregion 
    #region RuleConvertResult
    internal override DesignerItem? HeadItem { get => _HeadItem; init => _HeadItem = value; }
    /// <summary>
    /// Visits this node, then _Results, then each case list in dictionary enumeration order.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action) {
        action(this);
        _Results.ForEach(r=>r.VisitAll(action));
        foreach (List<RuleConvertResult> caseRes in CasesDic.Values)
            caseRes.ForEach(r=>r.VisitAll(action));
    }
    /// <summary>
    /// Any stops at the first case list that contains a match, so later cases are not searched once
    /// one matches.
    /// </summary>
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate)
        => predicate(this) || visitAllSearch(predicate,_Results) || CasesDic.Values.Any(rs=>visitAllSearch(predicate,rs));
    #endregion

    #region To keep friendship between classes without modifiers
    /// <summary>
    /// Just to be used by BlockConverter. Needed for mantain firendship betwen  "SwitchConvertResult"  and its cases
    /// </summary>
    public interface IFriendToBranchesAccess {
        /// <summary>
        /// Checks _Results first, then each case list in enumeration order, and returns the first
        /// list that holds an Equals match for convertRes, or null if none does.
        /// </summary>
        protected static IList<RuleConvertResult>? getOwnerListFor(in SwitchConvertResult switchRes,in RuleConvertResult convertRes){
            if (switchRes._Results.Contains(convertRes)) return switchRes._Results; 
            foreach (List<RuleConvertResult> caseRes in switchRes.CasesDic.Values)
                if (caseRes.Contains(convertRes))
                    return caseRes;
            return null;
        }
    }
    #endregion  To keep friendship between classes without modifiers

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("SwitchConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // AllCasesKeys is appended as an object, so the key collection's ToString appears rather
        // than the keys, and the case contents are not printed.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("AllCasesKeys = ");
        builder.Append(AllCasesKeys);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode() {
        // Dictionary does not override GetHashCode, so two switches with equal cases in separate
        // dictionaries get different hash parts here.
        return ((base.GetHashCode() * -1521134295) + EqualityComparer<Dictionary<string, List<RuleConvertResult>>>.Default.GetHashCode(CasesDic))
                * -1521134295 + EqualityComparer<DesignerItem>.Default.GetHashCode(_HeadItem);
    }
    /// <inheritdoc/>
    public virtual bool Equals(SwitchConvertResult? other) 
        => ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<Dictionary<string, List<RuleConvertResult>>>.Default.Equals(CasesDic, other.CasesDic) && EqualityComparer<DesignerItem>.Default.Equals(_HeadItem, other._HeadItem));
    /// <inheritdoc/>
    protected SwitchConvertResult(SwitchConvertResult original) : base(original) { CasesDic = original.CasesDic; _HeadItem = original._HeadItem; }//just for with
    /// <inheritdoc/>
    public SwitchConvertResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// The try body goes in the inherited _Results, and catch and finally children go in separate
/// lists, each child reparented to this result.
/// </summary>
internal record TryCatchConvertResult : ContainerConvertResult {
    readonly List<RuleConvertResult> _Catch = new();
    readonly List<RuleConvertResult> _Finally = new();
    readonly DesignerItem? _HeadItem;
    public IEnumerable<RuleConvertResult> Catch => _Catch;
    /// <summary>
    /// Flattens result and appends each piece with this as Parent. Unlike AddToFinally there is no
    /// EmptyConvertResult test, so whatever toFlatResults yields for an empty result is added.
    /// </summary>
    public void AddToCatch(in RuleConvertResult result) {
        foreach (RuleConvertResult res in RuleConvertResult.toFlatResults(in result))  { 
            res.Parent= this; _Catch.Add(res); 
        };
    }
    public IEnumerable<RuleConvertResult> Finally =>  _Finally;
    /// <summary>
    /// An EmptyConvertResult leaves Finally unchanged. Other results are flattened and reparented
    /// like catch children.
    /// </summary>
    public void AddToFinally(in RuleConvertResult result) {
        if (result is not EmptyConvertResult) { 
            foreach (RuleConvertResult res in RuleConvertResult.toFlatResults(in result))  { 
                res.Parent= this; _Finally.Add(res); 
            };
        }
    }
    #region RuleConvertResult
    internal override DesignerItem? HeadItem { get => _HeadItem; init => _HeadItem = value; }
    /// <summary>
    /// Visit order is this node, the try body, the catch children, then the finally children.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action) {
        action(this);
        _Results.ForEach(r=>r.VisitAll(action));
        _Catch.ForEach(r=>r.VisitAll(action));
        _Finally.ForEach(r=>r.VisitAll(action));
    }
    /// <summary>
    /// Short-circuits left to right: finally is searched only when try and catch held no match.
    /// </summary>
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate)
        => predicate(this) || visitAllSearch(predicate,_Results) || visitAllSearch(predicate,_Catch) || visitAllSearch(predicate,_Finally);
    #endregion RuleConvertResult

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("TryCatchConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // Catch and Finally are appended as objects, so each shows its sequence's ToString, not
        // its items.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("Catch = ");
        builder.Append(Catch);
        builder.Append(", Finally = ");
        builder.Append(Finally);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode() {
        // Folds four hashes in turn (base, catch, finally, head item), multiplying by the same
        // constant each time. Both lists contribute by instance, not by contents.
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<List<RuleConvertResult>>.Default.GetHashCode(_Catch))
                * -1521134295 + EqualityComparer<List<RuleConvertResult>>.Default.GetHashCode(_Finally))
                * -1521134295 + EqualityComparer<DesignerItem>.Default.GetHashCode(_HeadItem);
    }
    /// <inheritdoc/>
    public virtual bool Equals(TryCatchConvertResult? other) 
        => ReferenceEquals(this, other) || 
           (base.Equals(other) && EqualityComparer<List<RuleConvertResult>>.Default.Equals(_Catch, other._Catch)
                               && EqualityComparer<List<RuleConvertResult>>.Default.Equals(_Finally, other._Finally)
                               && EqualityComparer<DesignerItem>.Default.Equals(_HeadItem, other._HeadItem));
    /// <inheritdoc/>
    protected TryCatchConvertResult(TryCatchConvertResult original) : base(original) { _Catch= original._Catch; _Finally = original._Finally; _HeadItem = original._HeadItem; }
    /// <inheritdoc/>
    public TryCatchConvertResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Carries the exception type name used by a converted throw. The name takes part in printing,
/// hashing and equality.
/// </summary>
internal record ThrowConvertResult : RuleConvertResult{
    readonly string _ExceptionTypeName;
    public string ExceptionTypeName { get=> _ExceptionTypeName; init => _ExceptionTypeName = value; }
    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("ThrowConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // The name is appended as given; when it is still the constructor's null,
        // StringBuilder.Append adds nothing.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ExceptionTypeName = ");
        builder.Append(ExceptionTypeName);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_ExceptionTypeName);
    /// <inheritdoc/>
    public virtual bool Equals(ThrowConvertResult? other) 
        => ReferenceEquals(this, other) || 
           (base.Equals(other) && EqualityComparer<string>.Default.Equals(_ExceptionTypeName, other._ExceptionTypeName));

    /// <inheritdoc/>
    protected ThrowConvertResult(ThrowConvertResult original) : base(original) { _ExceptionTypeName = original._ExceptionTypeName; }
    /// <inheritdoc/>
    public ThrowConvertResult() : base() { _ExceptionTypeName = null!;}//just for ctor
    #endregion
}
/// <summary>
/// Base for the while, for and do-while results. The loop body is kept in the inherited _Results,
/// and FirtsIncrementor holds one extra result. OutIterationConnection is virtual so each loop kind
/// can choose its connection name.
/// </summary>
internal record LoopConvertResult : ContainerConvertResult{
    /// <summary>
    /// Stays null unless set through init. VisitAll and VisitAllSearch do not reach it; it only
    /// takes part in printing, hashing and equality.
    /// </summary>
    readonly RuleConvertResult _FirtsIncrementor = null!;
    readonly DesignerItem? _HeadItem;
    public RuleConvertResult FirtsIncrementor { get=> _FirtsIncrementor; init => _FirtsIncrementor = value; }
    /// <summary>
    /// Default connection name, which subclasses may replace; the base PrintMembers reads it
    /// virtually.
    /// </summary>
    public virtual string OutIterationConnection=> "Iteration";
    #region RuleConvertResult
    internal override DesignerItem? HeadItem { get => _HeadItem; init => _HeadItem = value; }
    /// <summary>
    /// Visits this node and then the body only.
    /// </summary>
    internal override void VisitAll(Action<RuleConvertResult> action) {
        action(this);
        _Results.ForEach(r=>r.VisitAll(action));
    }
    internal override bool VisitAllSearch(Predicate<RuleConvertResult> predicate) 
        => predicate(this) || visitAllSearch(predicate,_Results);
    #endregion

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("LoopConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) {
        // FirtsIncrementor is appended through its own ToString, so a nested record prints inline.
        // A null incrementor adds nothing after "FirtsIncrementor = ".
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("FirtsIncrementor = ");
        builder.Append(FirtsIncrementor);
        builder.Append(", OutIterationConnection = ");
        builder.Append(OutIterationConnection);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
        => (base.GetHashCode() * -1521134295 + EqualityComparer<RuleConvertResult>.Default.GetHashCode(_FirtsIncrementor))
                * -1521134295 + EqualityComparer<DesignerItem>.Default.GetHashCode(_HeadItem);
    /// <inheritdoc/>
    public virtual bool Equals(LoopConvertResult? other) 
        => ReferenceEquals(this, other) || 
           (base.Equals(other) && EqualityComparer<RuleConvertResult>.Default.Equals(_FirtsIncrementor, other._FirtsIncrementor) && EqualityComparer<DesignerItem>.Default.Equals(_HeadItem, other._HeadItem));

    /// <inheritdoc/>
    protected LoopConvertResult(LoopConvertResult original) : base(original) { _FirtsIncrementor = original._FirtsIncrementor; _HeadItem = original._HeadItem; }
    /// <inheritdoc/>
    public LoopConvertResult() : base() {  }//just for ctor
    #endregion Records methods
}
/// <summary>
/// Loop result whose OutIterationConnection returns the same "Iteration" as the base. Its record
/// methods forward to LoopConvertResult, except ToString, which prints its own name.
/// </summary>
internal record WhileConvertResult : LoopConvertResult{
    /// <inheritdoc/>
    public override string OutIterationConnection => "Iteration";

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("WhileConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) 
        => base.PrintMembers(builder);

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode();
    /// <inheritdoc/>
    public virtual bool Equals(WhileConvertResult? other) 
        =>base.Equals(other);

    /// <inheritdoc/>
    protected WhileConvertResult(WhileConvertResult original) : base(original) {  }
    /// <inheritdoc/>
    public WhileConvertResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Differs from the other loops only in OutIterationConnection returning "Index". Because the base
/// PrintMembers reads the property virtually, the printed text shows "Index".
/// </summary>
internal record ForConvertResult : LoopConvertResult{
    /// <inheritdoc/>
    public override string OutIterationConnection => "Index";

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        StringBuilder builder =new();
        builder.Append("ForConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) 
        => base.PrintMembers(builder);

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode();
    /// <inheritdoc/>
    public virtual bool Equals(ForConvertResult? other) 
        =>base.Equals(other);

    /// <inheritdoc/>
    protected ForConvertResult(ForConvertResult original) : base(original) {  }
    /// <inheritdoc/>
    public ForConvertResult() : base() {  }//just for ctor
    #endregion
}
/// <summary>
/// Loop result whose head condition can be reused in a separate if item through CreateIfItem.
/// </summary>
internal record DoWhileConvertResult : LoopConvertResult{
    /// <inheritdoc/>
    public override string OutIterationConnection => "Iteration";
    /// <summary>
    /// Creates a fresh "IfCondition" item from blocksPalette and assigns it the Condition value
    /// taken from HeadItem. HeadItem must be set, because the null-forgiving access does not check
    /// it and a null head throws.
    /// </summary>
    public DesignerItem CreateIfItem(in ClassBlocksPalette blocksPalette) {
        DesignerItem ifItem = DesignerItem.Create(in blocksPalette, "IfCondition");
        ifItem.Content.Properties["Condition"].Value= HeadItem!.Content.Properties["Condition"].Value;
        return ifItem;
    }

    #region Records methods
    /// <inheritdoc/>
    public override string ToString() {
        // Prints "DoWhileConvertResult" with the inherited loop members, including
        // FirtsIncrementor and "Iteration".
        StringBuilder builder =new();
        builder.Append("DoWhileConvertResult");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder) 
        => base.PrintMembers(builder);

    /// <inheritdoc/>
    public override int GetHashCode()
        => base.GetHashCode();
    /// <inheritdoc/>
    public virtual bool Equals(DoWhileConvertResult? other) 
        =>base.Equals(other);

    /// <inheritdoc/>
    protected DoWhileConvertResult(DoWhileConvertResult original) : base(original) {  }
    /// <inheritdoc/>
    public DoWhileConvertResult() : base() {  }//just for ctor
    #endregion
}
