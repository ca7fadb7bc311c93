/*
 * Compiles C statements and declarations into 6809 assembly text, adds each line to the static
 * AsmLines list, and then rewrites and wraps that output. Statement reads the current token and
 * either handles it itself or passes it to Declare, Block, a loop or branch compiler, Goto or
 * Return. Each of these moves the shared TokenList past what it used. Jump targets come from the
 * static labelno counter. loopstack holds the break and continue labels of the innermost loop or
 * switch, swstack holds the name of the innermost switch, and LabelTable links goto targets and
 * case labels. Trans09 expands pseudo-mnemonics that contain "@" into real instructions, and
 * AsmCode09.GenerateAsm wraps the result with startup code, runtime library includes and global
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CLibrary;

namespace CLibrary
{
    public partial class CLib
    {

        #region Statement（ステートメント解析）
        //-----------------------------------
        //  Statement（ステートメント解析）
        //-----------------------------------
        private void Statement(ref TokenList list)
        {
            // Each branch must leave list on the token after the statement it used up, because
            // Block calls Statement again and again until it reaches a closing brace.
            switch (list.Type)
            {
                // Storage-class words and type words both start a declaration.
                case Type.Class:
                case Type.DType:
                    Declare(ref List);
                    break;
                case Type.Identifier:
                    // An identifier whose IdTable entry is a Synonym, such as a typedef name, also
                    // starts a declaration. Any other identifier starts either a label or an
                    // expression statement.
                    if (IsIdType(list.Current(), Type.Synonym))
                    {
                        Declare(ref List);
                    }
                    else
                    {
                        // Looks one token ahead: an identifier followed by a colon is a label
                        // definition.
                        if (list.NextToken().IsToken(Type.Colon))
                        {
                            string label = "";
                            // The key is list.Location, a dot and the label name, so equal names
                            // under different locations get different assembly labels. Goto uses
                            // the same key, so whichever of the label or the goto comes first
                            // creates the entry and the other reuses it. For example, with labelno
                            // at 12 the label becomes "_l000012".
                            if (!LabelTable.ContainsKey(list.Location + "." + list.Text))
                            {
                                label = "_l" + labelno++.ToString("d6");
                                LabelTable.Add(list.Location + "." + list.Text, label);
                            }
                            else
                            {
                                label = LabelTable[list.Location + "." + list.Text];
                            }
                            // "equ *" gives the label the current assembly address.
                            AsmLines.Add(label + " equ *");
                            // Two MoveNext calls skip the identifier and its colon.
                            list.MoveNext();
                            list.MoveNext();
                            // A label directly before a closing brace has no statement after it.
                            // This only adds a WithoutSemicolon warning on the previous token's
                            // line, and compiling goes on.
                            if (list.IsToken(Type.RCurl))
                            {
                                ErrAdd(list.PrevToken().Line, ErrorCode.文法不正, WARNING, WarningLevel5, CMsg.WithoutSemicolon);
                            }
                        }
                        else
                        {
                            // The expression's generated code is in calc.Asm. It is added to the
                            // output before the terminating semicolon is checked.
                            CalcObj calc = Expression(ref list, Type.VarExp, true);
                            AsmLines.Add(calc.Asm);
                            // EndOfStatement only warns when the semicolon is missing, so
                            // compiling goes on either way.
                            EndOfStatement(ref list);
                        }
                    }
                    break;
                case Type.Keyword:
                    // Keywords are matched by their text. "else" reaches the default branch and is
                    // an error, because it is only accepted inside CompileIf.
                    switch (list.Text)
                    {
                        case "if":
                            CompileIf(ref list);
                            break;
                        case "for":
                            CompileFor(ref list);
                            break;
                        case "while":
                            While(ref list);
                            break;
                        case "do":
                            CompileDoWhile(ref list);
                            break;
                        case "switch":
                            Switch(ref list);
                            break;
                        case "case":
                            // swstack holds entries only while Switch is compiling a body, so a
                            // case outside any switch fails here.
                            if (swstack.Count == 0)
                            {
                                throw new CException(CMsg.CaseOutOfSwitch, ErrorCode.文法不正);
                            }
                            list.MoveNext();
                            // The case value is parsed as an integer expression, and its constant
                            // Value is used for the label.
                            CalcObj cond = Expression(ref list, Type.IntExp, false);
                            if (!list.IsToken(Type.Colon))
                            {
                                throw new CException(CMsg.WithoutColon, ErrorCode.文法不正, list.PrevToken().Line);
                            }
                            list.MoveNext();
                            // The case label is the switch name plus the constant's 16-bit value.
                            // For example, "_sw000003" with case 10 gives "_sw000003_10", and case
                            // -5 gives "_sw000003_65531". Switch later reads this suffix back with
                            // int.Parse.
                            string label1 = swstack.Peek() + "_" + ((ushort)(int)cond.Value).ToString();
                            // Values that are equal after the ushort cast share one key and are
                            // rejected as duplicate cases. For example, 10 and 65546 both give the
                            // suffix "_10".
                            if (LabelTable.ContainsKey(label1))
                            {
                                throw new CException(CMsg.MultiplyCase, ErrorCode.文法不正);
                            }
                            // The key and the value are the same label name. Switch later finds
                            // the cases by scanning LabelTable keys that begin with its own name.
                            LabelTable.Add(label1, label1);
                            AsmLines.Add(label1 + " equ *");
                            break;
                        case "default":
                            if (swstack.Count == 0)
                            {
                                throw new CException(CMsg.CaseOutOfSwitch, ErrorCode.文法不正);
                            }
                            list.MoveNext();
                            if (!list.IsToken(Type.Colon))
                            {
                                throw new CException(CMsg.WithoutColon, ErrorCode.文法不正, list.PrevToken().Line);
                            }
                            list.MoveNext();
                            // The default label is the switch name plus "_default", for example
                            // "_sw000003_default". The ContainsKey check allows only one per
                            // switch.
                            string label2 = swstack.Peek() + "_default";
                            if (LabelTable.ContainsKey(label2))
                            {
                                throw new CException(CMsg.MultiplyDefault, ErrorCode.文法不正);
                            }
                            LabelTable.Add(label2, label2);
                            AsmLines.Add(label2 + " equ *");
                            break;
                        case "continue":
                            // Switch pushes a Loop whose Continue is "" when there is no enclosing
                            // loop. This rejects a continue that sits in a switch outside any
                            // loop.
                            if (loopstack.Count == 0 || loopstack.Peek().Continue.Equals(""))
                            {
                                throw new CException(CMsg.ContinueOutOfLoop, ErrorCode.文法不正);
                            }
                            // Jumps to the innermost loop's continue target. In a for loop that is
                            // the increment step.
                            AsmLines.Add(" lbra " + loopstack.Peek().Continue);
                            list.MoveNext();
                            EndOfStatement(ref list);
                            break;
                        case "break":
                            // A break inside a switch uses the Loop pushed by Switch, so it jumps
                            // past the switch body rather than out of an enclosing loop.
                            if (loopstack.Count == 0)
                            {
                                throw new CException(CMsg.ContinueOutOfLoop, ErrorCode.文法不正);
                            }
                            AsmLines.Add(" lbra " + loopstack.Peek().Break);
                            list.MoveNext();
                            EndOfStatement(ref list);
                            break;
                        case "goto":
                            Goto(ref list);
                            break;
                        case "return":
                            Return(ref List);
                            break;
                        case "sizeof":
                            // A sizeof statement is evaluated, and its code and value are thrown
                            // away. The trailing semicolon is left for the next Statement call,
                            // which treats it as an empty statement.
                            Expression(ref list, Type.VarExp, true);
                            break;
                        default:
                            // Reports a syntax error that includes the keyword's text.
                            throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
                    }
                    break;
                case Type.LCurl:
                    // A brace-enclosed block gets its own scope.
                    Block(ref list);
                    break;
                case Type.Asm:
                    // The #asm and #endasm marker tokens themselves are dropped. Every other Asm
                    // token's text is added to the output exactly as written.
                    if (!list.IsToken(Type.Asm, "#asm") && !list.IsToken(Type.Asm, "#endasm"))
                    {
                        AsmLines.Add(list.Text, false);
                    }
                    list.MoveNext();
                    break;
                case Type.SemiColon:
                    // An empty statement produces no code.
                    list.MoveNext();
                    break;
                default:
                    // Any other token, such as a leading operator or a literal, starts an
                    // expression statement.
                    AsmLines.Add(Expression(ref list, Type.VarExp, true).Asm);
                    EndOfStatement(ref list);
                    break;
            }
        }

        //-----------------------------------
        //  Block
        //-----------------------------------
        private void Block(ref TokenList list)
        {
            // Skips the opening brace.
            list.MoveNext();
            PushTables();           // blockをきっかけにネストアップ
            // Saves localoffset so that locals declared in this block give their space back when
            // it ends.
            int bak_offset = localoffset;
            // Stops at the closing brace, or at the Null token at the end of input; the second
            // case is reported below.
            while (!list.IsToken(Type.RCurl) && !list.IsToken(Type.Null))
            {
                Statement(ref list);
            }
            // localbytes keeps the largest localoffset reached. Sibling blocks reuse the same
            // space: if one block reaches offset 6 and the next reaches 4, localbytes stays 6.
            if (localoffset > localbytes)
            {
                localbytes = localoffset;
            }
            localoffset = bak_offset;   // blockがおわったらスタックをもとに戻す
            PopTables();            // blockがおわったらネストダウン
            // Reaching here without a closing brace means the input ran out.
            if (!list.IsToken(Type.RCurl))
            {
                throw new CException(CMsg.WithoutRCurl, ErrorCode.文法不正);
            }
            list.MoveNext();
        }
        #endregion

        #region Declare（変数宣言・関数定義）
        //-----------------------------------
        //  Declare（定義）
        //-----------------------------------
        private string Declare(ref TokenList list)
        {
            // Returns a function's name when a body or old-style parameter declarations follow, so
            // the caller can compile the definition. In every other case it returns "" after
            // consuming the semicolon.
            DataStructure ds = new DataStructure();
            bool def = false;
            // The assignment inside the condition records whether a type or class prefix was
            // present. That result is checked after the first declarator has been handled.
            if (def = IsClassOrDType(list.Current()))
            {
                ds = ParseDataType(ref list);
            }
            // A typedef is handled completely by DeclareTypedef, which returns early without the
            // declarator loop.
            if (ds.Class.Equals("typedef"))
            {
                DeclareTypedef(ref list, ds);
                return "";
            }
            // Each pass of the loop handles one declarator. NextVal eats a comma and continues, as
            // in "int a, b;".
            do
            {
                // A declaration with no declarator is accepted only for struct, union or enum, as
                // in "struct s { ... };". Any other type here is a syntax error.
                if (list.IsToken(Type.SemiColon) || list.IsToken(Type.RCurl) || list.IsToken(Type.Null))
                {   // DataTypeのみ宣言
                    if (ds.DataType == DType.Struct || ds.DataType == DType.Union || ds.DataType == DType.Enum)
                    {
                        break;
                    }
                    throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
                }
                // An enum-typed declarator is stored as int. The change stays in ds, so it also
                // holds for the later declarators in the same list.
                if (ds.DataType == DType.Enum)
                {
                    ds.DataType = DType.Int;
                }
                IdStructure id = ParseId(ref list, ds);
                switch (id.Type)
                {
                    case Type.FuncPtr:
                    case Type.Var:
                        DeclareVar(ref list, ds, id);
                        break;
                    case Type.Function:
                        // A named function followed by an opening brace is a definition. Returning
                        // here skips EndOfStatement, so the body's brace stays in place for the
                        // caller.
                        if (!id.Name.Equals(""))
                        {
                            if (list.IsToken(Type.LCurl))
                            {
                                return id.Name;
                            }
                            else if (id.Param.Count > 0 && !IsClassOrDType(id.Param[0].Current()) && IsClassOrDType(list.Current()))
                            {
                                // プロトタイプのIDと変数宣言の切り分け
                                return id.Name;
                            }
                        }
                        // Any other function declarator, including a named one not followed by a
                        // definition, is recorded as a prototype.
                        DeclareFuncProto(ds, id);
                        break;
                    default:
                        throw new CException(string.Format(CMsg.DeclareSyntaxError, id.Name), ErrorCode.文法不正);
                }
                // This check runs after the first declarator has already been handled, so a
                // declaration without a type is rejected only once it has been processed.
                if (!def)
                {
                    throw new CException(string.Format(CMsg.NoDatatype, id.Name), ErrorCode.文法不正);
                }
            } while (NextVal(ref list));
            // Consumes the semicolon after the last declarator, or warns when it is missing.
            EndOfStatement(ref list);
            return "";
        }
        #endregion

        #region Utilitities（ユーティリティ関数）
        //-----------------------------------
        //  IsIdType（IDTableから指定したタイプならTrueを返す）
        //-----------------------------------
        private bool IsIdType(Token t, Type type)
        {
            // Unknown identifiers and tokens that are not identifiers give false. Only an IdTable
            // entry of exactly the given Type gives true.
            if (t.Type == Type.Identifier && IdTable.ContainsKey(t.Text) && IdTable[t.Text].Type == type)
            {
                return true;
            }
            return false;
        }

        //-----------------------------------
        //  IsClassOrDType（トークンが変数宣言の先頭ならTrueを返す）
        //-----------------------------------
        private bool IsClassOrDType(Token t)
        {
            // Typedef names, which are Synonym identifiers, count as the start of a declaration
            // just like built-in type and class words.
            if (t.IsToken(Type.Class) || t.IsToken(Type.DType) || IsIdType(t, Type.Synonym))
            {
                return true;
            }
            return false;
        }

        //-----------------------------------
        //  テーブル
        //-----------------------------------
        private void ClearTables()
        {
            // LabelTable is cleared here but never pushed or popped. Label scoping comes from the
            // Location prefix in its keys, not from nesting.
            IdTable.Clear();
            TagTable.Clear();
            LabelTable.Clear();
        }
        /// <summary>
        /// IdTable and TagTable always nest together, which gives struct tags the same block scope
        /// as identifiers.
        /// </summary>
        private void PushTables()
        {
            IdTable.Push();
            TagTable.Push();
        }
        private void PopTables()
        {
            // PopTables never removes the last level, so the outermost scope survives a Pop that
            // has no matching Push.
            if (IdTable.Level > 1)
            {
                IdTable.Pop();
            }
            if (TagTable.Level > 1)
            {
                TagTable.Pop();
            }
        }
        #endregion

        #region Statement Analysis
        //-----------------------------------
        //  Switch
        //-----------------------------------
        private void Switch(ref TokenList list)
        {
            // Lines beginning with "*" are assembler comment lines that mark each construct in the
            // output.
            AsmLines.Add("*switch");
            list.MoveNext();
            if (!list.IsToken(Type.LParen))
            {
                throw new CException(String.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            CalcObj cond = Expression(ref list, Type.VarExp, false);
            // An error is raised only when the condition is neither a simple integer nor a
            // pointer.
            if (!cond.IsInteger() || !cond.IsSimple())
            {
                if (!cond.IsPointer())
                {
                    throw new CException(string.Format(CMsg.NotIntExpression, cond.Text), ErrorCode.式不正);
                }
            }
            // The dispatch sequence added later compares register D with each case value, so the
            // condition's code comes before it.
            AsmLines.Add(cond.Asm);
            if (!list.IsToken(Type.RParen))
            {
                throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
            }
            list.MoveNext();
            if (!list.IsToken(Type.LCurl))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            // The body is compiled into the emptied AsmLines while asm_bak keeps everything up to
            // the condition. The dispatch code can only be built after the body has recorded its
            // case labels, so it is added to asm_bak first and the body after it. The final order
            // is condition, dispatch, body, break label.
            AsmList asm_bak = new AsmList(AsmLines);
            AsmLines.Clear();
            // The switch name and the break label each take one labelno value. For example, with
            // labelno at 3 they are "_sw000003" and "_l000004".
            string sw = "_sw"+labelno++.ToString("d6");
            string con, brk;
            bool max;

            con = "";
            brk = "_l"+labelno++.ToString("d6");
            swstack.Push(sw);
            // A continue inside the switch inherits the enclosing loop's continue label. When
            // there is no enclosing loop the label is "", which the continue case rejects.
            if (loopstack.Count > 0)
            {
                con = loopstack.Peek().Continue;
            }
            loopstack.Push(new Loop(con, brk));
            // The body is a single statement, normally a block that holds the case and default
            // labels.
            Statement(ref list);
            max = false;
            // The keys are visited in sorted order. Digits sort before letters, so all numeric
            // case keys of this switch come before its "_default" key.
            foreach (KeyValuePair<string, string> obj in new SortedDictionary<string, string>(LabelTable))
            {
                if (obj.Key.StartsWith(sw))
                {
                    // A default takes an unconditional jump. Setting max skips the jump to the
                    // break label, and the loop stops because the case comparisons have already
                    // been emitted.
                    if (obj.Key.EndsWith("default"))
                    {
                        asm_bak.Add(" lbra " + obj.Key);
                        max = true;
                        break;
                    }
                    else
                    {
                        // Reads back the integer written by the case label, a value from 0 to 65535.
                        int val = int.Parse(obj.Key.Substring(obj.Key.LastIndexOf('_') + 1));
                        // Storing D sets the zero flag from D's value, so a zero case needs no
                        // compare. The two bytes just below the stack pointer are overwritten.
                        if (val == 0)
                        {
                            asm_bak.Add(" std -2,s");
                        }
                        else
                        {
                            // The value is formatted as 4 hex digits.
                            asm_bak.Add(" cmpd #$" + val.ToString("X4"));
                        }
                        // Case -5, with suffix 65531, produces "cmpd #$FFFB" followed by "lbeq
                        // _sw000003_65531".
                        asm_bak.Add(" lbeq " + obj.Key);
                    }
                }
            }
            // With no default, a value that matches no case jumps past the body to the break
            // label.
            if (!max)
            {
                asm_bak.Add(" lbra " + brk);
            }
            // The body follows the dispatch code, and the combined list replaces AsmLines.
            asm_bak.Add(AsmLines);
            AsmLines = asm_bak;
            AsmLines.Add(brk + " equ *");
            // Both stacks are popped so that enclosing constructs see their own switch and loop
            // again.
            swstack.Pop();
            loopstack.Pop();
        }

        //-----------------------------------
        //  For
        //-----------------------------------
        private void CompileFor(ref TokenList list)
        {
            AsmLines.Add("*for");
            // The loop gets its own scope, so a variable declared in the init clause is visible
            // only in the loop. localoffset is restored at the end.
            PushTables();
            int bak_offset = localoffset;
            list.MoveNext();
            if (!list.IsToken(Type.LParen))
            {
                throw new CException(String.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            // The init clause is empty, a declaration (Declare consumes its semicolon) or an
            // expression followed by a semicolon.
            if (list.IsToken(Type.SemiColon))
            {
                list.MoveNext();
            }
            else if (IsClassOrDType(list.Current()))
            {
                Declare(ref list);
            }
            else
            {
                AsmLines.Add(Expression(ref list, Type.VarExp, true).Asm);
                EndOfStatement(ref list);
            }
            string con, lop, brk;
            CalcObj cond, addr;
            // con marks the test at the top, lop the increment step (the continue target), and brk
            // the exit.
            con = "_l"+labelno++.ToString("d6");
            lop = "_l"+labelno++.ToString("d6");
            brk = "_l"+labelno++.ToString("d6");
            // If the condition is absent, cond stays a new CalcObj and no test comes from
            // CondExpression.
            cond = new CalcObj();
            if (!list.IsToken(Type.SemiColon))
            {
                // As in While and CompileIf, CondExpression gets false and the label that control
                // takes past the body when the test fails.
                cond = CondExpression(ref list, false, brk);
            }
            EndOfStatement(ref list);
            // The increment is parsed now, but its code is placed after the body. The layout is
            // con, condition, body, lop, increment, jump to con, brk.
            addr = (!list.IsToken(Type.RParen)) ? Expression(ref list, Type.VarExp, true) : new CalcObj();
            // continue jumps to lop, so the increment still runs before the next test.
            loopstack.Push(new Loop(lop, brk));
            if (!list.IsToken(Type.RParen))
            {
                throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
            }
            list.MoveNext();
            AsmLines.Add(con + " equ *");
            AsmLines.Add(cond.Asm);
            Statement(ref list);
            AsmLines.Add(lop + " equ *");
            AsmLines.Add(addr.Asm);
            AsmLines.Add(" lbra " + con);
            AsmLines.Add(brk + " equ *");
            loopstack.Pop();
            // Like Block, keeps the local-storage peak and then frees the loop's locals.
            if (localoffset > localbytes)
            {
                localbytes = localoffset;
            }
            localoffset = bak_offset;
            PopTables();
        }

        //-----------------------------------
        //  Do
        //-----------------------------------
        private void CompileDoWhile(ref TokenList list)
        {
            AsmLines.Add("*do");
            list.MoveNext();
            string con, lop, brk;
            CalcObj cond;
            // con marks the top of the body, where a true test jumps back. lop, just before the
            // test, is the continue target, and brk follows the loop.
            con = "_l"+labelno++.ToString("d6");
            lop = "_l"+labelno++.ToString("d6");
            brk = "_l"+labelno++.ToString("d6");
            // A continue jumps to lop, so the condition is still checked.
            loopstack.Push(new Loop(lop, brk));
            AsmLines.Add(con + " equ *");
            Statement(ref list);
            if (!list.IsToken(Type.Keyword, "while"))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            if (!list.IsToken(Type.LParen))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            AsmLines.Add(lop + " equ *");
            // Here CondExpression gets true and con, which sends control back to the top while the
            // condition holds.
            cond = CondExpression(ref list, true, con);
            AsmLines.Add(cond.Asm);
            AsmLines.Add(brk + " equ *");
            if (!list.IsToken(Type.RParen))
            {
                throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
            }
            list.MoveNext();
            loopstack.Pop();
            // A do-while needs a semicolon after its closing parenthesis.
            EndOfStatement(ref list);
        }

        //-----------------------------------
        //  While
        //-----------------------------------
        private void While(ref TokenList list)
        {
            AsmLines.Add("*while");
            list.MoveNext();
            if (!list.IsToken(Type.LParen))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            string con, brk;
            CalcObj cond;
            con = "_l"+labelno++.ToString("d6");
            brk = "_l"+labelno++.ToString("d6");
            // A continue goes back to con and checks the condition again. The layout is con, test,
            // body, jump to con, brk.
            loopstack.Push(new Loop(con, brk));
            AsmLines.Add(con + " equ *");
            cond = CondExpression(ref list, false, brk);
            AsmLines.Add(cond.Asm);
            if (!list.IsToken(Type.RParen))
            {
                throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
            }
            list.MoveNext();
            Statement(ref list);
            AsmLines.Add(" lbra " + con);
            AsmLines.Add(brk + " equ *");
            loopstack.Pop();
        }

        //-----------------------------------
        //  If
        //-----------------------------------
        private void CompileIf(ref TokenList list)
        {
            AsmLines.Add("*if");
            list.MoveNext();
            if (!list.IsToken(Type.LParen))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            list.MoveNext();
            string las;
            CalcObj cond;
            // las is where control goes when the condition fails: the start of the else branch, or
            // the end of the statement if there is no else.
            las = "_l"+labelno++.ToString("d6");
            cond = CondExpression(ref list, false, las);
            AsmLines.Add(cond.Asm);
            if (!list.IsToken(Type.RParen))
            {
                throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
            }
            list.MoveNext();
            Statement(ref list);
            // With an else, the then-branch ends with a jump over the else branch to las1. For
            // labels 5 and 6 the layout is test, then-code, "lbra _l000006", "_l000005 equ *",
            // else-code, "_l000006 equ *".
            if (list.IsToken(Type.Keyword, "else"))
            {
                list.MoveNext();

                string las1 = "_l"+labelno++.ToString("d6");
                AsmLines.Add(" lbra " + las1);
                AsmLines.Add(las + " equ *");
                Statement(ref list);
                AsmLines.Add(las1 + " equ *");
            }
            else
            {
                AsmLines.Add(las + " equ *");
            }
        }

        //-----------------------------------
        //  Goto
        //-----------------------------------
        private void Goto(ref TokenList list)
        {
            AsmLines.Add("*goto");
            list.MoveNext();
            if (!list.IsToken(Type.Identifier))
            {
                throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
            }
            string label = "";
            // Uses the same Location-and-name key as a label statement. A forward goto creates the
            // label name here, and the later label statement reuses it.
            if (!LabelTable.ContainsKey(list.Location + "." + list.Text))
            {
                label = "_l"+labelno++.ToString("d6");
                LabelTable.Add(list.Location + "." + list.Text, label);
            }
            else
            {
                label = LabelTable[list.Location + "." + list.Text];
            }
            AsmLines.Add(" lbra " + label);
            list.MoveNext();
            EndOfStatement(ref list);
        }

        //-----------------------------------
        //  Return
        //-----------------------------------
        private void Return(ref TokenList list)
        {
            // The enclosing function is found in the outermost table under list.Location. Its
            // return type is used for every check below.
            VarInfo fun = new VarInfo(IdTable.Root()[list.Location].ToVar());
            fun.Shift();
            AsmLines.Add("*return");
            list.MoveNext();
            // A return with a value is checked against the function type. A bare return in a
            // function that is not void only warns.
            if (!list.IsToken(Type.SemiColon))
            {
                CalcObj left = Expression(ref list, Type.VarExp, true);
                // Returning a value from a void function is a warning, not an error.
                if (fun.IsSimple() && fun.DataType == DType.Void)
                {
                    ErrAdd(list.Line, ErrorCode.関数不正, WARNING, WarningLevel4, string.Format(CMsg.VoidFuncReturns, fun.Name));
                }
                // A struct mismatch is an error, while other non-simple mismatches, such as
                // pointer types, only warn.
                if (fun.IsStruct() || left.IsStruct())
                {
                    if (!fun.Compare(left))
                    {
                        throw new CException(string.Format(CMsg.StructUnmatch, fun.GetString(), left.GetString()), ErrorCode.式不正);
                    }
                }
                if (!fun.IsSimple() || !left.IsSimple())
                {
                    if (!fun.Compare(left))
                    {
                        ErrAdd(List.Line, ErrorCode.式不正, WARNING, WarningLevel2, string.Format(CMsg.ReturnValueUnmatch, left.GetString(), fun.GetString()));
                    }
                }
                if (left.IsSimple() && left.DataType == DType.Void)
                {
                    throw new CException(string.Format(CMsg.InvalidVoid, "return"), ErrorCode.式不正);
                }
                // Returning a const pointer from a function whose return type is not const warns
                // but still compiles.
                if (left.IsPointer() && left.Const && !fun.Const)
                {
                    ErrAdd(left.Line, ErrorCode.式不正, WARNING, WarningLevel3, string.Format(CMsg.CopyConstPointer, left.Text));
                }
                // The value is pushed in its own type, converted by CastVal to the function type,
                // and pulled back in the function type before the return code is added.
                left.Asm.Add(Code.GetPushCode(left.GetValueType()), true);
                left.CastVal(fun);
                left.Asm.Add(Code.GetPullCode(fun.GetValueType()), true);
                left.Asm.Add(Code.GetReturnCode(left), true);
                AsmLines.Add(left.Asm);
            }
            else if (fun.IsPointer() || fun.DataType != DType.Void)
            {
                ErrAdd(list.Line, ErrorCode.関数不正, WARNING, WarningLevel4, string.Format(CMsg.WithoutReturnValue, fun.Name));
            }
            // This epilogue is emitted for every return. "leas ,u" sets S to the frame pointer U,
            // and "puls u,pc" restores the caller's U and returns.
            AsmLines.Add(" leas ,u");
            AsmLines.Add(" puls u,pc");
            EndOfStatement(ref list);
        }

        //-----------------------------------
        //  NextVal
        //-----------------------------------
        private bool NextVal(ref TokenList list)
        {
            // Consumes a comma and returns true so that Declare handles another declarator. Any
            // other token ends the list.
            if (list.IsToken(Type.Comma))
            {
                list.MoveNext();
                return true;
            }
            return false;
        }

        //-----------------------------------
        //  EndOfStatement
        //-----------------------------------
        private void EndOfStatement(ref TokenList list)
        {
            // A missing semicolon is only warned about, on the previous token's line, and the
            // current token is not consumed.
            if (!list.IsToken(Type.SemiColon))
            {
                ErrAdd(list.PrevToken().Line, ErrorCode.文法不正, WARNING, WarningLevel5, CMsg.WithoutSemicolon);
                return;
            }
            list.MoveNext();
        }
        #endregion

        #region AsmTranslate 6809 to 6309
        /// <summary>
        /// Makes one pass over AsmLines and builds a new line list. Lines whose command contains
        /// "@" are expanded into real instructions, and all others are copied unchanged. The
        /// Command, Operand and Suffix values refer to the line at Pos.
        /// </summary>
        private void Trans09()
        {
            List<string> asm = new List<string>();
            AsmLines.Pos = 0;
            while (AsmLines.Pos < AsmLines.Count)
            {
                if (AsmLines.Command.Equals("ld@e"))
                {
                    string ope = AsmLines.Operand;
                    // An immediate "#$" operand holds eight hex digits: the first four go to D and
                    // the next four to X. "#$12345678" gives "ldd #$1234" and "ldx #$5678", and
                    // "#$00005678" gives "clra", "clrb", "ldx #$5678".
                    if (ope.StartsWith("#$"))
                    {
                        if (ope.Substring(0, 6).Equals("#$0000"))
                        {
                            asm.Add(" clra" + AsmLines.Suffix);
                            asm.Add(" clrb" + AsmLines.Suffix);
                        }
                        else
                        {
                            asm.Add(" ldd #$" + ope.Substring(2, 4) + AsmLines.Suffix);
                        }
                        asm.Add(" ldx #$" + ope.Substring(6, 4) + AsmLines.Suffix);
                    }
                    else
                    {
                        // For a memory operand, D is loaded from the address and X from the
                        // address plus 2.
                        asm.Add(" ldd " + ConvOperand(AsmLines.Current()));
                        asm.Add(" ldx " + ConvOperand(AsmLines.Current(), 2));
                    }
                }
                else if (AsmLines.Command.Equals("st@e"))
                {
                    // Stores the same way: D at the address and X at the address plus 2.
                    asm.Add(" std " + ConvOperand(AsmLines.Current()));
                    asm.Add(" stx " + ConvOperand(AsmLines.Current(), 2));
                }
                else if (AsmLines.Command.Equals("ld@ud"))
                {
                    // Loads one byte into B and clears A, which zero-extends it into D.
                    asm.Add(" ldb " + ConvOperand(AsmLines.Current()));
                    asm.Add(" clra" + AsmLines.Suffix);
                }
                else if (AsmLines.Command.Contains("@"))
                {
                    // Any other command with "@" is used with the "@" removed and its operand
                    // converted.
                    string mne = AsmLines.Command.Replace("@","");
                    asm.Add(string.Format(" {0} {1}", mne, ConvOperand(AsmLines.Current())));
                }
                else
                {
                    // Lines without "@" in the command, including labels and comments, are copied
                    // as they are.
                    asm.Add(AsmLines.Text);
                }
                AsmLines.Pos++;
            }
            // The expanded lines replace the old content.
            AsmLines.Clear();
            AsmLines.Add(asm, false);
        }
        private string ConvOperand(AsmText asmtxt)
        {
            return ConvOperand(asmtxt, 0);
        }
        private string ConvOperand(AsmText asmtxt, int offset)
        {
            // A "++" in the operand is reduced to "+" before the operand is analysed.
            string oper = asmtxt.Operand.Replace("++", "+");
            // Immediate operands are returned from AfterOperand without conversion.
            if (oper.StartsWith("#"))
            {
                return asmtxt.AfterOperand;
            }
            bool indirect;
            // Brackets for indirect addressing are removed here and put back after the operand is
            // converted.
            if ((indirect = oper.StartsWith("[")) == true)
            {
                oper = oper.Substring(1, oper.Length - 2);
            }
            // For a lea command, an operand without a "@" register marker becomes PC-relative:
            // "sym" becomes "sym,pcr".
            if (asmtxt.Command.StartsWith("lea") && !oper.StartsWith("@"))
            {
                return oper+",pcr"+asmtxt.Suffix;
            }
            // offset 2 appends "+2" so the second word of a four-byte value is addressed.
            KeyValuePair<string, string> pare = GetOperandElements(oper + (offset > 0 ? "+" + offset : ""), indirect);
            // An empty register part means the key already holds the whole operand, such as "<16"
            // or "sym,pcr".
            if (pare.Value.Equals(""))
            {
                oper = pare.Key;
            }
            else
            {
                oper = pare.Key + "," + pare.Value;
            }
            oper = (indirect) ? string.Format("[{0}]", oper) : oper;
            return oper + asmtxt.Suffix;
        }
        private KeyValuePair<string, string> GetOperandElements(string operand, bool indirect)
        {
            // Tokenizes the operand. A "@" token and the token after it become a single Register
            // token. Identifiers become values taken from their IdTable offset, or 0 when unknown,
            // so that Calc can evaluate the expression.
            TokenList ref_list = LineAnalysis(operand, 0);
            TokenList list_tmp = new TokenList();
            string reg;
            string ofs;
            for (int li = 0; li < ref_list.Count(); li++)
            {
                if (ref_list[li].IsToken(Type.Other, "@"))
                {
                    ref_list[li].Type = Type.Register;
                    ref_list[li].Text = ref_list[li + 1].Text;
                    list_tmp.Add(ref_list[li]);
                    li++;
                }
                else
                {
                    if (ref_list[li].Type == Type.Identifier)
                    {
                        ref_list[li].Type = Type.Val;
                        ref_list[li].Value = (IdTable.ContainsKey(ref_list[li].Text)) ? IdTable[ref_list[li].Text].ToVar().Offset : 0;
                    }
                    list_tmp.Add(ref_list[li]);
                }
            }
            // A register is recognised only when it is the first token.
            reg = (list_tmp[0].IsToken(Type.Register)) ? list_tmp[0].Text : "";
            ofs = list_tmp.RebuildText()[0];
            if (reg.Equals(""))
            {
                // With no register, a result below 256 on a direct operand gets "<", which selects
                // direct-page addressing on the page AsmInit puts in DP. Indirect operands and
                // larger values become PC-relative with ",pcr".
                int i_ofs = Calc(ref list_tmp);
                ofs = (!indirect && i_ofs < 256) ? "<" + ofs : ofs + ",pcr";     // 0～255 ダイレクト（固定）
            }
            else if (ofs.Length > 2)
            {
                // Drops the first two characters of the rebuilt text. A text of two characters or
                // fewer leaves an empty offset, which ConvOperand turns into a form like ",u".
                ofs = ofs.Substring(2);
            }
            else
            {
                ofs = "";
            }
            return new KeyValuePair<string, string>(ofs, reg);
        }
        #endregion

        private List<string> funcAll = new List<string>();
        private List<string> funcStatic = new List<string>();
        private List<string> funcUsed = new List<string>();
		/// <summary>
		/// These keywords are matched by text in Statement's keyword switch. The exception is
		/// "else", which is accepted only after an if statement.
		/// </summary>
		private List<string> KwdList = new List<string>
        {
            "break",
            "case",
            "continue",
            "default",
            "do",
            "else",
            "for",
            "goto",
            "if",
            "return",
            "sizeof",
            "switch",
            "while"
        };
        private List<string> TypeList = new List<string>
        {
            "char",
            "const",
            "double",
            "enum",
            "float",
            "int",
            "long",
            "short",
            "signed",
            "struct",
            "union",
            "unsigned",
            "volatile",
            "void"
        };
        /// <summary>
        /// "typedef" is listed as a class word, and Declare sends it to DeclareTypedef through
        /// ds.Class.
        /// </summary>
        private List<string> ClassList = new List<string>
        {
            "auto",
            "extern",
            "register",
            "static",
            "typedef"
        };

        // プロパティ設定用
        public Dictionary<string, int> Defines { get; set; } = new Dictionary<string, int>();
        public string LibPath { get; set; } = "";
        public bool ImplictFunction { get; set; } = true;

        //-----------------------------------
        //  コンストラクタ
        //-----------------------------------
        public CLib()
        {
        }
        #region Static Object（クラス・構造体用のオブジェクト宣言）
        // プロパティ入出力用
        static List<CText> Text = new List<CText>();
        /// <summary>
        /// These fields are static, so every CLib instance shares one token list, one output and
        /// one set of tables.
        /// </summary>
        static TokenList List = new TokenList();
        /// <summary>
        /// Switch and GenerateAsm each replace this object with a new AsmList, so a reference kept
        /// to an older list misses later output.
        /// </summary>
        static AsmList AsmLines = new AsmList();

        // Dictionary
        static Dictionary<string, TokenList> DefineTable = new Dictionary<string, TokenList>();
        static Dictionary<string, StructInfo> StructTable = new Dictionary<string, StructInfo>();
        static Dictionary<string, int> MacroTable = new Dictionary<string, int>();
        static Dictionary<string, string> StringTable = new Dictionary<string, string>();
        /// <summary>
        /// Keys are either "Location.name" for goto labels or the switch name plus a case value or
        /// "_default" for switch labels. Switch finds its cases by prefix.
        /// </summary>
        static Dictionary<string, string> LabelTable = new Dictionary<string, string>();

        // Mnemonic
        static Dictionary<string, string> SComp = new Dictionary<string, string>()
        {
            { "==", "beq" },
            { "!=", "bne" },
            { ">",  "bgt" },
            { ">=", "bge" },
            { "<",  "blt" },
            { "<=", "ble" },
        };
        /// <summary>
        /// These are the unsigned versions of SComp: equality branches are the same, and ordered
        /// comparisons use bhi, bhs, blo and bls.
        /// </summary>
        static Dictionary<string, string> UComp = new Dictionary<string, string>()
        {
            { "==", "beq" },
            { "!=", "bne" },
            { ">",  "bhi" },
            { ">=", "bhs" },
            { "<",  "blo" },
            { "<=", "bls" }
        };
        /// <summary>
        /// Maps each comparison to its opposite, so "&lt;" becomes "&gt;=". A branch can then be
        /// taken when the original test is false.
        /// </summary>
        static Dictionary<string, string> RComp = new Dictionary<string, string>()
        {
            { "==", "!=" },
            { "!=", "==" },
            { ">",  "<=" },
            { ">=", "<" },
            { "<",  ">=" },
            { "<=", ">" }
        };
        /// <summary>
        /// Scoped by PushTables and PopTables. Root is the outermost level, where Return looks up
        /// functions.
        /// </summary>
        static Table<string, Symbol> IdTable = new Table<string, Symbol>();
        static Table<string, Tag> TagTable = new Table<string, Tag>();
        static List<Dictionary<string, Symbol>> IdTables = new List<Dictionary<string, Symbol>>();
        static List<ErrorInfo> Err = new List<ErrorInfo>();
        static Stack<IfCondition> ifstack = new Stack<IfCondition>();
        /// <summary>
        /// The top entry holds the continue and break labels for the innermost loop or switch.
        /// </summary>
        static Stack<Loop> loopstack = new Stack<Loop>();
        static Stack<string> swstack = new Stack<string>();

        // Int
        static int start = 0x1000;
        /// <summary>
        /// Each generated "_l" or "_sw" label takes the next value, written as six digits.
        /// </summary>
        static int labelno = 0;
        static int globaloffset = 0;
        /// <summary>
        /// localoffset is the current local-storage offset within a function. localbytes is the
        /// highest offset reached, which Block and CompileFor keep up to date.
        /// </summary>
        static int localoffset = 0;
        static int localbytes = 0;

        // bool
        static bool ismainprm = false;
        /// <summary>
        /// When set, GenerateAsm also includes the floating-point runtime library.
        /// </summary>
        static bool isdouble = false;
        static bool isstruct = false;
        static bool KanjiEnabled = true;

        static bool isoptimize = true;
        static bool isremove = true;
        #endregion

        #region Unique Class（クラス・構造体用のクラス宣言）
        //-----------------------------------
        //  AsmCode09
        //-----------------------------------
        private partial class AsmCode09 : AsmCode
        {
            //-----------------------------
            //  GenerateAsm
            //-----------------------------
            public override void GenerateAsm()
            {
                // Puts together the final order: startup code, string data, runtime library
                // includes, the compiled code, a blank line and the global labels. The result then
                // replaces AsmLines.
                AsmList head = new AsmList();
                head.Add(AsmInit(), false);
                head.Add(AsmString(), false);
                head.Add("*ランタイム");
                head.Add(" lib cruntfm.asm", false);
                head.Add(" lib cint09.asm", false);
                if (isdouble)
                {
                    head.Add(" lib cfloat09.asm", false);
                }
                head.Add(AsmLines);
                head.Add("");
                head.Add(AsmGlobalLabel(), false);
                AsmLines = head;
            }

            //-----------------------------
            //  AsmInit（初期化部）
            //-----------------------------
            private List<string> AsmInit()
            {
                // The startup code saves the caller's registers and sets DP to the high byte of
                // _WORK's address. It stores S in _SSTACK, optionally fetches main's parameters,
                // runs global initialisation and an optional timer read, then calls main. Because
                // _exit reloads S from _SSTACK, a jump to _exit from any call depth still returns
                // to the caller.
                List<string> asm = new List<string>();
                asm.Add("*");
                asm.Add("* 6809 Cross C Compiler for Windows");
                asm.Add("*   copyright 2021 by soldatro");
                asm.Add("*");
                // setdp tells the assembler which direct page the code uses, matching the DP value
                // loaded at run time by the two tfr instructions.
                asm.Add(" setdp _WORK/256");
                // start is written as four hex digits, so 0x1000 gives "org $1000".
                asm.Add(" org $" + ((short)start).ToString("x4"));
                asm.Add("_entry pshs cc,dp,x,y,u");
                asm.Add(" leau _WORK,pcr");
                asm.Add(" tfr u,d");
                asm.Add(" tfr a,dp");
                asm.Add(" sts _SSTACK,pcr");
                asm.Add("");

                if (ismainprm)
                {
                    asm.Add("*main関数引数取り込み");
                    asm.Add(" lbsr _GETPRM");
                    asm.Add("");
                }

                asm.AddRange(AsmInitGlobal());

                // The timer block is assembled only when _stmr is defined.
                asm.Add(" ifdef _stmr");
                asm.Add("*実行開始時のタイマー値");
                asm.Add(" leau _stmr,pcr");
                asm.Add(" pshs u");
                asm.Add(" lbsr _RTIMER");
                asm.Add(" leas 2,s");
                asm.Add(" endif");
                asm.Add("");
                asm.Add("*main関数呼び出し");
                asm.Add(" lbsr main");
                asm.Add("_exit lds _SSTACK,pcr");
                asm.Add(" puls cc,dp,x,y,u,pc");
                asm.Add("");
                return asm;
            }

            //-----------------------------
            //  AsmInitGlobal（初期化部）
            //-----------------------------
            private List<string> AsmInitGlobal()
            {
                List<string> asm0 = new List<string>();

                // Only variables and function pointers marked Used take part. With none, no
                // clearing loop and no initialisation code are produced.
                List<Symbol> id_list = IdTable.Peek().Values.Where(id => (id.Type == Type.Var || id.Type == Type.FuncPtr) && id.ToVar().Used).ToList();

                if (id_list.Count() > 0)
                {
                    string label = "_l" + labelno++.ToString("d6");
                    asm0.Add("*グローバルエリア初期化");
                    // Clears every byte from _WORK up to _SSTACK. D counts the bytes left, and the
                    // loop repeats until subd brings D to zero.
                    asm0.Add(" leax _WORK,pcr");
                    asm0.Add(" ldd  #_SSTACK-_WORK");
                    asm0.Add(label + " clr ,x+");
                    asm0.Add(" subd #1");
                    asm0.Add(" bne " + label);
                    asm0.Add("");

                    AsmList asm1 = new AsmList();
                    foreach (Symbol obj in id_list)
                    {
                        // Each used variable then adds its own initialisation code after the
                        // memory has been cleared.
                        asm1.Add(obj.ToVar().Inicode, true);
                    }
                    asm0.AddRange(asm1.ToList());
                }
                return asm0;
            }
        }
        #endregion
    }
}
