/*
 * Parses C declaration specifiers and declarators into the compiler's symbol structures.
 * ParseDataType gathers storage-class and type keywords, expands typedef names, copies struct,
 * union or enum bodies, checks keyword combinations and resolves one DType through SetDataType.
 * ParseStruct and ParseEnum, called from it, register tags, members, byte offsets and enum
 * constants in TagTable, StructTable and IdTable. ParseId and its helpers turn a declarator into a
 * name, a Structure of derivations ordered from the name outward, and the raw declarator tokens,
 * rebuilding it through the stored typedef declarator when the type came from a synonym.
 * DeclareTypedef, Tran2Var and Tran2FuncPtr turn these results into typedef, variable and
 * function-pointer records, while the Parse methods advance the TokenList passed by ref and
 * labelno supplies the generated _t names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CLibrary {
    public partial class CLib {
        /// <summary>
        /// Entered with the list on the struct or union keyword; returns a StructInfo whose Tag and
        /// Tagkey are always set, while Member, Bytes and the StructTable entry are only filled
        /// when a brace-enclosed body follows, so a body-less use only yields a reference to the
        /// tag.
        /// </summary>
        private StructInfo ParseStruct(ref TokenList list, DType dtype){
            StructInfo st = new StructInfo();
            string tag = "";
            string tagkey = "";
            // Steps past the struct or union keyword.
            list.MoveNext();
            // tag
            if(list.IsToken(Type.Identifier)){
                tag = list.Text;
                list.MoveNext();
                // Reusing the same-scope key means a second body for this tag fails the
                // StructTable check at the end with MultiplyTag.
                if (TagTable.Peek().ContainsKey(tag)) { // すでに定義済み？
                    Tag t = TagTable.Peek()[tag];
                    if (t.DataType != dtype) {
                        throw new CException(string.Format(CMsg.TagUnmatch, t.DataType.ToString().ToLower(), dtype.ToString().ToLower(), tag), ErrorCode.文法不正);
                    } else {
                        tagkey = t.Tagkey;
                    }
                } else {
                    // A fresh key is made when a body follows, when TagTable has no such tag, when
                    // the known tag is of the other kind, or when its key has no StructTable entry
                    // yet; only a body-less reference to an already defined tag of the same kind
                    // shares its key.
                    if (list.IsToken(Type.LCurl) || !TagTable.ContainsKey(tag) || TagTable[tag].DataType != dtype || !StructTable.ContainsKey(TagTable[tag].Tagkey)) {
                        // 新規定義
                        tagkey = "_t" + (labelno++).ToString("d6");
                        TagTable.Add(tag, new Tag(dtype, tagkey));
                    } else {
                        tagkey = TagTable[tag].Tagkey;
                    }
                }
            } else {
                if (list.IsToken(Type.LCurl)) {
                    // An anonymous body takes two consecutive generated names, one as tag and one
                    // as key, so it still gets a TagTable entry; with neither tag nor body the
                    // declaration is rejected.
                    tag = "_t" + (labelno++).ToString("d6");
                    tagkey = "_t" + (labelno++).ToString("d6");
                    TagTable.Add(tag, new Tag(dtype, tagkey));
                } else {
                    throw new CException(string.Format(CMsg.DeclareSyntaxError, list.PrevToken().Text), ErrorCode.文法不正);
                }
            }
            st.Tagkey = tagkey;
            st.Tag = tag;

            // member
            if (list.IsToken(Type.LCurl)) {
                list.MoveNext();
                // In a struct offset counts bytes already used and bit counts bits used by bit
                // fields in the byte at offset; in a union offset instead tracks the largest
                // member.
                int offset = 0;
                int bit = 0;
                Dictionary<string, Symbol> member = new Dictionary<string, Symbol>();
                try {
                    // Each pass parses one member declaration: a type without storage class, then
                    // one or more declarators separated by commas, then the statement end.
                    while (!list.IsToken(Type.RCurl) && !list.IsToken(Type.Null)) {
                        DataStructure ds = ParseDataType(ref list);
                        if (!ds.Class.Equals("")) throw new CException(string.Format(CMsg.InvalidClass, ds.Class), ErrorCode.文法不正);
                        if (ds.Const) st.HasConst = true;

                        do {
                            // declare id
                            IdStructure id = ParseId(ref list, ds);
                            // Unnamed bit fields are never added to member, so several of them
                            // pass this duplicate check.
                            if (member.ContainsKey(id.Name)) throw new CException(string.Format(CMsg.MultiplyMember, id.Name), ErrorCode.文法不正);
                            switch (id.Type) {
                                case Type.Var:
                                    VarInfo var = Tran2Var(ds, id);
                                    // Any floating member sets the shared isdouble flag.
                                    if (var.DataType == DType.Float || var.DataType == DType.Double || var.DataType == DType.LDouble) isdouble = true;
                                    // A void member is rejected when it is simple or IsLastArray
                                    // holds, so void is only accepted behind other derivations
                                    // such as a pointer.
                                    if (var.DataType == DType.Void && (var.IsSimple() || var.IsLastArray())) throw new CException(string.Format(CMsg.IllegalDataType, var.Name), ErrorCode.文法不正);
                                    int size = var.GetBytes();
                                    if (size == 0) throw new CException(string.Format(CMsg.VarSizeZero, var.Name), ErrorCode.文法不正);

                                    // In a struct a partly used bit-field byte is closed first and
                                    // the member takes the next offset; in a union every member
                                    // sits at 0 and the size becomes the largest member. Example:
                                    // after bit fields using 3 bits of byte 0, a member of 2 bytes
                                    // gets offset 1 and offset becomes 3.
                                    if (dtype == DType.Struct) {
                                        if (bit > 0) { offset += 1; bit = 0; }
                                        var.Offset = offset;
                                        offset += size;
                                    } else {
                                        var.Offset = 0;
                                        if (offset < size) offset = size;
                                    }
                                    member.Add(var.Name, new Symbol(Type.Var, var));
                                    // Inivals counts the initializer values the aggregate takes: a
                                    // struct adds every member, a union only adds for the member
                                    // that still finds Inivals at 0, normally its first.
                                    if (dtype == DType.Struct || st.Inivals == 0) st.Inivals += GetVarInivals(var);
                                    break;
                                case Type.Bit:
                                    // A bit field is located by its byte Offset, its starting bit
                                    // BitStart and an unshifted BitMask.
                                    BitInfo bitinfo = new BitInfo();
                                    bitinfo.Name = id.Name;
                                    bitinfo.DataType = ds.DataType;
                                    bitinfo.Const = ds.Const;
                                    bitinfo.BitWidth = id.BitWidth;     

                                    // Only int, unsigned int, char, unsigned char and enum bases
                                    // are allowed, and below the width is capped at 8 so a field
                                    // always fits in one byte.
                                    if (ds.DataType != DType.Int && ds.DataType != DType.UInt && ds.DataType != DType.Char && ds.DataType != DType.UChar && ds.DataType != DType.Enum) {
                                        throw new CException(string.Format(CMsg.IllegalDataType, id.Name), ErrorCode.文法不正, list.PrevToken().Line);
                                    }
                                    // An explicit signed keyword only raises a level-3 warning;
                                    // the field is still accepted.
                                    if (ds.DeclareData.Contains(Type.DType, "signed")) {
                                        ErrAdd(list.PrevToken().Line, ErrorCode.データ型不正, WARNING, WarningLevel3, string.Format(CMsg.IgnoreSignedBit, id.Name));
                                    }
                                    if (id.Structure.Count() > 0) throw new CException(string.Format(CMsg.InvalidBitPointer, id.Name), ErrorCode.文法不正, list.PrevToken().Line);
                                    if (id.BitWidth > 8) throw new CException(string.Format(CMsg.BitWidthOver, id.Name), ErrorCode.文法不正);
                                    // Width 0 is only legal on an unnamed field.
                                    if (!id.Name.Equals("") && id.BitWidth == 0) throw new CException(string.Format(CMsg.VarSizeZero, id.Name), ErrorCode.文法不正);

                                    // In a union every field starts at bit 0 of byte 0 and the
                                    // union takes at least one byte. In a struct a field that
                                    // would cross the byte, or a zero width, moves to the next
                                    // byte: widths 3 then 6 place the first at byte 0 bit 0 and
                                    // the second at byte 1 bit 0, since 3 + 6 > 8.
                                    if (dtype == DType.Union) {
                                        if (offset < 1) offset = 1;
                                        bit = 0;
                                    } else if ((bit + id.BitWidth > 8) || id.BitWidth == 0) {
                                        offset += 1;
                                        bit = 0;
                                    }
                                    // An unnamed field only consumes its bits; it gets no member
                                    // entry and adds no initializer value.
                                    if (id.Name.Equals("")) {
                                        if (list.IsToken(Type.Comma)) list.MoveNext();
                                        bit += id.BitWidth;
                                    } else {
                                        bitinfo.Offset = dtype == DType.Union ? 0 : offset;
                                        bitinfo.BitStart = bit;
                                        // The mask covers the width in the low bits: width 3 gives
                                        // 2^3 - 1 = 7.
                                        bitinfo.BitMask = (int)Math.Pow(2, id.BitWidth) - 1;
                                        bitinfo.BitWidth = id.BitWidth;
                                        bit += id.BitWidth;
                                        member.Add(bitinfo.Name, new Symbol(Type.Bit, bitinfo));

                                        // Initializeにあたって処理を変更する場合修正すること
                                        if (dtype == DType.Struct || st.Inivals == 0) st.Inivals += 1;
                                    }
                                    break;
                                case Type.FuncPtr:
                                    // Function pointers take a fixed 2 bytes, at the next offset
                                    // in a struct, and raise a union's size to at least 2.
                                    VarInfo fp = Tran2FuncPtr(ds, id);
                                    if (dtype == DType.Struct) {
                                        fp.Offset = offset;
                                        offset += 2;
                                    } else {
                                        fp.Offset = 0;
                                        if (offset < 2) offset = 2;
                                    }
                                    member.Add(fp.Name, new Symbol(Type.FuncPtr, fp));

                                    // Initializeにあたって処理を変更する場合修正すること
                                    if (dtype == DType.Struct || st.Inivals == 0) st.Inivals += 1;
                                    break;
                                default:
                                    throw new CException(string.Format(CMsg.DeclareSyntaxError, id.Name), ErrorCode.文法不正);
                            }
                        } while (NextVal(ref list));
                        // The declarator list must close its statement before the next member
                        // declaration starts.
                        EndOfStatement(ref list);
                    }
                    // An empty body is rejected, and the loop must have stopped on the closing
                    // brace rather than at the end of input.
                    if (member.Count() == 0) throw new CException(CMsg.NoMember, ErrorCode.文法不正);
                    if (!list.IsToken(Type.RCurl)) throw new CException(string.Format(CMsg.SyntaxError, list.Current().Text), ErrorCode.文法不正);
                    list.MoveNext();
                } catch {
                    list.SkipToEOB(); throw;
                }
                // A partly filled final byte of a struct still counts toward the size, so 3 bits
                // make Bytes 1. A union already holds at least 1 byte for its bit fields.
                if (bit > 0 && dtype == DType.Struct) offset += 1;
                st.Bytes = offset;
                st.Member = member;


                // A key already in StructTable means this tag got a body twice in one scope,
                // because same-scope use kept the old key.
                if (StructTable.ContainsKey(tagkey)) throw new CException(string.Format(CMsg.MultiplyTag, st.Tag), ErrorCode.ラベル重複定義);
                StructTable.Add(tagkey, st);        // structテーブル登録
            }
            return st;
        }
        /// <summary>
        /// Counts initializer values for one member: 1 for a scalar or pointer, the nested Inivals
        /// for a non-pointer member of DType.Struct, times the product of all array dimensions.
        /// Example: int m[2][3] gives 1 * 6 = 6, and an array of 2 structs whose Inivals is 4 gives
        /// 8.
        /// </summary>
        private int GetVarInivals(VarInfo var) {
            int inivals = 1;
            int arrays = 1;
            if (var.DataType == DType.Struct &&
                 !var.HasPointer()) inivals = StructTable[var.Tagkey].Inivals;
            if (var.IsArray()) arrays = var.GetDimLength().Aggregate((now, next) => now * next);
            return inivals * arrays;
        }
        /// <summary>
        /// Entered on the enum keyword; returns the tag name, registering a body's constants in
        /// IdTable and the tag in TagTable. A tag without a body must already be in TagTable as an
        /// enum, otherwise UndefTag is thrown.
        /// </summary>
        private string ParseEnum(ref TokenList list) {
            string tag = "";
            list.MoveNext();
            // tag
            if (list.IsToken(Type.Identifier)) {
                tag = list.Text;
                list.MoveNext();
            } else if (list.IsToken(Type.LCurl)) {
                // An anonymous enum needs only one generated name, since its Tag holds an empty
                // key.
                tag = "_t" + (labelno++).ToString("d6");
            } else {
                throw new CException(string.Format(CMsg.DeclareSyntaxError, list.PrevToken().Text), ErrorCode.文法不正);
            }

            // memberリスト
            if (list.IsToken(Type.LCurl)) {
                // A body for a tag already defined in the current scope is a redefinition.
                if(TagTable.Peek().ContainsKey(tag)) throw new CException(string.Format(CMsg.MultiplyTag, tag), ErrorCode.文法不正, list.PrevToken().Line);
                list.MoveNext();
                // val is the next constant value: it starts at 0, an explicit = expression
                // replaces it, and it rises by one after each constant, so {A, B = 5, C} gives A =
                // 0, B = 5, C = 6.
                int val = 0;
                do {
                    if (!list.IsToken(Type.Identifier)) throw new CException(string.Format(CMsg.NeedConstant, list.Text), ErrorCode.文法不正, list.Line);
                    Token id = list.Current();
                    list.MoveNext();
                    if (list.IsToken(Type.Assign)) {
                        list.MoveNext();
                        val = (int)Expression(ref list, Type.IntExp).Value;
                    }
                    // Enum constants share IdTable with other identifiers, so a constant clashing
                    // with any name in the current scope is rejected.
                    if (IdTable.Peek().ContainsKey(id.Text)) throw new CException(string.Format(CMsg.MultiplyId, id.Text), ErrorCode.文法不正, list.Line);
                    IdTable.Add(id.Text, new Symbol(Type.Enum, val++));
                } while (NextVal(ref list) && !list.IsToken(Type.RCurl) && !list.IsToken(Type.Null));
                if (!list.IsToken(Type.RCurl)) throw new CException(string.Format(CMsg.DeclareSyntaxError, list.Text), ErrorCode.文法不正, list.Line);
                list.MoveNext();
                // The tag is only added after every constant parsed, so a failing body leaves no
                // enum tag behind.
                TagTable.Add(tag, new Tag(DType.Enum, "")); // Tagに値は保持されない
            }

            if (!TagTable.ContainsKey(tag) || TagTable[tag].DataType != DType.Enum) throw new CException(string.Format(CMsg.UndefTag, tag), ErrorCode.文法不正, list.PrevToken().Line);
            return tag;
        }
        /// <summary>
        /// Registers each declarator of a typedef as a synonym in IdTable, storing the type tokens
        /// and declarator tokens that ParseDataType and ParseId later splice back in. A declaration
        /// with no declarator only warns and returns without consuming the terminator.
        /// </summary>
        private void DeclareTypedef(ref TokenList list, DataStructure ds) {
            ds.Class = ""; // class==typedef
            if (list.IsToken(Type.SemiColon) || list.IsToken(Type.RCurl) || list.IsToken(Type.Null)) {
                ErrAdd(list.PrevToken().Line, ErrorCode.文法不正, WARNING, WarningLevel3, CMsg.NoSynonym);
                return;
            }
            while (!list.IsToken(Type.SemiColon) && !list.IsToken(Type.RCurl) && !list.IsToken(Type.Null)) {
                TypedefInfo synonym = new TypedefInfo();
                synonym.DeclareData = ds.DeclareData;
                IdStructure id = ParseId(ref list, ds);
                if (id.Name.Equals("")) throw new CException(CMsg.NoSynonym, ErrorCode.文法不正, list.PrevToken().Line);
                synonym.Synonym = id.Name;
                synonym.DeclareId = id.DeclareId;
                // Redeclaring a name in the current scope is only allowed when it already is a
                // synonym equal to the new one; the old entry is removed first so Add meets no
                // duplicate.
                if (IdTable.Peek().ContainsKey(id.Name)) {
                    Symbol idObj = IdTable.Peek()[id.Name];
                    if (idObj.Type != Type.Synonym || !idObj.ToSynonym().Equals(synonym)) throw new CException(string.Format(CMsg.MultiplyId, id.Name), ErrorCode.文法不正, list.PrevToken().Line);
                    IdTable.Peek().Remove(id.Name);
                }
                IdTable.Add(id.Name, new Symbol(Type.Synonym, synonym));
                // A comma continues with the next declarator; anything else ends the list and
                // EndOfStatement checks the terminator.
                if (!list.IsToken(Type.Comma)) break;
                list.MoveNext();
            }
            EndOfStatement(ref list);
        }
        /// <summary>
        /// Reads the specifiers at the list position in two passes: the first copies class and type
        /// tokens into typelist, the second walks typelist checking each keyword against those
        /// before it and parsing struct, union and enum specifiers. DeclareData ends up holding the
        /// type tokens with any body replaced by its keyword and tag.
        /// </summary>
        private DataStructure ParseDataType(ref TokenList list) {
            DataStructure ds = new DataStructure();
            TokenList typelist = new TokenList();  // Class, DType, Tag(enum, struct, unionオブジェクト名)からなるリスト
            List<string> dtypes = new List<string>(); // データ型否認用DType文字列リスト
            bool fix = false;    // データ型(DTypeクラスorID DTypeクラス以外)確定時はtrue、それ以外でfalse
            if (!IsClassOrDType(list.Current())) {
                throw new CException(string.Format(CMsg.DeclareSyntaxError, list.Text), ErrorCode.文法不正);
            }

            // typelistへ詰めなおし & データ型の自体検査
            while (IsClassOrDType(list.Current())) {
                // An identifier counts as a typedef name only until the type is fixed; after that
                // it is the declarator, so int T declares T even when T names a synonym.
                if (list.IsToken(Type.Identifier)) {
                    if (fix) break;

                    // The synonym's stored type tokens are spliced into typelist so the second
                    // pass checks them like written keywords; the name is kept in ds.Synonym for
                    // ParseId.
                    TypedefInfo synonym = IdTable[list.Text].ToSynonym();
                    dtypes.Add("synonym");
                    ds.Synonym = list.Text;
                    typelist.Add(synonym.DeclareData);

                    list.MoveNext();
                    fix = true;
                } else {
                    // Class, const and volatile leave the type open; any other keyword fixes it.
                    if (!list.IsToken(Type.Class) && !list.IsToken(Type.DType, "const") && !list.IsToken(Type.DType, "volatile")) {
                        fix = true;
                    }

                    if (list.IsToken(Type.DType, "enum") || list.IsToken(Type.DType, "struct") || list.IsToken(Type.DType, "union")) {
                        // The index the keyword will take in typelist is committed so the second
                        // pass can roll back to it after parsing the specifier.
                        typelist.Pos = typelist.Count();
                        typelist.Commit();
                        typelist.Add(list.Current());
                        list.MoveNext();

                        if (list.IsToken(Type.Identifier) && list.IsToken(Type.LCurl)) {
                            typelist.Add(list.Current());
                        } else {
                            if (list.IsToken(Type.Identifier)) {
                                typelist.Add(list.Current());
                                list.MoveNext();
                            }
                            // A body is copied whole into typelist, after the keyword and tag, and
                            // only parsed in the second pass.
                            if (list.IsToken(Type.LCurl)) {
                                typelist.Add(list.Current());
                                list.MoveNext();
                                typelist.Add(list.SkipToEOB());
                            }
                        }
                    } else if (list.IsToken(Type.Class)) {
                        if(!ds.Class.Equals("")) throw new CException(string.Format(CMsg.MultiplyClass, list.Text), ErrorCode.文法不正);
                        ds.Class = list.Text;
                        // typedef is kept in ds.Class but left out of typelist, so a synonym's
                        // DeclareData never holds it.
                        if(!list.Text.Equals("typedef")) typelist.Add(list.Current());
                        list.MoveNext();
                    } else {
                        typelist.Add(list.Current());
                        list.MoveNext();
                    }
                }
            }
            // データ型はこの時点でtypelistに移行済み

            typelist.Pos = 0;
            while (!typelist.IsToken(Type.Null)) {
                if (typelist.IsToken(Type.DType)) {
                    switch (typelist.Text) {
                        case "void":
                            // Each keyword is rejected if a conflicting one came before it. These
                            // tables accept short int, long double, unsigned char and signed long
                            // int, and reject long long, const const or int char.
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "long", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "const":
                            if (dtypes.Contains("const")) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "char":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "long", "float", "double", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "int":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "float", "double", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "float":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "long", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "double":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "short":
                            if (dtypes.Any(s => new string[] { "void", "char", "short", "long", "float", "double", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "long":
                            if (dtypes.Any(s => new string[] { "void", "char", "short", "long", "float", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "signed":
                        case "unsigned":
                            if (dtypes.Any(s => new string[] { "void", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            break;
                        case "enum":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "long", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正, typelist.Line);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            // ParseEnum leaves typelist past the specifier; rolling back to the
                            // committed keyword, the tokens from there to just before that
                            // position are removed and the keyword plus a generated identifier
                            // holding the tag are added, so reparsing DeclareData for a synonym
                            // references the tag instead of defining it again.
                            ds.Tag = ParseEnum(ref typelist);
                            int pos = typelist.Pos;
                            typelist.RollBack();
                            Token val = new Token(typelist.Current());
                            typelist.Remove(typelist.Pos, pos - 1);
                            typelist.Add(val);
                            typelist.Add(ds.Tag, Type.Identifier, DType.Int, 0, typelist.Line, typelist.Location);
                            break;
                        case "struct":
                        case "union":
                            if (dtypes.Any(s => new string[] { "void", "char", "int", "short", "long", "float", "double", "signed", "unsigned", "struct", "union", "enum" }.Contains(s))) {
                                throw new CException(string.Format(CMsg.DeclareSyntaxError, typelist.Text), ErrorCode.文法不正, typelist.Line);
                            } else {
                                dtypes.Add(typelist.Text);
                            }
                            // Same replacement as for enum, with the keyword choosing the DType
                            // passed to ParseStruct.
                            ds.Tag = ParseStruct(ref typelist, typelist.Text.Equals("struct") ? DType.Struct : DType.Union).Tag;
                            int point1 = typelist.Pos;
                            typelist.RollBack();
                            Token val1 = new Token(typelist.Current());
                            typelist.Remove(typelist.Pos, point1 - 1);
                            typelist.Add(val1);
                            typelist.Add(ds.Tag, Type.Identifier, DType.Int, 0, typelist.Line, typelist.Location);
                            break;
                        // volatile and any other specifier pass without a check.
                        default:
                            break;
                    }
                }
                typelist.MoveNext();
            }
            SetDataType(dtypes, ref ds);// dtypesから構造体のdatatypeを確定し設定
            ds.DeclareData = typelist;  // 再度typelistへ移行

            if (dtypes.Contains("const")) {
                ds.Const = true;
            }
            return ds;
        }
        /// <summary>
        /// The first matching rule wins. Examples: unsigned short maps to UInt, long double to
        /// LDouble (Float when AsFloat is set), and signed or const alone to Int.
        /// </summary>
        private void SetDataType(List<string> dtypes, ref DataStructure ds) { // 上から重視順
            // 現状、限定修飾が省略されたデフォルトのchar, int, double を全てsignedとして処理
            if (dtypes.Contains("unsigned")) {
                if (dtypes.Contains("char")) ds.DataType = DType.UChar;
                else if (dtypes.Contains("long")) ds.DataType = DType.ULong;
                else ds.DataType = DType.UInt;
            } else {
                if (dtypes.Contains("char")) ds.DataType = DType.Char;
                else if (dtypes.Contains("long")) {
                    if (dtypes.Contains("double")) ds.DataType = AsFloat ? DType.Float : DType.LDouble;
                    else ds.DataType = DType.Long;
                }
                else if (dtypes.Contains("short") || dtypes.Contains("int")) ds.DataType = DType.Int;
                else if (dtypes.Contains("void")) ds.DataType = DType.Void;
                else if (dtypes.Contains("float")) ds.DataType = DType.Float;
                else if (dtypes.Contains("double")) ds.DataType = AsFloat ? DType.Float : DType.Double;
                else if (dtypes.Contains("struct")) ds.DataType = DType.Struct;
                else if (dtypes.Contains("union")) ds.DataType = DType.Union;
                else if (dtypes.Contains("enum")) ds.DataType = DType.Enum;
                else ds.DataType = DType.Int;
            }
        }
        /// <summary>
        /// Parses one declarator; when the type came from a typedef name, the synonym's own
        /// declarator is rebuilt with the new declarator in place of the synonym's name and parsed
        /// again. Example: with typedef int *P, the declarator a[3] turns * P into * ( a [ 3 ] ),
        /// an array of 3 pointers.
        /// </summary>
        private IdStructure ParseId(ref TokenList list, DataStructure ds) {
            IdStructure id = ParseIdPointer(ref list, new IdStructure());
            if (!ds.Synonym.Equals("")) {
                TokenList dclare = ((TypedefInfo)IdTable[ds.Synonym].Obj).DeclareId;
                TokenList newDclare = new TokenList();
                string name = ((TypedefInfo)IdTable[ds.Synonym].Obj).Synonym;
                foreach (Token s in dclare) {
                    if (s.Type == Type.Identifier && s.Text.Equals(name)) {
                        // Parentheses keep the new declarator binding tighter than the synonym's
                        // derivations; an empty declarator is spliced in without them.
                        if (id.DeclareId.Count() > 0) newDclare.Add("(", Type.LParen, list.Line);
                        newDclare.Add(id.DeclareId);
                        if (id.DeclareId.Count() > 0) newDclare.Add(")", Type.RParen, list.Line);
                    } else {
                        newDclare.Add(s);
                    }
                }
                // The rebuilt tokens are parsed with a fresh DataStructure rather than ds.
                id = ParseId(ref newDclare, new DataStructure());
            }
            return id;
        }
        /// <summary>
        /// Consumes a leading * (optionally followed by const, recorded as *const) and recurses;
        /// the pointer is added only after the rest is parsed, so Structure runs from the name
        /// outward. Example: *f(int) gives [(), *] and type Function, a function returning a
        /// pointer.
        /// </summary>
        private IdStructure ParseIdPointer(ref TokenList list, IdStructure id) { // Pointer
            if (list.IsToken(Type.Arithmetic, "*")) {
                string val = "*";
                id.DeclareId.Add(list.Current());
                list.MoveNext();
                if (list.IsToken(Type.DType, "const")) {
                    val += list.Text;
                    id.DeclareId.Add(list.Current());
                    list.MoveNext();
                }
                id = ParseIdPointer(ref list, id);
                id.Structure.Add(val, Type.Pointer, 1);
            } else {
                id = ParseIdIdentifier(ref list, id);
            }
            return id;
        }
        /// <summary>
        /// A parenthesis followed by ')' or a type keyword opens the parameter list of an unnamed
        /// declarator; any other one groups a nested declarator whose derivations come before the
        /// suffixes after ')'. Example: (*fp)(int) gives [*, ()] and type FuncPtr.
        /// </summary>
        private IdStructure ParseIdIdentifier(ref TokenList list, IdStructure id) { // Function, Array, Variable
            if (list.IsToken(Type.LParen)) {
                if (list.NextToken().IsToken(Type.RParen) || IsClassOrDType(list.NextToken())) {
                    return ParseIdFunction(ref list, id);
                } else {
                    id.DeclareId.Add(list.Current());
                    list.MoveNext();
                    id = ParseIdPointer(ref list, id);
                    if (!list.IsToken(Type.RParen)) throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
                    id.DeclareId.Add(list.Current());
                    list.MoveNext();
                    return ParseIdArray(ref list, id);
                }
            } else {
                // The name is optional, which allows abstract declarators and unnamed bit fields.
                if (list.IsToken(Type.Identifier)) {
                    id.Name = list.Text;
                    id.DeclareId.Add(list.Current());
                    list.MoveNext();
                }
                // A colon makes a bit field: the width is a constant expression kept as a value
                // token, and no array or function suffix is parsed after it.
                if (list.IsToken(Type.Colon)) {
                    id.DeclareId.Add(list.Current());
                    list.MoveNext();
                    int bit = (int)Expression(ref list, Type.IntExp).Value;
                    id.DeclareId.Add(bit.ToString(), Type.Val, DType.Char, bit, list.Line);
                    id.Type = Type.Bit;
                    id.BitWidth = bit;
                    return id;
                }
            }
            return ParseIdArray(ref list, id);
        }
        /// <summary>
        /// Each [n] adds an Array derivation with its constant size; empty brackets record size 0
        /// and are only allowed while Structure holds no Array yet, so a[][3] passes and a[2][] is
        /// rejected.
        /// </summary>
        private IdStructure ParseIdArray(ref TokenList list, IdStructure id) { // Array
            while (list.IsToken(Type.LBracket)) {
                int val = 0;
                id.DeclareId.Add(list.Current());
                list.MoveNext();
                if (!list.IsToken(Type.RBracket)) {
                    val = (int)Expression(ref list, Type.IntExp).Value;
                    id.DeclareId.Add(val.ToString(), Type.Val, DType.Int, val, list.Line);
                } else if (id.Structure.Contains(Type.Array)) {
                    throw new CException(string.Format(CMsg.NoArrayIndex, id.Name), ErrorCode.文法不正);
                }
                if (!list.IsToken(Type.RBracket)) throw new CException(CMsg.BracketUnmatch, ErrorCode.文法不正);
                id.Structure.Add(string.Format("[{0}]", val), Type.Array, DType.Int, val, 1);
                id.DeclareId.Add(list.Current());
                list.MoveNext();
            }
            return ParseIdFunction(ref list, id);
        }
        private IdStructure ParseIdFunction(ref TokenList list, IdStructure id) { // Function
            if (list.IsToken(Type.LParen)) {
                // A parameter list is refused right after an array derivation, and when the first
                // derivation is an array and no pointer appears in Structure.
                if (id.Structure.Count() > 0 && id.Structure[id.Structure.Count() - 1].Type == Type.Array) throw new CException(string.Format(CMsg.InvalidFuncArray, id.Name), ErrorCode.文法不正);
                if (id.Structure.Count() > 0 && id.Structure[0].Type == Type.Array && !id.Structure.Contains(Type.Pointer)) throw new CException(string.Format(CMsg.InvalidFuncArray, id.Name), ErrorCode.文法不正);
                id.DeclareId.Add(list.Current());
                list.MoveNext();
                // The type becomes FuncPtr when a pointer already appears in Structure, otherwise
                // Function.
                id.Type = id.Structure.Contains(Type.Pointer) ? Type.FuncPtr : Type.Function;
                id.Structure.Add("()", Type.Function, 1);
                // The parameter tokens are copied into DeclareId by skipping to the end of the
                // parentheses, then the position is rolled back so Split reads the same tokens
                // into Param; afterward the list must stand on ')'.
                list.Commit();
                id.DeclareId.Add(list.SkipToEOP());
                list.RollBack();
                id.Param = list.Split(false);
                if (!list.IsToken(Type.RParen)) throw new CException(CMsg.ParentUnmatch, ErrorCode.文法不正);
                list.MoveNext();
            }
            return id;
        }
        /// <summary>
        /// Adds a __ prefix when the name is A, B or D in either case and returns every other name
        /// unchanged, so b becomes __b while ab stays ab.
        /// </summary>
        private string GetStaticName(string name) {
            return (name.ToUpper().Equals("A") || name.ToUpper().Equals("B") || name.ToUpper().Equals("D")) ? "__" + name : name;
        }
        /// <summary>
        /// Copies specifiers and declarator into a variable record; Tagkey is looked up from the
        /// tag and stays empty when TagTable has no entry for it, and a declarator without a name
        /// is rejected.
        /// </summary>
        private VarInfo Tran2Var(DataStructure ds, IdStructure id) {
            VarInfo var = new VarInfo();
            var.Name = id.Name;
            var.Type = Type.Var;
            var.Class = ds.Class;
            var.DataType = ds.DataType;
            var.Tag = ds.Tag;
            var.Tagkey = TagTable.ContainsKey(ds.Tag) ? TagTable[ds.Tag].Tagkey : "";
            var.Const = ds.Const;
            var.Structure = id.Structure;
            if (var.Name.Equals("")) throw new CException(CMsg.NoIdentifier, ErrorCode.文法不正);
            return var;
        }
        /// <summary>
        /// Same record as Tran2Var but typed FuncPtr; the name is checked before SetFuncParams
        /// fills in the parameters from the declarator.
        /// </summary>
        private VarInfo Tran2FuncPtr(DataStructure ds, IdStructure id) {
            VarInfo var = new VarInfo();
            var.Name = id.Name;
            var.Type = Type.FuncPtr;
            var.Class = ds.Class;
            var.DataType = ds.DataType;
            var.Tag = ds.Tag;
            var.Tagkey = TagTable.ContainsKey(ds.Tag) ? TagTable[ds.Tag].Tagkey : "";
            var.Const = ds.Const;
            var.Structure = id.Structure;
            if (var.Name.Equals("")) throw new CException(CMsg.NoIdentifier, ErrorCode.文法不正);

            SetFuncParams(id, ref var);
            return var;
        }
    }
}
