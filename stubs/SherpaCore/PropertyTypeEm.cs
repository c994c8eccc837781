// Stand-in for SHERPA's core (the host designer): the kinds of a block property.
namespace SherpaCoreBase.Models;

/// <summary>The kind of value a block property holds (how the designer edits it).</summary>
public enum PropertyTypeEm
{
    Text,
    Number,
    Bool,
    Expression,
    Variable,
    Selector,
    ArrayOfString,
    ArrayOfIntegersString,
    Combobox_Enum,
}
