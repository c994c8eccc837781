using PowerShellCnv.Business.ConvertRules;

namespace PowerShellCnv.Business.Sherpa;

/// <summary>
/// 変換アイテムのリンカー
/// </summary>
public interface ILinker
{
    /// <summary>
    /// 変換アイテムの間でリンクを作る
    /// </summary>
    void Link(ProcessData sherpaPage, in RuleConvertResult convertResult, in ClassConvertContext contex);
}
