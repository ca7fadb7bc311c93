/*
 * Holds the data types behind a C-to-assembly translator inside the partial class CLib. Source is
 * tokenized into Token objects kept in TokenList, grouped into TokenTree nodes, and evaluated into
 * CalcObj results. Each CalcObj carries a value, a type and the AsmList of assembly lines
 * (AsmText) made for it. Declared names live in scoped Table stacks as Symbol entries wrapping
 * VarInfo, BitInfo, TypedefInfo or an int, and initializer lists are walked through ListIniVals.
 * AsmText and the short CException constructor read CLib's List and Text state, so that state must
 * be set up before either is built.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Diagnostics;using System.Text;using System.IO;using System.Text.RegularExpressions;using System.Globalization;using Common;namespace CLibrary
{
public partial class CLib




{
	public delegate void CallBack(string text);
	/// <summary>
	/// Signature for routines that turn one expression tree into its evaluated CalcObj.
	/// </summary>
	private delegate CalcObj CalcExp(TokenTree exp);
	/// <summary>
	/// Token kinds, tree nodes, symbols and expression kinds. Val | RightValue gives VarExp, and
	/// ConstExp holds both bits, so ConstExp | RightValue and ConstExp | Val stay ConstExp.
	/// </summary>
	private enum Type
	{
		Null = 0, Val = 1, RightValue = 2, VarExp = 3, ConstExp = 7, IntExp = 8,
		/// <summary>
		/// Members from Comment onward get the compiler's sequential numbers, starting at 9.
		/// </summary>
		Comment, Asm, Blank, Include, Pragma, Error, Warning, Line, Define, If, Identifier, String, Char,
		Arithmetic, IncDec, Assign, StructRef, Compare, Logical, Shift, Omit, LCurl, RCurl, LParen, RParen,
		LBracket, RBracket, Comma, Colon, SemiColon, Period, Sharp, Question, Other, Eol, Keyword, Class,
		DType, Macro, Register, Cast, FuncCall, Pointer, AndPointer, Sign, AfterIncDec,
		Var, FuncPtr, Proto, Bit, Function, Enum, Synonym, Unknown, Array, Block
	}
	/// <summary>
	/// The order is the rank of the usual arithmetic conversions (compared with &gt;=).
	/// </summary>
	private enum DType { Void, Char, UChar, Enum, Int, UInt, Long, ULong, Float, Double, LDouble, Pointer, Struct, Union }
	/// <summary>
	/// These numbers are stored as the Code of a CException and carried into ErrorInfo.Code.
	/// </summary>
	public enum ErrorCode
	{
		ラベル重複定義 = 21, マクロ不正 = 24, 変数不正 = 50, 変数重複定義 = 52, 関数不正 = 54, コンパイル不正 = 64,
		条件コンパイル不正 = 66, ファイル不正 = 68, 式不正 = 80, データ型不正 = 84, 型変換不正 = 86, 文法不正 = 90,
		リンク不正 = 96, デバッグ保守 = 99
	}
	private partial class VarInfo : BaseObj
	{
		public new bool Compare(VarInfo var)
        {
          return base.Compare(var);
        }
		/// <summary>
		/// Builds a temporary VarInfo from the value's DataType, Tagkey, Omit, Structure and Param,
		/// then uses the VarInfo comparison. Structure and Param are copied into new containers, so
		/// the temporary shares no list with val.
		/// </summary>
		public bool Compare(CalcObj val)
		{
			VarInfo v = new VarInfo();
			v.DataType = val.DataType;
			v.Tagkey = val.Tagkey;
			v.Omit = val.Omit;
			v.Structure = new TokenList(val.Structure);
			v.Param = new Dictionary<string, Symbol>(val.Param);
			// The null-pointer rule: a pointer accepts a non-pointer constant expression whose
			// value is 0 without any type match.
			if (IsPointer() && !val.IsPointerOrArray() && val.ExpType == Type.ConstExp && val.Value == 0){ return true;}
			return Compare(v);
		}
		/// <summary>
		/// Returns a shifted copy and leaves this VarInfo unchanged. A non-array throws
		/// TooDeepInivals at the current List line.
		/// </summary>
		public VarInfo GetIniShift()
		{
			VarInfo v = new VarInfo(this);
			if (!v.IsArray()) { throw new CException(CMsg.TooDeepInivals, ErrorCode.式不正, List.Line); }
			v.Shift();
			return v;
		}
	}
	/// <summary>
	/// An evaluated expression. Value holds both integer and floating constants as a double,
	/// ExpType tells constant from non-constant results, and Asm collects the assembly emitted for
	/// it.
	/// </summary>
	private class CalcObj : BaseObj
	{




		public string Text;
		public double Value;
		public int BitStart;
		public int BitMask;
		public Type ExpType;
		/// <summary>
		/// Hides the inherited AsmList and adds a line number that CalcObj.Line keeps in step with
		/// its own.
		/// </summary>
		public new class AsmList : CLib.AsmList
		{
			public int line;
			public AsmList() { line = 0; }
			public AsmList(AsmList other) { line = other.line; }
			public void Add(string text, bool suffix){ _list.Add(new AsmText(text, suffix));}

			new public void Add(string text) {Add(text, true);}
			/// <summary>
			/// Appends the same AsmText objects, so both lists then refer to shared entries.
			/// </summary>
			public void Add(AsmList asm){asm._list.ForEach(s => { _list.Add(s); });}

			public void Add(List<string> text, bool suffix)
			{
				text.ForEach(s => { Add(s, suffix); });
			}
			/// <summary>
			/// Drops the last line; on an empty list List.RemoveAt throws
			/// ArgumentOutOfRangeException.
			/// </summary>
			public void Remove(){_list.RemoveAt(_list.Count - 1);}
		}
		public AsmList Asm;
		private int line;
		/// <summary>
		/// The setter also writes Asm.line, so Asm must already exist before Line is assigned.
		/// </summary>
		public int Line
		{
			get { return line; }
			set { line = value; Asm.line = line; }
		}
		/// <summary>
		/// A new CalcObj is a constant 0 value with empty assembly.
		/// </summary>
		public CalcObj()
		{
			Type = Type.Val;
			Text = "";
			Value = 0;
			BitStart = 0;
			BitMask = 0;
			ExpType = Type.ConstExp;
			// Assigned before Line because the Line setter writes into Asm.
			Asm = new AsmList();
			Line = 0;
		}
		public CalcObj(CalcObj other) : base(other)
		{
			Text = other.Text;
			Value = other.Value;
			BitStart = other.BitStart;
			BitMask = other.BitMask;
			ExpType = other.ExpType;
			Asm = new AsmList(other.Asm);
			Line = other.Line;
		}
		/// <summary>
		/// Casts to a bare data type by wrapping it in a throwaway CalcObj target.
		/// </summary>
		public CalcObj CastVal(DType dtype)
		{
			CalcObj v = new CalcObj();
			v.DataType = dtype;
			return CastVal(v);
		}
		/// <summary>
		/// Copies only the type description of var. Structure is assigned by reference, not copied.
		/// </summary>
		public CalcObj CastVal(VarInfo var)
		{
			CalcObj variable = new CalcObj();
			variable.DataType = var.DataType;
			variable.Tag = var.Tag;
			variable.Tagkey = var.Tagkey;
			variable.Structure = var.Structure;
			return CastVal(variable);
		}
		/// <summary>
		/// Converts this value in place to val's type and returns this. Casts from void, to a
		/// function or array, between structs with different Tagkey, and between pointers and
		/// floating types all throw. A constant Value is then narrowed the way the target width
		/// behaves, for example 3.7 to Int gives 3 and -2.5 gives -2.
		/// </summary>
		public CalcObj CastVal(CalcObj val)
		{
			DType dt1 = GetValueType(),dt2 = val.GetValueType();
			if (dt1 == DType.Void || val.IsFunction() || val.IsArray()) { throw new CException(string.Format(CMsg.IllegalCast, GetString(), val.GetString()), ErrorCode.型変換不正, line); }
			if (IsStruct() || val.IsStruct()){if (!Tagkey.Equals(val.Tagkey)) { throw new CException(string.Format(CMsg.IllegalCast, GetString(), val.GetString()), ErrorCode.型変換不正, line); }}
			if((dt1 == DType.Pointer && (dt2 == DType.Float || dt2 == DType.Double || dt2 == DType.LDouble)) || 
				((dt1 == DType.Float || dt1 == DType.Double || dt1 == DType.LDouble) && dt2 == DType.Pointer))
				{ throw new CException(string.Format(CMsg.IllegalCast, GetString(), val.GetString()), ErrorCode.型変換不正, line); }
			switch (dt2)
			{
				// Each narrowing case falls through to the Void case so that every cast still
				// emits cast code and refolds constants.
				case DType.Char:	Value = (sbyte)Value;	goto case DType.Void;
				case DType.UChar:	Value = (byte)Value;	goto case DType.Void;
				case DType.Int:
				case DType.Enum:	Value = (short)Value;	goto case DType.Void;
				case DType.UInt:
				case DType.Pointer:	Value = (ushort)Value;	goto case DType.Void;
				// Long goes through long first so that the conversion to 32 bits keeps the low
				// bits of the integer.
				case DType.Long:	Value = (int)(long)Value;	goto case DType.Void;
				case DType.ULong:	Value = (uint)(long)Value;	goto case DType.Void;
				case DType.Float:	Value = (float)Value;	goto case DType.Void;
				// Every named DType has a case here, so only a value outside the enum reaches this
				// throw.
				default:
					throw new CException(String.Format(CMsg.IllegalDataType,val.DataType.ToString()), ErrorCode.デバッグ保守, line);
				case DType.Void:
				case DType.Double:
				case DType.LDouble:
				case DType.Struct:
				case DType.Union:

					// The cast code is appended first. FoldConst then replaces the whole list when
					// the value is a constant, so constants end up as a single load of the
					// converted Value.
					Asm.Add(Code.GetCastCode(this, val), true);


					return FoldConst(val.GetValueType());
			}
		}
		public CalcObj FoldConst(){ return FoldConst(DataType);}
		/// <summary>
		/// For ConstExp or IntExp, throws away any emitted code and replaces it with a load of
		/// Value as dtype. Other expressions keep their code unchanged.
		/// </summary>
		private CalcObj FoldConst(DType dtype)
		{
			if (ExpType == Type.ConstExp || ExpType == Type.IntExp) { Asm.Clear();Asm.Add(Code.GetConstCode(Value, dtype), true); }
			return this;
		}



		/// <summary>
		/// Checks DataType itself, so Pointer, the floating types, Struct and Union all count as
		/// non-integer.
		/// </summary>
		public bool IsInteger(){ if (DataType == DType.Char || DataType == DType.UChar || DataType == DType.Int || DataType == DType.UInt || DataType == DType.Long || DataType == DType.ULong || DataType == DType.Enum) { return true; } return false;}
		public bool Equals(CalcObj val){return base.Equals(val);}
		/// <summary>
		/// Applies the null-pointer rule in both directions, a 0 constant against a pointer either
		/// way, before the general type comparison.
		/// </summary>
		public bool Compare(CalcObj val)
		{
			if (!IsPointerOrArray() && ExpType == Type.ConstExp && Value == 0 && val.IsPointer()) { return true; }
			if (IsPointer() && !val.IsPointerOrArray() && val.ExpType == Type.ConstExp && val.Value == 0) { return true; }
			return base.Compare(val);
		}
		/// <summary>
		/// Builds a temporary CalcObj from var's type fields, including Tag, with fresh Structure
		/// and Param containers, then compares against it.
		/// </summary>
		public bool Compare(VarInfo var)
		{
			CalcObj v = new CalcObj();
			v.DataType = var.DataType;
			v.Tag = var.Tag;
			v.Tagkey = var.Tagkey;
			v.Omit = var.Omit;
			v.Structure = new TokenList(var.Structure);
			v.Param = new Dictionary<string, Symbol>(var.Param);
			return Compare(v);
		}
		/// <summary>
		/// Puts a pointer token in front of the existing Structure, so an int value becomes a
		/// pointer to int. Mutates and returns this.
		/// </summary>
		public CalcObj ToPointer()
		{
			TokenList s = new TokenList();
			s.Add("*", Type.Pointer, 1);
			s.Add(Structure);
			Structure = s;
			return this;
		}
		/// <summary>
		/// Works on a copy so this object is not shifted. Anything that is neither pointer nor
		/// array gives 1.
		/// </summary>
		public int GetPointerBytes()
		{
			CalcObj s = new CalcObj(this);
			if (!s.IsPointerOrArray()){ return 1;}
			s.Shift();
			return s.GetBytes();
		}
	}
	/// <summary>
	/// Obj's real type depends on Type, and each To method is a plain cast that throws
	/// InvalidCastException when Obj holds something else.
	/// </summary>
	private class Symbol
	{
		public Object Obj;
		public Type Type = Type.Var;
		public Symbol(Type type, Object obj){this.Type = type;this.Obj = obj;}
		public VarInfo ToVar(){return ((VarInfo)Obj);}
		public BitInfo ToBit(){return ((BitInfo)Obj);}
		public TypedefInfo ToSynonym(){return ((TypedefInfo)Obj);}
		public int ToConst(){return ((int)Obj);}
	}
	/// <summary>
	/// Initializer values with a read cursor Pos. Reading past the end yields a fresh constant 0,
	/// so missing initializers count as zeros.
	/// </summary>
	private class ListIniVals : List<IniVal>
	{
		public int Pos { get; set; }
		public ListIniVals() { Pos = 0; Clear(); }
		public ListIniVals(ListIniVals other)
		{
			Pos = other.Pos;
			Clear();foreach (IniVal v in other) { Add(v); }
		}
		public IniVal Current() { if (Pos < 0 || Pos >= Count) { return new IniVal(Type.Val, new CalcObj()); } return this[Pos]; }
		/// <summary>
		/// Takes cnt values from Pos onward. A braced entry may wrap only one plain value: {1} is
		/// accepted, {1,2} throws TooManyInivals and {{1}} throws TooDeepInivals. With two values
		/// left and cnt 3 the result is 1, 2, 0.
		/// </summary>
		public ListIniVals GetVals(int cnt)
		{
			ListIniVals values = new ListIniVals();
			for (int i = 0; i < cnt; i++) {if (Current().Type == Type.Block) { if (Current().ToBlock().Count > 1) { throw new CException(CMsg.TooManyInivals, ErrorCode.式不正); } else if (Current().ToBlock()[0].Type == Type.Block) { throw new CException(CMsg.TooDeepInivals, ErrorCode.式不正); }}values.Add(GetAndNext()); } return values;
		}
		/// <summary>
		/// Advances Pos only while values remain. A single-value block is unwrapped to that value.
		/// </summary>
		public IniVal GetAndNext()
		{
			if (Pos < Count)
			{
				if(Current().Type== Type.Val)
					{return this[Pos++];}
				else
				{
					if (Current().ToBlock().Count == 1 && Current().ToBlock()[0].Type == Type.Val) { return this[Pos++].ToBlock()[0];	}else{throw new CException(CMsg.TooManyInivals, ErrorCode.式不正);}
				}
			}
			else	{	return new IniVal(Type.Val, new CalcObj());}
		}
		/// <summary>
		/// Replaces a string value at Pos, in place, with one Char constant per byte of its SJIS
		/// bytes from Encode.Str2Bin. cnt is the target length: for "ab", cnt 0 gives a, b, 0; cnt
		/// 4 gives a, b, 0, 0; cnt 2 gives a, b with no terminator; cnt 1 throws TooLongInistr. Pos
		/// is unchanged, so it then points at the first byte.
		/// </summary>
		public void SplitStr(int cnt)
		{
			if (Current().Type == Type.Val && Current().ToVal().Type == Type.String)
			{
				ListIniVals values = new ListIniVals();
				CalcObj cobj = Current().ToVal();
				for (int i = 0; i < Pos; i++) { values.Add(this[i]); }
				byte[] bytes = Encode.Str2Bin(cobj.Text, Encode.Encoding.SJIS);
				if (cnt > 0 && cnt < bytes.Length) { throw new CException(string.Format(CMsg.TooLongInistr, cobj.Text), ErrorCode.式不正); }
				for (int i = 0; i < bytes.Length; i++)
				{
					CalcObj o = new CalcObj();
					o.Type = Type.Val;
					o.DataType = DType.Char;
					o.Value = bytes[i];
					values.Add(new IniVal(Type.Val, o.FoldConst()));
				}
				if (cnt == 0) { values.Add(new IniVal(Type.Val, new CalcObj())); }
				if (cnt > 0 && cnt > bytes.Length)
				{
					for (int i = 0; i < cnt - bytes.Length; i++) { values.Add(new IniVal(Type.Val, new CalcObj())); }
				}
				for (int i = Pos + 1; i < Count; i++) { values.Add(this[i]); }
				Clear();
				foreach (IniVal v in values) { Add(v); }
			}
		}
	
	}
	/// <summary>
	/// Type Val means Obj is a CalcObj, and Type Block means Obj is a nested ListIniVals. The copy
	/// constructor shares Obj.
	/// </summary>
	private class IniVal
	{
		public object Obj;
		public Type Type = Type.Val;
		public IniVal(Type type, object obj){this.Type = type;this.Obj = obj;}
		public IniVal(IniVal other){this.Type = other.Type;this.Obj = other.Obj;}
		public CalcObj ToVal(){ return (CalcObj)Obj;}
		public ListIniVals ToBlock() { return (ListIniVals)Obj; }
	}
	private class Tag
	{
		public DType DataType = DType.Struct;
		public string Tagkey = "";
		public Tag(DType dtype, string tagkey){DataType = dtype;Tagkey = tagkey;}
	}
	private class BitInfo
	{
		public bool Const;
		public Int32 Offset;
		public Int32 BitStart;
		public Int32 BitWidth;
		public Int32 BitMask;
		public string Name = "";
		public DType DataType = DType.Int;
		public BitInfo() { }
	}
	private class DataStructure
	{
		public bool Const;
		public string Class = "";
		public DType DataType = DType.Int;
		public string Tag = "";
		public string Synonym = "";
		public TokenList DeclareData = new TokenList();
		public DataStructure(){}
	}
	private class IdStructure
	{
		public Int32 BitWidth;
		public string Name = "";
		public Type Type = Type.Var;
		public TokenList Structure = new TokenList();
		public TokenList DeclareId = new TokenList();
		public List<TokenList> Param = new List<TokenList>();
		public IdStructure() { }
	}
	private class TypedefInfo
	{
		public string Synonym = "";
		public TokenList DeclareData = new TokenList();
		public TokenList DeclareId = new TokenList();
		/// <summary>
		/// Two typedefs are equal when both their data and declarator token lists compare equal.
		/// Synonym is not compared.
		/// </summary>
		public bool Equals(TypedefInfo ti)
		{
			if (!DeclareData.Compare(ti.DeclareData) || !DeclareId.Compare(ti.DeclareId)){ return false; }
			return true;
		}
	}
	private class StructInfo
	{
		public bool HasConst;
		public Int32 Bytes;
		public Int32 Inivals;
		public string Tagkey = "";
		public string Tag = "";
		public Dictionary<string, Symbol> Member = new Dictionary<string, Symbol>();
		public StructInfo() { }
	}
	/// <summary>
	/// Code generator contract. The ref parameters let an implementation replace the caller's
	/// CalcObj or string list outright, not just modify it.
	/// </summary>
	private abstract class AsmCode
	{
		public abstract void GenerateAsm();
		public abstract List<string> AsmSetInivals(VarInfo var);
		public abstract List<string> AsmClearVar(VarInfo var);
		public abstract void AddAddCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddSubCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddMulCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddDivCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddModuroCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddShiftCode(ref CalcObj val, ref CalcObj val2, string op);
		public abstract void AddCompareCode(ref CalcObj val, ref CalcObj val2, string func);
		public abstract void AddBitCode(ref CalcObj val, ref CalcObj val2, string op);
		public abstract void AddLogicalCode(ref CalcObj val, ref CalcObj val2, string op);
		public abstract void AddIfCode(ref CalcObj val, ref CalcObj tval, ref CalcObj fval);
		public abstract void AddAssignCode(ref CalcObj val, ref CalcObj val2);
		public abstract void AddPointerCode(ref CalcObj val, TokenTree exp);
		public abstract void AddNotCode(ref CalcObj val, string op);
		public abstract void AddSignCode(ref CalcObj val);
		public abstract void AddAutoIncDecCode(ref CalcObj val, TokenTree exp);
		public abstract void AddFuncCallPushCode(ref CalcObj v, ref List<string> pasm, ref Int32 pbytes);
		public abstract void AddFuncCallCode(ref CalcObj v, ref List<string> pasm, Int32 pbytes);
		public abstract List<string> GetPushCode(DType dtype);
		public abstract List<string> GetPullCode(DType dtype);
		public abstract List<string> GetVarCode(VarInfo var, bool left);
		public abstract List<string> GetMemberCode(VarInfo var, bool left);
		public abstract List<string> GetBitFieldCode(BitInfo bit, bool left);
		public abstract string GetVarOperand(VarInfo var);
		public abstract string GetVarOperand(VarInfo var, Int32 offset);
		public abstract List<string> GetStringCode(TokenTree exp);
		public abstract List<string> GetConstCode(double val, DType dtype);
		public abstract List<string> GetCastCode(CalcObj val, CalcObj toval);
		public abstract List<string> GetReturnCode(CalcObj val);
	}
	public class ErrorInfo
	{
		public Int32 Line;
		public Int32 Type;
		public Int32 Level;
		public Int32 FileLine;
		public ErrorCode Code = ErrorCode.文法不正;
		public string Message = "";
		public string FileName = "";
	}
	private class CText
	{
		public Int32 Line,Unit;
		public string Text = "";
		public string FileName = "";
	}
	/// <summary>
	/// One assembly line split into label, command and operand. A line with a suffix carries a
	/// source line marker that the matching methods below rely on.
	/// </summary>
	private class AsmText
	{
		private bool suffix;
		private int line;
		public string Label { get; set; }
		public string Command { get; set; }
		public string Operand { get; set; }
		public string Suffix
		{
			get
			{
				string str = "";
				if (suffix) { str = " " + ASMMSG + line.ToString("d6"); }
				return str;
			}
		}
		public string AfterOperand { get { return Operand + Suffix; } }
		public string Text { get { return string.Format("{0} {1} {2}" + Suffix, Label, Command, Operand).TrimEnd(); } }


		public AsmText()
		{
			Label = "";
			Command = "";
			Operand = "";
			suffix = false;
			line = 0;
		}
		/// <summary>
		/// Lines starting with * or with ; after trimming are kept whole as Label, with no suffix.
		/// </summary>
		public AsmText(string text, bool suffix)
		{
			if (text.StartsWith("*") || text.Trim().StartsWith(";")) { this.Label = text;this.Command = "";this.Operand = "";this.suffix = false; return; }
			// The leading underscore keeps an empty label as the first word. " LD A" becomes words
			// _, LD, A, giving an empty Label, while "L1 JP X" gives Label L1. Only the first
			// three words are kept, and a word starting with ASMMSG is never taken as the command
			// or operand.
			var words = ("_" + text).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			Label = words[0].Substring(1);
			Command = words.Length > 1 && !words[1].StartsWith(CLib.ASMMSG) ? words[1] : "";
			Operand = words.Length > 2 && !words[2].StartsWith(CLib.ASMMSG) ? words[2] : "";
			// Text that already carries a six-digit line marker keeps that line, read after the
			// last ASMMSG.
			if (Regex.IsMatch(text, @";_Line=\d{6}")) { this.suffix = true;this.line = int.Parse(text.Substring(text.LastIndexOf(ASMMSG) + ASMMSG.Length)); }
			else
			{
				this.suffix = suffix && !text.Equals("") && !text.StartsWith("*");
				// Otherwise the line is that of the current List token, or of the last token once
				// Pos is past the end, or 0 without a suffix. It is then mapped through Text to
				// the line number stored there.
				line = suffix && (List.Count() > 0) ? (List.Pos >= List.Count() ? List[List.Count() - 1].Line : List.Current().Line) : 0;
				line = CLib.Text[line].Line;
			}
		}
		public AsmText(AsmText other)
		{
			Label = other.Label;Command = other.Command;Operand = other.Operand;suffix = other.suffix;line = other.line;
		}
		/// <summary>
		/// The matchers below only succeed on lines with a suffix, so comment lines and lines
		/// without a marker never match.
		/// </summary>
		public bool CommandEquals(string cmd) { return suffix && Command.Equals(cmd); }
		public bool OperandEquals(string operand) { return suffix && Operand.Equals(operand); }
		public bool Equals(string text) { return suffix && ((Command + " " + Operand).Trim().Equals(text)); }
		public bool IsMatch(string pattern) { return suffix && (Regex.IsMatch((Command + " " + Operand).Trim(), pattern)); }
	}
	/// <summary>
	/// Assembly lines with a cursor Pos. The named properties and matchers index _list[Pos]
	/// directly and throw past the end, while the indexer, Current, Next and AnyMatch return an
	/// empty AsmText there.
	/// </summary>
	private class AsmList : ICollection, IEnumerable
	{
		protected List<AsmText> _list;
		public string Text { get { return _list[Pos].Text; } }
		public string Command { get { return _list[Pos].Command; } }
		public string Operand { get { return _list[Pos].Operand; } }
		public string Suffix { get { return _list[Pos].Suffix; } }
		public string AfterOperand { get { return _list[Pos].AfterOperand; } }
		public int Pos { get; set; }
		public int Count { get { return _list.Count; } }
		int ICollection.Count { get { return _list.Count; } }
		object ICollection.SyncRoot { get { return this; } }
		bool ICollection.IsSynchronized { get { return false; } }
		public AsmList() { _list = new List<AsmText>(); Pos = 0; }
		public AsmList(AsmList other)
		{
			_list = new List<AsmText>(other._list);Pos = other.Pos;
		}
		void ICollection.CopyTo(Array list, int index)
		{
			foreach(AsmText s in _list)	{ list.SetValue(s, index); index++; }
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
		public AsmText this[int index]
		{
			get	{ if (index >= 0 && index <= _list.Count - 1) { return _list[index]; } return new AsmText();}
			set	{ _list[index] = value; }
		}
		public void Add(string text, bool suffix) { _list.Add(new AsmText(text, suffix)); }
		public void Add(string text) { Add(text, true); }

		/// <summary>
		/// Shares the AsmText objects of asm rather than copying them.
		/// </summary>
		public void Add(AsmList asm)
		{
			asm._list.ForEach(s => { _list.Add(s); });
		}
		public void Add(List<string> text, bool suffix)
		{
			text.ForEach(s => { Add(s, suffix); });
		}
		public bool CommandEquals(string cmd) { return _list[Pos].CommandEquals(cmd); }
		public bool OperandEquals(string operand) { return _list[Pos].OperandEquals(operand); }
		public bool Equals(string text) { return _list[Pos].Equals(text); }
		public bool IsMatch(string pattern) { return _list[Pos].IsMatch(pattern); }
		/// <summary>
		/// True when the current line matches any pattern. No patterns gives false.
		/// </summary>
		public bool AnyMatch(params string[] patterns)
		{
			if (patterns.Length == 0) { return false; }
			foreach (string s in patterns) { if (this[Pos].IsMatch(s)) { return true; } } return false;
		}
		public AsmText Current() {if (Pos >= _list.Count) { return new AsmText();} return _list[Pos];}
		public AsmText Next() { return Next(1); }
		/// <summary>
		/// Looks ahead n lines without moving Pos.
		/// </summary>
		public AsmText Next(int n) { if (Pos + n > _list.Count - 1) { return new AsmText(); } return _list[Pos + n]; }
		public void Clear() { _list.Clear(); }
		public List<string> ToList() { List<string> list = new List<string>();_list.ForEach(s => { list.Add(s.Text); });return list; }
		public string[] ToArray() { return ToList().ToArray(); }
	}
	private class IfCondition
	{
		public bool Else;
		public bool Elif;
		/// <summary>
		/// Status starts true.
		/// </summary>
		public bool Status = true;
		public IfCondition(){}
	}
	private class Loop
	{
		public string Continue = "";
		public string Break = "";
		public Loop(string Continue, string Break){this.Continue = Continue;this.Break = Break;}
	}
	public class CException : Exception
	{
		public Int32 Line;
		public ErrorCode Code
		{
			get;
			private set;
		}

		public Int32 Level
		{
			get;
			private set;
		}
		/// <summary>
		/// Level is set to ERROR by both constructors.
		/// </summary>
		public CException(string message, ErrorCode code, Int32 line) : base(message)	{Code = code;Level = ERROR; Line = line;}
		/// <summary>
		/// Takes the line of the current List token, or of the last token once Pos is past the end.
		/// </summary>
		public CException(string message, ErrorCode code) : base(message) { Code = code;Level = ERROR;Line = List.Pos < List.Count() ? List.Line : List[List.Count() - 1].Line; }
	}
	/// <summary>
	/// A stack of dictionaries used as nested scopes, with the innermost scope last.
	/// </summary>
	private class Table<T1,T2>
	{
		private List<Dictionary<T1, T2>> stack = new List<Dictionary<T1, T2>>();
		public int Level { get{ return stack.Count; } }
		/// <summary>
		/// Returns default(T2), such as null or 0, when the key is in no scope.
		/// </summary>
		public T2 this[T1 key] {get { T2 val; TryGetValue(key, out val);return val; }}

		public void Clear(){ stack.Clear(); }
		/// <summary>
		/// Push must be called before Add, Root or Peek, which otherwise index an empty stack.
		/// </summary>
		public void Push() { Dictionary<T1, T2> dic = new Dictionary<T1, T2>(); stack.Add(dic); }
		public void Pop() { if (stack.Count > 0) { stack.RemoveAt(stack.Count - 1); } }
		public Dictionary<T1, T2> Root(){ return stack[0]; }
		public Dictionary<T1, T2> Peek() { return stack[stack.Count - 1]; }

		/// <summary>
		/// Adds to the innermost scope only. A key already present in that scope makes
		/// Dictionary.Add throw, while the same key in an outer scope is simply shadowed.
		/// </summary>
		public void Add(T1 key, T2 value) { Peek().Add(key, value); }
		public bool ContainsKey(T1 key) { return TryGetValue(key, out T2 val); }
		/// <summary>
		/// Searches from the innermost scope outward. After Push, Add("x", a), Push, Add("x", b),
		/// lookup of "x" gives b, and after Pop it gives a.
		/// </summary>
		public bool TryGetValue(T1 key, out T2 value){
			value = default; if(stack.Count <= 0) return false;
			var arr = stack.ToArray();
			for(var i = arr.Length - 1; i >= 0; i--)
			{
				if(arr[i].ContainsKey(key)){value = arr[i][key];return true;}
			}
			return false;
		}
		public Dictionary<T1, T2>[] ToArray(){ return stack.ToArray();}
	}
	/// <summary>
	/// Identity, hashing and ordering use Key alone. Text, type and position are ignored.
	/// </summary>
	private class Token: IComparable, IComparable<Token>
	{
		public Int32 Key;
		public string Text;
		public Type Type;
		public DType DataType;
		public double Value;
		public Int32 Line;
		public string Location;


		public Token()
		{
			Key = 0;
			// A default token reads as Text "null" with Type Null. Out-of-range list access
			// returns one of these.
			Text = "null";
			Type = Type.Null;
			DataType = DType.Int;
			Value = 0;
			Line = 0;
			Location = "";
		}
		public Token(Int32 key, string text, Type type, DType dtype, double val, Int32 line, string location)
		{
			this.Key = key;
			this.Text = text;this.Type = type;DataType = dtype;Value = val;Line = line;Location = location;
		}
		public Token(Token other)
		{
			Key = other.Key;
			Text = other.Text;Type = other.Type;DataType = other.DataType;Value = other.Value;Line = other.Line;Location = other.Location;
		}
		public bool IsToken(Type type,string text)	{	if (Type == type && Text.Equals(text)) { return true; } return false;}
		public bool IsToken(Type type)	{	if (Type == type) { return true; } return false; }
		public override bool Equals(Object obj){if(obj == null || GetType() != obj.GetType())return false;Token token = (Token)obj;return Key.Equals(token.Key);}
		public override Int32 GetHashCode(){return Key;}
		public Int32 CompareTo(Token other){if(other == null) return 1;return this.Key.CompareTo(other.Key);}


		/// <summary>
		/// Comparing with a non-Token object throws ArgumentException.
		/// </summary>
		public Int32 CompareTo(Object obj){if(obj == null)return 1;if(GetType() != obj.GetType())	throw new ArgumentException(CMsg.TypeUnmatch, obj.GetType().ToString());return CompareTo((Token)obj);}
	}
	private class TokenTree
	{
		public Token Token;

		/// <summary>
		/// The setters write to this tree's own Token copy, never to the token it was built from.
		/// </summary>
		public string Text { get { return Token.Text; } set { Token.Text = value; } }
		public Type Type { get { return Token.Type; } set { Token.Type = value; } }
		public double Value { get { return Token.Value; } }
		public DType DataType { get { return Token.DataType; } }
		public Int32 Line { get { return Token.Line; } }
		public string Location { get { return Token.Location; } }


		public List<TokenTree> Node = new List<TokenTree>();
		public Boolean Left;

		public TokenTree() { Token = new Token(); }
		public TokenTree(Token token) { Token = new Token(token); }

		/// <summary>
		/// Copies the Token but builds a new list holding the same child trees, so children are
		/// shared.
		/// </summary>
		public TokenTree(TokenTree other)
		{
			Token = new Token(other.Token);
			Left = other.Left;
			Node = new List<TokenTree>(other.Node);
		}
		/// <summary>
		/// Depth-first: checks this node's token, then each child in order.
		/// </summary>
		public bool Contains(Type type)
		{
			if (Token.Type == type)
			{
				return true;
			}
			foreach (TokenTree node in Node)
			{
				if (node.Contains(type))
				{
					return true;
				}
			}
			return false;
		}
	}
	private partial class TokenList : ICollection, IEnumerable
	{
		private List<Token> _list = new List<Token>();

		/// <summary>
		/// Incremented for each Add, so tokens added to one list get rising keys starting at 0. The
		/// copy constructor carries it over, so a copy continues the same sequence.
		/// </summary>
		private int indexkey;
		private int commit;
		public int Pos { get; set; }
		public string Text { get { return Current().Text; } }
		public Type Type { get { return Current().Type; } }
		public DType DataType { get { return Current().DataType; } }
		public double Value { get { return Current().Value; } }
		public int Line { get { return Current().Line; } }
		public string Location { get { return Current().Location; } }
		int ICollection.Count { get { return _list.Count; } }
		object ICollection.SyncRoot { get { return this; } }
		bool ICollection.IsSynchronized { get { return false; } }
		public TokenList() { _list = new List<Token>(); }
		/// <summary>
		/// The new list holds the same Token objects as other.
		/// </summary>
		public TokenList(TokenList other)
		{
			indexkey = other.indexkey;
			Pos = other.Pos;
			commit = other.commit;
			_list = new List<Token>(other._list);
		}
		void ICollection.CopyTo(Array list, int index)
		{
			foreach (Token s in _list)
			{
				list.SetValue(s, index);index++;
			}
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
		/// <summary>
		/// Out of range gives a fresh null Token instead of throwing.
		/// </summary>
		public Token this[int index] { get { if (index >= _list.Count || index < 0) { return new Token(); } return _list[index]; }}
		public void Add(string text,Type type,DType dtype,double val, int line, string location)
		{
			Token s = new Token(indexkey++, text, type, dtype, val, line, location);
			_list.Add(s);
		}
	}
}
}
