/*
 * Describes the type of a declared object. It holds a base DataType with an optional tag, const
 * and argument flags, and a Structure list of pointer, array and function derivations. Functions
 * also carry a parameter map and an Omit flag that adds a trailing ellipsis. From these the class
 * renders C declaration text and computes byte sizes with two-byte ints and pointers. Predicates
 * classify the object, mostly by looking at the first or last Structure token. Equals compares two
 * objects strictly and Compare checks assignment compatibility; both work on copies, so Compare
 * can Shift a copy without touching either original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CLibrary
{
    public partial class CLib
    {
        private class BaseObj
        {
            public Type Type;
            public DType DataType;
            public string Tag;
            public string Tagkey;
            public bool Const;
            public bool Argument;
            public bool Omit;
            /// <summary>
            /// IsPointer, IsArray and IsFunction test only the first token, and GetDimLength reads
            /// the leading array tokens, so the order of this list decides how the object is
            /// classified and sized.
            /// </summary>
            public TokenList Structure;
            /// <summary>
            /// GetParamString and both comparisons walk the parameters in the order that
            /// Param.Values yields them.
            /// </summary>
            public Dictionary<string, Symbol> Param;

            public BaseObj()
            {
                this.Type = Type.Var;
                this.DataType = DType.Int;
                this.Tag = string.Empty;
                this.Tagkey = string.Empty;
                this.Const = false;
                this.Argument = false;
                this.Omit = false;
                this.Structure = new TokenList();
                this.Param = new Dictionary<string, Symbol>();
            }

            public BaseObj(BaseObj other)
            {
                this.Type = other.Type;
                this.DataType = other.DataType;
                this.Tag = other.Tag;
                this.Tagkey = other.Tagkey;
                this.Const = other.Const;
                this.Argument = other.Argument;
                this.Omit = other.Omit;
                this.Structure = new TokenList(other.Structure);
                // A new dictionary is built, so adding or removing parameters on the copy leaves
                // the source's map unchanged, while the Symbol objects are shared.
                this.Param = new Dictionary<string, Symbol>(other.Param);
            }

            /// <summary>
            /// 変数名のdeclarationを返却
            /// </summary>
            /// <returns>変数名のdeclaration文字列</returns>
            public string GetString()
            {
                // The base part, such as const int or a struct name with its tag, is trimmed so
                // that an empty tag leaves no trailing space.
                string val = string.Format("{0}{1} {2}", Const ? "const " : "",
                                                        DataType.ToString().ToLower(),
                                                        GetTagString()).Trim();
                string text = string.Empty;

                // Builds the declarator outward: pointer text is prefixed and array and parameter
                // text suffixed, with parentheses where a pointer precedes an array or anything
                // precedes a function. Pointer * then Array [10] gives (*)[10], so the result
                // reads int (*)[10].
                for (int i = 0; i < Structure.Count(); i++) {
                    if (Structure[i].Type == Type.Pointer) {
                        text = Structure[i].Text + text;
                    }
                    else if (Structure[i].Type == Type.Array) {
                        if (i > 0 && Structure[i - 1].Type == Type.Pointer) {
                            text = "(" + text + ")";
                        }
                        text = text + Structure[i].Text;
                    }
                    else if (Structure[i].Type == Type.Function) {
                        if (i > 0) {
                            text = "(" + text + ")";
                        }
                        string param = GetParamString();
                        // An empty parameter list prints as void, or as nothing when Omit is set;
                        // otherwise Omit appends , ... after the parameters.
                        param = param.Equals(string.Empty) ? (Omit ? "" : "void") : (Omit ? param + ", ..." : param);
                        text = text + "(" + param + ")";
                    }
                }

                return (val + " " + text).Trim();
            }

            private string GetParamString()
            {
                string param = string.Empty;

                foreach (Symbol p in Param.Values) {
                    param = param + p.ToVar().GetString() + ", ";
                }

                if (!param.Equals(string.Empty)) {
                    // Drops the final comma and space that the loop appends after every parameter.
                    return param.Substring(0, param.Length - 2);
                }

                return string.Empty;
            }

            private string GetTagString()
            {
                string tag = Tag;

                // タグのなしの場合はこちら Example struct { int a; } var; (no tag) であり _t000000
                if (Regex.IsMatch(Tag, @"_t\d{6}")) {
                    tag = "(no tag)";
                }

                // Any non-empty tag, including the (no tag) replacement, is followed by its tag
                // key in parentheses.
                tag += (tag.Equals("")) ? "" : "(" + Tagkey + ")";

                return tag;
            }

            /// <summary>
            /// サイズ(バイト数)を返します
            /// 構造体はタグからBytesを取得します
            /// 構造体は必ずとSeVarで登録されている前提です
            /// </summary>
            /// <returns>バイト数</returns>
            public int GetBytes()
            {
                // Element size times the product of the leading array sizes. int *a[10] starts
                // with Array 10 and contains a pointer, so it is 2 × 10 = 20 bytes; int (*a)[10]
                // starts with a pointer and is 2 bytes.
                return GetDTypeBytes() * GetDimMuls();
            }

            /// <summary>
            /// データタイプのバイト数を返します
            /// </summary>
            /// <returns>データタイプのバイト数</returns>
            public int GetDTypeBytes()
            {
                int rt = 0;

                switch (DataType) {
                    case DType.Char:
                    case DType.UChar:
                        rt = 1;
                        break;
                    case DType.Int:
                    case DType.UInt:
                    case DType.Enum:
                        rt = 2;
                        break;
                    case DType.Long:
                    case DType.ULong:
                    case DType.Float:
                        rt = 4;
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        rt = 8;
                        break;
                    case DType.Struct:
                    case DType.Union:
                        // A struct or union whose tag key is not in StructTable counts as 0 bytes.
                        if (StructTable.ContainsKey(Tagkey)) {
                            rt = StructTable[Tagkey].Bytes;
                        }
                        break;
                    case DType.Void:    // ジャンプテーブルでvoid(*)とする必要があるため
                        rt = 0;
                        break;
                }

                // A pointer anywhere in Structure overrides the base type, because each element is
                // then a two-byte address.
                if (HasPointer()) {
                    rt = 2;
                }

                return rt;
            }

            /// <summary>
            /// 次元の乗算を返す
            /// ex) int[2][3]         -->  6
            ///     int[2][5]         -->  10
            ///     int[2][3][4][8]   -->  192
            /// </summary>
            public int GetDimMuls()
            {
                // The empty check is needed because Aggregate without a seed throws on an empty
                // sequence; a non-array object multiplies by 1.
                if (GetDimLength().Count() == 0) {
                    return 1;
                }

                return GetDimLength().Aggregate((now, next) => now * next);
            }

            /// <summary>
            /// 次元のリストを返す
            /// ex) int[2][3]         -->  [2, 3]
            ///     int[2][5]         -->  [2, 5]
            ///     int[2][3][4][8]   -->  [2, 3, 4, 8]
            /// </summary>
            public int[] GetDimLength()
            {
                List<int> length = new List<int>();

                // Only leading array tokens count; the first non-array token ends the scan, so
                // dimensions behind a pointer are not included.
                for (int i = 0; i < Structure.Count(); i++) {
                    if (Structure[i].Type != Type.Array) {
                        break;
                    }

                    length.Add((int)Structure[i].Value);
                }

                return length.ToArray();
            }

            /// <summary>
            /// 値の型を返します
            /// 配列とポインタの場合はPointerを返します。
            /// </summary>
            public DType GetValueType()
            {
                // Arrays and functions report Pointer, the type the code generator uses to choose
                // stack widths and casts.
                if (IsPointerOrArray() || IsFunction()) {
                    return DType.Pointer;
                }

                return DataType;
            }

            /// <summary>
            /// (例) int **  --> int *
            /// </summary>
            public void Shift()
            {
                TokenList List = new TokenList();

                // Drops the outermost derivation by copying the tokens from index 1 on; an empty
                // Structure stays empty.
                for (int i = 1; i < Structure.Count(); i++) {
                    List.Add(Structure[i]);
                }

                Structure = List;
            }

            /// <summary>
            /// void, char, int等の単純なデータ型の場合はTrueを返します。
            /// </summary>
            public bool IsSimple()
            {
                if (Structure.Count() == 0) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 構造体の場合はTrueを返します。
            /// </summary>
            public bool IsStruct()
            {
                // Needs no derivations and a tag key; the tag key alone decides, whatever the base
                // type.
                if (IsSimple() && !Tagkey.Equals(string.Empty)) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// voidの場合はTrueを返します。
            /// </summary>
            public bool IsVoid()
            {
                if (IsSimple() && DataType == DType.Void) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// voidポインタの場合はTrueを返します
            /// </summary>
            public bool IsVoidPointer()
            {
                if (DataType == DType.Void) {
                    // Exactly one derivation, a pointer, is required, so void ** is not treated as
                    // a void pointer.
                    if (Structure.Count() == 1 && Structure[0].Type == Type.Pointer) {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// 関数ポインタの場合はTrueを返します
            /// </summary>
            public bool IsFuncPointer()
            {
                // A pointer whose next derivation is a function.
                if (IsPointer() && Structure.Count() > 1 && Structure[1].Type == Type.Function) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 関数はTrueを返します
            /// </summary>
            public bool IsFunction()
            {
                if (Structure.Count() > 0 && Structure[0].Type == Type.Function) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// ポインタまたは配列はTrueを返します
            /// </summary>
            public bool IsPointerOrArray()
            {
                if (!IsPointer() && !IsArray()) {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// ポインタの場合はTrueを返します
            /// int (*a)[10]のときはintではなくint[10]を返します
            /// </summary>
            public bool IsPointer()
            {
                if (Structure.Count() > 0 && Structure[0].Type == Type.Pointer) {
                    return true;
                }

                return false;
            }

            public bool HasPointer()
            {
                return Structure.Contains(Type.Pointer);
            }

            /// <summary>
            /// 配列の場合はTrueを返します
            /// </summary>
            public bool IsArray()
            {
                if (Structure.Count () > 0 && Structure[0].Type == Type.Array) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// char型の配列はTrueを返します
            /// 多次元配列の場合は一番下の次元がchar・unsigned charだけTrue
            /// char str[][10];   <-- true
            /// char str[10][10]; <-- *false*
            /// </summary>
            public bool IsString()
            {
                if (DataType == DType.Char || DataType == DType.UChar) {
                    // Also requires no pointer anywhere and an array as the last derivation, so
                    // char s[][10] passes and char *s[10] does not.
                    if (!HasPointer() && IsLastArray()) {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// 配列の場合はTrueを返します
            /// </summary>
            public bool IsLastArray()
            {
                if (Structure.Count() > 0 && Structure[Structure.Count() - 1].Type == Type.Array) {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// 他のオブジェクトと一致するか
            /// </summary>
            /// <param name="obj">比較対象</param>
            protected bool Equals(BaseObj obj)
            {
                BaseObj base1 = new BaseObj(this);
                BaseObj base2 = new BaseObj(obj);

                // Strict identity: base type, tag key, const flag and token count must match, and
                // every token must match in type. Non-array tokens must also match in Value and
                // Text, while array tokens match at any size, so int[3][5] equals int[][5].
                if (base1.DataType != base2.DataType) {
                    return false;
                }

                if (!base1.Tagkey.Equals(base2.Tagkey)) {
                    return false;
                }

                if (base1.Const != base2.Const) {
                    return false;
                }

                if (base1.Structure.Count() != base2.Structure.Count()) {
                    return false;
                }

                for (int i = 0; i < base1.Structure.Count(); i++) {
                    Token a1 = base1.Structure[i];
                    Token a2 = base2.Structure[i];

                    // IntArray[3][5]と IntArray[][5]はCompareならOK
                    if (a1.Type != a2.Type || ((a1.Type != Type.Array) && ((a1.Value != a2.Value) || (a1.Text != a2.Text)))) {
                        return false;
                    }
                }

                // Parameters are checked only when the outermost derivation is a function.
                if (base1.IsFunction()) {

                    // A variadic left side rejects a fixed right side that has parameters, and a
                    // fixed right side needs equal counts; a variadic right side only needs its
                    // parameters to match as far as both lists go.
                    if (base1.Omit && !base2.Omit && base2.Param.Count > 0) {
                        return false;
                    }

                    if (!base2.Omit && base1.Param.Count() != base2.Param.Count()) {
                        return false;
                    }

                    List<Symbol> param1 = new List<Symbol>(base1.Param.Values);
                    List<Symbol> param2 = new List<Symbol>(base2.Param.Values);
                    // Pairs are compared by position up to the shorter list, recursing through
                    // VarInfo.Equals.
                    for (int i = 0; i < param1.Count; i++) {
                        if (param2.Count < i + 1) {
                            break;
                        }

                        VarInfo var1 = param1[i].ToVar();
                        VarInfo var2 = param2[i].ToVar();

                        if (!var1.Equals(var2)) {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Base クラス同士のデータ比較を比較する
            /// </summary>
            /// <param name="obj">比較対象</param>
            /// <returns>同一の場合は或いは型変換が利用な場合はTrueを返す</returns>
            protected bool Compare(BaseObj obj)
            {
                BaseObj base1 = new BaseObj(this);
                BaseObj base2 = new BaseObj(obj);

                // voidポインタ --> others pointer or other pointer --> void pointer ならば、OK。
                if ((base1.IsVoidPointer() && base2.IsPointerOrArray()) ||
                    (base1.IsPointerOrArray() && base2.IsVoidPointer())) {
                    return true;
                }

                // The objects' own const flags are not compared here, unlike in Equals.
                if (base1.DataType != base2.DataType) {
                    return false;
                }

                if (!base1.Tagkey.Equals(base2.Tagkey)) {
                    return false;
                }

                // A function pointer compared with a function drops its pointer on the copy, so
                // the two function derivations line up.
                if (base1.IsFuncPointer() && base2.IsFunction()) {
                    base1.Shift();
                }

                if (base1.Structure.Count() != base2.Structure.Count()) {
                    return false;
                }

                // At the first position pointer and array are interchangeable, so int * accepts
                // int [10]; later tokens must match in type and Value, and Text is ignored, unlike
                // in Equals.
                for (int i = 0; i < base1.Structure.Count(); i++) {
                    Token a1 = base1.Structure[i];
                    Token a2 = base2.Structure[i];

                    // (*)(int *) = int (*)[] --> Poiner to Pointer
                    if (i == 0 && ((a1.Type == Type.Array || a1.Type == Type.Pointer) && (a2.Type == Type.Array || a2.Type == Type.Pointer))) {
                        // OK
                    }
                    // IntArray[3][5]と IntArray[][5]はCompareならOK
                    else if ((a1.Type != a2.Type) || (a1.Value != a2.Value)) {
                        return false;
                    }
                }

                // Parameters are checked whenever a function appears anywhere in Structure, and
                // counts must match only when neither side is variadic.
                if (base1.Structure.Contains(Type.Function)) {

                    if (!base1.Omit && !base2.Omit && base1.Param.Count() != base2.Param.Count()) {
                        return false;
                    }

                    List<Symbol> param1 = new List<Symbol>(base1.Param.Values);
                    List<Symbol> param2 = new List<Symbol>(base2.Param.Values);
                    for (int i = 0; i < param1.Count; i++) {
                        if (param2.Count < i + 1) {
                            break;
                        }

                        VarInfo var1 = param1[i].ToVar();
                        VarInfo var2 = param2[i].ToVar();

                        // A const pointer parameter on this side against a non-const one rejects
                        // the match; otherwise each pair must pass Compare in turn.
                        if (var1.IsPointer() && var1.Const && !var2.Const) {
                            // constを外してはいけない
                            return false;
                        }

                        if (!var1.Compare(var2)) {
                            return false;
                        }
                    }
                }

                return true;
            }
        }
    }
}
