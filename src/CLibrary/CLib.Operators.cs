/*
 * Type-checks and converts the operands of C operators during expression evaluation, then hands
 * them to the code generator. Each Exp method evaluates its child nodes through the supplied calc
 * delegate or CalcVarExp. A matching Cast method (or inline checks) then throws CException for
 * hard errors, records warnings through ErrAdd, and brings operands to a common DType. The
 * operands are then passed by reference to the matching Code.Add method. Operands are often
 * swapped before code generation, so val1 may hold the source's right-hand operand. Many handlers
 * store a computed constant in the left operand and return it through FoldConst.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CLibrary
{
    public partial class CLib
    {
        //算術演算のキャスト
        private void CastArithmetic(ref CalcObj val1, ref CalcObj val2, Token op)
        {
            // Checks run in a fixed order so the first matching rule picks the message: structs,
            // then functions and function pointers, then pointers with operators other than + and
            // -, then pointer pairs.
            if (val1.IsStruct() || val2.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, op.Text),
                    ErrorCode.式不正, op.Line);

            if (val1.IsFunction() || val2.IsFunction()
                || val1.IsFuncPointer() || val2.IsFuncPointer())
                throw new CException(String.Format(CMsg.InvalidFunction, op.Text),
                    ErrorCode.式不正, op.Line);

            // Pointers and arrays only take part in + and -, so for example p * 2 stops here with
            // InvalidPointer.
            if ((val1.IsPointerOrArray() || val2.IsPointerOrArray())
                && !(op.Text.Equals("+") || op.Text.Equals("-")))
                throw new CException(String.Format(CMsg.InvalidPointer, op.Text),
                    ErrorCode.式不正, op.Line);

            // Pointer minus pointer returns before any casting, so both operands keep their
            // pointer types for the code generator; pointer plus pointer is rejected.
            if (val1.IsPointerOrArray() && val2.IsPointerOrArray())
            {
                //ポインタ同士の演算はマイナスのみ
                if (!op.Text.Equals("-"))
                    throw new CException(String.Format(CMsg.InvalidEachPointers, op.Text),
                        ErrorCode.式不正, op.Line);
                return;
            }

            // An integer minus a pointer, such as 1 - p, is rejected; the reverse order p - 1
            // continues and is handled as pointer and integer below.
            if (!val1.IsPointerOrArray() && val2.IsPointerOrArray()
                && op.Text.Equals("-"))
                throw new CException(CMsg.InvalidSubAnyPointer,
                    ErrorCode.式不正, op.Line);

            // Void checks come after the pointer-pair return and report at the offending operand's
            // own line rather than the operator's.
            if (val1.GetValueType() == DType.Void)
                throw new CException(String.Format(CMsg.InvalidVoid, op.Text),
                    ErrorCode.式不正, val1.Line);

            if (val2.GetValueType() == DType.Void)
                throw new CException(String.Format(CMsg.InvalidVoid, op.Text),
                    ErrorCode.式不正, val2.Line);

            // Only the commutative operators + and * are reordered: a constant left with a
            // variable right is swapped, so 2 * x becomes x * 2, and otherwise a Var left with a
            // non-constant Val right is swapped.
            if ((op.Text.Equals("+") || op.Text.Equals("*")))
            {
                //定数式＋変数式は逆に
                if (val1.ExpType.Equals(Type.ConstExp) && val2.ExpType.Equals(Type.VarExp))
                    SwapVal(ref val1, ref val2);
                //左値は右に
                else
                    if (val1.Type.Equals(Type.Var) && val2.Type.Equals(Type.Val)
                        && !val2.ExpType.Equals(Type.ConstExp))
                        SwapVal(ref val1, ref val2);
            }

            //ポインタは左に
            if (op.Text.Equals("+") && !val1.IsPointerOrArray() && val2.IsPointerOrArray())
                SwapVal(ref val1, ref val2);

            //ポインタ＋整数
            if (val1.IsPointerOrArray())
            {
                // Reached for p + n, p - n and, after the swap above, n + p; the integer side is
                // retyped and converted to Int while the pointer keeps its type, and the
                // common-type step below is skipped.
                val2.DataType = DType.Int;
                val2.CastVal(DType.Int);
                return;
            }

            // The common type is the operand DType with the larger enum value, so the enum's
            // declaration order acts as the conversion rank; both operands are converted to it and
            // relabelled with it.
            DType type = val1.DataType >= val2.DataType ? val1.DataType : val2.DataType;

            val1.CastVal(type);
            val2.CastVal(type);
            val1.DataType = val2.DataType = type;
        }

        /// <summary>
        /// Exchanges the two caller variables through ref, so callers see the operands in the
        /// opposite order afterwards.
        /// </summary>
        private void SwapVal(ref CalcObj val1, ref CalcObj val2)
        {
            CalcObj v = val1;
            val1 = val2;
            val2 = v;
        }

        private CalcObj ExpShift(TokenTree exp, CalcExp calc)
        {
            // Operands are evaluated left then right, and both then take the operator's line so
            // later messages point at the shift.
            CalcObj val1 = calc(exp.Node[0]);
            CalcObj val2 = calc(exp.Node[1]);
            val1.Line = val2.Line = exp.Line;

            // Both shift operands must be simple integers; pointers, structs and floating types
            // are rejected with IllegalType.
            if (!val1.IsSimple() || !val1.IsInteger())
                throw new CException(string.Format(CMsg.IllegalType, val1.GetString()),
                    ErrorCode.式不正);

            if (!val2.IsSimple() || !val2.IsInteger())
                throw new CException(string.Format(CMsg.IllegalType, val2.GetString()),
                    ErrorCode.式不正);

            val1.Type = Type.Val;
            // Char and unsigned char results are promoted to Int; wider integer types keep their
            // own DType.
            val1.DataType = (val1.DataType.Equals(DType.Char)
                || val1.DataType.Equals(DType.UChar) ? DType.Int : val1.DataType);
            // The value is computed on int-converted operands, e.g. 3 << 2 stores 12 and 20 >> 2
            // stores 5.
            val1.Value = exp.Text.Equals("<<") ?
                (int)val1.Value << (int)val2.Value
                : (int)val1.Value >> (int)val2.Value;
            // The result is a constant right value only when both sides were ConstExp; any
            // variable operand makes it a plain right value.
            val1.ExpType = val1.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ?
                Type.ConstExp | Type.RightValue : Type.Val | Type.RightValue;

            // The shift count is converted to Int regardless of the left operand's type, and this
            // happens before AddShiftCode sees it.
            val2.CastVal(DType.Int);

            Code.AddShiftCode(ref val1, ref val2, exp.Text);
            return val1.FoldConst();
        }

        //比較演算
        private CalcObj ExpCompare(TokenTree exp, CalcExp calc)
        {
            // Operands may be swapped and the operator text flipped inside CastCompare, which
            // receives exp.Token by reference.
            CalcObj val1 = calc(exp.Node[0]);
            CalcObj val2 = calc(exp.Node[1]);
            CastCompare(ref val1, ref val2, ref exp.Token);

            // Tagkey is cleared so a tag carried by a pointer operand does not stay on the
            // comparison result.
            val1.Type = Type.Val;
            val1.Tagkey = "";
            val1.Line = val2.Line = exp.Line;

            // GetCompareFunc runs as an argument, so it has stored the 1 or 0 result into
            // val1.Value and chosen the branch mnemonic before AddCompareCode runs.
            Code.AddCompareCode(ref val1, ref val2, GetCompareFunc(ref val1, val2, exp.Text));

            return val1.FoldConst();
        }

        private string GetCompareFunc(ref CalcObj val, CalcObj val2, String op)
        {
            // Types in this list use the _bgt/_blt/_bge/_ble family and compare the values
            // directly. Every other type compares the values truncated to long and uses
            // _bhi/_blo/_bhs/_bls.
            DType type = val.GetValueType();
            // Signedness is read from the left operand only; CastCompare has already given both
            // operands one type, so the choice covers the pair.
            bool isSigned = type.Equals(DType.Char)
                || type.Equals(DType.Int) || type.Equals(DType.Enum)
                || type.Equals(DType.Long) || type.Equals(DType.Float)
                || type.Equals(DType.Double) || type.Equals(DType.LDouble);

            switch (op)
            {
                case "==":
                    // Each case stores the comparison result into val.Value as 1 or 0 and returns
                    // the same mnemonic whichever way it came out, e.g. 3 == 3 sets Value to 1 and
                    // returns _beq.
                    return (val.Value = val.Value == val2.Value ? 1 : 0) == 0 ?
                        "_beq" : "_beq"; //キャスト阻止

                case "!=":
                    return (val.Value = val.Value != val2.Value ? 1 : 0) == 0 ?
                        "_bne" : "_bne"; //キャスト阻止

                case ">":
                    if (isSigned)
                        return (val.Value = val.Value > val2.Value ? 1 : 0) == 0 ? "_bgt" : "_bgt";

                    // For types outside the list, such as UChar, 200 > 100 sets Value to 1 and
                    // returns _bhi.
                    return (val.Value = (long)val.Value > (long)val2.Value ? 1 : 0) == 0 ?
                        "_bhi" : "_bhi";

                case "<":
                    if (isSigned)
                        return (val.Value = val.Value < val2.Value ? 1 : 0) == 0 ? "_blt" : "_blt";

                    return (val.Value = (long)val.Value < (long)val2.Value ? 1 : 0) == 0 ?
                        "_blo" : "_blo";

                case ">=":
                    if (isSigned)
                        return (val.Value = val.Value >= val2.Value ? 1 : 0) == 0 ? "_bge" : "_bge";

                    return (val.Value = (long)val.Value >= (long)val2.Value ? 1 : 0) == 0 ?
                        "_bhs" : "_bhs";

                case "<=":
                    if (isSigned)
                        return (val.Value = val.Value <= val2.Value ? 1 : 0) == 0 ? "_ble" : "_ble";

                    return (val.Value = (long)val.Value <= (long)val2.Value ? 1 : 0) == 0 ?
                        "_bls" : "_bls";

                default:
                    // Any other operator text reaching this point is reported as an expression
                    // syntax error.
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, val.Text),
                        ErrorCode.式不正);
            }
        }

        private void CastCompare(ref CalcObj val1, ref CalcObj val2, ref Token op)
        {
            if (val1.IsStruct() || val2.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, op.Text),
                    ErrorCode.式不正);

            // Void operands are rejected unless they are pointers, so void pointers may still be
            // compared.
            if ((val1.DataType == DType.Void && !val1.IsPointer())
                || (val2.DataType == DType.Void && !val2.IsPointer()))
                throw new CException(String.Format(CMsg.InvalidVoid, op.Text),
                    ErrorCode.式不正);

            // Pointer comparisons with mismatched types only warn at level 2; the message's "<-"
            // marker is replaced with the actual operator text.
            if (val1.IsPointerOrArray() || val2.IsPointerOrArray())
                if (!val1.Compare(val2))
                    ErrAdd(op.Line, ErrorCode.データ型不正, WARNING, WarningLevel2,
                        String.Format(CMsg.PointerUnmatch, val1.GetString(), val2.GetString())
                            .Replace("<-", op.Text));

            //比較の並び替え
            if (val1.ExpType == Type.ConstExp && val2.ExpType == Type.VarExp)
            {
                CalcObj tmp1 = val1;
                val1 = val2;
                val2 = tmp1;

                // After the swap, < and > are exchanged to keep the meaning: 3 < x becomes x > 3
                // and 5 >= y becomes y <= 5, while == and != stay unchanged.
                op.Text = op.Text.Contains("<") ? op.Text.Replace("<", ">")
                    : op.Text.Contains(">") ? op.Text.Replace(">", "<") : op.Text;
            }

            // Unlike the arithmetic cast, the common type here is chosen with GetValueType; the
            // larger enum value still wins.
            DType type = val1.GetValueType() >= val2.GetValueType() ?
                (val1.GetValueType()) : (val2.GetValueType());

            val1.CastVal(type);
            val2.CastVal(type);
            val1.DataType = val2.DataType = type;
        }

        //ビット演算
        private CalcObj ExpBit(TokenTree exp, CalcExp calc)
        {
            CalcObj val1 = calc(exp.Node[0]);
            CalcObj val2 = calc(exp.Node[1]);
            // CastBit may swap the operands, and only afterwards do they receive the operator's
            // line.
            CastBit(ref val1, ref val2, exp.Token);
            val1.Line = val2.Line = exp.Line;

            val1.Type = Type.Val;
            // Char-sized results are promoted to Int as with shifts; no constant value is computed
            // here, unlike ExpShift and ExpLogical.
            val1.DataType = (val1.DataType.Equals(DType.Char)
                || val1.DataType.Equals(DType.UChar) ? DType.Int : val1.DataType);

            val1.ExpType = val1.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ?
                Type.ConstExp | Type.RightValue : Type.Val | Type.RightValue;

            Code.AddBitCode(ref val1, ref val2, exp.Text);
            return val1.FoldConst();
        }

        private void CastBit(ref CalcObj val1, ref CalcObj val2, Token op)
        {
            // Both operands must be simple integers, so & | ^ on pointers, structs or floating
            // values is rejected.
            if (!val1.IsSimple() || !val1.IsInteger())
                throw new CException(string.Format(CMsg.IllegalType, val1.GetString()),
                    ErrorCode.式不正);

            if (!val2.IsSimple() || !val2.IsInteger())
                throw new CException(string.Format(CMsg.IllegalType, val2.GetString()),
                    ErrorCode.式不正);

            //ビット演算の並び替え(連想法則)
            if (val1.ExpType == Type.ConstExp && val2.ExpType == Type.VarExp)
            {
                // Bitwise operators are commutative, so a constant left and a variable right are
                // exchanged without changing the operator text.
                CalcObj tmp1 = val1;
                val1 = val2;
                val2 = tmp1;
            }

            // The same larger-enum-value rule picks the common type, and both operands are
            // converted and relabelled with it.
            DType type = val1.DataType >= val2.DataType ? val1.DataType : val2.DataType;

            val1.CastVal(type);
            val2.CastVal(type);
            val1.DataType = val2.DataType = type;
        }

        //論理演算
        private CalcObj ExpLogical(TokenTree exp, CalcExp calc)
        {
            CalcObj val1 = calc(exp.Node[0]);
            CalcObj val2 = calc(exp.Node[1]);
            val1.Line = val2.Line = exp.Line;

            // Structs and void operands cannot be tested for truth; pointers and other scalars
            // pass.
            if (val1.IsStruct() || val2.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, exp.Text),
                    ErrorCode.式不正);

            if (val1.IsVoid() || val2.IsVoid())
                throw new CException(String.Format(CMsg.InvalidVoid, exp.Text),
                    ErrorCode.式不正);

            // Code is generated from the original operands before val1's fields are overwritten
            // below.
            Code.AddLogicalCode(ref val1, ref val2, exp.Text);

            val1.Type = Type.Val;
            val1.DataType = DType.Int;
            // The value follows C truth rules, e.g. 5 && 0 gives 0 and 0 || 7 gives 1.
            bool val = exp.Text.Equals("&&") ?
                val1.Value != 0 && val2.Value != 0 : val1.Value != 0 || val2.Value != 0;
            val1.Value = val ? 1 : 0;
            // Const, Omit, Structure and Param are reset so a pointer or function-pointer operand
            // still yields a plain int result.
            val1.Const = false;
            val1.Omit = false;
            val1.Structure = new TokenList();
            val1.Param = new Dictionary<string, Symbol>();
            val1.ExpType = val1.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ?
                Type.ConstExp | Type.RightValue : Type.Val | Type.RightValue;

            return val1.FoldConst();
        }

        //条件演算
        private CalcObj ExpIf(TokenTree exp, CalcExp calc)
        {
            // The condition and both branches are all evaluated before any code is generated, and
            // AddIfCode receives all three.
            CalcObj val = calc(exp.Node[0]);
            CalcObj val1 = calc(exp.Node[1]);
            CalcObj val2 = calc(exp.Node[2]);
            CastIf(val, ref val1, ref val2, exp.Token);
            val1.Line = val2.Line = val.Line = exp.Line;

            Code.AddIfCode(ref val, ref val1, ref val2);

            val.Type = Type.Val;
            // The result takes val1's type details, which CastIf has made agree with val2; a void
            // branch makes the whole result void.
            val.DataType = val1.GetValueType() == DType.Void
                || val2.GetValueType() == DType.Void ? DType.Void : val1.DataType;
            // The constant value follows the condition, e.g. 1 ? 4 : 9 stores 4 and 0 ? 4 : 9
            // stores 9.
            val.Value = val.Value != 0 ? val1.Value : val2.Value;
            val.Const = val1.Const;
            val.Omit = val1.Omit;
            val.Structure = val1.Structure;
            val.Param = val1.Param;
            // The result is constant only when the condition and both branches are all ConstExp.
            val.ExpType = val.ExpType == Type.ConstExp && val1.ExpType == Type.ConstExp
                && val2.ExpType == Type.ConstExp ?
                Type.ConstExp | Type.RightValue : Type.Val | Type.RightValue;
            return val.FoldConst();
        }

        private void CastIf(CalcObj val, ref CalcObj val1, ref CalcObj val2, Token op)
        {
            // The condition must be a scalar: void and struct conditions are rejected, while
            // pointers are accepted.
            if (val.IsVoid())
                throw new CException(String.Format(CMsg.InvalidVoid, op.Text),
                    ErrorCode.式不正);

            if (val.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, op.Text),
                    ErrorCode.式不正);

            //もし構造体、ポインタ、配列ならば
            if (!val1.IsSimple() || !val2.IsSimple()
                || val1.IsStruct() || val2.IsStruct())
            {
                //厳密な比較
                if (!val1.Equals(val2))
                    throw new CException(String.Format(CMsg.IfValueUnmatch,
                        val1.GetString(), val2.GetString()), ErrorCode.データ型不正);
                // Non-simple or struct branches that match exactly are kept as they are, without
                // any conversion.
                return;
            }

            // A void branch skips conversion entirely, so the other branch keeps its own type.
            if (val1.DataType.Equals(DType.Void) || val2.DataType.Equals(DType.Void))
                return;

            // Two simple non-void branches are brought to the larger-enum-value DType, as in
            // arithmetic.
            DType type = val1.DataType >= val2.DataType ? (val1.DataType) : (val2.DataType);

            val1.CastVal(type);
            val2.CastVal(type);
            val1.DataType = val2.DataType = type;
        }

        //代入
        private CalcObj ExpAssign(TokenTree exp)
        {
            // The left node is checked before evaluation: an unknown identifier is reported as
            // undefined, and only nodes typed Var, FuncPtr, Pointer or StructRef are accepted as
            // assignable.
            TokenTree node = exp.Node[0];

            //左辺値のチェック(アドレス式は調べない)
            if (node.Type == Type.Unknown)
                throw new CException(string.Format(CMsg.UndefId, node.Text),
                    ErrorCode.式不正, exp.Node[0].Line);
            
            if (node.Type != Type.Var && node.Type != Type.FuncPtr
                && node.Type != Type.Pointer && node.Type != Type.StructRef)
                throw new CException(string.Format(CMsg.NotLeftValue, exp.Text),
                    ErrorCode.式不正, exp.Node[0].Line);
            
            // Both sides are evaluated with CalcVarExp rather than a calc delegate.
            CalcObj val1 = CalcVarExp(node);
            CalcObj val2 = CalcVarExp(exp.Node[1]);
            // CastAssign receives val1 by value, so only val2 is converted to fit the target.
            CastAssign(val1, ref val2, exp.Token);

            Code.AddAssignCode(ref val1, ref val2);

            // The result is marked a non-constant value expression, so an assignment is never
            // folded into a constant.
            val1.Type = Type.Val;
            val1.ExpType = Type.VarExp;
            val1.Line = val2.Line = exp.Line;

            return val1;
        }

        //代入の型チェック
        private void CastAssign(CalcObj val1, ref CalcObj val2, Token op)
        {
            // An array cannot be assigned as a whole.
            if (val1.IsArray())
                throw new CException(String.Format(CMsg.NotLeftValue, op.Text),
                    ErrorCode.式不正, val1.Line);

            // Const forbids assignment to non-pointers; a pointer is rejected only when its first
            // Structure entry is *const.
            if (val1.Const && !val1.IsPointer())
                throw new CException(String.Format(CMsg.ChangeConstValue, val1.Text),
                    ErrorCode.式不正, val1.Line);

            if (val1.IsPointer() && val1.Structure[0].Text.Equals("*const"))
                throw new CException(String.Format(CMsg.ChangeConstValue, val1.Text),
                    ErrorCode.式不正, val1.Line);

            // Copying a const pointer into a non-const pointer is allowed with a level 3 warning.
            if (val1.IsPointer() && !val1.Const && val2.Const)
                ErrAdd(val1.Line, ErrorCode.式不正, WARNING, WarningLevel3,
                    String.Format(CMsg.CopyConstPointer, val2.Text));

            // A struct that has a const member cannot be assigned; StructTable is indexed directly
            // by val1.Tagkey here.
            if (val1.IsStruct() && StructTable[val1.Tagkey].HasConst)
                throw new CException(String.Format(CMsg.ChangeConstValue, val1.Text),
                    ErrorCode.式不正, val1.Line);

            // When either side is a struct, both must carry the same Tagkey.
            if ((val1.IsStruct() || val2.IsStruct())
                && !val1.Tagkey.Equals(val2.Tagkey))
                throw new CException(String.Format(CMsg.StructUnmatch, val1.GetString(), val2.GetString()),
                    ErrorCode.データ型不正, val1.Line);

            //その他の場合、変数はポインタと関数ポインタのみ
            if (!val1.IsSimple() || !val2.IsSimple())
                if (!val1.Compare(val2))
                {
                    // The message is chosen by the target: function-pointer mismatches and other
                    // pointer mismatches are worded differently, but both only warn.
                    String msg = String.Format(val1.IsFuncPointer() ?
                            CMsg.FunctionUnmatch : CMsg.PointerUnmatch,
                        val1.GetString(), val2.GetString());
                    ErrAdd(op.Line, ErrorCode.データ型不正, WARNING, WarningLevel2, msg);
                }

            //ポインタ代入は比較でやってるのでここで
            if (val2.IsSimple() && val2.DataType.Equals(DType.Void))
                throw new CException(String.Format(CMsg.InvalidVoid, op.Text),
                    ErrorCode.式不正, val2.Line);

            // Finally the right operand is converted to the target's full type information.
            val2.CastVal(val1);
        }

        //間接参照
        private CalcObj ExpPointer(TokenTree exp, CalcExp calc)
        {
            CalcObj val = calc(exp.Node[0]);

            // Only pointers, arrays and functions can be dereferenced; a function comes back
            // unchanged, so *f acts as f.
            if (!val.IsPointerOrArray() && !val.IsFunction())
                throw new CException(string.Format(CMsg.NotPointer, val.Text),
                    ErrorCode.式不正);

            if (val.IsFunction())
                return val;

            // Shift removes one level of indirection from the operand's type.
            val.Shift();

            // If the result is still an array, as with *a for a two-dimensional a, no load code is
            // generated.
            if (val.IsArray())
            {
                val.Type = Type.Val;
                return val;
            }

            // In a left-hand context no load code is added here.
            if (exp.Left)
            {
                val.Type = Type.Val;
                return val;
            }

            // Otherwise load code is added and the result becomes a non-constant value expression.
            Code.AddPointerCode(ref val, exp);

            val.Type = Type.Val;
            val.ExpType = Type.VarExp;
            return val;
        }

        //アドレス
        private CalcObj ExpAndPointer(TokenTree exp, CalcExp calc)
        {
            CalcObj val = calc(exp.Node[0]);

            // Bit fields have no address.
            if (val.Type == Type.Bit)
                throw new CException(string.Format(CMsg.InvalidBitOperation, exp.Text),
                    ErrorCode.式不正);

            // A value result is addressable only when its node is typed Pointer or StructRef, so
            // &(a + 1) fails.
            if (val.Type == Type.Val && !exp.Node[0].Type.Equals(Type.Pointer)
                && !exp.Node[0].Type.Equals(Type.StructRef))
                throw new CException(string.Format(CMsg.NotLeftValue, exp.Text),
                    ErrorCode.式不正);

            val.Type = Type.Val;

            // A function is returned as it is, so &f and f give the same result.
            if (val.IsFunction())
                return val;

            // ToPointer adds one level of indirection to the operand's type.
            return val.ToPointer();
        }

        //否定
        private CalcObj ExpNot(TokenTree exp, CalcExp calc)
        {
            CalcObj val = calc(exp.Node[0]);

            // Logical not rejects structs; bitwise not additionally requires a simple integer
            // operand.
            if (exp.Text.Equals("!") && val.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, exp.Text),
                    ErrorCode.式不正);

            if (exp.Text.Equals("~"))
                if (!val.IsSimple() || !val.IsInteger())
                    throw new CException(string.Format(CMsg.IllegalType, val.GetString()),
                        ErrorCode.式不正);

            // AddNotCode receives the operand unchanged; unlike ExpSign, no value or type is
            // adjusted here.
            Code.AddNotCode(ref val, exp.Text);

            return val.FoldConst();
        }

        //符号反転
        private CalcObj ExpSign(TokenTree exp, CalcExp calc)
        {
            CalcObj val = calc(exp.Node[0]);

            // Unary signs need a simple, non-struct, non-void operand.
            if (!val.IsSimple() || val.IsStruct() || val.DataType.Equals(DType.Void))
                throw new CException(String.Format(CMsg.IllegalType, val.GetString()),
                    ErrorCode.式不正);

            val.Type = Type.Val;
            // Char and unsigned char are promoted to Int, as in shifts and bitwise operations.
            val.DataType = (val.DataType.Equals(DType.Char)
                || val.DataType.Equals(DType.UChar) ? DType.Int : val.DataType);

            // Unary plus only promotes; unary minus negates the stored value, e.g. 5 becomes -5,
            // and emits negation code.
            if (exp.Text.Equals("-"))
            {
                val.Value *= -1;
                Code.AddSignCode(ref val);
            }
            return val.FoldConst();
        }

        //前・後置インクリメント・デクリメント
        private CalcObj ExpAutoIncDec(TokenTree exp)
        {
            TokenTree node = exp.Node[0];

            // The same assignable-node rule as assignment applies, but without the separate
            // undefined-identifier check.
            if (node.Type != Type.Var && node.Type != Type.FuncPtr
                && node.Type != Type.Pointer && node.Type != Type.StructRef)
                throw new CException(string.Format(CMsg.NotLeftValue, exp.Text),
                    ErrorCode.式不正);

            CalcObj val = CalcVarExp(node);

            // Arrays, const values and *const pointers cannot be incremented or decremented,
            // mirroring CastAssign.
            if (val.IsArray())
                throw new CException(string.Format(CMsg.NotLeftValue, exp.Text),
                    ErrorCode.式不正);

            if (val.Const && !val.IsPointer())
                throw new CException(String.Format(CMsg.ChangeConstValue, val.Text),
                    ErrorCode.式不正);

            if (val.IsPointer() && val.Structure[0].Text.Equals("*const"))
                throw new CException(String.Format(CMsg.ChangeConstValue, val.Text),
                    ErrorCode.式不正);

            // Structs cannot be incremented or decremented.
            if (val.IsStruct())
                throw new CException(String.Format(CMsg.InvalidStructOperation, exp.Text),
                    ErrorCode.式不正);

            // As with assignment, the result is a non-constant value expression and is not folded.
            val.Type = Type.Val;
            val.ExpType = Type.VarExp;

            Code.AddAutoIncDecCode(ref val, exp);
            return val;
        }

        //sizeof演算子
        private CalcObj ExpSizeof(TokenTree exp, CalcExp calc)
        {
            CalcObj val = calc(exp.Node[0]);
            // The size is read before validation, and the operand's generated code is discarded
            // when val is replaced below.
            int size = val.GetBytes();

            if (val.Type == Type.Bit)
                throw new CException(string.Format(CMsg.InvalidBitOperation, exp.Text),
                    ErrorCode.式不正);

            // A size of zero means an incomplete type unless the operand is void, which yields 0.
            if (size == 0 && !val.DataType.Equals(DType.Void))
                throw new CException(string.Format(CMsg.InvalidImcompleteType, val.Text, exp.Text),
                    ErrorCode.データ型不正);

            // The result is a fresh Int constant, such as 4 for a 4-byte operand, with Text
            // holding the same digits.
            val = new CalcObj();
            val.Type = Type.Val;
            val.Text = size.ToString();
            val.DataType = DType.Int;
            val.Value = size;
            val.ExpType = Type.ConstExp;
            val.Line = exp.Line;

            return val.FoldConst();
        }

        //型変換
        private CalcObj ExpCast(TokenTree exp, CalcExp calc)
        {
            TokenList l = new TokenList();
            // Every node except the last contributes a type-name token, and the last is the
            // operand; so (char *)p gives the tokens char and *, with p as the operand.
            for (int i = 0; i < exp.Node.Count - 1; i++)
                l.Add(exp.Node[i].Token);

            // ParseDataType and ParseId both take the token list by ref.
            DataStructure dst = ParseDataType(ref l);
            IdStructure id = ParseId(ref l, dst);

            // A storage class, a declarator name or a bit width is not allowed in a cast type.
            if (!dst.Class.Equals(""))
                throw new CException(string.Format(CMsg.InvalidClass, dst.Class),
                    ErrorCode.型変換不正, exp.Line);

            if (!id.Name.Equals(""))
                throw new CException(string.Format(CMsg.InvalidIdentifier, id.Name),
                    ErrorCode.型変換不正, exp.Line);

            if (id.Type == Type.Bit)
                throw new CException(string.Format(CMsg.InvalidBitOperation, "cast"),
                    ErrorCode.型変換不正, exp.Line);

            // The name is set to "_" before the VarInfo is built; Var declarators go through
            // Tran2Var and all others through Tran2FuncPtr.
            id.Name = "_";
            VarInfo info = id.Type == Type.Var ?
                Tran2Var(dst, id) : Tran2FuncPtr(dst, id);

            // The operand is evaluated only after the type has been parsed, so type-name errors
            // are reported first.
            CalcObj val = calc(exp.Node[exp.Node.Count - 1]);

            // After conversion, every type attribute of the target is copied, so the result has
            // exactly the cast type.
            val.CastVal(info);
            val.Type = Type.Val;

            val.DataType = info.DataType;
            val.Tagkey = info.Tagkey;
            val.Const = info.Const;
            val.Omit = info.Omit;
            val.Param = info.Param;
            val.Structure = info.Structure;

            return val;
        }

        //関数呼出し
        private CalcObj ExpFunctionCall(TokenTree exp)
        {
            // An undeclared callee is implicitly declared as a prototype returning Int with Omit
            // set, and a level 1 warning is recorded.
            if (exp.Node[0].Type == Type.Unknown)
            {
                exp.Node[0].Type = Type.Proto;
                VarInfo v = new VarInfo();
                v.Name = exp.Node[0].Text;
                v.StaticKey = GetStaticName(v.Name);
                v.Type = Type.Proto;
                v.DataType = DType.Int;
                v.Omit = true;
                v.Structure.Add("()", Type.Function, exp.Node[0].Line);
                Symbol sym = new Symbol(Type.Proto, v);
                IdTable.Root().Add(v.Name, sym);
                // At a nested scope the symbol is also added to the current table, as well as the
                // root table.
                if (IdTable.Level > 1)
                    IdTable.Add(v.Name, sym);
                ErrAdd(exp.Node[0].Line, ErrorCode.関数不正, WARNING, WarningLevel1,
                    String.Format(CMsg.UndefFuncCall, exp.Node[0].Text));
            }

            CalcObj val = CalcVarExp(exp.Node[0]);
            int pbytes = 0;
            // A function pointer is shifted once to reach the function; the second Shift removes
            // the function level, leaving val with the return type.
            if (val.IsPointer())
                val.Shift();
            if (!val.IsFunction())
                throw new CException(string.Format(CMsg.NotFunction, val.Text), ErrorCode.関数不正);

            val.Shift();
            // The argument count is checked only when Omit is false, so implicitly declared
            // functions never trigger this warning.
            if (!val.Omit && val.Param.Count != exp.Node.Count - 1)
                ErrAdd(exp.Line, ErrorCode.関数不正, WARNING, WarningLevel4,
                    String.Format(CMsg.ParamsUnmatch, val.Text));

            //順番に注意
            List<Symbol> prm = val.Param.Values.ToList();
            // Collects the argument push code passed to AddFuncCallCode; prm indexes follow the
            // order of Param's Values.
            List<String> pasm = new List<string>();
            // Arguments are evaluated and pushed from last to first. Node[0] is the callee, so
            // argument i pairs with parameter prm[i - 1].
            for (int i = exp.Node.Count - 1; i > 0; i--)
            {
                // For f(a, b), i = 2 evaluates b against prm[1] first, then i = 1 evaluates a
                // against prm[0].
                CalcObj p = CalcVarExp(exp.Node[i]);

                //引数と仮引数の突き合わせ
                if (prm.Count >= i)
                {
                    // A declared parameter requires matching struct tags; a const pointer passed
                    // to a non-const parameter, or a pointer mismatch, only warns.
                    VarInfo v = prm[i - 1].ToVar();

                    if (v.IsStruct() || p.IsStruct())
                        if (!v.Tagkey.Equals(p.Tagkey))
                            throw new CException(CMsg.StructUnmatch, ErrorCode.データ型不正);

                    if (p.IsPointer() && p.Const && !v.Const)
                        ErrAdd(exp.Line, ErrorCode.式不正, WARNING, WarningLevel3,
                            String.Format(CMsg.CopyConstPointer, p.Text));

                    if ((v.IsPointer() || p.IsPointerOrArray())
                        && !v.Compare(p))
                        ErrAdd(exp.Line, ErrorCode.データ型不正, WARNING, WarningLevel2,
                            String.Format(CMsg.PointerUnmatch, v.GetString(), p.GetString()));

                    // The argument is converted to the parameter type and then takes the
                    // parameter's full type details.
                    p.CastVal(v);
                    p.DataType = v.DataType;
                    p.Const = v.Const;
                    p.Omit = v.Omit;
                    p.Structure = v.Structure;
                    p.Param = v.Param;
                }
                else
                {
                    //不定
                    switch (p.GetValueType())
                    {
                        // Arguments without a matching parameter get default promotions: char
                        // becomes int, and float becomes double unless AsFloat is set; other types
                        // pass unchanged.
                        case DType.Char:
                            p.CastVal(DType.Int);
                            p.DataType = DType.Int;
                            break;
                        case DType.Float:
                            if (AsFloat)
                                break;
                            p.CastVal(DType.Double);
                            p.DataType = DType.Double;
                            break;
                    }
                }

                // Each argument's push code goes into pasm and its size is added to pbytes, both
                // of which are passed on for the whole call.
                Code.AddFuncCallPushCode(ref p, ref pasm, ref pbytes);
            }
            Code.AddFuncCallCode(ref val, ref pasm, pbytes);
            return val;
        }

        //構造体参照
        private CalcObj ExpStruct(TokenTree exp)
        {
            // The struct operand is evaluated with CalcVarExp, and the member name in Node[1] is
            // used only as text.
            CalcObj val = CalcVarExp(exp.Node[0]);

            //ポインタの参照
            if (exp.Text.Equals("->"))
            {
                // The -> operator requires a pointer or array and shifts one level to reach the
                // struct.
                if (!val.IsPointerOrArray())
                    throw new CException(String.Format(CMsg.NotPointer, val.Text), ErrorCode.データ型不正);
                val.Shift();
            }
            // Using . on a pointer that carries a struct tag is rejected as the wrong member
            // operator.
            if (exp.Text.Equals(".") && val.IsPointer() && !val.Tagkey.Equals(""))
                throw new CException(CMsg.IllegalMemOperator, ErrorCode.式不正);

            if (!val.IsStruct())
                throw new CException(String.Format(CMsg.NotStruct, val.Text), ErrorCode.データ型不正);

            StructInfo info;
            // A tag without an entry in StructTable is treated as an incomplete type.
            if (!StructTable.TryGetValue(val.Tagkey, out info))
                throw new CException(string.Format(CMsg.InvalidImcompleteType, val.Text, exp.Text),
                    ErrorCode.変数不正);

            // The message joins the operand, operator and member text, e.g. s.x.
            if (!info.Member.ContainsKey(exp.Node[1].Text))
                throw new CException(String.Format(CMsg.UndefMemberId,
                    exp.Node[0].Text + exp.Text + exp.Node[1].Text), ErrorCode.式不正);

            Type member = info.Member[exp.Node[1].Text].Type;

            switch (member)
            {
                // Ordinary and function-pointer members replace val's type details with the
                // member's, and the member's access code is appended to val.Asm according to
                // exp.Left.
                case Type.FuncPtr:
                case Type.Var:
                    VarInfo mem = info.Member[exp.Node[1].Text].ToVar();
                    val.Type = Type.Val;
                    val.Text = exp.Node[1].Text;
                    val.DataType = mem.DataType;
                    val.Tagkey = mem.Tagkey;
                    val.Const = mem.Const;
                    val.Omit = mem.Omit;
                    val.Param = mem.Param;
                    val.ExpType = Type.VarExp;

                    val.Structure = mem.Structure;
                    val.Line = exp.Line;

                    val.Asm.Add(Code.GetMemberCode(mem, exp.Left), true);
                    return val;

                // Bit-field members carry BitStart and BitMask and have no tag or structure, which
                // is why taking the address or size of Type.Bit is rejected.
                case Type.Bit:
                    BitInfo bit = info.Member[exp.Node[1].Text].ToBit();
                    val.Type = Type.Bit;
                    val.Text = exp.Node[1].Text;
                    val.DataType = bit.DataType;
                    val.Tagkey = "";
                    val.Const = bit.Const;
                    val.BitStart = bit.BitStart;
                    val.BitMask = bit.BitMask;
                    val.ExpType = Type.VarExp;

                    val.Structure = new TokenList();
                    val.Line = exp.Line;

                    val.Asm.Add(Code.GetBitFieldCode(bit, exp.Left), true);

                    return val;

                // Any other member kind is reported as an expression syntax error.
                default:
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, val.Text),
                        ErrorCode.式不正);
            }
        }
    }
}
