/*
 * Holds the shared state for one conversion run. This includes a list of variables plus the
 * palettes, settings, logger, cancellation check, progress callback, statistics and source text
 * passed to the constructor. Variables are matched by name ignoring case. DeclareVariable adds or
 * replaces an entry in place, while AddVarible only appends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Helpers.ClassShould;
using Helpers;
using PowerShellCnv.Business.Models;

namespace PowerShellCnv.Business
{
    public class ClassConvertContext
    {
        private readonly IList<Varible> _SherpaVaribles = [];
        internal IEnumerable<Varible> SherpaVaribles => _SherpaVaribles;

        internal void DeclareVariable(string name, Type type, string sherpaType, bool isGlobal, bool hasInitialValue = false, object? initialValue = null)
        {
            var alreadyVar = FindVarible(name);
            // An explicit initial value wins. Otherwise an existing variable of the same Type
            // keeps its value, string gets "", object gets null, and any other type gets
            // Activator.CreateInstance. For example, redeclaring an int variable holding 5 as int
            // keeps 5, but redeclaring it as string yields "".
            var value = hasInitialValue ? initialValue : alreadyVar?.Type == type ? alreadyVar.Value : type == typeof(string) ? "" : type == typeof(object) ? null : Activator.CreateInstance(type);


            var varible = new Varible(name, type, value, isGlobal, null, sherpaType);
            if (alreadyVar == null)
            {
                _SherpaVaribles.Add(varible);
            }
            else
            {
                // Replacing at the old index keeps the variable's original position in the list.
                // The new entry carries no VarInfo.
                _SherpaVaribles[_SherpaVaribles.IndexOf(alreadyVar)] = varible;
            }
        }

        internal Varible AddVarible(in string varName, in Type type, in object value, VarInfo? varInfo, in bool isGlobal)
        {
            bool isExists = IsVaribleExists(varName);
            Exception? exception = null;
            // The existence flag is handed to ClassShould.False before appending. This method
            // never replaces an existing entry the way DeclareVariable does.
            False(ref isExists, ref exception);

            Varible sherpaVarible = new Varible(varName, type, value, isGlobal, varInfo);

            _SherpaVaribles.Add(sherpaVarible);
            return sherpaVarible;
        }

        internal bool IsVaribleExists(string varName) => FindVarible(varName) != null;

        /// <summary>
        /// Uses a case-insensitive comparison and returns the first match, so "Count" and "count"
        /// refer to one variable.
        /// </summary>
        internal Varible? FindVarible(string varName) => SherpaVaribles.FirstOrDefault(v => string.Compare(v.Name, varName, true) == 0);

        /// <summary>
        ///【新規ブロック追加時】新規ブロック追加時はこのプロパティを使用して新規ブロック作成を行うこと
        /// </summary>
        internal SherpaCore.ClassBlocksPalette BlocksPalette { get; }

        internal ClassChatGPTFunctionPalette ChatGPTFunctionPalette { get; }

        /// <summary>
        /// 変換設定
        /// </summary>
        internal ConvertSettings ConvertSettings { get; }

        /// <summary>
        /// ロガー
        /// </summary>
        internal ILogger Logger { get; }

        /// <summary>
        /// キャンセルチェッカー
        /// </summary>
        internal ICancellationCheck Cancellation { get; }

        /// <summary>
        /// 報告メソッド
        /// </summary>
        internal IProgessCallback ProgessCallback { get; }

        /// <summary>
        /// 統計
        /// </summary>
        internal IConvertStatistics Statistics { get; }

        internal string SourceCode { get; }
        internal IReadOnlyList<string> SourceCodeLines { get; }


        internal ClassConvertContext(in SherpaCore.ClassBlocksPalette blocksPalette, in ClassChatGPTFunctionPalette chatGPTFunctionPalette, in ConvertSettings settings, in string sourceCode, in ILogger logger, in ICancellationCheck cancellation, in IProgessCallback progessCallback, in IConvertStatistics statistics)
        {
            BlocksPalette = blocksPalette;
            ChatGPTFunctionPalette = chatGPTFunctionPalette;
            ConvertSettings = settings;
            SourceCode = sourceCode;
            // ToList copies the lines once, so later indexed reads use this fixed list.
            SourceCodeLines = sourceCode.GetLines().ToList();
            Logger = logger;
            Cancellation = cancellation;
            ProgessCallback = progessCallback;
            Statistics = statistics;
        }
    }
}
