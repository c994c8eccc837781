/*
 * A flags enum that pairs one severity bit (bits 0 to 2) with one processing-stage bit (bits 3 to
 * 7), and the composite members name each pair. JSON reads and writes it as names rather than
 * numbers.
 */
using System.Text.Json.Serialization;

namespace PowerShellCnv.Business.Models;

/// <summary>
/// 業務モジュールのメッセージカテゴリ
/// </summary>
[Flags]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MsgCategoryEm
{
    // None
    None            = 0,

    // 大分類
    Info            = 1 << 0,
    Warrning        = 1 << 1,
    Critical        = 1 << 2,

    /// <summary>
    /// Stage bits start at 1 &lt;&lt; 3, so they never overlap the severity bits.
    /// </summary>
    PreProcessing   = 1 << 3,
    PsParsing       = 1 << 4,
    Converting      = 1 << 5,
    Linking         = 1 << 6,
    Arranging       = 1 << 7,

    // 複合
    PreProcessingInfo     = PreProcessing | Info,
    /// <summary>
    /// For example, 8 | 2 = 10, which still passes HasFlag(Warrning) and HasFlag(PreProcessing).
    /// </summary>
    PreProcessingWarrning = PreProcessing | Warrning,
    PreProcessingCritical = PreProcessing | Critical,

    PsParsingInfo     = PsParsing | Info,
    PsParsingWarrning = PsParsing | Warrning,
    PsParsingCritical = PsParsing | Critical,

    ConvertingInfo     = Converting | Info,
    ConvertingWarrning = Converting | Warrning,
    ConvertingCritical = Converting | Critical,

    LinkingInfo     = Linking | Info,
    LinkingWarrning = Linking | Warrning,
    LinkingCritical = Linking | Critical,

    ArrangingInfo     = Arranging | Info,
    ArrangingWarrning = Arranging | Warrning,
    ArrangingCritical = Arranging | Critical,
}
