/*
 * Generates 6809 assembly text for variable initializers, the global work-area layout, string
 * literals, clearing of real variables, and the binary arithmetic and compare operators. The
 * generated code is stack based. Each CalcObj carries lines that push its value. Each operator
 * method appends the right operand's lines to the left one's, pops both, and pushes the result, so
 * val ends up holding the whole expression. Array and struct initializers keep the target base
 * address on the stack, and each element store pops it, uses it and pushes it back. AsmGlobalLabel
 * turns each global's Offset from a size into its start offset inside _WORK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;

namespace CLibrary {
	public partial class CLib {
		#region ■ 6809
		private partial class AsmCode09 : AsmCode {

			/// <summary>
			/// Returns no lines when there is no initializer. The array and struct paths rely on
			/// the base address being on top of the stack after GetVarCode, because every element
			/// store pops and re-pushes it; the trailing puls x then discards it.
			/// </summary>
			public override List<string> AsmSetInivals( VarInfo var ) {
				var ret = new List<string>();
				if ( var.Inivals.Count() == 0 ) {
					//初期化式が無い場合
					return ret;
				}
				//クリア処理は呼出し元で処理する
				if ( !var.IsArray() && !var.IsStruct() ) {
					//単純型
					ret.Add( string.Format( "*変数'{0}'の初期化", var.Name ) );
					ret.AddRange( AsmSetSimpleInival( var ) );
					ret.Add( "" );
				} else if ( var.IsStruct() ) {
					//構造体
					ret.Add( string.Format( "*構造体'{0}'の初期化", var.Name ) );
					ret.AddRange( GetVarCode( var, true ) );
					ret.AddRange( AsmSetStructInivals( var, 0 ) );
					ret.Add( " puls x" );
					ret.Add( "" );
				} else if ( var.IsArray() ) {
					//配列
					ret.Add( string.Format( "*配列'{0}'の初期化", var.Name ) );
					ret.AddRange( GetVarCode( var, true ) );
					ret.AddRange( AsmSetArrayInivals( var, 0 ) );
					ret.Add( " puls x" );
					ret.Add( "" );
				}
				return ret;
			}

			private List<string> AsmSetSimpleInival( VarInfo var ) {
				var ret = new List<string>();
				switch ( var.GetValueType() ) {
					case DType.Char:
					case DType.UChar:
						// The initializer's code pushes a 16-bit word; puls d takes it, and st@b
						// stores only B, the low byte.
						ret.AddRange( var.Inivals[ 0 ].ToVal().CastVal( var ).Asm.ToList() );
						ret.Add( " puls d" );
						ret.Add( " st@b " + GetVarOperand( var ) );
						break;
					case DType.Int:
					case DType.UInt:
					case DType.Pointer:
					case DType.Enum:
						ret.AddRange( var.Inivals[ 0 ].ToVal().CastVal( var ).Asm.ToList() );
						ret.Add( " puls d" );
						ret.Add( " st@d " + GetVarOperand( var ) );
						break;
					case DType.Long:
					case DType.ULong:
					case DType.Float:
						// Four-byte values are popped into D and X together and written with one
						// st@e.
						ret.AddRange( var.Inivals[ 0 ].ToVal().CastVal( var ).Asm.ToList() );
						ret.Add( " puls d,x" );
						ret.Add( " st@e " + GetVarOperand( var ) );
						break;
					case DType.Double:
					case DType.LDouble:
						// A constant double is not computed at run time. Its 64-bit pattern is
						// formatted as 16 hex digits: the first 8 go to the variable and the last
						// 8 four bytes later. For example, "0123456789ABCDEF" gives ld@e
						// #$01234567 at offset 0 and #$89ABCDEF at offset 4.
						if ( var.Inivals[ 0 ].ToVal().ExpType == Type.ConstExp ) {
							var rep = GetFloatVaule( var.Inivals[ 0 ].ToVal().Value, DType.Double ).ToString( "X16" );
							ret.Add( " ld@e #$" + rep.Substring( 0, 8 ) );
							ret.Add( " st@e " + GetVarOperand( var ) );
							ret.Add( " ld@e #$" + rep.Substring( 8 ) );
							ret.Add( " st@e " + GetVarOperand( var, 4 ) );
						} else {
							// A computed double takes eight stack bytes; the first pop fills the
							// variable's first four bytes and the second pop the next four.
							ret.AddRange( var.Inivals[ 0 ].ToVal().CastVal( var ).Asm.ToList() );
							ret.Add( " puls d,x" );
							ret.Add( " st@e " + GetVarOperand( var ) );
							ret.Add( " puls d,x" );
							ret.Add( " st@e " + GetVarOperand( var, 4 ) );
						}
						break;
					default:
						throw new CException( string.Format( CMsg.IllegalType, var.GetValueType() ), ErrorCode.デバッグ保守, -2 );
				}
				return ret;
			}

			private List<string> AsmSetArrayInivals( VarInfo var, int offset ) {
				var ret = new List<string>();
				// Emits one store per element, GetDimMuls() times, each at offset plus index times
				// element size. For example, 2-byte elements from offset 0 land at 0, 2 and 4.
				// Every call takes the next initializer from Inivals.
				for ( int i = 0; i < var.GetDimMuls(); i++ ) {
					ret.AddRange( AsmSetInival( var, offset + i * var.GetDTypeBytes() ) );
				}
				return ret;
			}

			private List<string> AsmSetStructInivals( VarInfo var, int offset ) {
				var ret = new List<string>();
				var st = StructTable[ var.Tagkey ];
				//初期化式が同じ構造体であった場合
				if ( var.Tagkey.Equals( var.Inivals.Current().ToVal().Tagkey ) ) {
					ret.AddRange( var.Inivals.GetAndNext().ToVal().Asm.ToList() );
					ret.Add( " puls x" );
					// Y takes the base address from the top of the stack without popping it, then
					// adds the member offset, and D gets the struct size before _TRNX2Y is called
					// with X as popped from the value.
					ret.Add( " ld@y @s" );
					ret.Add( " lea@y @y+" + offset.ToString() );
					ret.Add( " ldd #" + var.GetDTypeBytes().ToString() );
					ret.Add( " lbsr _TRNX2Y" );
					return ret;
				}
				foreach ( var member in st.Member ) {
					switch ( member.Value.Type ) {
						case Type.Var:
						case Type.FuncPtr:
							var mem = member.Value.ToVar();
							// Members share the parent's Inivals, so each member consumes the next
							// initializers in declaration order.
							mem.Inivals = var.Inivals;
							if ( mem.IsArray() ) {
								ret.AddRange( AsmSetArrayInivals( mem, mem.Offset + offset ) );
							} else {
								ret.AddRange( AsmSetInival( mem, mem.Offset + offset ) );
							}
							break;
						case Type.Bit:
							var mb = member.Value.ToBit();
							ret.AddRange( var.Inivals.GetAndNext().ToVal().Asm.ToList() );
							ret.Add( " puls d" );
							ret.Add( " puls x" );
							// A holds the complement of the field mask at its bit position, and B
							// holds the value trimmed to the mask and shifted into place. For
							// example, BitMask 3 and BitStart 2 give lda #243 and two lslb, so
							// value 1 becomes 4. anda/sta clear the field in memory before orb/stb
							// merge the new bits.
							ret.Add( " lda #" + ( (byte)~( mb.BitMask << mb.BitStart ) ).ToString() );
							ret.Add( " andb #" + mb.BitMask.ToString() );
							for ( int j = 0; j < mb.BitStart; j++ ) {
								ret.Add( " lslb" );
							}
							ret.Add( string.Format( " anda {0},x", mb.Offset + offset ) );
							ret.Add( string.Format( " sta {0},x", mb.Offset + offset ) );
							ret.Add( string.Format( " orb {0},x", mb.Offset + offset ) );
							ret.Add( string.Format( " stb {0},x", mb.Offset + offset ) );
							ret.Add( " pshs x" );
							break;
						default:
							throw new CException( string.Format( CMsg.IllegalType, member.Value.Type ), ErrorCode.デバッグ保守, -2 );
					}
					// For a union only the first member is initialized, since all members overlap.
					if ( var.DataType == DType.Union ) break;
				}
				return ret;
			}

			private List<string> AsmSetInival( VarInfo var, int offset ) {
				var ret = new List<string>();
				// Any variable with a pointer is stored as a 16-bit pointer value, whatever its
				// DataType.
				var t = var.HasPointer() ? DType.Pointer : var.DataType;
				switch ( t ) {
					case DType.Char:
					case DType.UChar:
						// The base address sits under the pushed value. D takes the value and X
						// the base; B is stored at X plus offset, and X is pushed back for the
						// next element.
						ret.AddRange( var.Inivals.GetAndNext().ToVal().CastVal( t ).Asm.ToList() );
						ret.Add( " puls d" );
						ret.Add( " puls x" );
						ret.Add( string.Format( " st@b @x+{0}", offset ) );
						ret.Add( " pshs x" );
						break;
					case DType.Int:
					case DType.UInt:
					case DType.Pointer:
					case DType.Enum:
						ret.AddRange( var.Inivals.GetAndNext().ToVal().CastVal( t ).Asm.ToList() );
						ret.Add( " puls d" );
						ret.Add( " puls x" );
						ret.Add( string.Format( " st@d @x+{0}", offset ) );
						ret.Add( " pshs x" );
						break;
					case DType.Long:
					case DType.ULong:
					case DType.Float:
						ret.AddRange( var.Inivals.GetAndNext().ToVal().CastVal( t ).Asm.ToList() );
						// The value fills both D and X here, so the base address is popped into Y
						// instead.
						ret.Add( " puls d,x" );
						ret.Add( " puls y" );
						ret.Add( string.Format( " st@e @y+{0}", offset ) );
						ret.Add( " pshs y" );
						break;
					case DType.Double:
					case DType.LDouble:
						// A constant double emits no value code, so the base is on top of the
						// stack and is popped into Y directly.
						if ( var.Inivals.Current().ToVal().ExpType == Type.ConstExp ) {
							ret.Add( " puls y" );
							var rep = GetFloatVaule( var.Inivals.GetAndNext().ToVal().Value, DType.Double ).ToString( "X16" );
							ret.Add( " ld@e #$" + rep.Substring( 0, 8 ) );
							ret.Add( string.Format( " st@e @y+{0}", offset ) );
							ret.Add( " ld@e #$" + rep.Substring( 8 ) );
							ret.Add( string.Format( " st@e @y+{0}", offset + 4 ) );
							ret.Add( " pshs y" );
						} else {
							ret.AddRange( var.Inivals.GetAndNext().ToVal().CastVal( DType.Double ).Asm.ToList() );
							// The base lies under the eight pushed bytes and is read with ldy 8,s
							// rather than popped, so it stays on the stack without a pshs.
							ret.Add( " ldy 8,s" );
							ret.Add( " puls d,x" );
							ret.Add( string.Format( " st@e @y+{0}", offset ) );
							ret.Add( " puls d,x" );
							ret.Add( string.Format( " st@e @y+{0}", offset + 4 ) );
						}
						break;
					case DType.Struct:
					case DType.Union:
						// Nested structs and unions recurse with the accumulated offset.
						ret.AddRange( AsmSetStructInivals( var, offset ) );
						break;
					default:
						throw new CException( string.Format( CMsg.IllegalDataType, var.DataType ), ErrorCode.デバッグ保守, -2 );
				}
				return ret;
			}

			private List<string> AsmGlobalLabel() {
				var ret = new List<string>();
				//void以外の要素を取得
				var lst = IdTable.Peek().Values.Where( id => id.Type == Type.Var || id.Type == Type.FuncPtr ).ToList();
				//クラスパック実数を使用する場合は12からはじめる
				globaloffset = isdouble ? 12 : 0;
				// The _WORK origin rounds the current location up to a multiple of 256; for
				// example, $1234 becomes $1300.
				ret.Add( "_WORK org (*+255)/256*256" );
				foreach ( var id in lst ) {
					var var = id.ToVar();
					//優化指定の場合、未使用は無視
					var.Used = isremove ? var.Used : true;
					if ( var.Used ) {
						// The first pass places pointers and simple untagged variables, so they
						// get lower offsets than the arrays and structs placed by the second pass.
						if ( var.IsPointer() || ( var.IsSimple() && var.Tagkey.Equals( "" ) ) ) {
							ret.Add( string.Format( "{0} equ _WORK+{1}", var.StaticKey, globaloffset ) );
							// On entry Offset is used as the variable's size; afterwards it is
							// replaced by the start offset. For example, globaloffset 12 and a
							// size of 2 give _WORK+12, globaloffset 14 and Offset 12.
							globaloffset += var.Offset;
							var.Offset = globaloffset - var.Offset;
						}
					}
				}
				foreach ( var id in lst ) {
					var var = id.ToVar();
					//優化指定の場合、未使用は無視
					var.Used = isremove ? var.Used : true;
					if ( var.Used ) {
						if ( var.IsArray() || var.IsStruct() ) {
							ret.Add( string.Format( "{0} equ _WORK+{1}", var.StaticKey, globaloffset ) );
							globaloffset += var.Offset;
							var.Offset = globaloffset - var.Offset;
						}
					}
				}

				//構造体計算用ワークの定義
				if ( isstruct ) {
					ret.Add( "_STWK equ _WORK+" + globaloffset );
					//最も大きな構造体に合わせて確保する
					var size = StructTable.Values.Aggregate( 0, ( current, si ) => si.Bytes > current ? si.Bytes : current );
					// If no struct has more than 0 bytes, the struct work area takes no space.
					globaloffset += size;
				}
				//システムスタックの定義
				ret.Add( "_SSTACK equ _WORK+" + globaloffset );
				globaloffset += 2;
				ret.Add( "_END equ _WORK+" + globaloffset );
				return ret;
			}

			private List<string> AsmString() {
				var ret = new List<string>();
				ret.Add( "*文字列定義" );
				// Each entry's key is the text and its value the label. The bytes come out as hex
				// fcb operands ending in 0; for example, "AB" in ASCII gives fcb $41,$42,0, and an
				// empty string gives only fcb 0.
				foreach ( var sv in StringTable ) {
					ret.Add( "* " + sv.Key );
					ret.Add( sv.Value + " proc" );
					string s = " fcb ";
					//日本語文字列を考慮
					foreach ( byte b in Encode.Str2Bin( sv.Key, KanjiEnabled ? Encode.Encoding.SJIS : Encode.Encoding.ASCII ) ) {

						s += "$" + b.ToString( "x2" ) + ",";
					}
					s += "0";
					ret.Add( s );
					ret.Add( " endp" );
				}
				ret.Add( "" );
				return ret;
			}

			public override List<string> AsmClearVar( VarInfo var ) {
				var ret = new List<string>();
				ret.Add( string.Format( "*実数'{0}'のクリア", var.Name ) );
				// X points at the variable and D is zeroed. Each std ,x++ clears two bytes and
				// advances X, giving four bytes in all, or eight for Double and LDouble.
				ret.Add( " lea@x " + GetVarOperand( var ) );
				ret.Add( " clra" );
				//クラスパック実数対応
				ret.Add( " clrb" );
				ret.Add( " std ,x++" );
				ret.Add( " std ,x++" );
				if ( var.DataType == DType.Double || var.DataType == DType.LDouble ) {
					ret.Add( " std ,x++" );
					ret.Add( " std ,x++" );
				}
				ret.Add( "" );
				return ret;
			}

			public override void AddAddCode( ref CalcObj val, ref CalcObj val2 ) {
				// Pointer or array plus an integer scales the integer by the element size from
				// GetPointerBytes; a size of 0 means an incomplete type and is rejected.
				if ( val.IsPointerOrArray() ) {
					//ポインタもしくは配列型で加減算を求められている場合
					int ptr = val.GetPointerBytes();
					if ( ptr == 0 ) {
						//書式が不完全である場合
						throw new CException( string.Format( CMsg.InvalidImcompleteType, val.Text, "+" ), ErrorCode.式不正 );
					} else if ( ptr == 2 || ptr == 4 ) {
						//2,4の場合はシフトで乗算する
						val2.Asm.Add( " puls d" );
						// Each aslb/rola pass doubles D, so ptr/2 passes give one doubling for
						// size 2 and two for size 4.
						for ( int i = 0; i < ptr / 2; i++ ) {
							val2.Asm.Add( " aslb" );
							val2.Asm.Add( " rola" );
						}
						val2.Asm.Add( " pshs d" );
					} else if ( ptr != 1 ) {
						//ライブラリを呼び出してポインター値を掛ける
						val2.Asm.Add( " puls d" );
						// Sizes other than 1, 2 and 4 are multiplied through _MULS16 with the size
						// in X.
						val2.Asm.Add( " ld@x #$" + ptr.ToString( "X4" ) );
						val2.Asm.Add( " lbsr " + "_MULS16" );
						val2.Asm.Add( " pshs d" );
					}
					//乗算結果を反映（キャスト呼出しでは型が変わるため結果を再計算しない）
					val2.Value *= ptr;
					// The constant part is scaled too and folded, so a constant index becomes an
					// immediate lea offset and val2's shift or multiply code is never emitted. For
					// example, p + 3 with 2-byte elements adds 6.
					val2 = val2.FoldConst();
					if ( val2.ExpType == Type.ConstExp ) {
						//a + func()と a + 10が同じ扱いにならないため注意
						if ( val2.Value != 0 ) {
							val.Asm.Add( " puls x" );
							val.Asm.Add( " lea@x @x+" + val2.Value.ToString() );
							val.Asm.Add( " pshs x" );
						}
					} else {
						// For a run-time index, val2's code pushes the scaled index on top of the
						// pointer; they are popped into D and X and summed with lea.
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " lea@x @x+@d" );
						val.Asm.Add( " pshs x" );
					}

				} else {
					switch ( val.DataType ) {
						case DType.Char:
						case DType.UChar:
						case DType.Int:
						case DType.UInt:
						case DType.Enum:
							// val2's value is on top: puls d takes it, addd ,s++ adds the left
							// operand while popping it, and one word is pushed back.
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " puls d" );
							val.Asm.Add( " addd ,s++" );
							val.Asm.Add( " pshs d" );
							break;
						case DType.Long:
						case DType.ULong:
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " puls d,x" );
							val.Asm.Add( " lbsr " + "_ADDS32" );
							val.Asm.Add( " puls d,x" );
							val.Asm.Add( " pshs d,x" );
							break;
						case DType.Float:
							val.Asm.Add( val2.Asm );
							// Float and double operands stay on the stack for the library routine,
							// with no pop here.
							val.Asm.Add( " lbsr " + "_ADDF32" );
							break;
						case DType.Double:
						case DType.LDouble:
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " lbsr " + "_ADDF64" );
							break;
						default:
							//ここに到達したら不具合
							throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
					}
				}
			}

			public override void AddSubCode( ref CLib.CalcObj val, ref CLib.CalcObj val2 ) {
				// ptr is read before the branch and reset to 1 after an integer is scaled, so only
				// pointer minus pointer reaches the division.
				int ptr = val.GetPointerBytes();
				if ( val.IsPointerOrArray() ) {
					if ( !val2.IsPointerOrArray() ) {
						//ポインタもしくは配列型で加減算を求められている場合
						if ( ptr == 2 || ptr == 4 ) {
							//2,4の場合はシフトで乗算する
							val2.Asm.Add( " puls d" );
							for ( int i = 0; i < ptr / 2; i++ ) {
								val2.Asm.Add( " aslb" );
								val2.Asm.Add( " rola" );
							}
							val2.Asm.Add( " pshs d" );
						} else if ( ptr != 1 ) {
							//ライブラリを呼び出してポインター値を掛ける
							val2.Asm.Add( " puls d" );
							val2.Asm.Add( " ld@x #$" + ptr.ToString( "X4" ) );
							val2.Asm.Add( " lbsr " + "_MULS16" );
							val2.Asm.Add( " pshs d" );
						}
						//乗算結果を反映（キャスト呼出しでは型が変わるため結果を再計算しない）
						val2.Value *= ptr;
						val2 = val2.FoldConst();
						ptr = 1;
					}
					// The order is swapped: val2's code runs first and val's code pushes the left
					// operand on top. puls d therefore gets the left operand, and subd ,s++
					// subtracts the right one and pops it.
					val2.Asm.Add( val.Asm );
					val2.Asm.Add( " puls d" );
					val2.Asm.Add( " subd ,s++" );
					if ( ptr != 1 ) {
						//ポインタ型配列を減算した場合は型バイト数で除算する
						val2.Asm.Add( " ldx #" + ptr.ToString() );
						val2.Asm.Add( " lbsr _DIVS16" );
					}
					val2.Asm.Add( " pshs d" );
					val.Asm.Clear();
					val.Asm.Add( val2.Asm );
				} else {
					switch ( val.DataType ) {
						case DType.Char:
						case DType.UChar:
						case DType.Int:
						case DType.UInt:
						case DType.Enum:
							if ( isoptimize ) {
								//val2はスタックには置かない - stdで格納するため
								if ( ( val2.ExpType == Type.ConstExp || val2.Type == Type.Var ) && val2.Asm.Count == 2 && val2.Asm[ 0 ].CommandEquals( "ld@d" ) ) {
									val.Asm.Add( " puls d" );
									val.Asm.Add( val2.Asm );
									val.Asm.Add( " puls d" );
									val.Asm.Add( " sub@d" );
									val.Asm.Add( " pshs d" );
									break;
								}
							}
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " ldd 2,s" );
							// The left operand under the right one is loaded and the right one is
							// subtracted with subd, so the flags suit unsigned compares too.
							val.Asm.Add( " subd ,s++" );
							// Discards the left operand, which is still on the stack, before the
							// difference is pushed.
							val.Asm.Add( " leas 2,s" );
							val.Asm.Add( " pshs d" );
							break;
						case DType.Long:
						case DType.ULong:
							val.Asm.Add( val2.Asm );
							// X points at the right operand on the stack for _NEGD32, and then the
							// same _ADDS32 sequence as in addition follows.
							val.Asm.Add( " leax ,s" );
							val.Asm.Add( " lbsr " + "_NEGD32" );
							val.Asm.Add( " puls d,x" );
							val.Asm.Add( " lbsr " + "_ADDS32" );
							val.Asm.Add( " puls d,x" );
							val.Asm.Add( " pshs d,x" );
							break;
						case DType.Float:
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " lbsr " + "_SUBF32" );
							break;
						case DType.Double:
						case DType.LDouble:
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " lbsr " + "_SUBF64" );
							break;
						default:
							//ここに到達したら不具合
							throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
					}
				}
			}

			public override void AddMulCode( ref CalcObj val, ref CalcObj val2 ) {
				switch ( val.DataType ) {
					case DType.Char:
					case DType.UChar:
					case DType.Int:
					case DType.UInt:
					case DType.Enum:
						// A constant 2 or 4 becomes one or two aslb/rola doublings of the left
						// value. val2's code is not emitted in that case, since the constant never
						// needs to be on the stack.
						if ( val2.ExpType == Type.ConstExp ) {
							if ( val2.Value == 2 || val2.Value == 4 ) {
								val.Asm.Add( " puls d" );
								for ( int i = 0; i < val2.Value / 2; i++ ) {
									val.Asm.Add( " aslb" );
									val.Asm.Add( " rola" );
								}
								val.Asm.Add( " pshs d" );
								break;
							}
						}
						val.Asm.Add( val2.Asm );
						// X takes the right operand from the top of the stack and D the left one
						// below it before _MULS16.
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + "_MULS16" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " lbsr " + "_MULS32" );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.Float:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " lbsr " + "_MULF32" );
						break;
					case DType.Double:
					case DType.LDouble:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " lbsr " + "_MULF64" );
						break;
					default:
						//ここに到達したら不具合
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
				}
			}

			public override void AddDivCode( ref CLib.CalcObj val, ref CLib.CalcObj val2 ) {
				switch ( val.DataType ) {
					case DType.UChar:
					case DType.UInt:
						if ( val2.ExpType == Type.ConstExp ) {
							// Constant divisors 2 and 4 become shifts: lsra shifts in zeros for
							// unsigned values.
							if ( val2.Value == 2 || val2.Value == 4 ) {
								val.Asm.Add( " puls d" );
								// For example, divisor 4 gives two lsra/rorb passes, halving D
								// twice.
								for ( int i = 0; i < val2.Value / 2; i++ ) {
									val.Asm.Add( " lsra" );
									val.Asm.Add( " rorb" );
								}
								val.Asm.Add( " pshs d" );
								break;
							}
						}
						val.Asm.Add( val2.Asm );
						// The right operand goes to X and the left one to D before the unsigned
						// routine is called.
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + "_DIVU16" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Char:
					case DType.Int:
					case DType.Enum:
						// No shift for signed values: asra rounds a negative value down, while
						// _DIVS16 and the folded constants round toward zero.
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + "_DIVS16" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " lbsr " + "_DIVS32" );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.ULong:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " lbsr " + "_DIVU32" );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.Float:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " lbsr " + "_DIVF32" );
						break;
					case DType.Double:
					case DType.LDouble:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " lbsr " + "_DIVF64" );
						break;
					default:
						//ここに到達したら不具合
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
				}
			}

			public override void AddModuroCode( ref CLib.CalcObj val, ref CLib.CalcObj val2 ) {
				// Remainder has no constant shortcut and no real-number cases; Float, Double and
				// any other type reach the error branch.
				switch ( val.DataType ) {
					case DType.UChar:
					case DType.UInt:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + "_MODU16" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Char:
					case DType.Int:
					case DType.Enum:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + "_MODS16" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " lbsr " + "_MODS32" );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.ULong:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " lbsr " + "_MODU32" );
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					default:
						//ここに到達したら不具合
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
				}
			}

			public override void AddShiftCode( ref CLib.CalcObj val, ref CLib.CalcObj val2, string op ) {
				// Char and UChar have no case here and raise the error. UInt uses the U routines
				// and Int and Enum the S routines, with the direction chosen by whether op is
				// "<<".
				switch ( val.DataType ) {
					case DType.UInt:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + ( op.Equals( "<<" ) ? "_SLU16" : "_SRU16" ) );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Int:
					case DType.Enum:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + ( op.Equals( "<<" ) ? "_SLS16" : "_SRS16" ) );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
						val.Asm.Add( val2.Asm );
						// D takes the shift count pushed by val2's code, and X points at the
						// 32-bit left operand still on the stack.
						val.Asm.Add( " puls d" );
						val.Asm.Add( " leax ,s" );
						val.Asm.Add( " lbsr " + ( op.Equals( "<<" ) ? "_SLS32" : "_SRS32" ) );
						break;
					case DType.ULong:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " leax ,s" );
						val.Asm.Add( " lbsr " + ( op.Equals( "<<" ) ? "_SLU32" : "_SRU32" ) );
						break;
					default:
						//ここに到達したら不具合
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ), ErrorCode.式不正 );
				}
			}

			public override void AddCompareCode( ref CalcObj val, ref CalcObj val2, string func ) {
				var tp = val.GetValueType();
				// Types outside these cases emit no code and leave val unchanged.
				switch ( tp ) {
					case DType.Char:
					case DType.UChar:
					case DType.Int:
					case DType.UInt:
					case DType.Pointer:
					case DType.Enum:
						// The routine name is func in upper case plus "16". The result is always
						// an Int value, and it is constant only when both operands are.
						func = func.ToUpper() + "16";
						val.Type = Type.Val;
						val.DataType = DType.Int;
						val.Structure = new TokenList();
						val.ExpType = val.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ? Type.ConstExp | Type.Val : Type.VarExp | Type.Val;
						if ( val2.ExpType == Type.ConstExp ) {
							// With a constant right operand, val2's code is skipped and the
							// constant is loaded into X masked to 16 bits; for example, -1 becomes
							// $FFFF.
							val.Asm.Add( " puls d" );
							val.Asm.Add( string.Format( " ldx #${0}", ( (int)val2.Value & 0xFFFF ).ToString( "X4" ) ) );
							val.Asm.Add( " lbsr " + func );
							val.Asm.Add( " pshs d" );
							break;
						}
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " lbsr " + func );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
					case DType.Float:
						// Wider operands are passed by address, the left in X and the right in Y;
						// Float appends F32 to the name, and Long and ULong append 32.
						func = func.ToUpper() + ( tp == DType.Float ? "F32" : "32" );
						int off = 0;
						string opx, opy;
						//直接演算変更
						if ( val2.Type == Type.Var ) {
							val2.Asm.Clear();
							opy = " lea@y " + GetVarOperand( IdTable[ val2.Text ].ToVar() );
						} else {
							opy = " leay ,s";
							off += 4;
						}
						//直接演算変更
						if ( val.Type == Type.Var ) {
							val.Asm.Clear();
							opx = " lea@x " + GetVarOperand( IdTable[ val.Text ].ToVar() );
						} else {
							// The left operand lies under the right one, so X is the stack pointer
							// plus the right operand's bytes. For example, two expressions give Y
							// at s and X at s+4, and eight bytes are released after the call.
							opx = " lea@x @s+" + off.ToString();
							off += 4;
						}
						val.Asm.Add( val2.Asm );
						val.Asm.Add( opx );
						val.Asm.Add( opy );
						val.Asm.Add( " lbsr " + func );
						// Only bytes actually pushed are released before the 16-bit result is
						// pushed.
						if ( off > 0 ) {
							val.Asm.Add( " lea@s @s+" + off.ToString() );
						}
						val.Asm.Add( " pshs d" );
						val.Type = Type.Val;
						val.DataType = DType.Int;
						val.Structure = new TokenList();
						val.ExpType = val.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ? Type.ConstExp | Type.Val : Type.VarExp | Type.Val;
						break;
					case DType.Double:
					case DType.LDouble:
						// Same scheme as the four-byte case, but with eight-byte operands, so the
						// offsets step by 8.
						func = func.ToUpper() + "F64";
						off = 0;
						//直接演算変更
						if ( val2.Type == Type.Var ) {
							val2.Asm.Clear();
							opy = " lea@y " + GetVarOperand( IdTable[ val2.Text ].ToVar() );
						} else {
							opy = " leay ,s";
							off += 8;
						}
						//直接演算変更
						if ( val.Type == Type.Var ) {
							val.Asm.Clear();
							opx = " lea@x " + GetVarOperand( IdTable[ val.Text ].ToVar() );
						} else {
							opx = " lea@x @s+" + off.ToString();
							off += 8;
						}
						val.Asm.Add( val2.Asm );
						val.Asm.Add( opx );
						val.Asm.Add( opy );
						val.Asm.Add( " lbsr " + func );
						if ( off > 0 ) {
							val.Asm.Add( " lea@s @s+" + off.ToString() );
						}
						val.Asm.Add( " pshs d" );
						val.Type = Type.Val;
						val.DataType = DType.Int;
						val.Structure = new TokenList();
						val.ExpType = val.ExpType == Type.ConstExp && val2.ExpType == Type.ConstExp ? Type.ConstExp | Type.Val : Type.VarExp | Type.Val;
						break;
				}
			}
		}
		#endregion
	}
}
