/*
 * Turns C source lines into a preprocessed line table and then compiles that table, one
 * translation unit at a time, into assembly text. _PreProcess joins backslash-continued lines and
 * tokenizes each one. It expands macros through Define and DeployDefine, tracks conditional
 * compilation on ifstack, records #define bodies in DefineTable with parameter counts in
 * MacroTable, and recurses into #include files. Each kept line goes to Text with its file, line
 * and unit, and errors are attached with ErrAdd to the Text entry just added. Parse later splits
 * the token stream by the unit stored in Text, so preprocessing must run first. It runs Pass on
 * each unit, and Pass hands function definitions to Function, which wraps each body in a
 * stack-frame prologue and epilogue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common;
using static Common.Encode;

namespace CLibrary
{
    public partial class CLib
    {
        /// <summary>
        /// Preprocesses one file's lines and recurses for #include with nest one deeper. It returns
        /// ERROR when #error or a failed #include stops it, and GetErrStatus otherwise. Lines from
        /// an included file go into Text at the point of the #include, under the same unit, so Text
        /// keeps source order. The macro tables and the conditional stack are class state rather
        /// than locals, so definitions and open blocks carry into included files and back out of
        /// them.
        /// </summary>
        private int _PreProcess(string[] ctext, string filename, int unit, int nest)
        {
            // Checked on entry, so the throw happens inside the recursive call made for an
            // #include; the including call's #include handler catches it, reports it and stops
            // that file.
            if (nest > MAX_INCLUDE_NEST)
            {
                throw new CException(CMsg.IncludeNestingOverflow, ErrorCode.ファイル不正);
            }

            // clist holds the logical line being built. It is reset after every handled line, and
            // only a trailing backslash leaves it filled for the next round of the loop.
            string clist = "";
            int pos = 0;
            for (int i = 0; i < ctext.Length; i++)
            {
                pos++;
                // Trailing spaces and tabs are trimmed before the backslash test, so blanks after
                // a continuation backslash do not stop the continuation.
                clist += ctext[i].TrimEnd(' ', '\t');
                if (clist.Length > 0)
                {
                    char c = clist[clist.Length - 1];
                    if (c.Equals('\\'))
                    {
                        // 行継続
                        clist = clist.Substring(0, clist.Length - 1);
                        continue;
                    }
                }
                TokenList list = LineAnalysis(clist, 0);
                try
                {
                    if (!list.IsToken(Type.Define) && !list.IsToken(Type.If))
                    {
                        list = Define(list);
                    }
                }
                catch (CException e)
                {
                    // Every error on this path follows the same pattern: the unexpanded line is
                    // stored with TextAdd first, so that Text.Count() - 1 is its index, and then
                    // ErrAdd attaches the message to that index.
                    TextAdd(clist, filename, pos, unit);
                    ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                    clist = "";
                    continue;
                }
                if (list.IsToken(Type.If, "#if"))
                {
                    try
                    {
                        int status = 0;
                        // Status says whether lines in this block are kept. Elif records that some
                        // branch of this #if chain has already been taken, and later #elif and
                        // #else lines use it to stay off.
                        IfCondition ifc = new IfCondition();
                        list.MoveNext();
                        list = BuildCondExpression(list);
                        status = Calc(ref list);
                        // Calc consumes the expression and leaves the list on the first token it
                        // did not use, which must be the end of the line.
                        if (!list.IsToken(Type.Null))
                        {
                            throw new CException(string.Format(CMsg.UnnecessaryCharsAfter, "#if", list.Text), ErrorCode.条件コンパイル不正);
                        }
                        // A nested #if inside a block that is already false stays false no matter
                        // what its condition says, and Elif stays unset. A later #elif or #else at
                        // this level checks the enclosing block, so it never turns on code inside a
                        // skipped outer block.
                        if (ifstack.Count == 0 || ifstack.Peek().Status)
                        {
                            // Example: '#if 2' gives Status true and Elif true. '#if 0' gives
                            // Status false and leaves Elif false, so a later #elif or #else in the
                            // chain can still turn on.
                            ifc.Status = (status != 0);
                            if (status != 0)
                            {
                                ifc.Elif = true;
                            }
                        }
                        else
                        {
                            // elifが偽となっているとき
                            ifc.Status = false;
                        }
                        ifstack.Push(ifc);
                        clist = "";
                    }
                    catch (CException e)
                    {
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                        clist = "";
                    }
                }
                else if (list.IsToken(Type.If, "#ifdef") || list.IsToken(Type.If, "#ifndef"))
                {
                    try
                    {
                        IfCondition ifc = new IfCondition();
                        Token ifop = list.Current();
                        // id is read with NextToken before MoveNext, so after the move the list
                        // sits on the identifier, and the NextToken check below looks at whatever
                        // follows it.
                        Token id = list.NextToken();
                        list.MoveNext();
                        if (id.Type != Type.Identifier)
                        {
                            throw new CException(string.Format(CMsg.ConditionalIfSyntaxError, id.Text), ErrorCode.条件コンパイル不正);
                        }
                        if (list.NextToken().Type != Type.Null)
                        {
                            throw new CException(string.Format(CMsg.UnnecessaryCharsAfter, "#ifdef/#ifndef", list.NextToken().Text), ErrorCode.条件コンパイル不正);
                        }
                        if (ifstack.Count == 0 || ifstack.Peek().Status)
                        {
                            // #ifdef is true when the name is a key in DefineTable, and #ifndef is
                            // the opposite. A true result also sets Elif, so a later #else in the
                            // block is skipped.
                            if (ifop.Text.Equals("#ifdef"))
                            {
                                ifc.Status = DefineTable.ContainsKey(id.Text);
                                if (DefineTable.ContainsKey(id.Text))
                                {
                                    ifc.Elif = true;
                                }
                            }
                            else
                            {
                                ifc.Status = !DefineTable.ContainsKey(id.Text);
                                if (!DefineTable.ContainsKey(id.Text))
                                {
                                    ifc.Elif = true;
                                }
                            }
                        }
                        else
                        {
                            // elifが偽となっているとき
                            ifc.Status = false;
                        }
                        ifstack.Push(ifc);
                        clist = "";
                    }
                    catch (CException e)
                    {
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                        clist = "";
                    }
                }
                else if (list.IsToken(Type.If, "#elif"))
                {
                    try
                    {
                        // #elif is rejected when no block is open, or after this block's #else,
                        // because Else is set once #else has been seen.
                        if (ifstack.Count == 0 || ifstack.Peek().Else)
                        {
                            throw new CException(CMsg.ElifWithoutConditionalIf, ErrorCode.条件コンパイル不正);
                        }
                        int status = 0;
                        list.MoveNext();
                        TokenList elist = BuildCondExpression(list);
                        status = Calc(ref elist);
                        if (!elist.IsToken(Type.Null))
                        {
                            throw new CException(string.Format(CMsg.UnnecessaryCharsAfter, "#elif", elist.Text), ErrorCode.条件コンパイル不正);
                        }
                        // At the outermost level the top entry is changed in place. Deeper down it
                        // is popped and pushed back after the change. The two paths end in the
                        // same state. Like #else, the nested path turns a branch on only when the
                        // enclosing block is active.
                        if (ifstack.Count == 1)
                        {
                            // Example: '#if 0' leaves Elif false, so '#elif 1' sets both Status
                            // and Elif. A further '#elif 1' then finds Elif already set and turns
                            // Status off, so only the first true branch is kept.
                            if (!ifstack.Peek().Elif)
                            {
                                ifstack.Peek().Status = (status != 0);
                                if (status != 0)
                                {
                                    ifstack.Peek().Elif = true;
                                }
                            }
                            else
                            {
                                ifstack.Peek().Status = false;
                            }
                        }
                        else
                        {
                            // The entry is popped so that Peek can reach the enclosing block's
                            // Status; it is pushed back afterwards.
                            IfCondition ic = ifstack.Pop();
                            if (!ic.Elif && ifstack.Peek().Status)
                            {
                                ic.Status = (status != 0);
                                if (status != 0)
                                {
                                    ic.Elif = true;
                                }
                            }
                            else
                            {
                                ic.Status = false;
                            }
                            ifstack.Push(ic);
                        }
                        clist = "";
                    }
                    catch (CException e)
                    {
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                        clist = "";
                    }
                }
                else if (list.IsToken(Type.If, "#else"))
                {
                    // A second #else, or an #else with no open block, is only reported, and the
                    // stack is left unchanged.
                    if (ifstack.Count == 0 || ifstack.Peek().Else)
                    {
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, ErrorCode.条件コンパイル不正, ERROR, ERROR, CMsg.ElseWithoutConditionalIf);
                        clist = "";
                    }
                    else
                    {
                        // ifの二重定義回避
                        if (ifstack.Count == 1)
                        {
                            // Status becomes the opposite of Elif, so the #else body is kept only
                            // when no earlier branch was taken. Example: in '#if 0 ... #else' the
                            // #else lines are kept, while in '#if 1 ... #else' they are dropped.
                            ifstack.Peek().Status = !ifstack.Peek().Elif;
                            ifstack.Peek().Else = true;
                        }
                        else
                        {
                            IfCondition ic = ifstack.Pop();
                            // When the enclosing block is inactive, the entry is pushed back
                            // unchanged. Its Status stays false and its Else flag is not set.
                            if (ifstack.Peek().Status)
                            {
                                ic.Status = !ic.Elif;
                                ic.Else = true;
                            }
                            ifstack.Push(ic);
                        }
                        clist = "";
                    }
                }
                else if (list.IsToken(Type.If, "#endif"))
                {
                    // #endif closes the innermost block. An unmatched #endif is reported and
                    // nothing is popped.
                    if (ifstack.Count == 0)
                    {
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, ErrorCode.条件コンパイル不正, ERROR, ERROR, CMsg.EndWithoutConditionalIf);
                        clist = "";
                    }
                    else
                    {
                        ifstack.Pop();
                        clist = "";
                    }
                }
                else if (ifstack.Count == 0 || ifstack.Peek().Status)
                {
                    if (list.IsToken(Type.Define, "#define"))
                    {
                        try
                        {
                            // 文法検査とテーブル登録
                            string macro = "";
                            // Steps off the directive token; the macro name must come next.
                            list.MoveNext();
                            if (!list.IsToken(Type.Identifier))
                            {
                                throw new CException(string.Format(CMsg.DefineSyntaxError, list.Text), ErrorCode.文法不正);
                            }
                            macro = list.Text;
                            // Redefining a macro only gives a warning (WARNING) and still
                            // goes ahead. The old entries are removed first so that the Add calls
                            // below do not throw on a duplicate key.
                            if (DefineTable.ContainsKey(macro))
                            {
                                TextAdd(clist, filename, pos, unit);
                                ErrAdd(Text.Count() - 1, ErrorCode.マクロ不正, WARNING, WarningLevel3, string.Format(CMsg.DefineReplaced, macro));
                            }
                            // Called whether or not the name exists, so both tables are clear of
                            // the name before the new entries are added.
                            DeleteDefine(macro);
                            int num = -1;
                            Dictionary<string, int> macroparam = new Dictionary<string, int>();
                            // The pre-increment moves Pos onto the token right after the name and
                            // leaves it there. An LParen there makes the macro function-like;
                            // anything else is the start of an object-like macro's body.
                            if (list[++list.Pos].Type == Type.LParen)
                            {
                                num = 0;
                                list.MoveNext();
                                // Each parameter name is mapped to its position. Example: '#define
                                // F(a, b) a+b' gives a=0, b=1 and num 2, while '#define G() 1'
                                // never enters the loop and leaves num at 0. A name repeated in
                                // the list throws.
                                while (list.IsToken(Type.Identifier))
                                {
                                    if (macroparam.ContainsKey(list.Text))
                                    {
                                        throw new CException(string.Format(CMsg.MultiplyParams, list.Text), ErrorCode.文法不正);
                                    }
                                    macroparam.Add(list.Text, num);
                                    num++;
                                    list.MoveNext();
                                    if (list.IsToken(Type.RParen))
                                    {
                                        break;
                                    }
                                    else if (list.IsToken(Type.Comma))
                                    {
                                        list.MoveNext();
                                    }
                                    else
                                    {
                                        throw new CException(string.Format(CMsg.DefineSyntaxError, list.Text), ErrorCode.文法不正);
                                    }
                                }
                                // The loop also stops on a token that is not an identifier, for
                                // example in '(1)', and this check then rejects it.
                                if (!list.IsToken(Type.RParen))
                                {
                                    throw new CException(string.Format(CMsg.DefineSyntaxError, list.Text), ErrorCode.文法不正);
                                }
                                list.MoveNext();
                            }
                            // MacroTable stores the parameter count. A value of -1 marks an
                            // object-like macro, for which DeployDefine never looks for an
                            // argument list; a function-like macro declared with "()" has 0.
                            MacroTable.Add(macro, num);
                            // 引数のラベル化
                            TokenList macrolist = new TokenList();
                            list.Current();
                            // The body runs from the current position up to, but not including,
                            // the line's last token. Comment tokens starting with '//' are
                            // dropped, and other comment tokens are kept.
                            for (int j = list.Pos; j < list.Count() - 1; j++)
                            {
                                if (list[j].Type != Type.Comment || !list[j].Text.StartsWith("//"))
                                {
                                    macrolist.Add(list[j]);
                                    // Parameter names in the body are retyped to Macro, with Value
                                    // holding their index, which RebuildDefine uses to look up the
                                    // matching argument text.
                                    if (list[j].Type == Type.Identifier && macroparam.ContainsKey(list[j].Text))
                                    {
                                        macrolist[macrolist.Count() - 1].Type = Type.Macro;
                                        macrolist[macrolist.Count() - 1].Value = macroparam[list[j].Text];
                                    }
                                }
                            }
                            // ##の確認
                            for (int j = 0; j < macrolist.Count(); j++)
                            {
                                macrolist.Pos = j;
                                // When the body contains '##', Trim is applied to it, and the body
                                // may then neither begin nor end with '##', since there would be
                                // no token to join on that side.
                                if (macrolist.IsToken(Type.Sharp, "##"))
                                {
                                    macrolist.Trim();
                                    macrolist.Pos = 0;
                                    if (macrolist.IsToken(Type.Sharp, "##") ||
                                        ((macrolist[macrolist.Count() - 1].Type == Type.Sharp) && macrolist[macrolist.Count() - 1].Text.Equals("##")))
                                    {
                                        throw new CException(CMsg.DefineSharp2Error, ErrorCode.マクロ不正);
                                    }
                                }
                            }
                            // #の確認
                            for (int j = 0; j < macrolist.Count(); j++)
                            {
                                macrolist.Pos = j;
                                // A '#' in the body must be followed directly by a parameter,
                                // because it turns that argument into a string token.
                                if (macrolist.IsToken(Type.Sharp, "#") &&
                                    macrolist.NextToken().IsToken(Type.Macro) == false)
                                {
                                    throw new CException(CMsg.DefineSharpError, ErrorCode.マクロ不正);
                                }
                            }

                            // テーブルに追加
                            DefineTable.Add(macro, macrolist);
                            clist = "";
                        }
                        catch (CException e)
                        {
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                            clist = "";
                        }
                    }
                    else if (list.IsToken(Type.Define, "#undef"))
                    {
                        // #undef of a name that is not defined is accepted silently, because
                        // DeleteDefine ignores missing keys; a missing name is only a level-3
                        // warning.
                        list.MoveNext();
                        if (list.IsToken(Type.Null))
                        {
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, ErrorCode.文法不正, WARNING, WarningLevel3, CMsg.NoIdentifier);
                            clist = "";
                            continue;
                        }
                        else if (!list.IsToken(Type.Identifier))
                        {
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, ErrorCode.文法不正, ERROR, ERROR, string.Format(CMsg.DefineSyntaxError, list.Text));
                            clist = "";
                            continue;
                        }
                        DeleteDefine(list.Text);
                        clist = "";
                    }
                    else if (list.IsToken(Type.Pragma))
                    {
                        list.MoveNext();
                        try
                        {
                            Pragma(ref list);
                        }
                        catch (CException e)
                        {
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                            break;
                        }
                        clist = "";
                    }
                    else if (list.IsToken(Type.Error))
                    {
                        // #error ends preprocessing of this file right away with -2.
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, ErrorCode.コンパイル不正, ERROR, ERROR, list.Text);
                        return ERROR;
                    }
                    else if (list.IsToken(Type.Warning))
                    {
                        // #warning logs a level-5 warning carrying the line's text, and
                        // preprocessing goes on with the next line.
                        TextAdd(clist, filename, pos, unit);
                        ErrAdd(Text.Count() - 1, ErrorCode.コンパイル不正, WARNING, WarningLevel5, list.Text);
                        list.MoveNext();
                        clist = "";
                    }
                    else if (list.IsToken(Type.Line))
                    {
                        try
                        {
                            list.MoveNext();
                            pos = Calc(ref list) - 1;
                            if (list.Type != Type.Null)
                            {
                                if (list.Type == Type.String)
                                {
                                    // An optional string after the number replaces filename for
                                    // the following lines of this call only. filename is a
                                    // parameter, so the including call keeps its own name.
                                    filename = list.Text;
                                }
                                else
                                {
                                    throw new CException(string.Format(CMsg.LineSyntaxError, list.Text), ErrorCode.コンパイル不正);
                                }
                            }
                            clist = "";
                        }
                        catch (CException e)
                        {
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, e.Code, ERROR, ERROR, e.Message);
                            clist = "";
                        }
                    }
                    else if (list.IsToken(Type.Include))
                    {
                        try
                        {
                            list.MoveNext();
                            // GetFileName keeps the opening delimiter as the first character, '<'
                            // or a double quote, and that character tells GetFilePath which form
                            // of include this is.
                            string path = GetFileName(list);
                            if (path.Equals(""))
                            {
                                throw new CException(CMsg.BadFileName, ErrorCode.ファイル不正);
                            }
                            path = GetFilePath(path, path.StartsWith("<"));
                            // The included file is preprocessed in the same unit with nest + 1, so
                            // its lines are appended to Text right here. Its return value is not
                            // used, since its errors are already logged.
                            _PreProcess(FileUtility.ReadText(path, IsKanji ? Encoding.SJIS : Encoding.ASCII), path, unit, nest + 1);
                            clist = "";
                        }
                        catch (Exception e)
                        {
                            // Every exception is caught here, including read failures and the
                            // nesting limit thrown inside the recursive call, and the current file
                            // then stops with ERROR.
                            TextAdd(clist, filename, pos, unit);
                            ErrAdd(Text.Count() - 1, ErrorCode.ファイル不正, ERROR, ERROR, e.Message);
                            return ERROR;
                        }
                    }
                    else
                    {
                        // An ordinary kept line is stored from its macro-expanded tokens, not from
                        // the raw text in clist.
                        string str = string.Join("", list.RebuildText());
                        TextAdd(str, filename, pos, unit);
                        clist = "";
                    }
                }
                else
                {
                    // Lines in a skipped block are dropped without being recorded in Text.
                    clist = "";
                }
            }
            return GetErrStatus();
        }

        /// <summary>
        /// Expands macros in three passes: first macros whose body uses '##', then those using '#',
        /// then all others. Arguments are substituted as raw text, so a name passed to a pasting or
        /// stringizing macro is joined or stringized before any ordinary macro could expand it.
        /// Example: with '#define CAT(a,b) a##b' and '#define X 5', 'CAT(X,1)' becomes the
        /// identifier X1, not 51.
        /// </summary>
        private TokenList Define(TokenList list)
        {
            // マクロ・初段
            List<string> applyAllList = DefineTable.Keys.ToList();
            List<string> applyIdList = DefineTable.Where(kvp => kvp.Value.Contains(Type.Sharp, "##")).Select(kvp => kvp.Key).ToList();
            List<string> applyStrList = DefineTable.Where(kvp => kvp.Value.Contains(Type.Sharp, "#")).Select(kvp => kvp.Key).ToList();
            // A macro using both '#' and '##' is in both of the first two lists, so it is applied
            // in both of those passes; RemoveAll keeps it out of the last pass.
            applyAllList.RemoveAll(key => applyIdList.Contains(key) || applyStrList.Contains(key));
            list = DeployDefine(list, applyIdList);
            list = DeployDefine(list, applyStrList);
            list = DeployDefine(list, applyAllList);
            return list;
        }

        /// <summary>
        /// Returns a new list in which every identifier named in applylist is replaced by its
        /// expansion, with other tokens copied as they are. Each expansion is tokenized again and
        /// expanded with the same list minus the macro itself. A macro that names itself, directly
        /// or through another macro, therefore stops expanding instead of recursing forever.
        /// </summary>
        private TokenList DeployDefine(TokenList list, List<string> applylist)
        {
            TokenList postlist = new TokenList();
            for (int i = 0; i < list.Count(); i++)
            {
                if (list[i].Type != Type.Identifier || !applylist.Contains(list[i].Text))
                {
                    postlist.Add(list[i]);
                    continue;
                }
                Dictionary<int, string> paramtable = new Dictionary<int, string>();
                list.Pos = i;
                // A function-like macro, with a count of 0 or more, needs an argument list. An
                // object-like macro (-1) goes straight to expansion with an empty paramtable.
                if (MacroTable[list[i].Text] >= 0)
                {
                    int no = 0;
                    list.MoveNext();
                    // A function-like macro name that is not followed by '(' is kept as a plain
                    // identifier.
                    if (!list.IsToken(Type.LParen))
                    {
                        // マクロ定義位置
                        postlist.Add(list[i]);
                        continue;
                    }
                    else
                    {
                        list.Pos++;
                    }
                    // Arguments are collected until the closing parenthesis or the end of the
                    // line. GetMacroParam stops at a top-level comma, which is skipped here.
                    while (list[list.Pos].Type != Type.RParen && list[list.Pos].Type != Type.Eol)
                    {
                        string param = GetMacroParam(ref list);
                        paramtable.Add(no, param);
                        no++;
                        if (list.Pos < list.Count() && list[list.Pos].Type == Type.Comma)
                        {
                            list.Pos++;
                        }
                    }
                    // Reaching the end of the line without ')' leaves the name unexpanded. i is
                    // unchanged, so the tokens after the name are copied normally.
                    if (!list.IsToken(Type.RParen))
                    {
                        // マクロ定義位置
                        postlist.Add(list[i]);
                        continue;
                    }
                    else if (no != MacroTable[list[i].Text])
                    {
                        // The argument count must equal the count stored at #define time. Example:
                        // for 'F(a,b)', the call 'F(1)' gives no = 1 against 2 and throws; for
                        // 'G()', the call 'G()' gives 0 and matches.
                        throw new CException(string.Format(CMsg.DefineParamsUnmatch, list[i].Text), ErrorCode.マクロ不正);
                    }
                }
                // RebuildDefine returns the expansion as text, and LineAnalysis turns it back into
                // tokens so that it can be expanded further.
                TokenList newlist = LineAnalysis(RebuildDefine(list[i].Text, paramtable), 0);
                newlist.Remove();
                List<string> newlists = applylist.ToList();
                newlists.Remove(list[i].Text);
                newlist = DeployDefine(newlist, newlists);
                foreach (Token item in newlist)
                {
                    postlist.Add(item);
                }
                // Skips the tokens just used. For a call, list.Pos sits on ')', so the loop
                // resumes after it; for an object-like macro, list.Pos is still i.
                i = list.Pos;

            }
            return postlist;
        }

        /// <summary>
        /// Reads one macro argument starting at list.Pos, building its text from the tokens with
        /// each Blank token written as one space. rps counts open parentheses, so a comma or ')'
        /// inside nested parentheses stays part of the argument. Example: in 'F(g(a,b), c)' the
        /// first call returns 'g(a,b)' and stops on the comma. Pos is left on the stopping token,
        /// and the text is returned trimmed.
        /// </summary>
        private string GetMacroParam(ref TokenList list)
        {
            string param = "";
            int rps = 0;
            while (list[list.Pos].Type != Type.Eol && (rps > 0 || (list[list.Pos].Type != Type.Comma && list[list.Pos].Type != Type.RParen)))
            {
                param += list[list.Pos].Type == Type.Blank ? " " : list[list.Pos].Text;
                if (list[list.Pos].Type == Type.LParen)
                {
                    rps++;
                }
                if (list[list.Pos].Type == Type.RParen)
                {
                    rps--;
                }
                list.Pos++;
            }
            return param.Trim();
        }

        /// <summary>
        /// Builds the expansion text of a macro from its stored body and the argument texts in
        /// paramtable, in three steps. First each parameter is replaced by its argument text, then
        /// '##' joins its neighbours, and last '#' turns the next token into a String token.
        /// Joining runs before stringizing, so '#' sees text that is already joined.
        /// </summary>
        private string RebuildDefine(string macro, Dictionary<int, string> paramtable)
        {
            TokenList postlist = new TokenList();
            TokenList pre1list = new TokenList();
            TokenList pre2list = new TokenList();
            // 直接パラメータ移動
            for (int i = 0; i < DefineTable[macro].Count(); i++)
            {
                if (DefineTable[macro][i].Type == Type.Macro)
                {
                    // paramtable is indexed by the parameter number stored in Value at #define
                    // time; DeployDefine has already checked that every index has an argument.
                    pre1list.Add(paramtable[(int)DefineTable[macro][i].Value], Type.Macro, (int)DefineTable[macro][i].Value);
                }
                else
                {
                    pre1list.Add(DefineTable[macro][i]);
                }
            }
            // #構成子処理
            for (int i = 0; i < pre1list.Count(); i++)
            {
                pre1list.Pos = i;
                // ##演算子の確認
                if (pre1list.IsToken(Type.Sharp, "##"))
                {
                    // On '##', the token after it is read and Trim is applied to the tokens
                    // collected so far. That token's text is then appended to the last collected
                    // token, and i jumps past it so it is not copied again. Example: body 'a##b'
                    // with arguments x and 1 gives the single text 'x1'.
                    pre1list.MoveNext();
                    pre2list.Trim();
                    pre2list[pre2list.Count() - 1].Text += pre1list.Text;
                    i = pre1list.Pos;
                    continue;
                }
                pre2list.Add(pre1list[i]);
            }
            for (int i = 0; i < pre2list.Count(); i++)
            {
                pre2list.Pos = i;
                // #演算子の確認
                if (pre2list.IsToken(Type.Sharp, "#"))
                {
                    // '#' consumes the next token and adds its text as a String-typed token in
                    // place of both.
                    pre2list.MoveNext();
                    postlist.Add(pre2list.Text, Type.String, 0);
                    i = pre2list.Pos;
                    continue;
                }
                postlist.Add(pre2list[i]);
            }
            // The joined text goes back to DeployDefine, which tokenizes it again, so pasted
            // pieces such as 'x1' become a single new token.
            return string.Join(null, postlist.RebuildText());
        }

        /// <summary>
        /// Removes a name from both macro tables and ignores a name found in neither, which lets it
        /// serve both #undef and the clearing of a name before it is redefined.
        /// </summary>
        private void DeleteDefine(string macro)
        {
            if (DefineTable.ContainsKey(macro))
            {
                DefineTable.Remove(macro);
            }
            if (MacroTable.ContainsKey(macro))
            {
                MacroTable.Remove(macro);
            }
        }

        /// <summary>
        /// Reads settings of the form key=value, separated by commas, for as long as the current
        /// token is an identifier; keys match without regard to case. start takes an expression
        /// through Calc, which leaves the list after the expression. The true/false keys read one
        /// identifier and step past it, so every case ends on the token after its value. Example:
        /// 'start=256, optimize=true' sets start to 256 and OptimizeCode to true.
        /// </summary>
        private void Pragma(ref TokenList list)
        {
            while (list.Type == Type.Identifier)
            {
                Token key = list.Current();
                list.MoveNext();
                if (key.Type != Type.Identifier || !list.IsToken(Type.Assign))
                {
                    throw new CException(string.Format(CMsg.SyntaxError, key.Text), ErrorCode.文法不正);
                }
                list.MoveNext();
                // A key not in the switch consumes nothing after '='. Unless the line ends right
                // there, the check that follows reports the unread value as a syntax error.
                switch (key.Text.ToLower())
                {
                    case "start":
                        start = Calc(ref list);
                        break;
                    case "implict":
                        ImplictFunction = TrueOrFalse(ref list);
                        list.MoveNext();
                        break;
                    case "remove":
                        RemoveUnused = TrueOrFalse(ref list);
                        list.MoveNext();
                        break;
                    case "optimize":
                        OptimizeCode = TrueOrFalse(ref list);
                        list.MoveNext();
                        break;
                    case "float":
                        AsFloat = TrueOrFalse(ref list);
                        list.MoveNext();
                        break;
                }
                // 前述の式にてlist.MoveNext()起
                if (!list.IsToken(Type.Comma) && !list.IsToken(Type.Null))
                {
                    throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
                }
                if (list.IsToken(Type.Comma))
                {
                    list.MoveNext();
                }
            }
        }

        /// <summary>
        /// Accepts the identifiers true or false in any case and throws on anything else. It does
        /// not move the list, so callers step past the value themselves.
        /// </summary>
        private bool TrueOrFalse(ref TokenList list)
        {
            if (list.IsToken(Type.Identifier))
            {
                string c = list.Text.ToLower();
                if (c.Equals("true"))
                {
                    return true;
                }
                else if (c.Equals("false"))
                {
                    return false;
                }
            }
            throw new CException(string.Format(CMsg.SyntaxError, list.Text), ErrorCode.文法不正);
        }

        /// <summary>
        /// Copies a condition, turning 'defined X' and 'defined(X)' into one Define-typed token
        /// holding the name. It then expands macros and retypes every remaining identifier. The
        /// defined operands are converted first because DeployDefine expands only Identifier
        /// tokens, so a tested name is not replaced by its own body. Example: with '#define A 1',
        /// '#if defined(A) &amp;&amp; A' keeps the tested A as a name and expands the second A to
        /// 1.
        /// </summary>
        private TokenList BuildCondExpression(TokenList list)
        {
            TokenList postline = new TokenList();
            while (!list.IsToken(Type.Null))
            {
                if (list.IsToken(Type.Identifier, "defined"))
                {
                    // #if defined (ID)
                    list.MoveNext();
                    bool prth = false;
                    if (list.IsToken(Type.LParen))
                    {
                        list.MoveNext();
                        prth = true;
                    }
                    if (!list.IsToken(Type.Identifier))
                    {
                        throw new CException(string.Format(CMsg.ConditionalIfSyntaxError, list.Text), ErrorCode.条件コンパイル不正);
                    }
                    postline.Add(list.Text, Type.Define, list.Line);
                    list.MoveNext();
                    // When 'defined' is followed by an opening parenthesis, the closing one is
                    // required.
                    if (prth)
                    {
                        if (!list.IsToken(Type.RParen))
                        {
                            throw new CException(string.Format(CMsg.ConditionalIfSyntaxError, CMsg.ParentUnmatch), ErrorCode.条件コンパイル不正);
                        }
                        list.MoveNext();
                    }
                }
                else
                {
                    // 通常式
                    postline.Add(list.Current());
                    list.MoveNext();
                }
            }
            // マクロ
            postline = Define(postline);
            // 変数を数値に変更
            for (int i = 0; i < postline.Count(); i++)
            {
                // Identifiers left at this point are names with no macro expansion applied; they
                // are retyped to If before Calc evaluates the expression.
                if (postline[i].Type == Type.Identifier)
                {
                    postline[i].Type = Type.If;
                }
            }
            return postline;
        }

        /// <summary>
        /// Returns the include name with its opening delimiter as the first character, or an empty
        /// string when the list is on neither '&lt;' nor a string. For '&lt;...&gt;' it joins the
        /// token texts from the '&lt;' itself up to, not including, '&gt;' or the end of the line,
        /// with comments written as spaces. For a string it puts a double quote before the token's
        /// text.
        /// </summary>
        private string GetFileName(TokenList list)
        {
            string fpath = "";
            if (list.IsToken(Type.Compare, "<"))
            {
                for (int i = list.Pos; i < list.Count(); i++)
                {
                    if ((list[i].Type == Type.Compare && list[i].Text.Equals(">")) || list[i].Type == Type.Eol)
                    {
                        break;
                    }
                    fpath += list[i].Type != Type.Comment ? list[i].Text : " ";
                }
            }
            else if (list.IsToken(Type.String))
            {
                fpath = "\"" + list.Text;
            }
            return fpath;
        }

        /// <summary>
        /// Appends one entry to Text. Its index is what ErrAdd receives and what tokens carry as
        /// Line, which Parse and Pass use to look up a token's unit and file name.
        /// </summary>
        private void TextAdd(string text, string fname, int line, int unit)
        {
            CText s = new CText();
            s.Text = text;
            s.FileName = fname;
            s.Line = line;
            s.Unit = unit;
            Text.Add(s);
        }

        ////////////////////////////////////////////////
        ///  解析処理部↓

        private int Parse()
        {
            // plist is built from the full token list held in List, and List is then cleared and
            // refilled with one unit's tokens in each round for Pass.
            TokenList plist = new TokenList(List);
            AsmList asmlist = new AsmList();
            int unitnum = 0;
            // labelno is reset once here, not per unit, so its count carries on from one unit to
            // the next.
            labelno = 0;

            IdTables.Clear();
            StringTable.Clear();
            StructTable.Clear();

            plist.Pos = 0;
            // The do-while runs at least once, so UnitName[0] is read even when the token stream
            // is empty.
            do
            {
                SendMessage.Invoke(string.Format("compiling '{0}'...", UnitName[unitnum]));
                List.Clear();
                // Tokens are taken while their Text entry has the current unit number, so each
                // unit's tokens must be contiguous and in unit order.
                while (!plist.IsToken(Type.Null) && Text[plist.Line].Unit == unitnum)
                {
                    List.Add(plist.Current());
                    plist.MoveNext();
                }

                AsmLines.Clear();
                AsmLines.Add("");
                // Each unit's assembly starts with a header line naming the unit.
                AsmLines.Add(string.Format("*翻訳単位'{0}'", UnitName[unitnum]));
                AsmLines.Add("");
                Pass();

                unitnum++;
                asmlist.Add(new AsmList(AsmLines));
                Dictionary<string, Symbol> unitdic = new Dictionary<string, Symbol>();
                foreach (var v in IdTable.Root().Values.Where(id => id.Type == Type.Var || id.Type == Type.FuncPtr).ToList())
                {
                    // 翻訳単位で同一名の場合
                    if (!unitdic.ContainsKey(v.ToVar().StaticKey))
                    {
                        // Each top-scope variable or function pointer of the unit is kept under
                        // its StaticKey, with the first one seen winning when two share a key. The
                        // unit's dictionary is then stored in IdTables at the unit's index.
                        unitdic.Add(v.ToVar().StaticKey, v);
                    }
                }
                IdTables.Add(unitdic);
            } while (!plist.IsToken(Type.Null));
            // After the last unit, AsmLines holds the assembly of all units in order.
            AsmLines = asmlist;
            return GetErrStatus();
        }

        private void Pass()
        {
            // Each unit starts from fresh identifier tables with one scope pushed.
            ClearTables();
            PushTables();
            List.Pos = 0;
            try
            {
                string fname = "";
                while (!List.IsToken(Type.Null))
                {
                    // #include位置
                    if (!fname.Equals(Text[List.Line].FileName))
                    {
                        // A file header is emitted each time the source file of the current token
                        // changes, as when entering or leaving an included file.
                        AsmLines.Add("");
                        AsmLines.Add(string.Format("*ファイル'{0}'", Text[List.Line].FileName));
                        AsmLines.Add("");
                        fname = Text[List.Line].FileName;
                    }
                    if (List.IsToken(Type.Asm))
                    {
                        // Inline assembly lines are copied through as they are, while the #asm and
                        // #endasm marker tokens themselves are dropped.
                        if (!List.IsToken(Type.Asm, "#asm") && !List.IsToken(Type.Asm, "#endasm"))
                        {
                            AsmLines.Add(List.Text);
                        }
                        List.MoveNext();
                        continue;
                    }
                    else if (List.IsToken(Type.SemiColon))
                    {
                        List.MoveNext();
                        continue;
                    }
                    // A token with a non-empty Location is treated as the start of a function
                    // definition and goes to Function; anything else is parsed by Declare.
                    if (!List.Current().Location.Equals(""))
                    {
                        Function(ref List);
                    }
                    else
                    {
                        Declare(ref List);
                    }
                }
            }
            catch (CException e)
            {
                // The first CException ends the pass for the whole unit. It is logged at the
                // exception's own Line index rather than through TextAdd.
                ErrAdd(e.Line, e.Code, ERROR, ERROR, e.Message);
            }
            if (RemoveUnused)
            {
                // With RemoveUnused set, each top-scope variable or function pointer not marked
                // Used is named through SendMessage when callbacks are enabled.
                foreach (var v in IdTable.Peek().Values.Where(id => id.Type == Type.Var || id.Type == Type.FuncPtr).ToList())
                {
                    if (!v.ToVar().Used)
                    {
                        if (EnableCallBack)
                        {
                            SendMessage(string.Format("var'{0}' removed", v.ToVar().Name));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compiles one function definition. funclist is created from AsmLines before AsmLines is
        /// emptied, so the body's statements are written apart from the prologue. The local frame
        /// size is known only after the body is done, so the 'leas' that reserves it and the body
        /// lines are added to funclist afterwards. At the end AsmLines is set to funclist.
        /// </summary>
        private void Function(ref TokenList list)
        {
            AsmList funclist = new AsmList(AsmLines);
            AsmLines.Clear();
            VarInfo func = DeclareFunc(ref list);
            funclist.Add("");
            funclist.Add(string.Format("*関数'{0}'", func.Name), false);
            // The prologue saves U and points it at the stack top, so U serves as the frame base.
            // Later ' leas ,u' restores the stack pointer from it, and ' puls u,pc' restores U and
            // returns.
            funclist.Add(string.Format("{0} proc", func.StaticKey));
            funclist.Add(" pshs u");
            funclist.Add(" leau ,s");
            if (func.Name.Equals("main") && func.Param.Count > 0)
            {
                ismainprm = true;
            }
            if (!list.IsToken(Type.LCurl))
            {
                throw new CException(CMsg.WithoutLCurl, ErrorCode.文法不正);
            }
            list.MoveNext();

            localbytes = 0;
            localoffset = 0;
            while (!list.IsToken(Type.RCurl) && !list.IsToken(Type.Null))
            {
                Statement(ref list);
            }
            PopTables();

            // The frame size is the larger of localbytes and localoffset. Example: localbytes 4
            // and localoffset 6 give ' leas -6,s'.
            if (localoffset > localbytes)
            {
                localbytes = localoffset;
            }
            // With no locals, both the stack reservation and the ' leas ,u' that undoes it are
            // left out.
            if (localbytes > 0)
            {
                funclist.Add(string.Format(" leas -{0},s", localbytes));
                funclist.Add("");
                funclist.Add(AsmLines);
                funclist.Add("");
                funclist.Add(" leas ,u");
            }
            else
            {
                funclist.Add("");
                funclist.Add(AsmLines);
                funclist.Add("");
            }
            funclist.Add(" puls u,pc");
            funclist.Add(" endp");
            AsmLines = funclist;
            // The statement loop also ends at the end of the tokens, and that case is reported
            // here as a missing closing brace after funclist has already become the output.
            if (!list.IsToken(Type.RCurl))
            {
                throw new CException(CMsg.WithoutRCurl, ErrorCode.文法不正);
            }
            list.MoveNext();
        }
    }
}
