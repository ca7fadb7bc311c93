/*
 * Turns source text and expression trees into compiler data in four parts. ExpInt, ExpFloat,
 * ExpString and ExpIdentifier turn a leaf of an expression tree into a CalcObj and attach its
 * generated code. The Calc family is a recursive-descent evaluator that reduces a constant
 * expression in a TokenList to a single int, ordered from the conditional operator down to primary
 * values. LexAnalysis tokenizes every line, fixes up identifier kinds and predefined names, and
 * fills the shared List field. It then builds location data and may remove unused functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CLibrary
{
    public partial class CLib
    {
        /// <summary>
        /// 定数式を評価する
        /// </summary>
        /// <param name="exp">定数式ツリー</param>
        /// <returns>計算オブジェクト</returns>
        private CalcObj ExpInt(TokenTree exp)
        {
            // A constant is a leaf, so any child node means the tree is malformed; the first
            // child's text is put in the error message.
            if (exp.Node.Count > 0)
                throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Node[0].Text), ErrorCode.式不正);

            CalcObj obj = new CalcObj();
            obj.Type = Type.Val;
            obj.Text = exp.Text;
            obj.DataType = exp.DataType;
            obj.Value = exp.Value;

            // Marking the result as a constant expression (ExpType ConstExp) is what separates it
            // from the variable results built in ExpString and ExpIdentifier.
            obj.ExpType = Type.ConstExp;
            obj.Line = exp.Line;

            // Only integer-like data types are accepted here (Char, Long, ULong, Int, UInt, Enum);
            // a Float or Double constant passed in by mistake raises a syntax error, since those
            // belong to ExpFloat.
            switch (exp.DataType)
            {
                case DType.Char:
                case DType.Long:
                case DType.ULong:
                case DType.Int:
                case DType.UInt:
                case DType.Enum:
                    break;
                default:
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, obj.Text), ErrorCode.式不正);
            }

            // 式の評価
            obj.Asm.Add(Code.GetConstCode(obj.Value, exp.DataType), true);

            return obj;
        }

        /// <summary>
        /// 定数式を評価する
        /// </summary>
        /// <param name="exp">定数式ツリー</param>
        /// <returns>計算オブジェクト</returns>
        private CalcObj ExpFloat(TokenTree exp)
        {
            // As in ExpInt, a constant must have no child nodes.
            if (exp.Node.Count > 0)
                throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Node[0].Text), ErrorCode.式不正);

            CalcObj obj = new CalcObj();
            obj.Type = Type.Val;
            obj.Text = exp.Text;
            obj.DataType = exp.DataType;
            obj.Value = exp.Value;

            obj.ExpType = Type.ConstExp;
            obj.Line = exp.Line;

            // Only the three floating-point data types are accepted; integer constants are
            // rejected because they are handled by ExpInt.
            switch (exp.DataType)
            {
                case DType.Float:
                case DType.Double:
                case DType.LDouble:
                    break;
                default:
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, obj.Text), ErrorCode.式不正);
            }

            // 式の評価
            obj.Asm.Add(Code.GetConstCode(obj.Value, exp.DataType), true);

            return obj;
        }

        /// <summary>
        /// 定数式を評価する
        /// </summary>
        /// <param name="exp">定数式ツリー</param>
        /// <returns>計算オブジェクト</returns>
        private CalcObj ExpString(TokenTree exp)
        {
            if (exp.Node.Count > 0)
                throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Node[0].Text), ErrorCode.式不正);

            // A string literal is described as an array of Char rather than a scalar value.
            CalcObj obj = new CalcObj();
            obj.Type = Type.String;
            obj.DataType = DType.Char;
            // The array size is the text length plus one for the terminator; for "abc" this adds a
            // Structure entry named "[4]" with length 4.
            obj.Structure.Add(string.Format("[{0}]", exp.Text.Length + 1), Type.Array,
                                DType.Int, exp.Text.Length + 1, exp.Line, exp.Location);

            obj.Text = exp.Text;
            // The literal is tagged as a variable expression, not a constant, so later code treats
            // it like an array variable.
            obj.ExpType = Type.VarExp;
            obj.Line = exp.Line;

            // The code is built from the whole tree by GetStringCode, not from a numeric value as
            // the constant cases do.
            obj.Asm.Add(Code.GetStringCode(exp), true);

            return obj;
        }

        /// <summary>
        /// 式を評価する
        /// </summary>
        /// <param name="exp">式ツリー</param>
        /// <returns>計算オブジェクト</returns>
        private CalcObj ExpIdentifier(TokenTree exp)
        {
            // Identifiers are leaves too; a child node is a syntax error.
            if (exp.Node.Count > 0)
                throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Node[0].Text), ErrorCode.式不正);

            CalcObj obj = new CalcObj();
            // The identifier's kind, already set on the tree, decides whether it becomes a
            // variable reference, a function reference or an enum constant.
            switch (exp.Type)
            {
                case Type.Var:
                case Type.FuncPtr:
                    {
                        // The symbol is looked up in IdTable by name and marked as used. The
                        // function branch below does not set this flag.
                        VarInfo id = IdTable[exp.Text].ToVar();
                        id.Used = true;
                        obj.Type = id.Type;
                        obj.DataType = id.DataType;
                        obj.Text = exp.Text;
                        obj.Tag = id.Tag;
                        obj.Tagkey = id.Tagkey;
                        obj.Const = id.Const;
                        obj.Argument = id.Argument;
                        obj.Omit = id.Omit;
                        obj.Param = id.Param;
                        // Every descriptive attribute of the symbol is carried over so later type
                        // checks can work on the CalcObj alone.
                        obj.Structure = id.Structure;

                        obj.ExpType = Type.VarExp;
                        obj.Line = exp.Line;

                        // The tree's Left flag is passed through to GetVarCode here, while the
                        // function branch always passes false.
                        obj.Asm.Add(Code.GetVarCode(id, exp.Left), true);
                    }
                    break;
                case Type.Function:
                case Type.Proto:
                    {
                        VarInfo id = IdTable[exp.Text].ToVar();
                        // Both Function and Proto entries are reported as Type.Function, so
                        // callers need not tell a definition from a prototype.
                        obj.Type = Type.Function;
                        obj.DataType = id.DataType;
                        obj.Text = exp.Text;
                        obj.Tag = id.Tag;
                        obj.Tagkey = id.Tagkey;
                        obj.Const = id.Const;
                        obj.Argument = id.Argument;
                        obj.Omit = id.Omit;
                        obj.Param = id.Param;
                        obj.Structure = id.Structure;

                        obj.ExpType = Type.VarExp;
                        obj.Line = exp.Line;

                        obj.Asm.Add(Code.GetVarCode(id, false), true);
                    }
                    break;
                // A name that was never declared fails here with the undefined-identifier message.
                case Type.Unknown:
                    throw new CException(string.Format(CMsg.UndefId, exp.Text), ErrorCode.式不正);
                // An enum member becomes an int constant whose value comes from IdTable through
                // ToConst, and code is generated as for a literal int.
                case Type.Enum:
                    {
                        obj.Type = Type.Val;
                        obj.DataType = DType.Int;
                        obj.Text = exp.Text;
                        obj.Value = IdTable[exp.Text].ToConst();

                        obj.ExpType = Type.IntExp;
                        obj.Line = exp.Line;

                        obj.Asm.Add(Code.GetConstCode(obj.Value, DType.Int), true);
                    }
                    break;
                // Any other kind of token in identifier position is a syntax error.
                default:
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Text), ErrorCode.式不正);
            }

            return obj;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int Calc(ref TokenList list)
        {
            // Entry point of the evaluator. Each level parses its operands through the next
            // tighter level and advances the shared list with MoveNext, so precedence follows the
            // call order. Every result is an int, and truth values are produced as 1 or 0.
            return CalcIif(ref list);
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcIif(ref TokenList list)
        {
            // The condition is parsed at logical-or level, but both branches go back through Calc,
            // so a ? b : c ? d : e groups as a ? b : (c ? d : e).
            int result = CalcLogicalOr(ref list);
            if (list.IsToken(Type.Question))
            {
                list.MoveNext();
                // Both branches are parsed and evaluated before one is picked, because their
                // tokens must be consumed either way.
                int then = Calc(ref list);
                if (!list.IsToken(Type.Colon))
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, list.Text), ErrorCode.式不正);

                list.MoveNext();
                int @else = Calc(ref list);

                // Any nonzero condition picks the then value; for example 2 ? 7 : 9 gives 7.
                return result != 0 ? then : @else;
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcLogicalOr(ref TokenList list)
        {
            int result = CalcLogicalAnd(ref list);
            while (list.IsToken(Type.Logical, "||"))
            {
                list.MoveNext();
                // The non-short-circuit | makes sure the right operand is always parsed, which
                // keeps the token position right. The result is normalized, so 0 || 5 gives 1.
                result = (result != 0 | CalcLogicalAnd(ref list) != 0) ? 1 : 0;
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcLogicalAnd(ref TokenList list)
        {
            int result = CalcOr(ref list);
            while (list.IsToken(Type.Logical, "&&"))
            {
                list.MoveNext();
                // As with ||, the non-short-circuit & always consumes the right operand; 3 && 4
                // gives 1 and 3 && 0 gives 0.
                result = (result != 0 & CalcOr(ref list) != 0) ? 1 : 0;
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcOr(ref TokenList list)
        {
            int result = CalcXor(ref list);
            while (list.IsToken(Type.Logical, "|"))
            {
                list.MoveNext();
                // The bitwise levels run |, then ^, then &, each binding tighter than the one
                // before; 6 | 1 gives 7.
                result |= CalcXor(ref list);
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcXor(ref TokenList list)
        {
            int result = CalcAnd(ref list);
            while (list.IsToken(Type.Logical, "^"))
            {
                list.MoveNext();
                // Bitwise exclusive or; 6 ^ 3 gives 5.
                result ^= CalcAnd(ref list);
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcAnd(ref TokenList list)
        {
            int result = CalcEqual(ref list);
            while (list.IsToken(Type.Logical, "&"))
            {
                list.MoveNext();
                // Bitwise and; 6 & 3 gives 2.
                result &= CalcEqual(ref list);
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcEqual(ref TokenList list)
        {
            int result = CalcCompare(ref list);
            // Equality is left-associative: 1 == 1 == 1 is read as (1 == 1) == 1, which gives 1.
            while (list.IsToken(Type.Compare, "==") || list.IsToken(Type.Compare, "!="))
            {
                switch (list.Text)
                {
                    case "==":
                        list.MoveNext();
                        result = (result == CalcCompare(ref list)) ? 1 : 0;
                        break;
                    case "!=":
                        list.MoveNext();
                        result = (result != CalcCompare(ref list)) ? 1 : 0;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcCompare(ref TokenList list)
        {
            int result = CalcShift(ref list);
            // Equality operators share Type.Compare but are excluded here. The switch below would
            // not consume them, so the loop would never advance and would never end.
            while (list.IsToken(Type.Compare) && !list.Text.Equals("==") && !list.Text.Equals("!="))
            {
                switch (list.Text)
                {
                    case ">":
                        list.MoveNext();
                        // A relational comparison yields 1 or 0; 5 > 3 < 1 is read as (5 > 3) < 1,
                        // which gives 0.
                        result = (result > CalcShift(ref list)) ? 1 : 0;
                        break;
                    case "<":
                        list.MoveNext();
                        result = (result < CalcShift(ref list)) ? 1 : 0;
                        break;
                    case ">=":
                        list.MoveNext();
                        result = (result >= CalcShift(ref list)) ? 1 : 0;
                        break;
                    case "<=":
                        list.MoveNext();
                        result = (result <= CalcShift(ref list)) ? 1 : 0;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        private int CalcShift(ref TokenList list)
        {
            int result = CalcAddSub(ref list);
            // The shift operators use C# int semantics: the count is masked to its low five bits,
            // so 1 << 33 gives 2, and >> keeps the sign of a negative value.
            while (list.IsToken(Type.Shift))
            {
                switch (list.Text)
                {
                    case "<<":
                        list.MoveNext();
                        result <<= CalcAddSub(ref list);
                        break;
                    case ">>":
                        list.MoveNext();
                        result >>= CalcAddSub(ref list);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        /// <param name="list">解析中のトークンリスト</param>
        private int CalcAddSub(ref TokenList list)
        {
            int result = CalcMulDiv(ref list);
            // Addition and subtraction are left-associative; 10 - 3 - 2 gives 5.
            while (list.IsToken(Type.Arithmetic, "+") || list.IsToken(Type.Arithmetic, "-"))
            {
                switch (list.Text)
                {
                    case "+":
                        list.MoveNext();
                        result = result + CalcMulDiv(ref list);
                        break;
                    case "-":
                        list.MoveNext();
                        result = result - CalcMulDiv(ref list);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        /// <param name="list">解析中のトークンリスト</param>
        private int CalcMulDiv(ref TokenList list)
        {
            int result = CalcBeforeOperator(ref list);
            while (list.IsToken(Type.Arithmetic, "*") || list.IsToken(Type.Arithmetic, "/") || list.IsToken(Type.Arithmetic, "%"))
            {
                switch (list.Text)
                {
                    case "*":
                        list.MoveNext();
                        result = result * CalcBeforeOperator(ref list);
                        break;
                    case "/":
                        list.MoveNext();
                        // This is C# integer division, which truncates toward zero: -7 / 2 gives
                        // -3 and -7 % 2 gives -1. A zero divisor raises the runtime's
                        // DivideByZeroException, not a CException.
                        result = result / CalcBeforeOperator(ref list);
                        break;
                    case "%":
                        list.MoveNext();
                        result = result % CalcBeforeOperator(ref list);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 反復解析法で定数式を解析する(値の前にあるプラス、マイナス記号等を処理)
        /// </summary>
        /// <param name="list">解析中のトークンリスト</param>
        private int CalcBeforeOperator(ref TokenList list)
        {
            // Prefix operators recurse into themselves, so they stack: !!5 gives 1, and - - 3
            // gives 3.
            if (list.IsToken(Type.Logical, "!"))
            {
                list.MoveNext();
                return (CalcBeforeOperator(ref list) != 0) ? 0 : 1;
            }
            if (list.IsToken(Type.Logical, "~"))
            {
                list.MoveNext();
                // Bitwise complement; ~0 gives -1.
                return ~CalcBeforeOperator(ref list);
            }
            if (list.IsToken(Type.Arithmetic, "+"))
            {
                list.MoveNext();
                return CalcBeforeOperator(ref list);
            }
            if (list.IsToken(Type.Arithmetic, "-"))
            {
                list.MoveNext();
                // Negation is done as multiplication by -1.
                return -1 * CalcBeforeOperator(ref list);
            }
            return CalcValue(ref list);
        }

        /// <summary>
        /// 反復解析法で定数式を解析する
        /// </summary>
        /// <param name="list">解析中のトークンリスト</param>
        private int CalcValue(ref TokenList list)
        {
            int result;
            switch (list.Type)
            {
                // The token's numeric value is cast to int, so constant expressions are worked out
                // in 32-bit arithmetic.
                case Type.Val:
                case Type.Char:
                    result = (int)list.Value;
                    list.MoveNext();
                    return result;
                case Type.Define:
                    // A Define token yields 1 if its text is a key in DefineTable and 0 if it is
                    // not.
                    result = (DefineTable.ContainsKey(list.Text)) ? 1 : 0;
                    list.MoveNext();
                    return result;
                // For an If token the macro's value is used: the first text element of its rebuilt
                // body is parsed as a decimal int.
                case Type.If:
                    string text = list.Text;
                    list.MoveNext();
                    if (!DefineTable.ContainsKey(text))
                        return 0;

                    // An undefined name or a body that int.TryParse cannot read gives 0; a body of
                    // "10" gives 10, and "0x10" gives 0 because the default parse takes no hex.
                    return int.TryParse(DefineTable[text].RebuildText()[0], out result) ? result : 0;
                case Type.LParen:
                    list.MoveNext();
                    // A parenthesized part is evaluated from the top level again, so any operator
                    // may appear inside.
                    result = Calc(ref list);
                    if (!list.IsToken(Type.RParen))
                        throw new CException(CMsg.ParentUnmatch, ErrorCode.式不正);

                    list.MoveNext();
                    return result;
            }

            // Anything else, such as an identifier or a string, cannot appear in a constant
            // expression.
            throw new CException(string.Format(CMsg.NotConstExpression, list.Text), ErrorCode.式不正);
        }

        /// <summary>
        /// 字句解析(lexical analysis)
        /// </summary>
        /// <param name="text">解析部ファイル情報</param>
        private int LexAnalysis(List<CText> text)
        {
            // The lexer state fields are reset before the first line is scanned, so nothing from
            // an earlier run carries over.
            comment = 0;
            IsComment = false;
            IsAsm = false;

            // The shared token list is rebuilt from scratch on every call.
            List.Clear();

            for (int i = 0; i < text.Count(); i++)
            {
                // Each source line is tokenized on its own; its index i is passed to LineAnalysis.
                TokenList list = LineAnalysis(text[i].Text, i);

                while (list.Pos < list.Count())
                {
                    Token token = list[list.Pos++];

                    // 「#define～」は読み飛ばす
                    if (token.Type == Type.Define)
                    {
                        // The rest of the directive is skipped up to the line's Eol token. The Eol
                        // itself is read on the next pass and dropped by the filter below.
                        while (list[list.Pos].Type != Type.Eol)
                            list.Pos++;
                    }
                    else if (token.Type == Type.Warning)
                    {
                    }
                    else
                    {
                        // 予約語は型情報を修正しておく
                        if (token.Type == Type.Identifier)
                        {
                            // The keyword, class and type lists are checked in that order, and a
                            // later match overwrites an earlier one; a name in both KwdList and
                            // TypeList ends up as DType.
                            if (KwdList.Contains(token.Text))
                                token.Type = Type.Keyword;

                            if (ClassList.Contains(token.Text))
                                token.Type = Type.Class;

                            if (TypeList.Contains(token.Text))
                                token.Type = Type.DType;

                            // __FILE__ は 文字列に、__TIME__ は時刻、__DATE__ は日付、__LINE__ は定数、__STDC__ は 1へ
                            DateTime now = DateTime.Now;

                            // Predefined names are replaced by their values. The time and date
                            // text come from DateTime.Now in the current culture's format, and
                            // __FILE__ and __LINE__ read the source entry indexed by the token's
                            // Line.
                            switch (token.Text)
                            {
                                case "__FILE__":
                                    token.Text = text[token.Line].FileName;
                                    token.Type = Type.String;
                                    break;
                                case "__TIME__":
                                    token.Text = now.ToLongTimeString();
                                    token.Type = Type.String;
                                    break;
                                case "__DATE__":
                                    token.Text = now.ToShortDateString();
                                    token.Type = Type.String;
                                    break;
                                case "__LINE__":
                                    token.Text = (text[token.Line].Line).ToString();
                                    token.Type = Type.Val;
                                    token.Value = text[token.Line].Line;
                                    break;
                                case "__STDC__":
                                    token.Text = "1";
                                    token.Type = Type.Val;
                                    token.Value = 1;
                                    break;
                            }
                        }

                        // ここまで来たトークンはリストへ追加する
                        List.Pos = List.Count();   // 念のため、Posは一番後ろを指定しておく。

                        // 文字列は連結する
                        if (token.Type == Type.String && List.PrevToken().Type == Type.String)
                        {
                            List.Trim();    // 末尾の EOL を削除する
                            // The new literal's text is appended to the previous string token, so
                            // "ab" "cd" becomes one token "abcd".
                            List[List.Count() - 1].Text += token.Text;
                        }
                        else if (!(token.Type == Type.Blank || token.Type == Type.Comment || token.Type == Type.Eol))
                            List.Add(token);
                    }
                }
            }

            try
            {
                // 変数情報から行情報を合わせたリストを作る
                Dictionary<string, List<int>> locs = SetLocation();
                // Unused functions are removed only when RemoveUnused is set; the locations from
                // SetLocation are passed in for this.
                if (RemoveUnused)
                    DelUnusedFunc(locs);
            }
            catch (CException exp)
            {
                // A failure here is recorded as an ERROR entry instead of stopping the
                // analysis, so the error status is still returned.
                ErrAdd(exp.Line, exp.Code, ERROR, ERROR, exp.Message);
            }
            // The error status covers every error recorded, including one caught from the location
            // step.
            return GetErrStatus();
        }
    }
}
