/*
 * Reads C source into preprocessed lines and handles declarations for the compiler.
 * GetIncludedSource finds a file through a semicolon-separated library path, resets the text,
 * error and macro tables, runs PreProcess and can strip comments token by token. The declaration
 * methods enter functions, prototypes and variables into the scoped IdTable, whose Root() holds
 * file-scope names, and check each redeclaration against the earlier entry. GetInivals builds a
 * tree of values and braced blocks from an initializer. AssignInivals then walks that tree against
 * the variable's type through the array, struct and member helpers, which consume values from the
 * lists by position. Errors that do not stop parsing go through ErrAdd, which maps a Text line
 * back to its file and line.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using System.IO;

using Common;
using CLibrary;

namespace CLibrary
{
    public partial class CLib
    {
        /// <summary>
        /// Returns the preprocessed lines of one source file. Its includes are resolved through
        /// libpath, and comments and blank lines are removed when remove is true. kanji picks SJIS
        /// rather than ASCII for reading.
        /// </summary>
        public string[] GetIncludedSource(string fileName, string libpath, bool remove, bool kanji)
        {
            // LibPath must be set before GetFilePath runs, because GetFilePath searches it and
            // also rewrites it. IsKanji must be set before the read.
            LibPath=libpath;
            IsKanji=kanji;
            // PreProcess receives parallel arrays of paths and line arrays. Here each array holds
            // just the top-level file.
            string[] path={GetFilePath(fileName, false)};
            string[][] source={ FileUtility.ReadText(path[0], IsKanji ? Common.Encode.Encoding.SJIS : Common.Encode.Encoding.ASCII)};

            // The text, error, define and macro tables are cleared so that nothing left from an
            // earlier call reaches this run.
            Text.Clear();
            Err.Clear();
            DefineTable.Clear();
            MacroTable.Clear();
            PreProcess(source, path);
            string[] src=SourceText;
            if (remove)
            {
                src=RemoveComment(src);
            }
            return src;
        }

        /// <summary>
        /// Thin wrappers that choose the encoding the same way as GetIncludedSource: SJIS when
        /// kanji is true, otherwise ASCII.
        /// </summary>
        public string[] ReadText(string fileName, bool kanji)
        {
            return FileUtility.ReadText(fileName, kanji ? Common.Encode.Encoding.SJIS : Common.Encode.Encoding.ASCII);
        }

        public void WriteText(string fileName, string[] text, bool kanji)
        {
            FileUtility.WriteText(fileName, text, kanji ? Common.Encode.Encoding.SJIS : Common.Encode.Encoding.ASCII);
        }

        #region プリプロセス・トークン・構文解析

        /// <summary>
        /// Rebuilds each line from its tokens and drops comment and end-of-line tokens. Each blank
        /// token becomes exactly one space, so a run of tabs shrinks to a single space. Every other
        /// token is copied as its text. A line that is empty or only whitespace after this is left
        /// out, so the result can have fewer lines than the input and its indexes no longer match
        /// source line numbers.
        /// </summary>
        private string[] RemoveComment(string[] source)
        {
            string[] ret=new string[0];
            foreach (string line in source)
            {
                TokenList list=LineAnalysis(line, 0);
                StringBuilder sb=new StringBuilder();
                foreach (Token token in list)
                {
                    switch (token.Type)
                    {
                        case Type.String:
                            // String and char tokens hold unescaped text, so they are escaped
                            // again and requoted. A string also escapes a double quote, and a char a
                            // single quote, so that ''' becomes '\''.
                            sb.Append("\"" + Common.Encode.Escape(token.Text).Replace("\"", "\\\"") + "\"");
                            break;
                        case Type.Char:
                            sb.Append("'" + Common.Encode.Escape(token.Text).Replace("'", "\\'") + "'");
                            break;
                        case Type.Blank:
                            sb.Append(" ");
                            break;
                        // Bracket tokens take the same path as the default case. They are listed
                        // only to make that explicit.
                        case Type.LBracket:
                        case Type.RBracket:
                            sb.Append(token.Text);
                            break;
                        case Type.Eol:
                            break;
                        case Type.Comment:
                            break;
                        default:
                            sb.Append(token.Text);
                            break;
                    }
                }
                if (!sb.ToString().Trim().Equals(""))
                {
                    // The array grows by one element for each kept line.
                    Array.Resize(ref ret, ret.Length+1);
                    ret[ret.Length-1]=sb.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// Resolves an include or source name to a path. It tries the name as given first, then
        /// each directory in LibPath. std controls whether the source and program directories are
        /// added to LibPath at the end (true) or the front (false), which decides their search
        /// priority.
        /// </summary>
        private string GetFilePath(string fileName, bool std)
        {
            // Strips the surrounding quotes, spaces and angle brackets, so both "x.h" and <x.h>
            // reduce to x.h.
            fileName=Common.Encode.Escape(fileName.Trim(new char[] { '\"', ' ', '<', '>' }));
            // A name containing a digit 0 to 3 followed by a colon and a character loses its first
            // two characters. For example, "2:stdio.h" becomes "stdio.h".
            if (Regex.IsMatch(fileName, @"[0-3]:."))
            {
                fileName=fileName.Substring(2);
            }
            string dir_src=Path.GetDirectoryName(fileName);
            string dir_exe=Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Placeholders are replaced in LibPath itself, so the substitution persists. Later
            // calls see concrete directories instead of %SOURCE_DIR% and %PROGRAM_DIR%.
            LibPath=LibPath.Replace(@"%SOURCE_DIR%", dir_src).Replace(@"%PROGRAM_DIR%", dir_exe);
            // A directory is added only if its text does not already occur in LibPath. This is a
            // substring test, not a comparison of whole entries. A name with no directory part
            // gives an empty dir_src and adds nothing.
            if (!dir_src.Equals("") && !LibPath.Contains(dir_src))
            {
                if (std)
                {
                    // In std mode the directory is wrapped in separators. Empty entries are
                    // removed later by Split.
                    LibPath+=";"+dir_src+";";
                }
                else
                {
                    LibPath=dir_src + ";" + LibPath;
                }
            }
            if (!LibPath.Contains(dir_exe))
            {
                if (std)
                {
                    LibPath+=";"+dir_exe+";";
                }
                else
                {
                    LibPath=dir_exe + ";" + LibPath;
                }
            }
            // The name is first tried as given, relative to the current directory or as an
            // absolute path, before any LibPath directory.
            if (File.Exists(fileName))
            {
                return fileName;
            }
            else
            {
                // Directories are searched in LibPath order and the first existing file wins. For
                // example, dir "C:\inc" and file "stdio.h" give "C:\inc" + "\stdio.h".
                foreach (string dir in LibPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string file=fileName;
                    if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !file.StartsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        file=Path.DirectorySeparatorChar+file;
                    }
                    if (File.Exists(dir+file))
                    {
                        return dir+file;
                    }
                }
                // When no directory holds the file, the cleaned name is returned unchanged, and
                // the caller reads from that path.
                return fileName;
            }
        }

        #endregion

        #region エラー

        /// <summary>
        /// Returns ERROR as soon as any error entry appears. Otherwise it returns WARNING if at
        /// least one warning was seen, and NORMAL for an empty or warning-free list.
        /// </summary>
        private int GetErrStatus()
        {
            int ret=NORMAL;
            foreach (ErrorInfo info in Err)
            {
                if (info.Type==ERROR)
                {
                    return ERROR;
                }
                else if (info.Type==WARNING)
                {
                    ret=WARNING;
                }
            }
            return ret;
        }

        /// <summary>
        /// Records a diagnostic unless an entry with the same line, type, code, level and message
        /// already exists, so repeated checks on one line report once. line is an index into Text,
        /// and Text must hold an entry at that index, because the original file name and line
        /// number are copied from it.
        /// </summary>
        private void ErrAdd(int line, ErrorCode code, int type, int level, string message)
        {
            foreach (ErrorInfo p in Err)
            {
                if (p.Line==line && p.Type==type && p.Code==code && p.Level==level && p.Message.Equals(message))
                {
                    return;
                }
            }
            ErrorInfo info=new ErrorInfo();
            info.Line=line;
            info.Code=code;
            info.Type=type;
            info.Level=level;
            info.Message=message;
            info.FileName=Text[line].FileName;
            info.FileLine=Text[line].Line;
            Err.Add(info);
        }

        #endregion

        #region 宣言

        /// <summary>
        /// Parses a function definition header, including K&amp;R parameter declarations, and
        /// registers the function in the root table. The type is optional: without a class or type
        /// keyword, a default DataStructure is used. The new scope opened by PushTables receives
        /// the parameters and stays open for the body.
        /// </summary>
        private VarInfo DeclareFunc(ref TokenList list)
        {
            DataStructure ds=new DataStructure();
            if (IsClassOrDType(list.Current()))
            {
                ds=ParseDataType(ref list);
            }
            IdStructure id=ParseId(ref list, ds);

            PushTables();

            VarInfo var=Tran2Func(ds, id, Type.Function);
            var.Type=Type.Function;

            int arg=0;
            // A struct or union returned by value must already be defined. A pointer to an
            // undefined tag is allowed.
            if (var.DataType==DType.Struct || var.DataType==DType.Union)
            {
                if (!var.HasPointer() && !StructTable.ContainsKey(var.Tagkey))
                {
                    throw new CException(String.Format(CMsg.UndefStruct, var.Name), ErrorCode.データ型不正, list.PrevToken().Line);
                }
            }
            // K&R style: declarations between the header and '{' give the parameter types. Each
            // listed name must already be in the parameter list and may be declared only once.
            if (var.IsKR)
            {
                Dictionary<string, Symbol> kr=new Dictionary<string, Symbol>();
                while (!list.IsToken(Type.LCurl) && !list.IsToken(Type.Null))
                {
                    DataStructure dsK=ParseDataType(ref list);
                    do
                    {
                        IdStructure idK=ParseId(ref list, dsK);
                        VarInfo varK=GetFuncParam(dsK, idK, ref arg);
                        // An array parameter is turned into a pointer by rewriting its first
                        // structure element to "*".
                        if (varK.IsArray())
                        {
                            varK.Structure[0].Text="*";
                            varK.Structure[0].Type=Type.Pointer;
                        }
                        if (!var.Param.ContainsKey(idK.Name))
                        {
                            throw new CException(String.Format(CMsg.IllegalParam, idK.Name), ErrorCode.変数不正);
                        }
                        if (kr.ContainsKey(idK.Name))
                        {
                            throw new CException(String.Format(CMsg.MultiplyId, idK.Name), ErrorCode.変数重複定義);
                        }
                        kr.Add(idK.Name, new Symbol(varK.Type, varK));
                    }
                    while (NextVal(ref list));
                    EndOfStatement(ref list);
                }
                string[] keys=var.Param.Keys.ToArray();
                // Parameter offsets start at 4 and follow the order in which var.Param enumerates
                // its keys. A simple char or unsigned char parameter is marked as an argument and
                // takes 2 bytes; any other takes GetBytes(). For example, (char c, long l) puts c
                // at 4 and l at 6. A parameter with no K&R declaration keeps its entry from
                // var.Param.
                arg=4;
                for (int i=0; i<keys.Length; i++)
                {
                    VarInfo pv=kr.ContainsKey(keys[i]) ? (VarInfo)kr[keys[i]].Obj : (VarInfo)var.Param[keys[i]].Obj;
                    if (pv.IsSimple())
                    {
                        if (pv.DataType==DType.Char||pv.DataType==DType.UChar)
                        {
                            pv.Argument=true;
                        }
                    }
                    pv.Offset=arg;
                    var.Param[keys[i]].Obj=pv;
                    arg+=pv.Argument ? 2 : pv.GetBytes();
                }
            }
            // Right after PushTables the level must be 2. Any other value means the definition
            // appears inside another function.
            if (IdTable.Level!=2)
            {
                throw new CException(string.Format(CMsg.SyntaxError, "関数内で関数定義"), ErrorCode.デバッグ保守);
            }

            // An earlier prototype may be replaced by this definition only if the signatures
            // match. Static on the definition alone is an error, and static on the prototype alone
            // is a level 3 warning. In that second case the definition reuses the prototype's
            // StaticKey, and the prototype entry is removed before the function is added.
            if (IdTable.Root().ContainsKey(var.Name))
            {
                if (IdTable.Root()[var.Name].Type!=Type.Proto)
                {
                    throw new CException(String.Format(CMsg.MultiplyId, var.Name), ErrorCode.文法不正, list.PrevToken().Line);
                }
                else
                {
                    VarInfo nv=IdTable.Root()[var.Name].ToVar();
                    if (!var.Equals(nv))
                    {
                        throw new CException(String.Format(CMsg.FunctionUnmatch, var.GetString(), nv.GetString()).Replace("<-", "->"), ErrorCode.文法不正, list.PrevToken().Line);
                    }
                    if (var.Class.Equals("static") && !nv.Class.Equals("static"))
                    {
                        throw new CException(String.Format(CMsg.RedefineStatic, var.Name), ErrorCode.関数不正, list.PrevToken().Line);
                    }
                    else if (!var.Class.Equals("static") && nv.Class.Equals("static"))
                    {
                        ErrAdd(list.PrevToken().Line, ErrorCode.関数不正, WARNING, WarningLevel3, String.Format(CMsg.StaticAlreadyDeclaired, var.Name));
                    }
                    if (nv.Class.Equals("static"))
                    {
                        var.StaticKey=nv.StaticKey;
                    }
                    IdTable.Root().Remove(var.Name);
                }
            }
            IdTable.Root().Add(var.Name, new Symbol(Type.Function, var));
            // Parameters go into the current, newly pushed scope, not the root, so they are
            // visible only inside the body.
            foreach (KeyValuePair<string, Symbol> p in var.Param)
            {
                IdTable.Add(p.Key, p.Value);
            }
            // Records in the shared isdouble and isstruct flags that the return type is floating
            // point, or a struct or union returned by value.
            if (var.DataType==DType.Float || var.DataType==DType.Double || var.DataType==DType.LDouble)
            {
                isdouble=true;
            }
            if (!var.Tagkey.Equals("") && !var.HasPointer())
            {
                isstruct=true;
            }
            return var;
        }

        /// <summary>
        /// Registers a prototype. At file scope it may repeat an earlier prototype or definition,
        /// but inside a block a second declaration in the same scope is an error. An existing root
        /// entry must match the new signature, and the static rules match those in DeclareFunc.
        /// Inside a block the prototype is also entered into the local scope. The local symbol
        /// holds the root's VarInfo when one already exists, and otherwise shares the newly created
        /// root Symbol. Error lines come from the List field, since no token list is passed in.
        /// </summary>
        private void DeclareFuncProto(DataStructure ds, IdStructure id)
        {
            VarInfo var=Tran2Func(ds, id, Type.Proto);
            var.Type=Type.Proto;
            if (ds.Class.Equals("auto"))
            {
                throw new CException(String.Format(CMsg.InvalidClass, ds.Class), ErrorCode.変数不正);
            }
            if (IdTable.Peek().ContainsKey(var.Name))
            {
                if (IdTable.Level>1)
                {
                    throw new CException(String.Format(CMsg.MultiplyId, var.Name), ErrorCode.文法不正);
                }
            }
            if (IdTable.Root().ContainsKey(var.Name))
            {
                if (IdTable.Root()[var.Name].Type!=Type.Function && IdTable.Root()[var.Name].Type!=Type.Proto)
                {
                    throw new CException(String.Format(CMsg.MultiplyId, var.Name), ErrorCode.文法不正);
                }
                VarInfo nv=IdTable.Root()[var.Name].ToVar();
                if (!var.Equals(nv))
                {
                    throw new CException(String.Format(CMsg.FunctionUnmatch, var.GetString(), nv.GetString()).Replace("<-", "->"), ErrorCode.文法不正);
                }
                if (var.Class.Equals("static") && !nv.Class.Equals("static"))
                {
                    throw new CException(String.Format(CMsg.RedefineStatic, var.Name), ErrorCode.関数不正, List.PrevToken().Line);
                }
                else if (!var.Class.Equals("static") && nv.Class.Equals("static"))
                {
                    ErrAdd(List.PrevToken().Line, ErrorCode.関数不正, WARNING, WarningLevel3, String.Format(CMsg.StaticAlreadyDeclaired, var.Name));
                }
                if (IdTable.Level>1)
                {
                    IdTable.Add(var.Name, new Symbol(Type.Proto, nv));
                }
            }
            else
            {
                Symbol symbol=new Symbol(Type.Proto, var);
                IdTable.Root().Add(var.Name, symbol);
                if (IdTable.Level>1)
                {
                    IdTable.Add(var.Name, symbol);
                }
            }
        }

        /// <summary>
        /// Declares one variable or function pointer from parsed type and identifier data,
        /// including any initializer. A new name gets storage: a unique static key, a global key,
        /// or a negative stack offset. At file scope, a repeated name is merged into the existing
        /// entry when the two are compatible.
        /// </summary>
        private void DeclareVar(ref TokenList list, DataStructure ds, IdStructure id)
        {
            if (ds.DataType==DType.Enum||ds.DataType==DType.Struct||ds.DataType==DType.Union)
            {
                // A tag-only declaration such as "struct s { ... };" has no name and no
                // declarator, so nothing is declared.
                if (id.Name.Equals("")&&id.Structure.Count()==0)
                {
                    return;
                }
            }
            VarInfo var=id.Type==Type.Var ? Tran2Var(ds, id) : Tran2FuncPtr(ds, id);
            // void is rejected for a plain variable and for an array of void elements, e.g. "void
            // x;" or "void x[3];". It is allowed through a pointer.
            if (var.DataType==DType.Void && (var.IsSimple() || var.IsLastArray()))
            {
                throw new CException(String.Format(CMsg.IllegalDataType, var.Name), ErrorCode.文法不正);
            }
            if (IdTable.Level==1 && ds.Class.Equals("auto"))
            {
                throw new CException(String.Format(CMsg.InvalidClass, ds.Class), ErrorCode.変数不正);
            }
            if (var.DataType==DType.Struct || var.DataType==DType.Union)
            {
                if (!var.HasPointer() && !StructTable.ContainsKey(var.Tagkey))
                {
                    throw new CException(String.Format(CMsg.UndefStruct, var.Name), ErrorCode.データ型不正);
                }
            }
            // An '=' starts an initializer. GetInivals parses it into a value tree, and
            // AssignInivals matches that tree to the variable's type.
            if (list.IsToken(Type.Assign))
            {
                list.MoveNext();
                ListIniVals vals=GetInivals(ref list);
                var.Inivals=AssignInivals(var, vals);
            }
            // An extern with an initializer is an error inside a block. At file scope it only
            // warns and clears the class, so the declaration becomes a definition.
            if (var.Class.Equals("extern") && var.Inivals.Count>0)
            {
                if (IdTable.Level>1)
                {
                    throw new CException(String.Format(CMsg.ExternWithInival, var.Name), ErrorCode.変数重複定義);
                }
                ErrAdd(list.Line, ErrorCode.変数不正, WARNING, WarningLevel3, String.Format(CMsg.ExternWithInival, var.Name));
                var.Class="";
            }
            if (!IdTable.Peek().ContainsKey(var.Name))
            {
                // Every static, local or global, gets a unique name and a root table entry, giving
                // it file-level storage. For example, x with labelno 7 becomes "_x_000007", and
                // labelno then becomes 8.
                if (var.Class.Equals("static"))
                {
                    var.StaticKey="_"+var.Name+"_"+(labelno++).ToString("d6");
                    IdTable.Root().Add(var.StaticKey, new Symbol(id.Type, var));
                }
                if (IdTable.Level==1)
                {
                    // A non-static global takes its name from GetStaticName. Initializer code is
                    // kept in Inicode rather than emitted where the declaration appears.
                    if (var.StaticKey.Equals(""))
                    {
                        var.StaticKey=GetStaticName(var.Name);
                    }
                    if (var.Inivals.Count()>0)
                    {
                        var.Inicode=Code.AsmSetInivals(var);
                    }
                }
                else if (!var.Class.Equals("static"))
                {
                    // Locals are laid out downward from the frame. With localoffset 0, a 2-byte
                    // variable moves it to 2 and gets offset -2; a 4-byte variable after it gets
                    // -6. A size of 0, such as an unsized array without an initializer, is
                    // rejected.
                    int bytes=var.GetBytes();
                    if (bytes==0)
                    {
                        throw new CException(String.Format(CMsg.VarSizeZero, var.Name), ErrorCode.文法不正);
                    }
                    localoffset+=bytes;
                    var.Offset=-localoffset;
                    if (var.Inivals.Count()>0)
                    {
                        // A local's initializer code is emitted into AsmLines at the point of
                        // declaration, so it runs each time the block is entered.
                        AsmLines.Add(Code.AsmSetInivals(var), true);
                    }
                }
                else if (var.Inivals.Count()>0)
                {
                    // A local static keeps its initializer code in Inicode instead of emitting it
                    // inline.
                    var.Inicode=Code.AsmSetInivals(var);
                }
                IdTable.Add(var.Name, new Symbol(id.Type, var));
            }
            else
            {
                // A name already in the current scope: a file-scope prototype cannot be redeclared
                // as a variable, and inside a block any repeat is an error. A repeat at file scope
                // with a different symbol type is also an error.
                if (IdTable.Level==1 && IdTable[var.Name].Type==Type.Proto)
                {
                    throw new CException(String.Format(CMsg.MultiplyGlobalId, var.Name), ErrorCode.変数重複定義);
                }
                else if (IdTable.Level>1 || IdTable[var.Name].Type!=var.Type)
                {
                    throw new CException(String.Format(CMsg.MultiplyId, var.Name), ErrorCode.変数重複定義);
                }
                else
                {
                    VarInfo nv=IdTable[var.Name].ToVar();
                    // File-scope merging rules: static cannot follow a non-static declaration, and
                    // only one declaration may carry an initializer. An earlier array of size 0
                    // takes its size from the new declaration before Redifinable compares the two.
                    if (!nv.Class.Equals("static") && var.Class.Equals("static"))
                    {
                        throw new CException(String.Format(CMsg.RedefineStatic, var.Name), ErrorCode.変数重複定義);
                    }
                    if (nv.Inivals.Count>0 && var.Inivals.Count>0)
                    {
                        throw new CException(String.Format(CMsg.MultiplyId, var.Name), ErrorCode.変数重複定義);
                    }
                    if (nv.IsArray() && nv.Structure[0].Value==0)
                    {
                        nv.Structure[0].Text=var.Structure[0].Text;
                        nv.Structure[0].Value=var.Structure[0].Value;
                    }
                    if (!var.Redifinable(nv))
                    {
                        throw new CException(String.Format(CMsg.RedefineUnmatch, var.Name, nv.GetString(), var.GetString()), ErrorCode.変数重複定義);
                    }
                    // The stored class is updated unless the earlier entry is static or the new
                    // one is extern. A later plain definition therefore replaces an earlier
                    // extern.
                    if (!nv.Class.Equals("static") && !var.Class.Equals("extern"))
                    {
                        nv.Class=var.Class;
                    }
                    // A later initializer is copied into the existing entry and its code
                    // regenerated. The entry is also marked as used.
                    if (var.Inivals.Count>0)
                    {
                        nv.Inivals=new ListIniVals(var.Inivals);
                        nv.Inicode=Code.AsmSetInivals(nv);
                        nv.Used=true;
                    }
                }
            }
            if (var.DataType==DType.Float || var.DataType==DType.Double || var.DataType==DType.LDouble)
            {
                isdouble=true;
            }
        }

        /// <summary>
        /// Parses one initializer element into a list that always holds exactly one item: a Val, or
        /// a Block containing nested items. For example, "{1,{2,3}}" gives Block[Val 1, Block[Val
        /// 2, Val 3]].
        /// </summary>
        private ListIniVals GetInivals(ref TokenList list)
        {
            ListIniVals vals=new ListIniVals();
            if (list.IsToken(Type.LCurl))
            {
                ListIniVals sub=new ListIniVals();
                list.MoveNext();
                do
                {
                    foreach (IniVal obj in GetInivals(ref list))
                    {
                        sub.Add(obj);
                    }
                }
                while (NextVal(ref list) && !list.IsToken(Type.RCurl) && !list.IsToken(Type.SemiColon) && !list.IsToken(Type.Null));
                vals.Add(new IniVal(Type.Block, sub));
                if (!list.IsToken(Type.RCurl))
                {
                    throw new CException(CMsg.WithoutRCurl, ErrorCode.文法不正);
                }
                list.MoveNext();
            }
            else
            {
                string op;
                TokenTree tree=GetExpression(ref list, false, out op);
                // At file scope the value must be a compile-time constant. Inside a function,
                // variable expressions are allowed.
                CalcObj val=IdTable.Level==1 ? CalcConstExp(tree) : CalcVarExp(tree);
                vals.Add(new IniVal(Type.Val, val));
            }
            return vals;
        }

        /// <summary>
        /// Dispatches on the variable's type. vals holds the single item from GetInivals, so
        /// vals[0] is the whole initializer.
        /// </summary>
        private ListIniVals AssignInivals(VarInfo var, ListIniVals vals)
        {
            ListIniVals ret=new ListIniVals();
            if (!var.IsStruct() && !var.IsArray())
            {
                ret.AddRange(GetInival(var, ref vals));
            }
            else if (var.IsArray())
            {
                if (vals[0].Type!=Type.Block)
                {
                    // An unbraced array initializer is accepted only for a one-dimensional char or
                    // unsigned char array given a string, as in char s[]="abc".
                    if (var.GetDimLength().Count()!=1 || var.DataType!=DType.Char && var.DataType!=DType.UChar || vals[0].ToVal().Type!=Type.String)
                    {
                        throw new CException(CMsg.NotEncloseInCurl, ErrorCode.文法不正);
                    }
                }
                ret.AddRange(GetArrayInivals(var, ref vals));
            }
            else if (var.IsStruct())
            {
                // An unbraced struct initializer is accepted only when the value has the same
                // struct type, which makes it a copy.
                if (vals[0].Type!=Type.Block && !var.Equals(vals[0].ToVal()))
                {
                    throw new CException(CMsg.NotEncloseInCurl, ErrorCode.文法不正);
                }
                ret.AddRange(GetStructInivals(var, ref vals));
            }
            return ret;
        }

        /// <summary>
        /// Takes the next single value for a scalar. It warns at level 2 when pointer types do not
        /// match, and at level 3 when a const pointer is stored into a non-const one. Warnings are
        /// recorded on List.Line.
        /// </summary>
        private ListIniVals GetInival(VarInfo var, ref ListIniVals vals)
        {
            ListIniVals ret=new ListIniVals();
            ret.AddRange(vals.GetVals(1));
            CalcObj co=ret[0].ToVal();
            if (var.IsPointer() || co.IsPointer())
            {
                if (!var.Compare(co))
                {
                    ErrAdd(List.Line, ErrorCode.型変換不正, WARNING, WarningLevel2, string.Format(CMsg.PointerUnmatch, var.GetString(), co.GetString()));
                }
            }
            if (var.IsPointer() && !var.Const && co.Const)
            {
                ErrAdd(List.Line, ErrorCode.式不正, WARNING, WarningLevel3, string.Format(CMsg.CopyConstPointer, co.Text));
            }
            return ret;
        }

        /// <summary>
        /// Fills an array from the value list. A first dimension of 0 means unsized: the count
        /// found in the initializer is written back into Structure[0]. For example, int a[]={1,2,3}
        /// becomes "[3]". GetIniShift() supplies the element type used for nested rows and
        /// elements.
        /// </summary>
        private ListIniVals GetArrayInivals(VarInfo var, ref ListIniVals vals)
        {
            ListIniVals ret=new ListIniVals();
            int length=(int)var.Structure[0].Value;
            // Multi-dimensional array: a braced block supplies one row per element of the first
            // dimension. Without braces, the rows are taken in sequence from the flat list.
            if (var.GetIniShift().IsArray())
            {
                if (vals.Current().Type==Type.Block)
                {
                    ListIniVals sub=vals.Current().ToBlock();
                    if (length>0)
                    {
                        for (int i=0; i<length; i++)
                        {
                            ret.AddRange(GetArrayInivals(var.GetIniShift(), ref sub));
                        }
                        // Values left in the block after every row has been filled are an error.
                        if (sub.Pos<sub.Count)
                        {
                            throw new CException(CMsg.TooManyInivals, ErrorCode.式不正);
                        }
                    }
                    else
                    {
                        while (sub.Pos<sub.Count)
                        {
                            ret.AddRange(GetArrayInivals(var.GetIniShift(), ref sub));
                            length++;
                        }
                        var.Structure[0].Text="["+length.ToString()+"]";
                        var.Structure[0].Value=length;
                    }
                    // The parent list moves past the block it just consumed.
                    vals.Pos++;
                }
                else
                {
                    for (int i=0; i<length; i++)
                    {
                        ret.AddRange(GetArrayInivals(var.GetIniShift(), ref vals));
                    }
                }
                return ret;
            }
            else
            {
                if (vals.Current().Type==Type.Block)
                {
                    ListIniVals sub=vals.Current().ToBlock();
                    if (!var.HasPointer())
                    {
                        // For a char array the block goes through SplitStr(length) first. If
                        // exactly one nested block remains after that, the braces are too deep and
                        // the initializer is rejected.
                        if (var.DataType==DType.Char||var.DataType==DType.UChar)
                        {
                            sub.SplitStr(length);
                            if (sub.Count==1 && sub[0].Type==Type.Block)
                            {
                                throw new CException(CMsg.TooDeepInivals, ErrorCode.式不正);
                            }
                        }
                    }
                    if (length>0)
                    {
                        // Elements that are structs by value are initialized member by member.
                        // Other elements take one value each, and each is checked for pointer
                        // compatibility.
                        if (!var.Tagkey.Equals("") && !var.HasPointer())
                        {
                            for (int i=0; i<length; i++)
                            {
                                ret.AddRange(GetStructInivals(var.GetIniShift(), ref sub));
                            }
                        }
                        else
                        {
                            ret.AddRange(sub.GetVals(length));
                            for (int i=0; i<length; i++)
                            {
                                VarInfo vi=var.GetIniShift();
                                CalcObj co=ret[i].ToVal();
                                if (vi.IsPointer() || co.IsPointer())
                                {
                                    if (!vi.Compare(co))
                                    {
                                        ErrAdd(List.Line, ErrorCode.型変換不正, WARNING, WarningLevel2, string.Format(CMsg.PointerUnmatch, vi.GetString(), co.GetString()));
                                    }
                                }
                            }
                        }
                        if (sub.Pos<sub.Count)
                        {
                            throw new CException(CMsg.TooManyInivals, ErrorCode.式不正);
                        }
                    }
                    else
                    {
                        // Unsized last dimension: values are consumed until the block is
                        // exhausted, counting elements. For example, a braced block of 3 values
                        // gives length 3.
                        while (sub.Pos<sub.Count)
                        {
                            if (!var.Tagkey.Equals("") && !var.HasPointer())
                            {
                                ret.AddRange(GetStructInivals(var.GetIniShift(), ref sub));
                            }
                            else
                            {
                                ret.AddRange(sub.GetVals(1));
                                VarInfo vi=var.GetIniShift();
                                // ret[length] is the value just added, since one value is appended
                                // for each element counted so far.
                                CalcObj co=ret[length].ToVal();
                                if (vi.IsPointer() || co.IsPointer())
                                {
                                    if (!vi.Compare(co))
                                    {
                                        ErrAdd(List.Line, ErrorCode.型変換不正, WARNING, WarningLevel2, string.Format(CMsg.PointerUnmatch, vi.GetString(), co.GetString()));
                                    }
                                }
                            }
                            length++;
                        }
                        var.Structure[0].Text="["+length.ToString()+"]";
                        var.Structure[0].Value=length;
                    }
                    vals.Pos++;
                }
                else
                {
                    // Without braces, a char array's values go through SplitStr(length) too. An
                    // unsized array takes its length from vals.Count(), the count of the whole
                    // list.
                    if (!var.HasPointer() && (var.DataType==DType.Char || var.DataType==DType.UChar))
                    {
                        vals.SplitStr(length);
                    }
                    if (length==0)
                    {
                        length=vals.Count();
                        var.Structure[0].Text="["+length.ToString()+"]";
                        var.Structure[0].Value=length;
                    }
                    if (!var.Tagkey.Equals("") && !var.HasPointer())
                    {
                        for (int i=0; i<length; i++)
                        {
                            ret.AddRange(GetStructInivals(var.GetIniShift(), ref vals));
                        }
                    }
                    else
                    {
                        ret.AddRange(vals.GetVals(length));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// A union takes a single value, checked against the union's own type. A struct takes its
        /// members from a braced block, which must not hold extra values. Without braces it
        /// continues reading the enclosing flat list.
        /// </summary>
        private ListIniVals GetStructInivals(VarInfo var, ref ListIniVals vals)
        {
            ListIniVals ret=new ListIniVals();
            if (var.DataType==DType.Union)
            {
                return GetInival(var, ref vals);
            }
            if (vals.Current().Type==Type.Block)
            {
                ListIniVals sub=vals.Current().ToBlock();
                ret.AddRange(GetMemberInivals(var, ref sub));
                if (sub.Pos<sub.Count)
                {
                    throw new CException(CMsg.TooManyInivals, ErrorCode.式不正);
                }
                vals.Pos++;
            }
            else
            {
                ret.AddRange(GetMemberInivals(var, ref vals));
            }
            return ret;
        }

        /// <summary>
        /// A value of the same struct type initializes the whole struct at once. Otherwise members
        /// are filled in the order StructTable enumerates them, each by its own kind.
        /// </summary>
        private ListIniVals GetMemberInivals(VarInfo var, ref ListIniVals vals)
        {
            ListIniVals ret=new ListIniVals();
            if (vals.Current().Type==Type.Val && var.Equals(vals.Current().ToVal()))
            {
                ret.AddRange(vals.GetVals(1));
                return ret;
            }
            else
            {
                foreach (KeyValuePair<string, Symbol> pair in StructTable[var.Tagkey].Member)
                {
                    switch (pair.Value.Type)
                    {
                        case Type.Var:
                        case Type.FuncPtr:
                            VarInfo v=pair.Value.ToVar();
                            if (!v.IsStruct() && !v.IsArray())
                            {
                                ret.AddRange(GetInival(v, ref vals));
                            }
                            else if (v.IsArray())
                            {
                                ret.AddRange(GetArrayInivals(v, ref vals));
                            }
                            else if (v.IsStruct())
                            {
                                ret.AddRange(GetStructInivals(v, ref vals));
                            }
                            break;
                        // A bit-field consumes one value, checked against the enclosing struct's
                        // type. Member types other than variables, function pointers and
                        // bit-fields consume nothing.
                        case Type.Bit:
                            ret.AddRange(GetInival(var, ref vals));
                            break;
                    }
                }
            }
            return ret;
        }
        #endregion

    }
}
