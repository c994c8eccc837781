/*
 * Record of a declared converted variable, optionally linked to its inferring VarInfo.
 */
using PowerShellCnv.Business.Models;
using SherpaCore.Models;

namespace PowerShellCnv.Business
{
    internal record Varible(string Name, Type Type, object? Value, bool IsGlobal, VarInfo? VarInfo, string? DeclaredTypeName = null);
}
