/*
 * Collects the C compiler's diagnostics as Japanese string constants in alphabetical order by
 * name. Placeholders are numbered from {0}, but some messages print them out of order. The
 * argument order at a call therefore decides where each value lands in the text. CLibTests
 * compares several of these messages word for word, so their wording is checked along with the
 * code.
 */
namespace CLibrary
{
    /// <summary>
    /// Compiler messages. {n} are filled by string.Format at the callers; "<-" in FunctionUnmatch
    /// and PointerUnmatch is replaced by some callers with the operator.
    /// </summary>
    internal static class CMsg
    {
        public const string BadFileName = "ファイル名が不正です";
        /// <summary>
        /// The 8 is literal text, not a placeholder, so a change to the bit-field width limit needs
        /// this text changed as well.
        /// </summary>
        public const string BitWidthOver = "ビットフィールド'{0}'の幅が8を超えています";
        public const string BracketUnmatch = "角括弧が対応していません";
        public const string CaseOutOfSwitch = "case/defaultがswitch文の外にあります";
        public const string ChangeConstValue = "constの値は変更できません({0})";
        public const string ConditionalIfSyntaxError = "条件コンパイルの構文が不正です({0})";
        public const string ContinueOutOfLoop = "break/continueがループの外にあります";
        public const string CopyConstPointer = "constへのポインタをconstでないポインタに代入しています({0})";
        public const string DeclareSyntaxError = "宣言の構文が不正です({0})";
        public const string DefineParamsUnmatch = "マクロ'{0}'の引数の数が一致しません";
        public const string DefineReplaced = "マクロ'{0}'を再定義しました";
        public const string DefineSharp2Error = "##がマクロの先頭または末尾にあります";
        public const string DefineSharpError = "#の後にマクロ引数がありません";
        public const string DefineSyntaxError = "マクロの構文が不正です({0})";
        public const string ElifWithoutConditionalIf = "#elifに対応する#ifがありません";
        public const string ElseWithoutConditionalIf = "#elseに対応する#ifがありません";
        public const string EndWithoutConditionalIf = "#endifに対応する#ifがありません";
        /// <summary>
        /// The argument is the token where parsing stopped: SyntaxErrorGivesLineAndMessage expects
        /// "(;)" for "a = 1 +;".
        /// </summary>
        public const string ExpressionSyntaxError = "式の構文が不正です({0})";
        public const string ExternWithInival = "extern変数'{0}'に初期値があります";
        public const string FunctionUnmatch = "関数の型が一致しません('{0}' <- '{1}')";
        public const string IfValueUnmatch = "比較する値の型が一致しません('{0}', '{1}')";
        public const string IgnoreSignedBit = "ビットフィールド'{0}'の符号は無視されます";
        /// <summary>
        /// TypeMismatchIsAnError expects {0} to be the source type and {1} the target, giving
        /// "'double'から'int *'へ" when 2.5 is assigned to an int pointer.
        /// </summary>
        public const string IllegalCast = "'{0}'から'{1}'へはキャストできません";
        public const string IllegalClass = "関数に'{0}'は指定できません";
        public const string IllegalDataType = "データ型が不正です({0})";
        public const string IllegalMemOperator = "構造体へのポインタに'.'は使用できません";
        public const string IllegalParam = "引数が不正です({0})";
        public const string IllegalType = "型が不正です({0})";
        public const string IncludeNestingOverflow = "#includeのネストが深すぎます";
        public const string InvalidBitOperation = "ビットフィールドに'{0}'は使用できません";
        public const string InvalidBitPointer = "ビットフィールド'{0}'はポインタや配列にできません";
        public const string InvalidClass = "記憶クラス'{0}'は指定できません";
        public const string InvalidEachPointers = "ポインタ同士の'{0}'演算はできません";
        public const string InvalidFuncArray = "関数の配列や配列を返す関数は宣言できません({0})";
        public const string InvalidFunction = "関数に'{0}'演算はできません";
        public const string InvalidIdentifier = "識別子'{0}'は指定できません";
        /// <summary>
        /// {1} is printed before {0} here, so the argument order at the call differs from the
        /// reading order.
        /// </summary>
        public const string InvalidImcompleteType = "不完全な型に'{1}'は使用できません({0})";
        public const string InvalidPointer = "ポインタに'{0}'演算はできません";
        public const string InvalidStructOperation = "構造体に'{0}'演算はできません";
        public const string InvalidSubAnyPointer = "整数からポインタは引けません";
        public const string InvalidVoid = "void型の値は'{0}'に使用できません";
        public const string LineSyntaxError = "#lineの構文が不正です({0})";
        public const string MixedFuncFormat = "関数'{0}'の引数にK&R形式とANSI形式が混在しています";
        public const string MultiplyCase = "caseの値が重複しています";
        public const string MultiplyClass = "記憶クラスが重複しています({0})";
        public const string MultiplyDefault = "defaultが重複しています";
        public const string MultiplyGlobalId = "'{0}'は関数として宣言済みです";
        public const string MultiplyId = "'{0}'が重複して定義されています";
        public const string MultiplyMember = "メンバ'{0}'が重複しています";
        public const string MultiplyParams = "マクロ引数'{0}'が重複しています";
        public const string MultiplyTag = "タグ'{0}'が重複して定義されています";
        public const string NeedConstant = "列挙定数が必要です({0})";
        public const string NoArrayIndex = "配列'{0}'の要素数がありません";
        public const string NoDatatype = "'{0}'のデータ型がありません";
        public const string NoIdentifier = "識別子がありません";
        public const string NoMember = "メンバがありません";
        public const string NoSynonym = "typedefの名前がありません";
        public const string NotConstExpression = "定数式ではありません({0})";
        /// <summary>
        /// This text, WithoutLCurl and WithoutRCurl hold bare braces that are not placeholders.
        /// Used as a string.Format format string they would raise FormatException, so they can only
        /// be used as plain text.
        /// </summary>
        public const string NotEncloseInCurl = "初期値が{}で囲まれていません";
        public const string NotFunction = "'{0}'は関数ではありません";
        public const string NotIntExpression = "整数式ではありません({0})";
        public const string NotLeftValue = "左辺値ではありません({0})";
        public const string NotPointer = "'{0}'はポインタではありません";
        public const string NotStruct = "'{0}'は構造体ではありません";
        public const string ParamsUnmatch = "関数'{0}'の引数の数が一致しません";
        public const string ParentUnmatch = "括弧が対応していません";
        public const string PointerUnmatch = "ポインタの型が一致しません('{0}' <- '{1}')";
        public const string RedefineStatic = "'{0}'はstaticでない宣言の後にstaticで定義されています";
        /// <summary>
        /// TypeMismatchIsAnError expects "('int *', 'int')" for "int *p;" followed by "int p;". So
        /// {1} is the earlier declaration's type and {2} the new one.
        /// </summary>
        public const string RedefineUnmatch = "'{0}'の型が前の宣言と一致しません('{1}', '{2}')";
        /// <summary>
        /// Unlike FunctionUnmatch and PointerUnmatch, the arrow here has {1} on its left and {0} on
        /// its right.
        /// </summary>
        public const string ReturnValueUnmatch = "戻り値の型が一致しません('{1}' <- '{0}')";
        public const string StaticAlreadyDeclaired = "'{0}'はstaticとして宣言済みです";
        /// <summary>
        /// TypeMismatchIsAnError expects exactly this text when a struct value is assigned to a
        /// pointer.
        /// </summary>
        public const string StructUnmatch = "構造体の型が一致しません";
        public const string SyntaxError = "構文が不正です({0})";
        /// <summary>
        /// {2}, the tag, comes first in the text, and the two kinds follow in the parentheses.
        /// </summary>
        public const string TagUnmatch = "タグ'{2}'の種類が一致しません({0}, {1})";
        public const string TooDeepInivals = "初期値のネストが深すぎます";
        public const string TooLongInistr = "初期値の文字列が長すぎます({0})";
        public const string TooManyInivals = "初期値が多すぎます";
        public const string TypeUnmatch = "型が一致しません";
        public const string UndefFuncCall = "未定義の関数'{0}'を呼び出しています";
        /// <summary>
        /// UndeclaredNameWithImplicitFunctionsOff checks this text with foo filled in.
        /// </summary>
        public const string UndefId = "'{0}'は定義されていません";
        public const string UndefMemberId = "メンバが定義されていません({0})";
        public const string UndefStruct = "'{0}'の構造体が定義されていません";
        public const string UndefTag = "タグ'{0}'は定義されていません";
        /// <summary>
        /// Takes two arguments: what the stray characters follow, then the characters themselves.
        /// </summary>
        public const string UnnecessaryCharsAfter = "{0}の後に不要な文字があります({1})";
        public const string VarSizeZero = "'{0}'のサイズが0です";
        public const string VoidFuncReturns = "void型の関数'{0}'が値を返しています";
        public const string VoidNeedsCast = "void型のポインタはキャストが必要です({0})";
        public const string WithoutColon = "':'がありません";
        public const string WithoutLCurl = "'{'がありません";
        public const string WithoutRCurl = "'}'がありません";
        public const string WithoutReturnValue = "関数'{0}'の戻り値がありません";
        public const string WithoutSemicolon = "';'がありません";
    }
}
