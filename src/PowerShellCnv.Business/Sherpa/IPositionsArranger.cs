using PowerShellCnv.Business.ConvertRules;

namespace PowerShellCnv.Business.Sherpa;

/// <summary>
/// 位置調整を行うためのインターフェース
/// </summary>
public interface IPositionsArranger
{
    /// <summary>
    /// 位置を調整する
    /// </summary>
    void Arrange(in ProcessData page, in ClassConvertContext contex, in IReadOnlyDictionary<Guid, RuleConvertResult> idsResultsDic);
}
