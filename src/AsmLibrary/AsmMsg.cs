/*
 * Holds the assembler's diagnostic texts as Japanese string constants, one per fault or notice,
 * with no logic of its own. Texts that end in "({0})" take one argument, which appears in
 * parentheses after the message. The texts without a placeholder are complete as they stand. The
 * fields are const, so each text is compiled into the code that uses it.
 */
namespace AsmLibrary
{
    // アセンブラのメッセージ
    internal static class AsmMsg
    {
        internal const string DataLengthUnmatch = "データの長さが一致しません";
        internal const string ElseOrEndifWithoutIf = "IFのないELSEまたはENDIFがあります";
        internal const string EndmWithoutMacro = "MACROのないENDMがあります";
        internal const string EndpWithoutProc = "PROCのないENDPがあります";
        /// <summary>
        /// ErrorOccurred puts its argument before the text rather than in trailing parentheses,
        /// unlike the other one-argument messages.
        /// </summary>
        internal const string ErrorOccurred = "{0} でエラーが発生しました";
        internal const string ExitmOutsideMacro = "EXITMがマクロの外にあります";
        internal const string IllegalAddressingMode = "アドレッシングモードが不正です ({0})";
        internal const string IllegalIndexRegister = "インデックスレジスタが不正です ({0})";
        internal const string IllegalIndirectAutoIncDec = "間接指定で1のオートインクリメント/デクリメントは使えません";
        internal const string IllegalLabelName = "ラベル名が不正です ({0})";
        internal const string IllegalMacroName = "マクロ名が不正です ({0})";
        internal const string IllegalOperand = "オペランドが不正です ({0})";
        internal const string IllegalTopOfLabelName = "ラベル名の先頭文字が不正です ({0})";
        internal const string IllegalTopOfMacroName = "マクロ名の先頭文字が不正です ({0})";
        internal const string IncorrectFormula = "式が不正です ({0})";
        internal const string IncorrectParentheses = "括弧の対応が不正です";
        internal const string IncorrectRegister = "レジスタが不正です ({0})";
        internal const string InvalidLabelName = "予約語はラベル名に使えません ({0})";
        internal const string InvalidMacroName = "予約語はマクロ名に使えません ({0})";
        internal const string LackOfLabel = "ラベルがありません";
        internal const string LocalOutsideMacro = "LOCALがマクロの外にあります";
        internal const string MacroParamUnmatch = "マクロのパラメータ数が一致しません";
        internal const string MultiplyDefinedLabel = "ラベルが重複定義されています ({0})";
        internal const string MultiplyDefinedParameter = "パラメータが重複定義されています ({0})";
        internal const string NestingOverflowInLib = "LIBのネストが深すぎます";
        internal const string NestingOverflowMacro = "マクロのネストが深すぎます";
        internal const string NotMatchDP = "DPの値と一致しません";
        internal const string OverlappedAddress = "アドレスが重複しています";
        internal const string PassAborted = "パス数が上限を超えたため中止しました";
        internal const string RegisterLengthUnmatch = "レジスタの長さが一致しません";
        /// <summary>
        /// These four report on branch size: a branch rewritten to the long form, one rewritten to
        /// the short form, a long branch that a short one would reach, and a short branch that
        /// cannot reach its target.
        /// </summary>
        internal const string ReplacedLongBranch = "ロングブランチに置き換えました";
        internal const string ReplacedShortBranch = "ショートブランチに置き換えました";
        internal const string ShortBranchReachable = "ショートブランチで届きます";
        /// <summary>
        /// BranchOptimisation compares an error message to this exact text, so rewording it breaks
        /// that test.
        /// </summary>
        internal const string ShortBranchTooFar = "ショートブランチが届きません";
        internal const string UndecidedLavelValue = "ラベルの値が確定しません ({0})";
        internal const string UndefinedLabel = "未定義のラベルです ({0})";
        internal const string UnimplementedOpecode = "未実装の命令です ({0})";
        internal const string UnrecognizableMnemonic = "認識できないニーモニックです ({0})";
        internal const string ValueOutOfRange = "値が範囲外です ({0})";
    }
}
