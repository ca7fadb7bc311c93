/*
 * Emits MC6809 assembly text, as lists of lines, for C expressions. Each generator leaves its
 * result on the S stack, so operand, member, cast and constant code can be chained, with each step
 * pulling what the previous one pushed. One- and two-byte values travel as a 16-bit D word and
 * four-byte long and float values as the D,X pair. Eight-byte doubles travel as two such pairs or
 * through the _PSHF64/_PULF64 routines. GetVarOperand forms variable addresses, either as a static
 * label plus offset or as an @u-relative frame offset. String literals share labels through
 * StringTable, and floating-point work sets the shared isdouble flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace CLibrary
{
    public partial class CLib
    {
        private partial class AsmCode09 : AsmCode
        {
            #region MC6809特有のコード生成
            /// <summary>
            /// 定数のコードを生成する
            /// int : 2バイト
            /// long : 4バイト
            /// </summary>
            ///<return>ロード&Pushコード</return>
            public override List<string> GetConstCode(double val, DType dtype)
            {
                List<string> code = new List<string> ();

                // Char and int-sized kinds all push one 16-bit word: the value is truncated to
                // short and printed as four hex digits, so -1 becomes #$FFFF and 300 becomes
                // #$012C.
                switch (dtype) {
                    case DType.Char:
                    case DType.UChar:
                    case DType.Int:
                    case DType.UInt:
                    case DType.Pointer:
                    case DType.Enum:
                        code.Add(" ld@d #$" + ((short)val).ToString("X4"));
                        code.Add(" pshs d");
                        break;
                    case DType.Long:
                    case DType.ULong:
                        // Longs keep the low 32 bits through the int cast, so -2 prints as
                        // $FFFFFFFE, and the value goes to the stack as the D,X pair.
                        code.Add(" ld@e #$" + ((int)(long)val).ToString("X8"));
                        code.Add(" pshs d,x");
                        break;
                    case DType.Float:
                        // Setting isdouble records that floating-point code was emitted;
                        // GetFloatVaule first re-encodes the constant into the target layout,
                        // printed as eight hex digits.
                        isdouble = true;
                        string sf32 = GetFloatVaule(val, DType.Float).ToString("X8");
                        Debug.Assert(sf32.Length == 8);
                        code.Add(" ld@e #$" + sf32.Substring(0));
                        code.Add(" pshs d,x");
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        isdouble = true;
                        string sf64 = GetFloatVaule(val, DType.Double).ToString("X16");
                        Debug.Assert(sf64.Length == 16);
                        // The low eight hex digits are pushed first and the high eight second, so
                        // the high half ends on top of the stack at the lower address; for 1.0 the
                        // pushes are $00000000 and then $7F000000.
                        code.Add(" ld@e #$" + sf64.Substring(8));
                        code.Add(" pshs d,x");
                        code.Add(" ld@e #$" + sf64.Substring(0, 8));
                        code.Add(" pshs d,x");
                        break;
                    // Void, struct and union constants produce no code and return an empty list;
                    // any other kind is reported as an illegal data type at the current list line.
                    case DType.Void:
                    case DType.Struct:
                    case DType.Union:
                        break;
                    default:
                        throw new CException(string.Format(CMsg.IllegalDataType, dtype),
                                                            ErrorCode.デバッグ保守, List.Line);
                }

                return code;
            }
            
            /// <summary>
            /// exponent は 8 bit
            /// mantissa は float 23 bit、double 55 bit
            /// </summary>
            /// <returns>float/double のバイナリ</returns>
            ulong GetFloatVaule(double val, DType dtype)
            {
                ulong fval = 0;
                ulong mantissa;
                int exponent;
                // The sign is kept apart and only the magnitude is encoded, because the target
                // layout stores the sign bit between the exponent and the mantissa rather than at
                // the top.
                int sign = val < 0 ? 0x01 : 0x00;

                // Zero returns all bits clear without encoding; negative zero compares equal to 0,
                // so it takes this path too.
                if (val == 0) {
                    return fval;
                }

                switch (dtype) {
                    case DType.Float:
                        // Reads the IEEE single-precision bits of the magnitude; the byte cast of
                        // the shifted bits yields the 8-bit exponent, which keeps the same bias of
                        // 127 in the target layout.
                        fval = (ulong)BitConverter.ToInt32(BitConverter.GetBytes((float)Math.Abs(val)), 0);
                        exponent = (byte)((fval >> 23));
                        // http://ja.wikipedia.org/wiki/単精度浮動小数点数
                        // バイアス 127
                        exponent = exponent - 127 + 127;
                        mantissa = (fval & 0x7fffff);
                        // Packs the exponent into bits 31-24, the sign into bit 23 and the 23-bit
                        // mantissa below; -1.0f has IEEE bits 0x3F800000, exponent 127 and
                        // mantissa 0, so it becomes 0x7F800000, and 1.0f becomes 0x7F000000.
                        fval = (uint)(((ulong)exponent << (23 + 1)) |
                                      ((ulong)sign << 23) |
                                      mantissa);
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        fval = (ulong)BitConverter.ToInt64(BitConverter.GetBytes(Math.Abs(val)), 0);
                        // The 11-bit IEEE double exponent is rebiased from 1023 to 127 and cast to
                        // a byte, so only its low eight bits are kept.
                        exponent = (int)((fval >> 52));
                        // バイアス 1023
                        exponent = (byte)(exponent - 1023 + 127);
                        // The 52 mantissa bits are shifted left by three to fill a 55-bit field,
                        // leaving the three lowest bits zero.
                        mantissa = (fval & 0xfffffffffffff) << 3;
                        // Packs the exponent into bits 63-56, the sign into bit 55 and the
                        // mantissa below; 1.0, with IEEE bits 0x3FF0000000000000, gets exponent
                        // 127 and becomes 0x7F00000000000000.
                        fval = (((ulong)exponent << (55 + 1)) |
                                ((ulong)sign << 55) |
                                mantissa);
                        break;
                    default:
                        throw new CException(string.Format(CMsg.IllegalDataType, dtype),
                                                    ErrorCode.デバッグ保守, List.Line);
                }
                return fval;
            }

            /// <summary>
            /// 変数のコードを生成する
            /// </summary>
            public override List<string> GetVarCode(VarInfo var, bool left)
            {
                List<string> code = new List<string>();

                // A function name yields its address from its static label, pushed as a word
                // through X.
                if (var.IsFunction()) {
                    code.Add(string.Format(" lea@x {0}", var.StaticKey));
                    code.Add(" pshs x");

                    return code;
                }

                // Addresses, not values, are pushed for assignment targets, arrays and non-pointer
                // objects with a tag key such as structs. The address goes through Y when the base
                // type is long, float or double, and through X otherwise.
                if (left ||
                    var.IsArray() ||
                    (!var.IsPointer() && !var.Tagkey.Equals(string.Empty))) {    // ポインタおよび配列の場合

                    if (var.DataType == DType.Long || var.DataType == DType.ULong ||
                        var.DataType == DType.Float ||
                        var.DataType == DType.Double || var.DataType == DType.LDouble) {
                        code.Add(" lea@y " + GetVarOperand(var));
                        code.Add(" pshs y");
                    }
                    else {
                        code.Add(" lea@x " + GetVarOperand(var));
                        code.Add(" pshs x");
                    }

                    return code;
                }

                // ポインタの場合はOstypeに関係なく指定Byteをロードしてpush
                if (var.IsPointer()) {
                    // For a pointer variable the two-byte pointer itself is loaded and pushed; the
                    // pointed-to base type still decides between Y and X.
                    if (var.DataType == DType.Long || var.DataType == DType.ULong ||
                        var.DataType == DType.Float ||
                        var.DataType == DType.Double || var.DataType == DType.LDouble) {
                        code.Add(" ld@y " + GetVarOperand(var));
                        code.Add(" pshs y");
                    }
                    else {
                        code.Add(" ld@x " + GetVarOperand(var));
                        code.Add(" pshs x");
                    }

                    return code;
                }

                // Plain scalars are loaded by value and pushed in the same width that GetPushCode
                // and GetPullCode use for their type.
                switch (var.DataType) {
                    case DType.Char:
                    case DType.UChar:
                        // A char is pushed as a full D word, matching GetPushCode, which also
                        // pushes D for chars.
                        code.Add(" ld@ud " + GetVarOperand(var));
                        code.Add(" pshs d");
                        break;
                    case DType.Int:
                    case DType.UInt:
                    case DType.Enum:
                        code.Add(" ld@d " + GetVarOperand(var));
                        code.Add(" pshs d");
                        break;
                    case DType.Long:
                    case DType.ULong:
                    case DType.Float:
                        code.Add(" ld@e " + GetVarOperand(var));
                        code.Add(" pshs d,x");
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        // The double is read as two four-byte halves: the half at +4 is pushed
                        // first and then the half at the variable's own address, so the stack
                        // holds the eight bytes in memory order, as double constants do.
                        code.Add(" ld@e " + GetVarOperand(var, 4));
                        code.Add(" pshs d,x");
                        code.Add(" ld@e " + GetVarOperand(var));
                        code.Add(" pshs d,x");
                        break;
                    default:
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, var.Name),
                                                            ErrorCode.式不正);
                }

                return code;
            }

            /// <summary>
            /// メンバのコードを生成する
            /// </summary>
            public override List<string> GetMemberCode(VarInfo var, bool left)
            {
                List<string> code = new List<string>();

                // Works like GetVarCode, except that the enclosing object's address is already on
                // the stack; every branch pulls it first and addresses the member at Offset from
                // it.
                if (left ||
                    var.IsArray() ||
                    (!var.IsPointer() && !var.Tagkey.Equals(string.Empty))) {    // ポインタおよび配列の場合

                    if (var.DataType == DType.Long || var.DataType == DType.ULong ||
                        var.DataType == DType.Float ||
                        var.DataType == DType.Double || var.DataType == DType.LDouble) {
                        code.Add(" puls y");
                        // With a zero offset the pulled address is already the member's address,
                        // so no lea is emitted.
                        if (var.Offset > 0) {
                            code.Add(" lea@y @y+" + var.Offset.ToString());
                        }
                        code.Add(" pshs y");
                    }
                    else {
                        code.Add(" puls x");
                        if (var.Offset > 0) {
                            code.Add(" lea@x @x+" + var.Offset.ToString());
                        }
                        code.Add(" pshs x");
                    }

                    return code;
                }

                // ポインタの場合はOstypeに関係なく指定Byteをロードしてpush
                if (var.IsPointer()) {
                    if (var.DataType == DType.Long || var.DataType == DType.ULong ||
                        var.DataType == DType.Float ||
                        var.DataType == DType.Double || var.DataType == DType.LDouble) {
                        code.Add(" puls y");
                        // A pointer member is fetched from the base address plus Offset, and the
                        // fetched pointer replaces the base on the stack.
                        code.Add(" ld@y @y+" + var.Offset.ToString());
                        code.Add(" pshs y");
                    }
                    else {
                        code.Add(" puls x");
                        code.Add(" ld@x @x+" + var.Offset.ToString());
                        code.Add(" pshs x");
                    }

                    return code;
                }

                switch (var.DataType) {
                    case DType.Char:
                    case DType.UChar:
                        code.Add(" puls x");
                        code.Add(" ld@ud @x+" + var.Offset.ToString());
                        code.Add(" pshs d");
                        break;
                    case DType.Int:
                    case DType.UInt:
                    case DType.Enum:
                        code.Add(" puls x");
                        code.Add(" ld@d @x+" + var.Offset.ToString());
                        code.Add(" pshs d");
                        break;
                    case DType.Long:
                    case DType.ULong:
                    case DType.Float:
                        code.Add(" puls x");
                        code.Add(" ld@e @x+" + var.Offset.ToString());
                        code.Add(" pshs d,x");
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        // Doubles take the base in Y because the loads fill D and X; the pair at
                        // Offset+4 is pushed first, so Offset 2 reads @y+6 and then @y+2.
                        code.Add(" puls y");
                        code.Add(" ld@e @y+" + (var.Offset + 4).ToString());
                        code.Add(" pshs d,x");
                        code.Add(" ld@e @y+" + var.Offset.ToString());
                        code.Add(" pshs d,x");
                        break;
                    default:
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, var.Name),
                                                            ErrorCode.式不正);
                }

                return code;
            }

            /// <summary>
            /// ビットフィールドのコードを生成する
            /// </summary>
            public override List<string> GetBitFieldCode(BitInfo bit, bool left)
            {
                List<string> code = new List<string>();

                // As an assignment target, a bit field is represented by the address of its
                // containing byte, formed by adding Offset to the address on the stack.
                if (left) {
                    code.Add(" puls x");
                    if (bit.Offset > 0) {
                        code.Add(string.Format(" lea@x @x+{0}", bit.Offset));
                    }
                    code.Add(" pshs x");

                    return code;
                }

                // The value comes from one byte, shifted right BitStart times, masked and widened
                // to a word by clearing A; with BitStart 3 and BitMask 7 that gives three lsrb
                // then andb #7, yielding 0 to 7.
                code.Add(" puls x");
                code.Add(string.Format(" ld@b @x+{0}", bit.Offset));
                for (int i = 0; i < bit.BitStart; i++) {
                    code.Add(" lsrb");
                }
                code.Add(" andb #" + bit.BitMask.ToString());
                code.Add(" clra");
                code.Add(" pshs d");

                return code;
            }

            /// <summary>
            /// 変数へのオペランド "@u+nn" を返す。
            /// アドレスを相対値で扱うために使う。アセンブリ時に使用される。
            /// </summary>
            public override string GetVarOperand(VarInfo var)
            {
                // Forwards with an extra offset of zero.
                return GetVarOperand(var, 0);
            }

            /// <summary>
            /// 変数へのオペランド "@u+nn" を返す。
            /// アドレスを相対値で扱うために使う。アセンブリ時に使用される。
            /// </summary>
            public override string GetVarOperand(VarInfo var, int offset)
            {
                // Variables with a static label are addressed as the label plus the extra offset
                // only, without their Offset field; label L with extra offset 4 gives L+4.
                if (!var.StaticKey.Equals(string.Empty)) {
                    return var.StaticKey + "+" + offset.ToString();
                }

                // Other variables are frame-relative: the extra offset is added to the variable's
                // Offset to form the @u displacement.
                offset += var.Offset;

                // charの引数は+1する
                if (var.GetValueType() == DType.Char ||
                    var.GetValueType() == DType.UChar) {
                    if (var.Argument) {
                        offset += 1;
                    }
                }

                return "@u+" + offset.ToString();
            }
            #endregion

            #region 組み込み関数
            //
            //  組み込み関数
            //

            /// <summary>
            /// 文字列のコードを生成する
            /// </summary>
            public override List<string> GetStringCode(TokenTree exp)
            {
                List<string> code = new List<string>();

                string label;
                // Identical literal texts share one label. A new text takes the current labelno,
                // printed as six digits after _s, and only then does the counter advance.
                if (!StringTable.TryGetValue(exp.Text, out label)) {
                    label = "_s" + (labelno++).ToString("d6");
                    StringTable.Add(exp.Text, label);
                }

                // The literal's address is formed relative to the program counter and pushed as a
                // word.
                code.Add(string.Format(" leax {0},pcr", label));
                code.Add(" pshs x");

                return code;
            }

            /// <summary>
            /// Pushコードを作成
            /// </summary>
            public override List<string> GetPushCode(DType dtype)
            {
                List<string> code = new List<string>();

                // Stack width by type: one word for char, int, pointer, enum, struct and union, a
                // D,X pair for four-byte values, and a runtime routine for doubles; void emits
                // nothing.
                switch (dtype) {
                    case DType.Char:
                    case DType.UChar:
                    case DType.Int:
                    case DType.UInt:
                    case DType.Pointer:
                    case DType.Struct:
                    case DType.Union:
                    case DType.Enum:
                        code.Add(" pshs d");
                        break;
                    case DType.Long:
                    case DType.ULong:
                    case DType.Float:
                        code.Add(" pshs d,x");
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        code.Add(" lbsr _PSHF64");
                        break;
                    case DType.Void:
                        break;
                    default:
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, Text), ErrorCode.式不正);
                }

                return code;
            }

            /// <summary>
            /// Pullコードを作成
            /// </summary>
            public override List<string> GetPullCode(DType dtype)
            {
                List<string> code = new List<string>();

                // Mirrors GetPushCode, so each type is pulled back in the same width in which it
                // was pushed.
                switch (dtype) {
                    case DType.Char:
                    case DType.UChar:
                    case DType.Int:
                    case DType.UInt:
                    case DType.Pointer:
                    case DType.Struct:
                    case DType.Union:
                    case DType.Enum:
                        code.Add(" puls d");
                        break;
                    case DType.Long:
                    case DType.ULong:
                    case DType.Float:
                        code.Add(" puls d,x");
                        break;
                    case DType.Double:
                    case DType.LDouble:
                        code.Add(" lbsr _PULF64");
                        break;
                    case DType.Void:
                        break;
                    default:
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, Text), ErrorCode.式不正);
                }

                return code;
            }
            #endregion

            #region 型変換のキャスト
            /// <summary>
            /// Rewrites the value on top of the stack from the source type to the target type by
            /// pulling, converting and pushing it back. The checks are separate ifs, and pairs no
            /// branch names, such as int to unsigned int or char to unsigned char, return an empty
            /// list.
            /// </summary>
            public override List<string> GetCastCode(CalcObj val, CalcObj toval)
            {
                List<string> code = new List<string>();

                // Both types come from GetValueType, so arrays, pointers and functions all arrive
                // here as Pointer.
                DType dtype = val.GetValueType();
                DType totype = toval.GetValueType();

                // char --> int
                if (dtype == DType.Char &&
                    (totype == DType.Int || totype == DType.UInt || totype == DType.Pointer || totype == DType.Enum)) {
                    // For char to int only B holds the value, and sex fills A from the sign of B.
                    code.Add(" puls d");
                    code.Add(" sex");             // 2008/07/02 符号拡張 
                    code.Add(" pshs d");
                }

                // char --> long
                if (dtype == DType.Char && (totype == DType.Long || totype == DType.ULong)) {
                    // Char to long first widens B to a 16-bit word, then calls _SEX32 on D before
                    // pushing the D,X pair.
                    code.Add(" puls d");
                    code.Add(" sex");             // 2008/07/02 符号拡張
                    code.Add(" lbsr _SEX32");
                    code.Add(" pshs d,x");
                }

                // unsigned char, unsigned int, pointer --> long
                if (dtype == DType.UChar || dtype == DType.UInt || dtype == DType.Pointer) {
                    if (totype == DType.Long || totype == DType.ULong) {
                        // Unsigned sources are zero-extended: exg leaves the value in X and zero
                        // in D, so after pshs d,x the zero word is the high half on top of the
                        // stack.
                        code.Add(" puls d");
                        code.Add(" ldx #$0000");
                        code.Add(" exg d,x");
                        code.Add(" pshs d,x");
                    }
                }

                // int --> char
                if (dtype == DType.Int || dtype == DType.UInt || dtype == DType.Pointer || dtype == DType.Enum) {
                    if (totype == DType.Char || totype == DType.UChar) {
                        // Narrowing to char keeps only B and clears A, so the char still travels
                        // as a word.
                        code.Add(" puls d");
                        code.Add(" clra");
                        code.Add(" pshs d");
                    }
                }

                // pointer -> int
                if (dtype == DType.Pointer) {
                    if (totype == DType.Int || totype == DType.UInt || totype == DType.Enum) {
                        code.Add(" puls d");          // 何もしない
                        code.Add(" pshs d");
                    }
                }

                // int -> pointer
                if (dtype == DType.Int || dtype == DType.UInt || dtype == DType.Enum) {
                    if (totype == DType.Pointer) {
                        code.Add(" puls x");          // 何もしない
                        code.Add(" pshs x");
                    }
                }

                // int -> long
                if (dtype == DType.Int || dtype == DType.Enum) {
                    if (totype == DType.Long || totype == DType.ULong) {
                        code.Add(" puls d");
                        code.Add(" lbsr _SEX32");
                        code.Add(" pshs d,x");
                    }
                }

                // long --> char
                if (dtype == DType.Long || dtype == DType.ULong) {
                    if (totype == DType.Char || totype == DType.UChar) {
                        // Long to char keeps the low word, which was pulled into X, and drops the
                        // high word pulled into D.
                        code.Add(" puls d,x");
                        code.Add(" tfr x,d");
                        code.Add(" clra");
                        code.Add(" pshs d");
                    }
                }

                // long --> int
                if (dtype == DType.Long || dtype == DType.ULong) {
                    if (totype == DType.Int || totype == DType.UInt || totype == DType.Pointer || totype == DType.Enum) {
                        code.Add(" puls d,x");
                        code.Add(" tfr x,d");
                        code.Add(" pshs d");
                    }
                }

                // unsigned long, unsigned int, unsigned char, pointer --> float/double/long double
                if (dtype == DType.ULong || dtype == DType.UInt || dtype == DType.Pointer || dtype == DType.UChar) {
                    if (totype == DType.Float || totype == DType.Double || totype == DType.LDouble) {
                        isdouble = true;
                        // Unsigned char and int are widened to a 32-bit pair with a zero high word
                        // before the unsigned conversion routine; unsigned long and pointer
                        // sources go to the routine as they are.
                        if (dtype == DType.UChar || dtype == DType.UInt) {
                            code.Add(" puls x");
                            code.Add(" clra");
                            code.Add(" clrb");
                            code.Add(" pshs d,x");
                        }
                        code.Add(" lbsr " + ((totype == DType.Float) ? "_UL2F32" : "_UL2F64"));
                    }
                }

                // long/int/char/enum --> float/double/long double
                if (dtype == DType.Long || dtype == DType.Int || dtype == DType.Char || dtype == DType.Enum) {
                    if (totype == DType.Float || totype == DType.Double || totype == DType.LDouble) {
                        isdouble = true;

                        // A char is first sign-extended to a word, then char, int and enum words
                        // are sign-extended to 32 bits, so these sources reach the conversion
                        // routine as a signed long.
                        if (dtype == DType.Char) {
                            code.Add(" puls d");
                            code.Add(" sex");
                            code.Add(" pshs d");
                        }

                        if (dtype == DType.Char || dtype == DType.Int || dtype == DType.Enum) {
                            code.Add(" puls d");
                            code.Add(" lbsr _SEX32");
                            code.Add(" pshs d,x");
                        }

                        code.Add(" lbsr " + ((totype == DType.Float) ? "_L2F32" : "_L2F64"));
                    }
                }

                // float/double/long double --> char/int/long
                if (dtype == DType.Float || dtype == DType.Double || dtype == DType.LDouble) {
                    if (toval.IsInteger()) {
                        isdouble = true;
                        // The floating value is first converted to a long; narrower targets then
                        // keep the low word, and char targets also clear A.
                        code.Add(" lbsr " + ((dtype == DType.Float) ? "_F322L" : "_F642L"));
                        if (totype != DType.Long && totype != DType.ULong) {
                            code.Add(" puls d,x");
                            code.Add(" tfr x,d");
                            if (totype == DType.Char || totype == DType.UChar) {
                                code.Add(" clra");
                            }
                            code.Add(" pshs d");
                        }
                    }
                }

                // double <--> float
                if (dtype == DType.Float) {
                    if (totype == DType.Double || totype == DType.LDouble) {
                        isdouble = true;
                        code.Add(" lbsr _F32TO64");
                    }
                }

                if (dtype == DType.Double || dtype == DType.LDouble) {
                    if (totype == DType.Float) {
                        isdouble = true;
                        code.Add(" lbsr _F64TO32");
                    }
                }

                return code;
            }
            #endregion

            #region returnのコード
            /// <summary>
            /// returnのコードを生成する
            /// </summary>
            public override List<string> GetReturnCode(CalcObj val)
            {
                List<string> code = new List<string>();

                // Struct and union results are handed to _TRNX2Y with Y pointing at _STWK and D
                // holding the byte count from StructTable, so the tag key must be registered
                // there; other types emit no code.
                if (val.GetValueType() == DType.Struct || val.GetValueType() == DType.Union) {
                    code.Add(" leay _STWK,pcr");
                    code.Add(" ldd #" + StructTable[val.Tagkey].Bytes.ToString());
                    code.Add(" lbsr _TRNX2Y");
                }

                return code;
            }
            #endregion
        }
    }
}
