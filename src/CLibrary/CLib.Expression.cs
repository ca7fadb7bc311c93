/*
 * Parses C expressions from a TokenList into TokenTree nodes by recursive descent, then walks
 * those trees to build CalcObj results that carry a value, a type and 6809-style assembly lines.
 * Parsing runs from GetExpression down one precedence level per method to GetExpNum and
 * GetExpAfterOperator; each level moves the same list forward with MoveNext, so callers see the
 * position just past what was consumed. Expression and CondExpression parse first and then
 * evaluate through CalcIntExp, CalcConstExp or CalcVarExp, which pass a CalcExp delegate down so
 * that children are evaluated in the same mode. Assembly for operators comes from the shared
 * static Code object, identifiers are resolved through IdTable, and the finished code is prefixed
 * with a comment line holding the rebuilt source text.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace CLibrary
{
    public partial class CLib
    {
        private int comment;
        private bool IsComment, IsAsm;
        private const int NORMAL = 0;
        /// <summary>
        /// Passed to ErrAdd as the severity when ExpSub reports a pointer type mismatch, together
        /// with WarningLevel2.
        /// </summary>
        private const int WARNING = -1;
        private const int ERROR = -2;
        private const string ASMMSG = ";_Line=";
        private const int MAX_INCLUDE_NEST = 255;
        private const int MAX_DEFINE_NEST = 8;
        private const int WarningLevel5 = 5, WarningLevel4 = 4, WarningLevel3 = 3, WarningLevel2 = 2, WarningLevel1 = 1;
        /// <summary>
        /// Static, so every CLib instance emits through the same AsmCode object; it supplies the
        /// pull code and the add, subtract, multiply, divide and remainder sequences used here.
        /// </summary>
        private static AsmCode Code;
        private static string[] UnitName;
        public CallBack SendMessage;

        /// <summary>
        /// Top of the parser. It returns the tree for a whole expression and, through exp, the
        /// source text rebuilt from the tokens it consumed, which Expression and CondExpression
        /// turn into an assembly comment.
        /// </summary>
        private TokenTree GetExpression(ref TokenList list, bool iscomma, out string exp)
        {
            exp = "";
            // At the end of the list the result is an empty tree and exp stays "".
            if (list.IsToken(Type.Null))
                return new TokenTree();

            var startpos = list.Pos;
            var root = GetExpAssign(ref list);
            // Commas join operands only when iscomma is true; argument lists pass false, so there
            // a comma ends the argument and is left for the caller.
            while (list.IsToken(Type.Comma) & iscomma)
            {
                // The comma token becomes the parent with the tree so far as its first child, so
                // a, b, c groups as ((a, b), c).
                var r = new TokenTree(list.Current()) { Node = { root } };   //ユーザ表示用
                list.MoveNext();
                r.Node.Add(GetExpAssign(ref list));
                root = r;
            }
            // The text spans from the position saved at entry to the current one, so it holds
            // exactly the tokens this call consumed.
            exp = string.Join("", list.RebuildText(startpos, list.Pos));
            return root;
        }
        /// <summary>
        /// Assignment binds loosest below the comma and is right-associative, because the right
        /// side is parsed by a recursive call: a = b = c becomes =(a, =(b, c)).
        /// </summary>
        private TokenTree GetExpAssign(ref TokenList list)
        {
            var left = GetExpIif(ref list);
            // Without an assignment token the conditional-level tree is returned unchanged.
            if (list.IsToken(Type.Assign))
            {
                var root = new TokenTree(list.Current());       //表示用
                // The target is marked as an lvalue; CalcVarExp sends the Assign node to
                // ExpAssign, which receives this flag on its first child.
                left.Left = true;                               //左辺値
                root.Node.Add(left);
                if (list.Text.Equals("=")) //単純代入
                {
                    list.MoveNext();
                    root.Node.Add(GetExpAssign(ref list));
                    left = root;
                }
                else                                            //複合代入
                {
                    // A compound assignment is rewritten as plain assignment: a <<= 2 becomes =(a,
                    // <<(a, 2)), with the operator node built from the same token as the root.
                    var child = new TokenTree(list.Current());  //演算子用
                    list.MoveNext();
                    // The left side is wrapped in a new node and its lvalue flag cleared, since
                    // inside the operator it is read as an ordinary operand.
                    child.Node.Add(new TokenTree(left));
                    child.Node[0].Left = false;                //左辺の左辺値情報を削除
                    child.Node.Add(GetExpAssign(ref list));
                    root.Text = "=";
                    // Removing every "=" from the token text turns "+=" into "+" and "<<=" into
                    // "<<"; the switch then sets the node type that CalcCommonExp dispatches on.
                    child.Text = child.Text.Replace("=", "");
                    // Texts not listed keep the type copied from the assignment token.
                    switch (child.Text)
                    {
                        case "+": case "-": case "*": case "/": case "%":
                            child.Type = Type.Arithmetic;
                            break;
                        case "&": case "^": case "|":
                            child.Type = Type.Logical;
                            break;
                        case "<<": case ">>":
                            child.Type = Type.Shift;
                            break;
                    }
                    root.Node.Add(child);
                    left = root;
                }
            }
            return left;
        }
        /// <summary>
        /// The middle operand is parsed at logical-or level, so an assignment or an unparenthesised
        /// conditional there is not taken. The last operand may be a conditional again, so
        /// a ? b : c ? d : e groups as a ? b : (c ? d : e).
        /// </summary>
        private TokenTree GetExpIif(ref TokenList list)
        {
            var cond = GetExpLogicalOr(ref list);
            while (list.IsToken(Type.Question))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(cond);
                root.Node.Add(GetExpLogicalOr(ref list));
                // A '?' without a matching ':' is a syntax error; no partial tree is returned.
                if (!list.IsToken(Type.Colon))
                    throw new CException(CMsg.WithoutColon, ErrorCode.式不正);
                list.MoveNext();
                root.Node.Add(GetExpIif(ref list));
                cond = root;
            }
            return cond;
        }
        /// <summary>
        /// Each binary level from here down to GetExpMulDiv has the same shape: parse the next
        /// tighter level, then, while the current token is this level's operator, make a node of
        /// that token with the tree so far and the next operand as children, so a || b || c becomes
        /// ((a || b) || c).
        /// </summary>
        private TokenTree GetExpLogicalOr(ref TokenList list)
        {
            var left = GetExpLogicalAnd(ref list);
            // Logical and bitwise operators share Type.Logical, so each level matches on the token
            // text as well as the type.
            while (list.IsToken(Type.Logical, "||"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpLogicalAnd(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpLogicalAnd(ref TokenList list)
        {
            var left = GetExpOr(ref list);
            while (list.IsToken(Type.Logical, "&&"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpOr(ref list));
                left = root;
            }
            return left;
        }
        /// <summary>
        /// Single '|' is bitwise OR, placed between ^ and &amp;&amp; as in C.
        /// </summary>
        private TokenTree GetExpOr(ref TokenList list)
        {
            var left = GetExpXor(ref list);
            while (list.IsToken(Type.Logical, "|"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpXor(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpXor(ref TokenList list)
        {
            var left = GetExpAnd(ref list);
            while (list.IsToken(Type.Logical, "^"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpAnd(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpAnd(ref TokenList list)
        {
            var left = GetExpEqual(ref list);
            while (list.IsToken(Type.Logical, "&"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpEqual(ref list));
                left = root;
            }
            return left;
        }
        /// <summary>
        /// Equality and relational operators are both Type.Compare and are split by text, giving ==
        /// and != a looser binding than &lt; and &gt;.
        /// </summary>
        private TokenTree GetExpEqual(ref TokenList list)
        {
            var left = GetExpComparison(ref list);
            while (list.IsToken(Type.Compare, "==") || list.IsToken(Type.Compare, "!="))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpComparison(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpComparison(ref TokenList list)
        {
            var left = GetExpShift(ref list);
            // Every Compare token except == and != is taken here, so a < b == c parses as ==(<(a,
            // b), c).
            while (list.IsToken(Type.Compare) && (!list.Text.Equals("==") && !list.Text.Equals("!=")))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpShift(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpShift(ref TokenList list)
        {
            var left = GetExpPlusMinus(ref list);
            // Both << and >> are Type.Shift and are taken by type alone.
            while (list.IsToken(Type.Shift))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpPlusMinus(ref list));
                left = root;
            }
            return left;
        }
        /// <summary>
        /// Because this level calls GetExpMulDiv for its operands, 1 + 2 * 3 parses as +(1, *(2,
        /// 3)).
        /// </summary>
        private TokenTree GetExpPlusMinus(ref TokenList list)
        {
            var left = GetExpMulDiv(ref list);
            while (list.IsToken(Type.Arithmetic,"+") || list.IsToken(Type.Arithmetic, "-")) 
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpMulDiv(ref list));
                left = root;
            }
            return left;
        }
        private TokenTree GetExpMulDiv(ref TokenList list)
        {
            var left = GetExpBeforeOperator(ref list);
            while (list.IsToken(Type.Arithmetic, "*") || list.IsToken(Type.Arithmetic, "/") || list.IsToken(Type.Arithmetic, "%"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                root.Node.Add(left);
                root.Node.Add(GetExpBeforeOperator(ref list));
                left = root;
            }
            return left;
        }
        /// <summary>
        /// Handles prefix forms: sizeof, casts, unary + - *, ! ~ &amp;, and prefix ++/--. Each
        /// prefix operator parses its operand by calling itself, so prefixes chain, as in -*p or
        /// !!x.
        /// </summary>
        private TokenTree GetExpBeforeOperator(ref TokenList list)
        {
            // sizeof has three forms: sizeof(type) is folded to a constant here,
            // sizeof(expression) keeps the expression as a child, and sizeof without '(' takes one
            // unary operand.
            if (list.IsToken(Type.Keyword, "sizeof"))
            {
                var root = new TokenTree(list.Current());
                list.MoveNext();
                if (list.IsToken(Type.LParen))
                {
                    list.MoveNext();
                    // The token right after '(' decides whether a type name or an expression
                    // follows.
                    if (IsClassOrDType(list.Current()))
                    {
                        var dt = ParseDataType(ref list);
                        var id = ParseId(ref list, dt);
                        // The type must be abstract: it may carry no class and no declared name,
                        // and a bit type is rejected.
                        if (!dt.Class.Equals(""))
                            throw new CException(string.Format(CMsg.InvalidClass, dt.Class), ErrorCode.式不正);
                        if (!id.Name.Equals(""))
                            throw new CException(string.Format(CMsg.InvalidIdentifier, id.Name), ErrorCode.式不正);
                        if (id.Type == Type.Bit)
                            throw new CException(string.Format(CMsg.InvalidBitOperation, "sizeof"), ErrorCode.式不正);
                        id.Name = "_";
                        int size = Tran2Var(dt, id).GetBytes();
                        // A size of zero is accepted only for void, so sizeof(void) yields 0 while
                        // a zero-sized non-void type raises an incomplete-type error naming the
                        // type and its tag.
                        if (size == 0 & dt.DataType != DType.Void)
                            throw new CException(string.Format(CMsg.InvalidImcompleteType, dt.DataType.ToString().ToLower() + " " + dt.Tag, "sizeof"), ErrorCode.データ型不正);
                        // The sizeof node is replaced by an int value token holding the size, so
                        // later stages only see a constant.
                        root = new TokenTree(new Token(0, size.ToString(), Type.Val, DType.Int, size, list.Line, list.Location));
                    }
                    else
                    {
                        string tmp;
                        root.Node.Add(GetExpression(ref list, true, out tmp));
                    }
                    if (list.IsToken(Type.RParen) == false)
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, CMsg.ParentUnmatch), ErrorCode.式不正);
                    list.MoveNext();
                    return root;
                }
                else
                {
                    root.Node.Add(GetExpBeforeOperator(ref list));
                    return root;
                }
            }
            else if (list.IsToken(Type.LParen) && IsClassOrDType(list.NextToken()))
            {
                var root = new TokenTree(new Token(0, "", Type.Cast, DType.Int, 0, list.Line, list.Location));
                list.MoveNext();
                var pl = list.SkipToEOP();
                pl.Remove();
                // The type's tokens are stored as separate leaf children, and the cast operand is
                // added after them as the last child.
                foreach (Token item in pl)
                    root.Node.Add(new TokenTree(item));
                // The list is expected to stand just after the closing ')' here; any other
                // previous token is reported as unmatched parentheses.
                if (list.PrevToken().Type != Type.RParen)
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, CMsg.ParentUnmatch), ErrorCode.式不正);
                root.Node.Add(GetExpBeforeOperator(ref list));
                return root;
            }
            switch (list.Type)
            {
                case Type.Arithmetic:
                    if (list.Text.Equals("+") || list.Text.Equals("-") || list.Text.Equals("*"))
                    {
                        // Unary + and - become Sign and unary * becomes Pointer (dereference);
                        // other arithmetic tokens fall through to GetExpNum, which rejects them as
                        // a syntax error.
                        var root = new TokenTree(list.Current()) { Type = list.Text.Equals("*") ? Type.Pointer : Type.Sign };//表示用
                        list.MoveNext();
                        root.Node.Add(GetExpBeforeOperator(ref list));
                        return root;
                    }
                    else
                        return GetExpNum(ref list);

                case Type.Logical:
                    if (list.Text.Equals("!") || list.Text.Equals("~") || list.Text.Equals("&"))
                    {
                        var root = new TokenTree(list.Current());       //表示用
                        // '&' in prefix position becomes AndPointer (address-of); '!' and '~' keep
                        // type Logical and are later sent to ExpNot by text.
                        root.Type = list.Text.Equals("&") ? Type.AndPointer : Type.Logical;
                        list.MoveNext();
                        root.Node.Add(GetExpBeforeOperator(ref list));
                        if (root.Type == Type.AndPointer) //&記号はアドレスを取得(右辺*)
                            root.Node[0].Left = true;
                        return root;
                    }
                    else
                        return GetExpNum(ref list);

                case Type.IncDec:
                    {
                        var root = new TokenTree(list.Current());
                        list.MoveNext();
                        root.Node.Add(GetExpBeforeOperator(ref list));
                        // The operand of prefix ++ or -- is marked as an lvalue.
                        root.Node[0].Left = true; //左辺値は増分と減分のみ
                        return root;
                    }
                default:
                    return GetExpNum(ref list);
            }
        }
        /// <summary>
        /// Primary expressions: literals, identifiers and parenthesised expressions. Every
        /// successful branch continues into GetExpAfterOperator, so postfix operators can follow
        /// any primary.
        /// </summary>
        private TokenTree GetExpNum(ref TokenList list)
        {
            TokenTree val;
            switch (list.Type)
            {
                case Type.Val:
                    val = new TokenTree(list.Current());
                    val.Type = Type.Val;
                    list.MoveNext();
                    break;
                // Character literals are given type Val like numbers, so CalcCommonExp evaluates
                // them through the Val path by their data type.
                case Type.Char:
                    val = new TokenTree(list.Current());
                    val.Type = Type.Val;
                    list.MoveNext();
                    break;
                case Type.String:
                    val = new TokenTree(list.Current());
                    list.MoveNext();
                    break;
                case Type.Identifier:
                    val = new TokenTree(list.Current());
                    // An undeclared name is an error unless implicit functions are enabled. In
                    // that case it is typed as Unknown.
                    if (!IdTable.ContainsKey(list.Text) && !ImplictFunction)
                        throw new CException(String.Format(CMsg.UndefId, list.Text), ErrorCode.変数不正);
                    // The node type comes from the table entry, and that is what CalcVarExp and
                    // CalcConstExp switch on to treat the name as a function, prototype, function
                    // pointer, variable or enum.
                    val.Type = IdTable.ContainsKey(list.Text) ? IdTable[list.Text].Type : Type.Unknown;
                    list.MoveNext();
                    break;
                // A parenthesised expression allows commas inside, and its tree replaces the
                // parentheses, leaving no separate node for them.
                case Type.LParen:
                    list.MoveNext();
                    string tmp;
                    val = GetExpression(ref list, true, out tmp);
                    if (list.IsToken(Type.RParen) == false)
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, CMsg.ParentUnmatch), ErrorCode.式不正);
                    list.MoveNext();
                    break;
                default:
                    throw new CException(string.Format(CMsg.ExpressionSyntaxError, list.Text), ErrorCode.式不正);
            }
            return GetExpAfterOperator(ref list, val);
        }
        /// <summary>
        /// Applies postfix operators left to right in a loop, each one wrapping the tree built so
        /// far, so f(x)[i].m++ nests from the inside out.
        /// </summary>
        private TokenTree GetExpAfterOperator(ref TokenList list, TokenTree val)
        {
            var value = val;
            while (list.IsToken(Type.LParen) || list.IsToken(Type.LBracket) || list.IsToken(Type.Period) || list.IsToken(Type.StructRef)|| list.IsToken(Type.IncDec))
            {
                switch (list.Type)
                {
                    case Type.LParen:
                        // A call becomes a FuncCall node whose first child is the callee and whose
                        // remaining children are the arguments in order; f() gives only the callee
                        // child.
                        var func = new TokenTree(new Token(0, "()", Type.FuncCall, DType.Int, 0, list.Line, list.Location));
                        func.Node.Add(value);
                        list.MoveNext();
                        if (!list.IsToken(Type.RParen))
                        {
                            while (!list.IsToken(Type.Null))
                            {
                                string tmp;
                                // Arguments are parsed with commas disabled so that each comma
                                // separates arguments instead of forming a comma expression.
                                func.Node.Add(GetExpression(ref list, false, out tmp));
                                if (list.IsToken(Type.RParen))
                                    break;
                                else if (!list.IsToken(Type.Comma))
                                    throw new CException(String.Format(CMsg.ExpressionSyntaxError, list.Text), ErrorCode.式不正);
                                list.MoveNext();
                            }
                        }
                        // Reaching the end of the list inside the argument loop ends up here and
                        // is reported as unmatched parentheses.
                        if (!list.IsToken(Type.RParen))
                            throw new CException(string.Format(CMsg.ExpressionSyntaxError, CMsg.ParentUnmatch), ErrorCode.式不正);
                        list.MoveNext();
                        value = func;
                        break;
                    case Type.LBracket:
                        list.MoveNext();
                        // a[i] is rewritten as *(a + i) from freshly built tokens, so indexing
                        // reuses the addition and dereference code.
                        var array = new TokenTree(new Token(0, "*", Type.Pointer, DType.Int, 0, list.Line, list.Location));
                        var plus = new TokenTree(new Token(0, "+", Type.Arithmetic, DType.Int, 0, list.Line, list.Location));
                        plus.Node.Add(value);
                        { string tmp; plus.Node.Add(GetExpression(ref list, true, out tmp)); }
                        array.Node.Add(plus);
                        if (!list.IsToken(Type.RBracket))
                            throw new CException(string.Format(CMsg.ExpressionSyntaxError, CMsg.BracketUnmatch), ErrorCode.式不正);
                        list.MoveNext();
                        // The recursive call takes any further postfix operators on the element:
                        // a[1][2] becomes *(*(a + 1) + 2).
                        value = GetExpAfterOperator(ref list, array);
                        break;
                    case Type.StructRef:
                    case Type.Period:
                        // Both '.' and '->' become StructRef nodes; the second child is the token
                        // after the operator, taken without checking its type.
                        var st = new TokenTree(list.Current()) { Type = Type.StructRef };
                        list.MoveNext();
                        st.Node.Add(value);
                        st.Node.Add(new TokenTree(list.Current()));
                        value = st;
                        list.MoveNext();
                        break;
                    case Type.IncDec:
                        // Postfix ++ and -- become AfterIncDec, which CalcVarExp sends to the same
                        // ExpAutoIncDec as the prefix forms; the operand is marked as an lvalue.
                        var aft = new TokenTree(list.Current()) { Type = Type.AfterIncDec };
                        value.Left = true; //左辺値が定義されている
                        aft.Node.Add(value);
                        value = aft;
                        list.MoveNext();
                        break;
                    default:
                        throw new CException(String.Format(CMsg.ExpressionSyntaxError, list.Text), ErrorCode.式不正);
                }
            }
            return value;
        }
        /// <summary>
        /// Parses one expression, evaluates it in the mode given by exptype, and returns code that
        /// leaves the stack as it was before the expression.
        /// </summary>
        private CalcObj Expression(ref TokenList list, Type exptype, bool iscommma = false)
        {
            string exp;
            var root = GetExpression(ref list, iscommma, out exp);
            CalcObj obj = new CalcObj();
            switch (exptype)
            {
                case Type.IntExp:
                    obj = CalcIntExp(root); break;
                case Type.ConstExp:
                    obj = CalcConstExp(root); break;
                case Type.VarExp:
                    obj = CalcVarExp(root); break;
                default:
                    throw new CException(string.Format(CMsg.IllegalType, exptype), ErrorCode.デバッグ保守);
            }
            // The pull code chosen for the result type removes the value the evaluation left on
            // the stack, so the expression is run only for its effects.
            obj.Asm.Add(Code.GetPullCode(obj.GetValueType()), true);  //EVAL後スタックを戻す
            var val = new List<string>();
            // The finished block is the source text as an assembly comment line, then the code,
            // then a blank line.
            val.Add("* " + exp);            //式をコメントで追加
            val.AddRange(obj.Asm.ToArray());
            val.Add("");
            obj.Asm.Clear();
            obj.Asm.Add(val, false);
            return obj;
        }
        /// <summary>
        /// Evaluates a condition and emits a long branch to label; when comp is true the branch is
        /// taken when the condition holds, and when false it is taken when it fails.
        /// </summary>
        private CalcObj CondExpression(ref TokenList list, bool comp, string label)
        {
            string exp;
            var root = GetExpression(ref list, true, out exp);
            CalcObj obj = new CalcObj();
            // For a comparison at the root, the code computes left minus right and branches on the
            // flags of that difference.
            if (root.Type == Type.Compare)
            {
                var pn = new TokenTree(new Token(0, "-", Type.Arithmetic, DType.Int, 0, root.Line, root.Location));
                pn.Node.Add(root.Node[0]);
                pn.Node.Add(root.Node[1]);
                obj = CalcVarExp(pn);
                switch (obj.GetValueType())
                {
                    case DType.Char: case DType.Int: case DType.Enum:
                        obj.Asm.Add(" puls d");
                        // Signed 16-bit types use the SComp mapping and unsigned ones UComp; when
                        // comp is false the operator is first mapped through RComp. For a < b with
                        // int and comp true the branch is " l" + SComp["<"] + " " + label.
                        obj.Asm.Add(string.Format(" l{0} {1}", SComp[comp ? root.Text : RComp[root.Text]], label));
                        break;
                    case DType.UChar: case DType.UInt:
                        obj.Asm.Add(" puls d");
                        obj.Asm.Add(string.Format(" l{0} {1}", UComp[comp ? root.Text : RComp[root.Text]], label));
                        break;
                    case DType.Long: case DType.ULong: case DType.Pointer: case DType.Float: case DType.Double: case DType.LDouble:
                        // For wider, pointer and floating types the subtraction is discarded and
                        // the comparison itself is evaluated, then the branch tests that result
                        // against zero.
                        obj = CalcVarExp(root);
                        obj.Asm.Add(" puls d");
                        obj.Asm.Add((comp ? " lbne " : " lbeq ") + label);
                        break;
                }
            }
            else
            {
                obj = CalcVarExp(root);
                switch (obj.GetValueType())
                {
                    // Any other value is tested against zero: 16-bit values are pulled into d and
                    // compared with $0000, so with comp true a nonzero value takes the branch.
                    case DType.Char: case DType.UChar: case DType.Int: case DType.UInt: case DType.Pointer: case DType.Enum:
                        obj.Asm.Add(" puls d");
                        obj.Asm.Add(" sub@d #$0000");
                        obj.Asm.Add((comp ? " lbne " : " lbeq ") + label);
                        break;
                    case DType.Long: case DType.ULong:
                        // 32-bit values are pulled into d and x and tested by the _TST32 routine
                        // before the branch.
                        obj.Asm.Add(" puls d,x");
                        obj.Asm.Add(" lbsr _TST32");
                        obj.Asm.Add((comp ? " lbne " : " lbeq ") + label);
                        break;
                    case DType.Float: case DType.Double: case DType.LDouble:
                        // The flags are set from the top byte of the value before the 4-byte
                        // float or 8-byte double is dropped from the stack.
                        obj.Asm.Add(" tst ,s");
                        obj.Asm.Add(obj.GetValueType() == DType.Float ? " leas 4,s" : " leas 8,s");
                        obj.Asm.Add((comp ? " lbne " : " lbeq ") + label);
                        break;
                }
            }
            // Wrapped like Expression but without extra pull code, since every branch sequence
            // above has already removed the value from the stack.
            var val = new List<string>();
            val.Add("* " + exp);            //式をコメントで追加
            val.AddRange(obj.Asm.ToArray());
            val.Add("");
            obj.Asm.Clear();
            obj.Asm.Add(val, false);
            return obj;
        }
        /// <summary>
        /// Evaluates with CalcCommonExp in IntExp mode and accepts the result only if it is an
        /// integer and simple, or otherwise a pointer.
        /// </summary>
        private CalcObj CalcIntExp(TokenTree exp)
        {
            var result = CalcCommonExp(exp, Type.IntExp);
            if (!result.IsInteger() || !result.IsSimple())
            {
                if (result.IsPointer() == false)
                    throw new CException(string.Format(CMsg.NotIntExpression, exp.Text), ErrorCode.式不正);
            }
            return result;
        }
        /// <summary>
        /// Constant-expression evaluator. Function and prototype names, arrays and structures, and
        /// variables marked as lvalues, as the operand of &amp; is, are resolved through
        /// ExpIdentifier; reading any other plain variable is not constant and throws.
        /// </summary>
        private CalcObj CalcConstExp(TokenTree exp)
        {
            var calc = new CalcExp(CalcConstExp);
            switch (exp.Type)
            {
                case Type.AndPointer:
                    return ExpAndPointer(exp, calc);
                case Type.Function: case Type.Proto: case Type.FuncPtr: case Type.Var:
                    if (exp.Type == Type.Function || exp.Type == Type.Proto)
                        return ExpIdentifier(exp);
                    // The name is looked up in the table's Root().
                    var search = IdTable.Root()[exp.Text].ToVar();
                    if (search.IsArray() || search.IsStruct())
                        return ExpIdentifier(exp);
                    if (exp.Left)
                        return ExpIdentifier(exp);
                    throw new CException(string.Format(CMsg.NotConstExpression, exp.Text), ErrorCode.式不正);
                case Type.Unknown:
                    throw new CException(string.Format(CMsg.UndefId, exp.Text), ErrorCode.式不正);
                default:
                    return CalcCommonExp(exp, Type.ConstExp);
            }
        }
        /// <summary>
        /// Runtime evaluator: assignment, calls, dereference, address-of, ++/--, member access and
        /// identifiers are handled here, and all other node types go to CalcCommonExp with
        /// CalcVarExp as the child evaluator.
        /// </summary>
        private CalcObj CalcVarExp(TokenTree exp)
        {
            var calc = new CalcExp(CalcVarExp);
            switch (exp.Type)
            {
                case Type.Assign:                           //埋め込み代入
                    return ExpAssign(exp);
                case Type.FuncCall:
                    return ExpFunctionCall(exp);
                case Type.Pointer:                          //*
                    return ExpPointer(exp, calc);
                case Type.AndPointer:                       //&
                    return ExpAndPointer(exp, calc);
                case Type.IncDec: case Type.AfterIncDec:    //++, --
                    return ExpAutoIncDec(exp);
                case Type.StructRef:                        //a->b, a.b
                    return ExpStruct(exp);
                case Type.Unknown: case Type.Function: case Type.Proto: case Type.FuncPtr: case Type.Var:
                    return ExpIdentifier(exp);
                default:
                    return CalcCommonExp(exp, Type.VarExp);
            }
        }
        /// <summary>
        /// Operators shared by all three modes. The delegate chosen from exptype is used for every
        /// child, so a constant expression's operands are checked as constants as well.
        /// </summary>
        private CalcObj CalcCommonExp(TokenTree exp, Type exptype)
        {
            CalcExp calc;
            switch (exptype)
            {
                case Type.IntExp: calc = new CalcExp(CalcIntExp); break;
                case Type.ConstExp: calc = new CalcExp(CalcConstExp); break;
                case Type.VarExp: calc = new CalcExp(CalcVarExp); break;
                default: throw new CException(string.Format(CMsg.IllegalType, exptype), ErrorCode.デバッグ保守);
            }
            switch (exp.Type)
            {
                case Type.Comma:
                    CalcObj result = new CalcObj();
                    List<string> link = new List<string>();
                    // Each operand is evaluated in turn; all but the last have their value pulled
                    // off the stack, so only the last operand's value remains.
                    for (int i = 0; i < exp.Node.Count; i++)
                    {
                        result = calc(exp.Node[i]);
                        if (i < (exp.Node.Count - 1))   //カンマが最後を除いて値を削除
                            result.Asm.Add(Code.GetPullCode(result.GetValueType()), true);
                        link.AddRange(result.Asm.ToList());
                    }
                    result.Asm.Clear();
                    result.Asm.Add(link, false);
                    result.Asm.Add("");
                    // A comma expression is always marked VarExp, even when its operands are
                    // constants.
                    result.ExpType = Type.VarExp;
                    return result;
                case Type.Question:
                    return ExpIf(exp, calc);
                case Type.Keyword:
                    if (exp.Token.Text.Equals("sizeof"))
                        return ExpSizeof(exp, calc);
                    else
                        throw new CException(string.Format(CMsg.ExpressionSyntaxError, exp.Text), ErrorCode.式不正);
                case Type.Arithmetic:
                    switch (exp.Text)
                    {
                        case "+": return ExpAdd(exp, calc);         //+
                        case "-": return ExpSub(exp, calc);         //-
                        case "*": return ExpMulti(exp, calc);       //*
                        case "/": return ExpDivi(exp, calc);        //÷
                        case "%": return ExpRemainder(exp, calc);   //%
                        default: throw new CException(String.Format(CMsg.ExpressionSyntaxError, exp.Text), ErrorCode.式不正);
                    }
                case Type.Shift: return ExpShift(exp, calc);        //<< >>
                case Type.Compare: return ExpCompare(exp, calc);    //より小さい,大きい
                case Type.Logical:
                    switch (exp.Text)
                    {
                        case "&": case "|": case "^": return ExpBit(exp, calc);     //AND OR XOR
                        case "&&": case "||": return ExpLogical(exp, calc);         //論理演算AND OR
                        case "!": case "~": return ExpNot(exp, calc);               //NOT
                        default: throw new CException(String.Format(CMsg.ExpressionSyntaxError, exp.Text), ErrorCode.式不正);
                    }
                case Type.Cast: return ExpCast(exp, calc);
                case Type.Sign: return ExpSign(exp, calc); //a = (+|-)b
                // Literals are dispatched by data type: integer and enum types to ExpInt, floating
                // types to ExpFloat, and anything else is rejected as not an integer expression.
                case Type.Val:
                    switch (exp.DataType)
                    {
                        case DType.Char: case DType.Int: case DType.UInt: case DType.Long: case DType.ULong: case DType.Enum:
                            return ExpInt(exp);
                        case DType.Float: case DType.Double: case DType.LDouble:
                            return ExpFloat(exp);
                        default: throw new CException(string.Format(CMsg.NotIntExpression, exp.Text), ErrorCode.式不正);
                    }
                case Type.String: return ExpString(exp);
                case Type.Enum: return ExpIdentifier(exp);
                default: throw new CException(string.Format(CMsg.NotConstExpression, exp.Text), ErrorCode.式不正);
            }
        }
        /// <summary>
        /// Evaluates both operands, brings them to a common type with CastArithmetic, emits the add
        /// code, and also adds the compile-time values; the result is constant only if both
        /// operands are, and FoldConst then decides its final form.
        /// </summary>
        private CalcObj ExpAdd(TokenTree exp, CalcExp calc)
        {
            var L = calc(exp.Node[0]);
            var R = calc(exp.Node[1]);
            CastArithmetic(ref L, ref R, exp.Token);

            L.Line = R.Line = exp.Line;
            Code.AddAddCode(ref L, ref R);

            L.Type = CLib.Type.Val;
            L.Value += R.Value;
            L.ExpType = L.ExpType == Type.ConstExp && R.ExpType == Type.ConstExp ? Type.ConstExp : Type.VarExp;
            return L.FoldConst();
        }
        private CalcObj ExpSub(TokenTree exp, CalcExp calc)
        {
            var L = calc(exp.Node[0]);
            var R = calc(exp.Node[1]);
            CastArithmetic(ref L, ref R, exp.Token);

            L.Line = R.Line = exp.Line;
            // GetPointerBytes scales the difference; a zero size means an incomplete element type
            // and is an error.
            int size = L.GetPointerBytes();

            if (size == 0)
                throw new CException(string.Format(CMsg.InvalidImcompleteType, L.Text, exp.Text), ErrorCode.式不正);
            // Subtracting pointers to different types only warns, at level 2.
            if (L.IsPointerOrArray() && R.IsPointerOrArray() && !L.Compare(R))
                ErrAdd(exp.Line, ErrorCode.データ型不正, WARNING, WarningLevel2, string.Format(CMsg.PointerUnmatch, L.GetString(), R.GetString()).Replace("<-", "-"));
            Code.AddSubCode(ref L, ref R);
            // A pointer minus a pointer is an int count of elements.
            if (L.IsPointerOrArray() && R.IsPointerOrArray()) { L.Structure = new TokenList(); L.DataType = DType.Int; }

            L.Type = CLib.Type.Val;
            // Example: with an element size of 4 and values 20 and 8, the result is (20 - 8) / 4 =
            // 3; when the size is 1 the difference is unchanged.
            L.Value = (L.Value - R.Value) / size;
            L.ExpType = L.ExpType == Type.ConstExp && R.ExpType == Type.ConstExp ? Type.ConstExp : Type.VarExp;
            return L.FoldConst();
        }
        private CalcObj ExpMulti(TokenTree exp, CalcExp calc)
        {
            var L = calc(exp.Node[0]);
            var R = calc(exp.Node[1]);
            CastArithmetic(ref L, ref R, exp.Token);

            L.Line = R.Line = exp.Line;
            // Multiplying by a constant 1 returns the other operand as it is, with no multiply
            // code emitted.
            if (L.ExpType == Type.ConstExp && L.Value == 1)
                return R;
            else if (R.ExpType == Type.ConstExp && R.Value == 1)
                return L;
            L.Type = CLib.Type.Val;
            L.Value = L.Value * R.Value;
            L.ExpType = L.ExpType == Type.ConstExp && R.ExpType == Type.ConstExp ? Type.ConstExp : Type.VarExp;
            Code.AddMulCode(ref L, ref R);
            return L.FoldConst();
        }
        /// <summary>
        /// Same pattern as ExpAdd: the compile-time quotient is computed before the divide code is
        /// emitted, and the result is constant only if both operands are.
        /// </summary>
        private CalcObj ExpDivi(TokenTree exp, CalcExp calc)
        {
            var L = calc(exp.Node[0]);
            var R = calc(exp.Node[1]);
            CastArithmetic(ref L, ref R, exp.Token);

            L.Line = R.Line = exp.Line;
            L.Type = CLib.Type.Val;
            L.Value = L.Value / R.Value;
            L.ExpType = L.ExpType == Type.ConstExp && R.ExpType == Type.ConstExp ? Type.ConstExp : Type.VarExp;
            Code.AddDivCode(ref L, ref R);
            return L.FoldConst();
        }
        /// <summary>
        /// Same pattern for %, with the compile-time remainder stored in L.Value before the
        /// remainder code is added.
        /// </summary>
        private CalcObj ExpRemainder(TokenTree exp, CalcExp calc)
        {
            var L = calc(exp.Node[0]);
            var R = calc(exp.Node[1]);
            CastArithmetic(ref L, ref R, exp.Token);

            L.Line = R.Line = exp.Line;
            L.Type = CLib.Type.Val;
            L.Value = L.Value % R.Value;
            L.ExpType = L.ExpType == Type.ConstExp && R.ExpType == Type.ConstExp ? Type.ConstExp : Type.VarExp;
            Code.AddModuroCode(ref L, ref R);
            return L.FoldConst();
        }
    }
}
