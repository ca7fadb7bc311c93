/*
 * Turns parsed function declarators into parameter symbols with stack offsets, merges the global
 * symbols of every source's table into one scope before generating assembly, and rewrites the
 * generated assembly lines with peephole patterns. Tran2Func fills a VarInfo from a data type and
 * a declarator, then hands it to SetFuncParams. SetFuncParams checks each parameter entry and
 * calls GetFuncParam, which assigns offsets starting at 4. Link rebuilds IdTable around StaticKey,
 * resolving repeated definitions, and then calls Code.GenerateAsm. Optimize repeats its pattern
 * passes over AsmLines until a pass leaves the line count unchanged, then runs one last pass of
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CLibrary
{
    public partial class CLib
    {
        /// <summary>
        /// Fills func.Param from the declarator's parameter lists and sets func.IsKR and func.Omit.
        /// Both Name and Type must already be set on func, since error messages use Name and
        /// unnamed-parameter naming checks Type.
        /// </summary>
        void SetFuncParams(IdStructure id, ref VarInfo func)
        {
            // An empty list "()" is recorded with the same Omit flag that an Omit entry sets.
            if (id.Param.Count == 0)
            {
                func.Omit = true;
                return;
            }

            TokenList token = id.Param[0];
            // K&R style is decided from the first entry alone; every later entry is then checked
            // against that choice at the two MixedFuncFormat throws.
            if (!IsClassOrDType(token.Current()))   //old style K&R function
            {
                func.IsKR = true;
            }

            // Parameters are laid out from offset 4, and GetFuncParam advances this counter past
            // each parameter it places.
            int offset = 4;
            foreach (TokenList t in id.Param)
            {
                token = t;
                // Rewinds each list so that parsing starts at its first token.
                token.Pos = 0;
                // Omit can only be set here by an earlier Omit entry, so any entry that follows
                // one is an error. The Omit entry must be last.
                if (func.Omit)
                {
                    throw new CException(string.Format(CMsg.IllegalParam, "..."), ErrorCode.文法不正, token.Line);
                }

                // An empty entry, as in "f(int a,)", is reported as a stray comma at the previous
                // token's line.
                if (token.Count() == 0)
                {
                    throw new CException(string.Format(CMsg.IllegalParam, ","), ErrorCode.文法不正, List.PrevToken().Line);
                }
                
                if (token.IsToken(Type.Omit))
                {
                    // The Omit entry must be a single token, and it cannot be the first entry,
                    // because at least one named parameter must already be in func.Param.
                    if (token.Count() > 1)
                    {
                        throw new CException(string.Format(CMsg.IllegalParam, token[1].Text), ErrorCode.文法不正, token.Line);
                    }
                    if (func.Param.Count == 0)
                    {
                        throw new CException(string.Format(CMsg.IllegalParam, token.Text), ErrorCode.文法不正, token.Line);
                    }
                    func.Omit = true;
                    continue;
                }
                
                // check for "(void)"
                if (token.IsToken(Type.DType, "void") && token.Count() == 1)
                {
                    // A lone "void" must be the whole list: "(void, int)" throws here, while "void
                    // *p" has more tokens and goes through normal parsing. The method returns with
                    // Param empty and Omit cleared.
                    if (id.Param.Count > 1)
                    {
                        throw new CException(string.Format(CMsg.IllegalParam, "void"), ErrorCode.文法不正, token.Line);
                    }
                    func.Omit = false;
                    return;
                }
                
                DataStructure ds = new DataStructure();
                IdStructure id2 = new IdStructure();
                // K&R entries are bare names. ds stays a fresh DataStructure, and the types come
                // from declarations outside this list.
                if (func.IsKR)
                {
                    if (IsClassOrDType(token.Current()))
                    {
                        throw new CException(string.Format(CMsg.MixedFuncFormat, func.Name), ErrorCode.文法不正, token.Line);
                    }
                    if (!token.IsToken(Type.Identifier))
                    {
                        throw new CException(string.Format(CMsg.IllegalParam, token.Text), ErrorCode.文法不正, token.Line);
                    }
                    if (token.Count() > 1)
                    {
                        throw new CException(string.Format(CMsg.IllegalParam, token[1].Text), ErrorCode.文法不正, token.Line);
                    }
                    id2.Name = token.Text;
                }
                else
                {
                    // In an ANSI-style list every entry needs its own class or type keyword, so
                    // "int a, b" fails here on "b".
                    if (!IsClassOrDType(t.Current()))   //ANSI style without data type: char *
                    {
                        throw new CException(string.Format(CMsg.MixedFuncFormat, func.Name), ErrorCode.文法不正, token.Line);
                    }
                    ds = ParseDataType(ref token);
                    id2 = ParseId(ref token, ds);
                    if (func.Type == Type.Proto || func.Type == Type.FuncPtr)
                    {                                           //old style and prototype
                        // An unnamed parameter in a prototype or function pointer gets a generated
                        // name from the shared labelno counter. With labelno at 12 the name is
                        // "_p000012", and the counter moves on so later names differ.
                        if (id2.Name.Equals(""))
                        {
                            id2.Name = "_p" + (labelno++).ToString("d6");
                        }
                    }
                }

                // Both offset and the parameter's Offset are set inside GetFuncParam; offset
                // carries the running position into the next iteration.
                VarInfo p = GetFuncParam(ds, id2, ref offset);
                // The offset was already advanced by 2 for an array. Changing its first structure
                // element to a pointer makes the symbol match that layout.
                if (p.IsArray())
                {   //char *a[20] -> char **a
                    p.Structure[0].Text = "*";
                    p.Structure[0].Type = Type.Pointer;
                }
                // Duplicate names are rejected before insertion, so Param.Add cannot throw on a
                // repeated key.
                if (func.Param.ContainsKey(p.Name))
                {
                    throw new CException(string.Format(CMsg.MultiplyId, p.Name), ErrorCode.変数重複定義, token.Line);
                }

                func.Param.Add(p.Name, new Symbol(p.Type, p));
            }
        }

        /// <summary>
        /// Builds the VarInfo for one parameter, stores the current offset in it, and advances
        /// offset by the space the parameter takes.
        /// </summary>
        VarInfo GetFuncParam(DataStructure ds, IdStructure id, ref int offset)
        {
            // A storage class on a parameter, for example "static int a", is refused. Tran2Func,
            // by contrast, checks classes only for the function itself.
            if(!ds.Class.Equals(""))
            {
                throw new CException(string.Format(CMsg.InvalidClass, ds.Class), ErrorCode.データ型不正, List.PrevToken().Line);
            }
            switch (id.Type)
            {
                case Type.FuncPtr:
                    // A function-pointer parameter always takes 2 bytes.
                    VarInfo vi = Tran2FuncPtr(ds, id);
                    vi.Offset = offset;
                    offset += 2;
                    return vi;
                case Type.Var:
                    VarInfo vi2 = Tran2Var(ds, id);
                    // A plain char or unsigned char parameter is flagged as Argument, which adds
                    // one byte of padding further down.
                    if (vi2.IsSimple() && (vi2.DataType == DType.Char || vi2.DataType == DType.UChar))
                    {   //char xx
                        vi2.Argument = true;    //expand LD@B -> PSHS D,X
                    }
                    if (vi2.DataType == DType.Struct)
                    {
                        // A struct parameter is rejected when IsSimple or IsLastArray holds for
                        // it.
                        if (vi2.IsSimple() || vi2.IsLastArray())
                        {
                            throw new CException(string.Format(CMsg.IllegalDataType, vi2.Name), ErrorCode.文法不正, List.PrevToken().Line);
                        }
                    }

                    vi2.Offset = offset;
                    // An array takes the 2 bytes of the pointer it decays to.
                    offset += vi2.IsArray() ? 2 : vi2.GetBytes();   //at least 2byte
                    // Argument pads the slot by one byte. If GetBytes is 1 for a char placed at
                    // offset 4, the next parameter starts at 4 + 1 + 1 = 6.
                    if (vi2.Argument)
                    {   //to align 2byte(1byte+PSHS D,X)
                        offset += 1;
                    }
                    return vi2;
                default:
                    // A declarator that is neither a variable nor a function pointer is not
                    // allowed in a parameter list.
                    throw new CException(string.Format(CMsg.IllegalParam, id.Name), ErrorCode.文法不正, List.PrevToken().Line);
            }
        }

        /// <summary>
        /// Builds the VarInfo for a function declaration or definition of the given type, then
        /// parses its parameter list into it.
        /// </summary>
        VarInfo Tran2Func(DataStructure ds, IdStructure id, Type type)
        {
            VarInfo vi = new VarInfo();

            vi.Name = id.Name;
            vi.Type = type;
            vi.Class = ds.Class;
            vi.DataType = ds.DataType;

            vi.Tag = ds.Tag;
            // An unknown tag leaves Tagkey empty instead of throwing.
            vi.Tagkey = TagTable.ContainsKey(ds.Tag) ? TagTable[ds.Tag].Tagkey : "";

            // A static function gets a key made unique by labelno, for example "_f_000007", so
            // static functions with the same name in different sources stay apart at link time.
            // Any other function shares the key from GetStaticName.
            vi.StaticKey = (vi.Class.Equals("static")) ? "_" + vi.Name + "_" + (labelno++).ToString("d6") : GetStaticName(vi.Name);
            vi.Const = ds.Const;
            vi.Structure = id.Structure;

            // These checks run after labelno may have been advanced above, so a failed declaration
            // still uses up a number.
            if (ds.Class.Equals("auto") || ds.Class.Equals("register"))
            {
                throw new CException(string.Format(CMsg.IllegalClass, ds.Class), ErrorCode.文法不正, List.PrevToken().Line);
            }
            if (vi.Name.Equals(""))
            {
                throw new CException(CMsg.NoIdentifier, ErrorCode.文法不正, List.PrevToken().Line);
            }
            // Called last, because SetFuncParams reads vi.Name and vi.Type.
            SetFuncParams(id, ref vi);
            return vi;
        }

        /// <summary>
        /// Merges all symbols from IdTables into the single root scope of IdTable, keyed by
        /// StaticKey. Returns ERROR on a conflicting definition; otherwise it generates the
        /// assembly and returns NORMAL.
        /// </summary>
        int Link()
        {
            IdTable.Clear();
            // After Clear, one Push creates the root scope that every merged symbol goes into.
            IdTable.Push();          //0 for global
            foreach (Dictionary<string, Symbol> dic in IdTables)
            {
                foreach (Symbol sym in dic.Values.ToList())
                {
                    VarInfo vi = sym.ToVar();
                    if (!IdTable.Root().ContainsKey(vi.StaticKey))
                    {
                        // Offset holds the symbol's size in bytes here, not a stack position.
                        // Later duplicates compare against this stored size.
                        vi.Offset = vi.GetBytes();
                        IdTable.Root().Add(vi.StaticKey, sym);

                    }
                    else
                    {
                        VarInfo prev = IdTable.Root()[vi.StaticKey].ToVar();
                        // Two declarations may share a key, but only one of them may carry initial
                        // values. A second one stops linking before any code is generated.
                        if (prev.Inivals.Count > 0 && vi.Inivals.Count > 0)
                        {
                            ErrAdd(0, ErrorCode.リンク不正, ERROR, 0, string.Format(CMsg.MultiplyId, vi.Name));
                            return ERROR;
                        }
                        // Both records get the larger size. A 2-byte entry already stored and a
                        // 10-byte duplicate both end up with 10.
                        prev.Offset = vi.Offset = (prev.Offset > vi.GetBytes()) ? prev.Offset : vi.GetBytes();
                        // Used is combined as an OR, so one use in any source marks the merged
                        // symbol as used.
                        if (vi.Used)
                        {
                            prev.Used = true;
                        }
                        vi.Used = prev.Used;
                        // The initialized declaration replaces the stored entry and is always
                        // wrapped as Type.Var, whatever the original symbol's type was.
                        if (vi.Inivals.Count > 0)
                        {
                            IdTable.Root()[vi.StaticKey] = new Symbol(Type.Var, vi);
                        }

                    }
                }
            }

            Code.GenerateAsm();
            return NORMAL;
        }

        /// <summary>
        /// Peephole optimizer over AsmLines. Each pass walks the lines and copies them into code,
        /// writing a shorter or simpler form wherever a pattern matches, and then replaces AsmLines
        /// with code.
        /// </summary>
        void Optimize()
        {
            // Line count at the start of a pass. The loop ends once a pass ends with the same
            // count, even if that pass rewrote lines without changing how many there were.
            int count;
            List<string> code = new List<string>();
            do
            {
                count = AsmLines.Count;
                code.Clear();
                // For every pattern, the Pos increment at the bottom of the loop consumes the
                // current line. Each extra Pos step inside a branch consumes one more matched
                // line.
                AsmLines.Pos = 0;
                while (AsmLines.Pos < AsmLines.Count)
                {

                    // Two blank lines become one. Longer runs shrink by one line per pair in each
                    // pass.
                    if (AsmLines.Text.Trim().Equals("") && AsmLines.Next().Text.Trim().Equals(""))
                    {
                        code.Add("");
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("pshs") && AsmLines.Next().CommandEquals("puls")
                        && AsmLines.OperandEquals(AsmLines.Next().Operand))
                    {
                        // A push immediately popped into the same register does nothing, so
                        // neither line is emitted.
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("pshs") && AsmLines.Next().CommandEquals("puls")
                        && AsmLines.Operand.Length == AsmLines.Next().Operand.Length)
                    {
                        // A push and a pop of different registers of equal operand length become a
                        // transfer. "pshs x" then "puls y" becomes "tfr x,y".
                        code.Add(string.Format(" tfr {0},{1}", AsmLines.Operand, AsmLines.Next().AfterOperand));
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("pshs d") && AsmLines.Next().CommandEquals("ld@d") && AsmLines.Next(2).Equals("addd ,s++"))
                    {
                        // "pshs d", "ld@d X", "addd ,s++" adds X to the saved D, so it becomes
                        // "add@d X".
                        code.Add(" add@d " + AsmLines.Next().AfterOperand);
                        AsmLines.Pos += 2;
                    }
                    else if ((AsmLines.CommandEquals("ld@d") || AsmLines.CommandEquals("ld@ud")) && AsmLines.Next().Equals("sub@d"))
                    {
                        // The loaded operand is folded into the following bare sub@d.
                        code.Add(" sub@d " + AsmLines.AfterOperand);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("ld@ud") && AsmLines.Next().CommandEquals("sex"))
                    {
                        // sex rebuilds A from B, so only the byte load is kept in front of it.
                        code.Add(" ld@b " + AsmLines.AfterOperand);
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("puls u,pc") && AsmLines.Next().Equals("") && AsmLines.Next(2).Equals("puls u,pc"))
                    {
                        // A second return right after a return is never reached, so it and the
                        // blank line between them are dropped.
                        code.Add(AsmLines.Text);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.Equals("leas ,u") && AsmLines.Next().Equals("puls u,pc")
                        && AsmLines.Next(2).Equals("") && AsmLines.Next(3).Equals("leas ,u")  && AsmLines.Next(4).Equals("puls u,pc"))
                    {
                        // The same duplicate epilogue, with its stack restore, shrinks to its
                        // first copy.
                        code.Add(AsmLines.Text);
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos += 4;
                    }
                    else if (AsmLines.IsMatch("lbsr _b.+") && AsmLines.Next().Equals("sub@d #$0000"))
                    {   //_PSHI
                        // The zero-subtraction test that follows a call to a routine whose name
                        // starts with "_b" is dropped.
                        code.Add(AsmLines.Text);
                        AsmLines.Pos++;
                    }
                    else if ((AsmLines.CommandEquals("ld@d") || AsmLines.CommandEquals("st@d")) && AsmLines.Next().Equals("sub@d #$0000"))
                    {   //save sub@d #$0000
                        // The zero-subtraction test that follows a 16-bit load or store is
                        // dropped.
                        code.Add(AsmLines.Text);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("ld@d") && AsmLines.Next().CommandEquals("ld@d") && AsmLines.Next().OperandEquals(AsmLines.Operand + "+2"))
                    {
                        // A load of X that is immediately followed by a load of X+2 into the same
                        // register is dead, so only the second load is kept.
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.IsMatch("ld@[du].+") && AsmLines.Next().CommandEquals("st@b"))
                    {
                        // Only B is stored next, so the 16-bit load is replaced by a byte load of
                        // the same operand.
                        code.Add(" ld@b " + AsmLines.AfterOperand);
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("clra") && AsmLines.Next().Equals("sex"))
                    {
                        // sex overwrites A, so the preceding clra is dropped.
                        code.Add(" sex " + AsmLines.Next().AfterOperand);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("lea@y") && AsmLines.Next().Equals("st@e @y"))
                    {
                        // Loading an address into y and then storing through it becomes a direct
                        // store to that address.
                        code.Add(" st@e " + AsmLines.AfterOperand); ;
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("tfr y,x") && AsmLines.Next().IsMatch("lea@x @x\\+.+") && AsmLines.Next(2).Equals("tfr x,y"))
                    {
                        // Moving y to x, adding to x and moving x back to y becomes one lea@y.
                        // Substring(2) drops the "@x" and keeps "+N".
                        code.Add(" lea@y @y+" + AsmLines.Next().AfterOperand.Substring(2));
                        AsmLines.Pos += 2;
                    }
                    else if ((AsmLines.CommandEquals("ld@x") || AsmLines.CommandEquals("lea@x")) && AsmLines.Next().Equals("tfr x,y"))
                    {
                        // Loading x only to copy it into y becomes a load straight into y.
                        code.Add(" " + AsmLines.Command.Replace("@x", "@y") + " " + AsmLines.AfterOperand);
                        AsmLines.Pos++;
                    }
                    else if ((AsmLines.CommandEquals("ld@y") || AsmLines.CommandEquals("lea@y")) && AsmLines.Next().Equals("tfr y,x"))
                    {
                        // The mirror case: loading y only to copy it into x becomes a load
                        // straight into x.
                        code.Add(" " + AsmLines.Command.Replace("@y", "@x") + " " + AsmLines.AfterOperand);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("lbsr _PSHF64") && AsmLines.Next().Equals("puls d,x") && AsmLines.Next(2).Equals("puls d,x"))
                    {
                        // These three lines are all dropped, and nothing is emitted for them.
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.CommandEquals("lea@x")
                        && !AsmLines.Operand.Substring(1).Contains("@")
                        && AsmLines.Next().IsMatch("st@[bd] @x.*"))
                    {
                        // An address load into x followed by a store through @x becomes a store to
                        // the address itself. "lea@x _v" then "st@d @x+2" becomes "st@d _v+2".
                        // Operands that use a register after their first character are excluded.
                        code.Add(" " + AsmLines.Next().Command + " " + AsmLines.Operand + AsmLines.Next().Operand.Substring(2) + AsmLines.Next().Suffix);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("lea@x") 
                        && AsmLines.Next().IsMatch("lea@x @x\\+.+")
                        && !AsmLines.Operand.Substring(1).Contains("@")
                        && !AsmLines.Next().Operand.Substring(1).Contains("@"))
                    {
                        // Two consecutive lea@x lines merge into one. "lea@x _a" then "lea@x @x+4"
                        // becomes "lea@x _a+4".
                        code.Add(" lea@x " + AsmLines.Operand + AsmLines.Next().Operand.Substring(2) + AsmLines.Next().Suffix);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.CommandEquals("lea@y") 
                        && AsmLines.Next().IsMatch("lea@y @y\\+.+")
                        && !AsmLines.Operand.Substring(1).Contains("@")
                        && !AsmLines.Next().Operand.Substring(1).Contains("@"))
                    {
                        // The same merge for two consecutive lea@y lines.
                        code.Add(" lea@y " + AsmLines.Operand + AsmLines.Next().Operand.Substring(2) + AsmLines.Next().Suffix);
                        AsmLines.Pos++;
                    }

                    else if (AsmLines.CommandEquals("lea@x") && AsmLines.Next().Equals("ld@d @x")
                        && AsmLines.Next(2).Equals("pshs d") && AsmLines.Next(3).IsMatch("(addd|subd) #\\$.+")
                        && AsmLines.Next(4).Equals("st@d @x") && AsmLines.Next(5).Equals("puls d")
                        && AsmLines.Next(6).Text.Trim().Equals(""))
                    {
                        // The seven-line add-or-subtract-in-place sequence becomes load,
                        // arithmetic, store and blank. It only matches when a blank line follows
                        // the sequence.
                        code.Add(" ld@d " + AsmLines.AfterOperand);
                        code.Add(AsmLines.Next(3).Text);
                        code.Add(" st@d " + AsmLines.AfterOperand);
                        code.Add("");
                        AsmLines.Pos += 6;
                    }
                    else if (AsmLines.Equals("ldd #1") && AsmLines.Next().CommandEquals("equ") && AsmLines.Next(2).Equals("sub@d #$0000"))
                    {
                        // The zero-subtraction test after "ldd #1" and an equ line is dropped.
                        code.Add(AsmLines.Text);
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.CommandEquals("lea@y") && AsmLines.Next().Equals("tfr y,x") && AsmLines.Next(2).IsMatch("lea@x @x.*"))
                    {
                        // lea@y X, tfr y,x and lea@x @x+n become lea@x X+n; all three lines are
                        // consumed by Pos += 2.
                        code.Add(" lea@x " + AsmLines.Operand + (AsmLines[AsmLines.Pos + 2].Operand.Equals("@x") ? "" : AsmLines[AsmLines.Pos + 2].Operand.Substring(2)) + AsmLines.Suffix);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.CommandEquals("ld@y") && AsmLines.Next().Equals("tfr y,x") && AsmLines.Next(2).IsMatch("ld@e @x.*"))
                    {
                        // The address loaded into y reaches x directly, and the ld@e that follows
                        // is kept unchanged.
                        code.Add(" ld@x " + AsmLines.AfterOperand);
                        code.Add(AsmLines.Next(2).Text);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.IsMatch("ld@[xye] .+") && AsmLines.Next().IsMatch("tfr [xy],d")
                        && (AsmLines.Command.Substring(3, 1).Equals(AsmLines.Next().Operand.Substring(0, 1))
                            || (AsmLines.Command.Substring(3, 1).Equals("e") && AsmLines.Next().Operand.Substring(0, 1).Equals("x"))))
                    {
                        // Character 3 of the command is the register letter after "ld@". A
                        // matching "tfr x,d" or "tfr y,d" becomes ld@d; an ld@e paired with x
                        // reads from +2, so "ld@e _f" then "tfr x,d" becomes "ld@d _f+2".
                        string s0 = AsmLines.Command.Substring(3, 1);
                        code.Add(" ld@d " + AsmLines.Operand + (s0.Equals("e") ? "+2" : "") + AsmLines.Suffix);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("tfr x,d") && AsmLines.Next().CommandEquals("st@d"))
                    {
                        // x is stored directly, so D is no longer loaded by the transfer.
                        code.Add(" st@x " + AsmLines.Next().AfterOperand);
                        AsmLines.Pos++;
                    }
                    else if (AsmLines.Equals("pshs d") && AsmLines.Next().CommandEquals("ld@d") && AsmLines.Next(2).Equals("tfr d,x")
                        && AsmLines.Next(3).Equals("puls d"))
                    {
                        // D is saved only to load x through it, so the sequence becomes a direct
                        // ld@x.
                        code.Add(" ld@x " + AsmLines.Next().AfterOperand);
                        AsmLines.Pos += 3;
                    }
                    else if (AsmLines.Equals("pshs d") && AsmLines.Next().IsMatch("(ld|lea)@[xy] .+") && AsmLines.Next(2).Equals("puls d"))
                    {
                        // The index-register load in between leaves D alone, so the save and
                        // restore around it are dropped.
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.Equals("pshs d") && AsmLines.Next().CommandEquals("ld@x") && AsmLines.Next(2).CommandEquals("lea@x") && AsmLines.Next(3).Equals("puls d"))
                    {
                        // Same as above, for an ld@x followed by an lea@x.
                        code.Add(AsmLines.Next().Text);
                        code.Add(AsmLines.Next(2).Text);
                        AsmLines.Pos += 3;
                    }
                    else if (AsmLines.Equals("pshs d,x") && AsmLines.Next().IsMatch("(ld|lea)@y .+") && AsmLines.Next(2).Equals("puls d,x"))
                    {
                        // Same as above, for an y load between a push and pop of d,x.
                        code.Add(AsmLines.Next().Text);
                        AsmLines.Pos += 2;
                    }
                    else if (AsmLines.IsMatch("pshs [xy]"))
                    {
                        // Scans forward from a push of x or y. If every line before the matching
                        // pop is blank or matches the allowed patterns for that register, the
                        // lines in between are kept and the push and pop are both dropped.
                        List<string> list = new List<string>();
                        int temp = AsmLines.Pos;
                        string reg = AsmLines.Operand;
                        string[] pat0 = new string[] { @"(ld|st)@(b|d|ud) .+", 
                                                            @"clra", @"sex", @"(add|sub)@d .+", @"asl.*", @"rol.*",
                                                            @"lea@y .+"};
                        string[] pat1 = new string[] { @"(ld|st)@(b|d|e|x|ud) .+", @"clra", @"sex"};
                        // pat0 applies to x and pat1 to y; they are the only instructions allowed
                        // between the push and the pop.
                        string[] pat = (reg.Equals("x") ? pat0 : pat1);
                        AsmLines.Pos++;
                        while (AsmLines.Pos < AsmLines.Count)
                        {
                            if (AsmLines.Equals("puls " + reg))
                            {
                                list.ForEach(s => code.Add(s));
                                break;
                            }
                            else if (!AsmLines.AnyMatch(pat) && !AsmLines[AsmLines.Pos].Text.Equals(""))
                            {
                                // An instruction outside the allowed set returns the scan to the
                                // push line, which is then copied unchanged.
                                AsmLines.Pos = temp;
                                break;
                            }
                            list.Add(AsmLines.Text);
                            AsmLines.Pos++;
                        }

                        // When no pop was reached, the push line at temp is emitted and scanning
                        // resumes right after it.
                        if (!AsmLines.Equals("puls " + reg))
                        {
                            if (AsmLines.Pos >= AsmLines.Count)
                            {
                                // Running off the end without a pop also resets Pos to the push
                                // line.
                                AsmLines.Pos = temp;
                            }
                            code.Add(AsmLines.Text);
                        }
                    }
                    else
                    {
                        code.Add(AsmLines.Text);
                    }
                    AsmLines.Pos++;
                }
                // The rewritten lines replace AsmLines before the count comparison.
                AsmLines.Clear();
                AsmLines.Add(code, false);
            } while (AsmLines.Count != count);    //if both counts are the same then stop optimizing.

            //second optimization
            code.Clear();
            // A single final pass, run once after the repeated passes have settled.
            AsmLines.Pos = 0;
            while (AsmLines.Pos < AsmLines.Count)
            {
                // The save and restore of D around a lea@x are dropped.
                if (AsmLines.Equals("pshs d") && AsmLines.Next().CommandEquals("lea@x") && AsmLines.Next(2).Equals("puls d"))
                {
                    code.Add(AsmLines.Next().Text);
                    AsmLines.Pos += 2;
                }
                else if (AsmLines.Equals("sub@d #$0000") && (AsmLines.Next().CommandEquals("lbeq") || AsmLines.Next().CommandEquals("lbne")))
                {   //same result
                    // An std sets the Z flag from D just as subtracting zero does, and Z is all
                    // that lbeq and lbne read.
                    code.Add(" std -2,s");
                    code.Add(AsmLines.Next().Text);
                    AsmLines.Pos++;
                }
                else if (AsmLines.Equals("ld@d #$0000"))
                {
                    // A zero load becomes clra and clrb, and each keeps the original line's
                    // suffix. This pass runs only once, so this growth in line count never loops.
                    code.Add(" clra" + AsmLines.Suffix);
                    code.Add(" clrb" + AsmLines.Suffix);
                }
                else
                {
                    code.Add(AsmLines.Text);
                }
                AsmLines.Pos++;
            }
            AsmLines.Clear();
            AsmLines.Add(code, false);
        }
    }
}
