/*
 * Generates stack-machine assembly for C operators, where each operand's code leaves its value on
 * the stack. A 16-bit value, char included, is one word popped into D. A 32-bit long or float is
 * popped into D (high word) and X (low word), and an 8-byte double is two such halves with the
 * high half on top. val.Asm already holds the first operand's code; each method appends the second
 * operand's code where it has one, pops the operands and usually pushes the result back. Branching
 * operators draw unique "_l" labels from the shared labelno counter, and calls are built by
 * AddFuncCallPushCode per argument and then AddFuncCallCode.
 */
using System;
using System.Collections.Generic;

namespace CLibrary
{
	public partial class CLib
	{
		private partial class AsmCode09 :AsmCode
		{
			/// <summary>
			/// Emits &amp;, | or ^ and also folds val.Value as an int, whether or not the operands
			/// are constant.
			/// </summary>
			public override void AddBitCode( ref CalcObj val, ref CalcObj val2, string op )
			{
				string method;
				// The chosen prefix gets a register letter appended below, so " and" becomes "
				// anda" for the high byte and " andb" for the low byte; any other operator is a
				// syntax error.
				switch ( op ) {
				case "&":
					val.Value=( (int)val.Value )&( (int)val2.Value );
					method=" and";
					break;
				case "|":
					val.Value=( (int)val.Value )|( (int)val2.Value );
					method=" or";
					break;
				case "^":
					val.Value=( (int)val.Value )^( (int)val2.Value );
					method=" eor";
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, op ) , ErrorCode.式不正 );
				}
				switch ( val.DataType ) {
				case DType.Int:
				case DType.UInt:
				case DType.Enum:
					// With a constant right operand nothing for val2 is emitted; its bytes are
					// applied as immediates to the popped left value, e.g. 0x1234 gives " anda
					// #$12" and " andb #$34".
					if ( val2.ExpType==Type.ConstExp ) {
						val.Asm.Add( " puls d" );
						val.Asm.Add( method+"a #$"+ ( (byte)( (int)val2.Value>>8 ) ).ToString( "X2" ) );
						val.Asm.Add( method+"b #$"+ ( (byte)val2.Value ).ToString( "X2" ) );
						val.Asm.Add( " pshs d" );
					} else {
						// val2's code pushes the right operand on top of the left, so puls d takes
						// the right operand and ",s+" pops the left operand's high byte into the A
						// operation, then its low byte into the B operation.
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d" );
						val.Asm.Add( method+"a ,s+" );
						val.Asm.Add( method+"b ,s+" );
						val.Asm.Add( " pshs d" );
					}
					break;
				case DType.Long:
				case DType.ULong:
					// D holds the high word after puls d,x, so bits 31..16 are applied first; for
					// 0x12345678 the bytes are $12 and $34, then after exg d,x they are $56 and
					// $78 on the low word, and the second exg restores the order before pushing.
					if ( val2.ExpType==Type.ConstExp ) {
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( method+"a #$"+ ( (byte)( (int)val2.Value>>24 ) ).ToString( "X2" ) );
						val.Asm.Add( method+"b #$"+ ( (byte)( (int)val2.Value>>16 ) ).ToString( "X2" ) );
						val.Asm.Add( " exg d,x" );
						val.Asm.Add( method+"a #$"+ ( (byte)( (int)val2.Value>>8 ) ).ToString( "X2" ) );
						val.Asm.Add( method+"b #$"+ ( (byte)val2.Value ).ToString( "X2" ) );
						val.Asm.Add( " exg d,x" );
						val.Asm.Add( " pshs d,x" );
					} else {
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						// The routine name comes from the mnemonic prefix: " and" gives "_AND32",
						// " or" gives "_OR32" and " eor" gives "_EOR32".
						val.Asm.Add( string.Format( " lbsr _{0}32", method.ToUpper().Trim() ) );
						// Pulls four more bytes into D and X and pushes them back, so they end up
						// both in the registers and on the stack.
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " pshs d,x" );
					}
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
			}
			/// <summary>
			/// Emits short-circuit &amp;&amp; and ||, leaving 0 or 1 as a 16-bit word on the stack.
			/// </summary>
			public override void AddLogicalCode( ref CalcObj val, ref CalcObj val2, string op )
			{
				// Each label is "_l" plus a six-digit counter, e.g. labelno 41 gives "_l000041";
				// the counter moves past both labels, so they never clash with other generated
				// labels.
				string tlabel="_l"+( labelno++ ).ToString( "d6" );
				string flabel="_l"+( labelno++ ).ToString( "d6" );
				switch ( val.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val.Asm.Add( " puls d" );
					val.Asm.Add( " sub@d #$0000" );
					// && jumps straight to the false label when the left value is zero, and ||
					// jumps to the true label when it is nonzero; in any other case control falls
					// into the right operand's code.
					if ( op.Equals( "&&" ) ) {
						val.Asm.Add( " lbeq " + flabel );
					} else {
						val.Asm.Add( " lbne " + tlabel );
					}
					break;
				case DType.Long:
				case DType.ULong:
					val.Asm.Add( " puls d,x" );
					// The branch that follows relies on the flags left by _TST32.
					val.Asm.Add( " lbsr _TST32" );
					if ( op.Equals( "&&" ) ) {
						val.Asm.Add( " lbeq " + flabel );
					} else {
						val.Asm.Add( " lbne " + tlabel );
					}
					break;
				case DType.Float:
				case DType.Double:
				case DType.LDouble:
					// As in AddIfCode, the first byte is zero only for a zero value, and D keeps
					// it for the false label.
					val.Asm.Add( " ldb ,s" );
					val.Asm.Add( " sex" );
					val.Asm.Add( " lea@s @s+" + ((val.GetValueType()== DType.Float)?4:8).ToString() );
					if ( op.Equals( "&&" ) ) {
						val.Asm.Add( " lbeq " + flabel );
					} else {
						val.Asm.Add( " lbne " + tlabel );
					}
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
				// The right operand is reached only when it decides the result, so for both
				// operators it jumps to the false label on zero and otherwise falls through to the
				// true label.
				switch ( val2.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val2.Asm.Add( " puls d" );
					val2.Asm.Add( " sub@d #$0000" );
					val2.Asm.Add( " lbeq " + flabel );
					break;
				case DType.Long:
				case DType.ULong:
					val2.Asm.Add( " puls d,x" );
					val2.Asm.Add( " lbsr _TST32" );
					val2.Asm.Add( " lbeq " + flabel );
					break;
				case DType.Float:
				case DType.Double:
				case DType.LDouble:
					val2.Asm.Add( " ldb ,s" );
					val2.Asm.Add( " sex" );
					val2.Asm.Add( " lea@s @s+" + ((val2.GetValueType()== DType.Float)?4:8).ToString() );
					val2.Asm.Add( " lbeq " + flabel );
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
				// At the join, tlabel loads 1 into D and flabel pushes whatever D holds; for
				// 16-bit operands D is the zero just tested. For example, with || and a left value
				// of 0, control runs the right operand, and if that is 5 it falls to tlabel and
				// pushes 1.
				val.Asm.Add( val2.Asm );
				val.Asm.Add( tlabel+" ldd #1" );
				val.Asm.Add( flabel+" equ *" );
				val.Asm.Add( " pshs d" );
			}
			/// <summary>
			/// Conditional expression. On a zero condition the code jumps to elselabel, which holds
			/// the false-branch code, and endlabel marks the join point. Each branch
			/// leaves its value in registers so it can be pushed once after the join.
			/// </summary>
			public override void AddIfCode( ref CalcObj val, ref CalcObj tval, ref CalcObj fval )
			{
				string elselabel="_l"+( labelno++ ).ToString( "d6" );
				string endlabel="_l"+( labelno++ ).ToString( "d6" );
				DType dt;
				switch ( dt=val.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val.Asm.Add( " puls d" );
					val.Asm.Add( " sub@d #$0000" );
					val.Asm.Add( " lbeq " + elselabel );
					break;
				case DType.Long:
				case DType.ULong:
					val.Asm.Add( " puls d,x" );
					val.Asm.Add( " lbsr _TST32" );
					val.Asm.Add( " lbeq " + elselabel );
					break;
				case DType.Float:
				case DType.Double:
				case DType.LDouble:
					val.Asm.Add( " ldb ,s" );
					val.Asm.Add( " sex" );
					val.Asm.Add( " lea@s @s+" + ((dt== DType.Float)?4:8).ToString() );
					val.Asm.Add( " lbeq " + elselabel );
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
				// The true branch runs only when the condition was nonzero, pops its value into
				// registers and jumps over the false branch.
				switch ( tval.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val.Asm.Add( tval.Asm );
					val.Asm.Add( " puls d" );
					val.Asm.Add( " lbra " + endlabel );
					break;
				case DType.Long:
				case DType.ULong:
				case DType.Float:
					val.Asm.Add( tval.Asm );
					val.Asm.Add( " puls d,x" );
					val.Asm.Add( " lbra " + endlabel );
					break;
				case DType.Double:
				case DType.LDouble:
					val.Asm.Add( tval.Asm );
					// A double stays on the stack in the true branch; it is popped and dropped
					// only when the false branch is void, so both paths leave the same stack depth
					// at the join.
					if ( fval.GetValueType()== DType.Void ) {
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " puls d,x" );
					}
					val.Asm.Add( " lbra " + endlabel );
					break;
				case DType.Void:
					val.Asm.Add( tval.Asm );
					val.Asm.Add( " lbra " + endlabel );
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
				// The false branch starts at elselabel and falls through to endlabel, which is
				// also where the true branch jumps.
				switch ( fval.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val.Asm.Add( elselabel+" equ *" );
					val.Asm.Add( fval.Asm );
					val.Asm.Add( " puls d" );
					val.Asm.Add( endlabel+" equ *" );
					// The joined value is pushed once, after endlabel, and only when the true
					// branch has a value; with a void true branch the popped value is discarded.
					if ( tval.GetValueType()!=DType.Void ) {
						val.Asm.Add( " pshs d" );
					}
					break;
				case DType.Long:
				case DType.ULong:
				case DType.Float:
					val.Asm.Add( elselabel+" equ *" );
					val.Asm.Add( fval.Asm );
					val.Asm.Add( " puls d,x" );
					val.Asm.Add( endlabel+" equ *" );
					if ( tval.GetValueType()!=DType.Void ) {
						val.Asm.Add( " pshs d,x" );
					}
					break;
				case DType.Double:
				case DType.LDouble:
					val.Asm.Add( elselabel+" equ *" );
					val.Asm.Add( fval.Asm );
					// Mirrors the true branch: the double remains on the stack unless the true
					// branch is void.
					if ( tval.GetValueType()== DType.Void ) {
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " puls d,x" );
					}
					val.Asm.Add( endlabel+" equ *" );
					break;
				case DType.Void:
					val.Asm.Add( elselabel+" equ *" );
					val.Asm.Add( fval.Asm );
					val.Asm.Add( endlabel+" equ *" );
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
			}
			/// <summary>
			/// Stores the right value through the address that the left operand's code pushed and
			/// keeps the stored value on the stack as the expression's result.
			/// </summary>
			public override void AddAssignCode( ref CalcObj val, ref CalcObj val2 )
			{
				// For a bit field the address of the containing byte is under the value; the value
				// is pushed back unmasked as the result before the field is merged.
				if ( val.Type==Type.Bit ) {
					val.Asm.Add( val2.Asm );
					val.Asm.Add( " puls d" );
					val.Asm.Add( " puls x" );
					val.Asm.Add( " pshs d" );
					// The mask clears the field, e.g. BitMask 3 and BitStart 2 give ~0x0C as a
					// byte, 0xF3, written in decimal as " lda #243"; andb #3 and two lslb then
					// move the value into bits 2 and 3.
					val.Asm.Add( " lda #" + ( (byte)~( val.BitMask<<val.BitStart ) ).ToString() );
					val.Asm.Add( " andb #" + val.BitMask.ToString() );
					for ( int i=0 ; i<val.BitStart ; i++ ) {
						val.Asm.Add( " lslb" );
					}
					// The memory byte first has the field cleared and stored, then the shifted
					// value is ORed into it and stored again.
					val.Asm.Add( " anda ,x" );
					val.Asm.Add( " sta ,x" );
					val.Asm.Add( " orb ,x" );
					val.Asm.Add( " stb ,x" );
				} else {
					switch ( val.GetValueType() ) {
					case DType.Char:
					case DType.UChar:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " puls x" );
						// For an argument the byte is written at offset 1 of its slot, matching
						// the two bytes that AddFuncCallPushCode counts for a char argument.
						val.Asm.Add( " st@b @x+" + (val.Argument?1:0).ToString() );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Int:
					case DType.UInt:
					case DType.Pointer:
					case DType.Enum:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d" );
						val.Asm.Add( " puls x" );
						val.Asm.Add( " st@d @x" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Struct:
					case DType.Union:
						val.Asm.Add( val2.Asm );
						// val2's code leaves the source address on top and the destination address
						// under it; D carries the struct size from StructTable into _TRNX2Y, and X
						// is pushed afterwards as the result.
						val.Asm.Add( " puls x" );
						val.Asm.Add( " puls y" );
						val.Asm.Add( " ldd #"+ StructTable[ val.Tagkey ].Bytes.ToString() );
						val.Asm.Add( " lbsr _TRNX2Y" );
						val.Asm.Add( " pshs x" );
						break;
					case DType.Long:
					case DType.ULong:
					case DType.Float:
						val.Asm.Add( val2.Asm );
						val.Asm.Add( " puls d,x" );
						// The four value bytes are stored at Y and pushed back as the result.
						val.Asm.Add( " puls y" );
						val.Asm.Add( " st@e @y" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.Double:
					case DType.LDouble:
						// A constant assigned to a plain variable discards the address code and
						// stores both halves straight into the variable, pushing the low half
						// first and then the high half, so the stack ends up holding the value
						// with its high half on top.
						if ( val.Type==Type.Var && val2.ExpType==Type.ConstExp ) {
							VarInfo v=IdTable[ val.Text ].ToVar();
							// The 16 hex digits split into two 32-bit halves; for
							// "0123456789ABCDEF" the low half "89ABCDEF" goes to the variable at
							// offset 4 and the high half "01234567" to offset 0.
							string l=GetFloatVaule( val2.Value , DType.Double ).ToString( "X16" );
							val.Asm.Clear();
							val.Asm.Add( " ld@e #$"+l.Substring( 8 ) );
							val.Asm.Add( " pshs d,x" );
							val.Asm.Add( " st@e " + GetVarOperand( v ,4 ) );
							val.Asm.Add( " ld@e #$"+l.Substring( 0 , 8 ) );
							val.Asm.Add( " pshs d,x" );
							val.Asm.Add( " st@e " + GetVarOperand( v ) );
						} else {
							// The stack holds the 8-byte value at s..s+7 with the destination
							// address at s+8. Each half is copied two bytes up and stored through
							// Y; the low half is moved first because the high half's move
							// overwrites s+4..s+5. leas 2,s then drops the remains of the address,
							// leaving only the value.
							val.Asm.Add( val2.Asm );
							val.Asm.Add( " ld@y @s+8" );
							val.Asm.Add( " ld@e @s+4" );
							val.Asm.Add( " st@e @s+6" );
							val.Asm.Add( " st@e @y+4" );
							val.Asm.Add( " ld@e @s" );
							val.Asm.Add( " st@e @s+2" );
							val.Asm.Add( " st@e @y" );
							val.Asm.Add( " leas 2,s" );
						}
						break;
					default:
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 , val.Line );
					}
				}
			}
			/// <summary>
			/// Dereferences a pointer, replacing the address on the stack with the value it points
			/// at.
			/// </summary>
			public override void AddPointerCode( ref CalcObj val, TokenTree exp )
			{
				switch ( val.GetValueType() ) {
				case DType.Void:
					throw new CException( string.Format( CMsg.VoidNeedsCast , val.Text ) , ErrorCode.式不正 );
				case DType.Char:
				case DType.UChar:
					// When the operand is a single variable its pushed address code is discarded
					// and the byte is loaded from the variable, indirectly for a pointer; clra
					// widens the byte to a 16-bit word.
					if ( exp.Node.Count==1 && exp.Node[ 0 ].Type==Type.Var ) {
						VarInfo v=IdTable[ val.Text ].ToVar();
						val.Asm.Clear();
						if ( v.IsPointer() ) {
							val.Asm.Add( string.Format( " ld@b [{0}]" , Code.GetVarOperand( v ) ) );
						} else {
							val.Asm.Add( " ld@b " + Code.GetVarOperand( v ,(val.Argument?1:0) ) );
						}
						val.Asm.Add( " clra" );
						val.Asm.Add( " pshs d" );
					} else {
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@b @x" );
						val.Asm.Add( " clra" );
						val.Asm.Add( " pshs d" );
					}
					break;
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					// A function pointer is left as it is.
					if ( val.Type==Type.FuncPtr ) break;
					if ( exp.Node.Count==1 && exp.Node[ 0 ].Type==Type.Var ) {
						VarInfo v=IdTable[ val.Text ].ToVar();
						val.Asm.Clear();
						// An array is read directly; a pointer through memory-indirect addressing.
						if ( v.IsArray() ) {
							val.Asm.Add( " ld@d " + Code.GetVarOperand( v ) );
						} else {
							val.Asm.Add( string.Format( " ld@d [{0}]" , Code.GetVarOperand( v ) ) );
						}
						val.Asm.Add( " pshs d" );
					} else {
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@d @x" );
						val.Asm.Add( " pshs d" );
					}
					break;
				// For a long, ulong or float, the address is popped into X and the four bytes
				// there are pushed.
				case DType.Long:
				case DType.ULong:
				case DType.Float:
					val.Asm.Add( " puls x" );
					val.Asm.Add( " ld@e @x" );
					val.Asm.Add( " pshs d,x" );
					break;
				case DType.Double:
				case DType.LDouble:
					// The low half at offset 4 is pushed before the high half, so the high half
					// ends on top, as for every double on the stack.
					val.Asm.Add( " puls y" );
					val.Asm.Add( " ld@e @y+4" );
					val.Asm.Add( " pshs d,x" );
					val.Asm.Add( " ld@e @y" );
					val.Asm.Add( " pshs d,x" );
					break;
				// A struct or union stays as its address on the stack.
				case DType.Struct:
				case DType.Union:
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
			}
			/// <summary>
			/// Emits ! and ~ and turns val into a plain value; any other operator leaves val
			/// untouched.
			/// </summary>
			public override void AddNotCode( ref CalcObj val , string op )
			{
				DType dt;
				switch ( op ) {
				case "!":
					string tlabel="_l"+( labelno++ ).ToString( "d6" );
					string flabel="_l"+( labelno++ ).ToString( "d6" );
					switch ( dt=val.GetValueType() ) {
					case DType.Char:
					case DType.UChar:
					case DType.Int:
					case DType.UInt:
					case DType.Pointer:
					case DType.Enum:
						val.Asm.Add( " puls d" );
						// Storing D into the free space just below the stack sets the flags from D
						// for the branch; nonzero goes to tlabel, which yields 0, and zero yields
						// 1.
						val.Asm.Add( " std -2,s" );
						val.Asm.Add( " bne " + tlabel );
						val.Asm.Add( " ldd #$0001" );
						val.Asm.Add( " bra " + flabel );
						val.Asm.Add( tlabel+" equ *" );
						val.Asm.Add( " ldd #$0000" );
						val.Asm.Add( flabel+" equ *" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " std -2,s" );
						val.Asm.Add( " bne " + tlabel );
						// Each half of a long is tested in turn, and a nonzero half goes to
						// tlabel.
						val.Asm.Add( " stx -2,s" );
						val.Asm.Add( " bne " + tlabel );
						val.Asm.Add( " ldd #$0001" );
						val.Asm.Add( " bra " + flabel );
						val.Asm.Add( tlabel+" equ *" );
						val.Asm.Add( " ldd #$0000" );
						val.Asm.Add( flabel+" equ *" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Float:
					case DType.Double:
					case DType.LDouble:
						// A variable's value is never pushed here, so only its first byte is
						// loaded and no stack space needs releasing; any other floating value is
						// tested by its first byte on the stack and then dropped, 4 bytes for
						// float and 8 otherwise.
						if ( val.Type==Type.Var ) {
							val.Asm.Clear();
							val.Asm.Add( " ld@b " +GetVarOperand( IdTable[ val.Text ].ToVar() ) );
						} else {
							val.Asm.Add( " ldb ,s" );
							val.Asm.Add( " lea@s @s+" + ((dt== DType.Float) ? 4: 8).ToString() );
						}
						val.Asm.Add( " lbne " + tlabel );
						val.Asm.Add( " ldd #$0001" );
						val.Asm.Add( " bra " + flabel );
						val.Asm.Add( tlabel+" equ *" );
						val.Asm.Add( " ldd #$0000" );
						val.Asm.Add( flabel+" equ *" );
						val.Asm.Add( " pshs d" );
						break;
					default:
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
					}
					// The result is a plain int with no tag, struct or parameter data.
					val.Type=Type.Val;
					val.DataType=DType.Int;
					val.Tag=val.Tagkey="";
					val.Const=val.Omit=false;
					// The constant is folded as well: a value of 0.0 becomes 1.0 and any other
					// value becomes 0.0.
					val.Value=( val.Value==0.0 )?1.0:0.0;
					val.Structure=new TokenList();
					val.Param=new Dictionary<string, Symbol>();
					break;
				case "~":
					val.Type=Type.Val;
					// char and uchar are widened to int before complementing, so they take the
					// 16-bit path; other types outside the cases below raise a syntax error.
					val.DataType=( val.DataType==DType.Char || val.DataType==DType.UChar )?DType.Int:val.DataType;
					val.Value=~(int)val.Value;
					switch ( dt=val.DataType ) {
					case DType.Int:
					case DType.UInt:
					case DType.Enum:
						val.Asm.Add( " puls d" );
						val.Asm.Add( " coma" );
						val.Asm.Add( " comb" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
						val.Asm.Add( " puls d,x" );
						val.Asm.Add( " coma" );
						val.Asm.Add( " comb" );
						// exg d,x lets the same coma and comb complement the low word, and the
						// second exg restores the high word to D.
						val.Asm.Add( " exg d,x" );
						val.Asm.Add( " coma" );
						val.Asm.Add( " comb" );
						val.Asm.Add( " exg d,x" );
						val.Asm.Add( " pshs d,x" );
						break;
					default:
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
					}
					break;
				default:
					break;
				}
			}
			/// <summary>
			/// Emits unary minus; char and uchar are not among the accepted types and raise a
			/// syntax error.
			/// </summary>
			public override void AddSignCode( ref CalcObj val )
			{
				switch ( val.DataType ) {
				case DType.Int:
				case DType.UInt:
				case DType.Enum:
					val.Asm.Add( " puls d" );
					val.Asm.Add( " lbsr _NEGD" );
					val.Asm.Add( " pshs d" );
					break;
				case DType.Long:
				case DType.ULong:
					// Long and floating values are not popped; X or Y is pointed at the value on
					// the stack for the routine.
					val.Asm.Add( " leax ,s" );
					val.Asm.Add( " lbsr _NEGD32" );
					break;
				case DType.Float:
				case DType.Double:
				case DType.LDouble:
					val.Asm.Add( " leay ,s" );
					val.Asm.Add( " lbsr _NEGF" );
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
			}
			/// <summary>
			/// Emits ++ and --; when exp.Type is IncDec the updated value is pushed, otherwise the
			/// value read before the change.
			/// </summary>
			public override void AddAutoIncDecCode( ref CalcObj val , TokenTree exp)
			{
				int bytes=val.GetPointerBytes();
				// A zero element size means the type is incomplete and the operator is rejected.
				if ( bytes==0 ) throw new CException( string.Format( CMsg.InvalidImcompleteType , val.Text ,exp.Text ) , ErrorCode.式不正 );
				if ( exp.Type==Type.IncDec ) {
					switch ( val.GetValueType() ) {
					case DType.Pointer:
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@d @x" );
						// A pointer moves by the element size, e.g. 4 bytes gives " addd #$0004".
						val.Asm.Add( ((exp.Text.Equals("++"))?" addd #$":" subd #$" ) + bytes.ToString( "X4" ) );
						val.Asm.Add( " st@d @x" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Int:
					case DType.UInt:
					case DType.Enum:
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@d @x" );
						val.Asm.Add( ((exp.Text.Equals("++"))?" addd #$0001":" subd #$0001" ) );
						val.Asm.Add( " st@d @x" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Char:
					case DType.UChar:
						// For an argument the byte sits at offset 1 of its slot, as in
						// AddAssignCode.
						int x=(val.Argument)?1:0;
						val.Asm.Add( " puls x" );
						val.Asm.Add( ((exp.Text.Equals("++"))?
						             string.Format( " inc {0},x" , x )
						             :string.Format( " dec {0},x" , x )
						            ) );
						val.Asm.Add( string.Format( " ld@b @x+{0}" , x ) );
						val.Asm.Add( " clra" );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
						// The low word is brought into D for the 16-bit add, and the carry is then
						// added into the high word. For example, 0x0000FFFF plus 1 gives a low
						// word of 0x0000 with carry set, and the high word becomes 0x0001, giving
						// 0x00010000; this relies on exg leaving the carry flag unchanged.
						val.Asm.Add( " puls y" );
						val.Asm.Add( " ld@e @y" );
						val.Asm.Add( " exg d,x" );
						if ( exp.Text.Equals("++") ) {
							val.Asm.Add( " Addd #$0001" );
							val.Asm.Add( " exg d,x" );
							val.Asm.Add( " adcb #0" );
							val.Asm.Add( " adca #0" );
						} else {
							val.Asm.Add( " subd #$0001" );
							val.Asm.Add( " exg d,x" );
							val.Asm.Add( " sbcb #0" );
							val.Asm.Add( " sbca #0" );
						}
						val.Asm.Add( " st@e @y" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.Float:
						val.Asm.Add( " puls y" );
						// Y keeps the address across the call, so the updated value is reloaded
						// from memory and pushed.
						val.Asm.Add( " lbsr " + (exp.Text.Equals("++") ? "_INCF32" : "_DECF32" ) );
						val.Asm.Add( " ld@e @y" );
						val.Asm.Add( " pshs d,x" );
						break;
					case DType.Double:
					case DType.LDouble:
						val.Asm.Add( " puls y" );
						val.Asm.Add( " lbsr " + (exp.Text.Equals("++") ? "_INCF64" : "_DECF64" ) );
						val.Asm.Add( " ld@e @y+4" );
						val.Asm.Add( " pshs d,x" );
						val.Asm.Add( " ld@e @y" );
						val.Asm.Add( " pshs d,x" );
						break;
					default:
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
					}
				} else {
					// Here the value read from memory is pushed before it is changed, so the old
					// value is the result.
					switch ( val.GetValueType() ) {
					case DType.Pointer:
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@d @x" );
						val.Asm.Add( " pshs d" );
						val.Asm.Add( ((exp.Text.Equals("++"))?" addd #$":" subd #$" ) + bytes.ToString( "X4" ) );
						val.Asm.Add( " st@d @x" );
						break;
					case DType.Int:
					case DType.UInt:
					case DType.Enum:
						val.Asm.Add( " puls x" );
						val.Asm.Add( " ld@d @x" );
						val.Asm.Add( " pshs d" );
						val.Asm.Add( ((exp.Text.Equals("++"))?" addd #$0001":" subd #$0001") );
						val.Asm.Add( " st@d @x" );
						break;
					case DType.Char:
					case DType.UChar:
						int x=(val.Argument)?1:0;
						val.Asm.Add( " puls x" );
						// The old byte is loaded and widened first; inc and dec change only
						// memory, so D still holds the old value when it is pushed.
						val.Asm.Add( string.Format( " ld@b @x+{0}" , x ) );
						val.Asm.Add( " clra" );
						val.Asm.Add( ((exp.Text.Equals("++"))?
						             string.Format( " inc {0},x" , x )
						             :string.Format( " dec {0},x" , x )
						            ) );
						val.Asm.Add( " pshs d" );
						break;
					case DType.Long:
					case DType.ULong:
						val.Asm.Add( " puls y" );
						val.Asm.Add( " ld@e @y" );
						// The old long is pushed before the carry arithmetic below changes D and
						// X.
						val.Asm.Add( " pshs d,x" );
						val.Asm.Add( " exg d,x" );
						if ( exp.Text.Equals("++") ) {
							val.Asm.Add( " Addd #$0001" );
							val.Asm.Add( " exg d,x" );
							val.Asm.Add( " adcb #0" );
							val.Asm.Add( " adca #0" );
						} else {
							val.Asm.Add( " subd #$0001" );
							val.Asm.Add( " exg d,x" );
							val.Asm.Add( " sbcb #0" );
							val.Asm.Add( " sbca #0" );
						}
						val.Asm.Add( " st@e @y" );
						break;
					case DType.Float:
						val.Asm.Add( " puls y" );
						val.Asm.Add( " ld@e @y" );
						// The old value is pushed while Y still holds the address for the routine
						// that changes it in memory.
						val.Asm.Add( " pshs d,x" );
						val.Asm.Add( " lbsr " + (exp.Text.Equals("++") ? "_INCF32" : "_DECF32" ) );
						break;
					case DType.Double:
					case DType.LDouble:
						val.Asm.Add( " puls y" );
						val.Asm.Add( " ld@e @y+4" );
						val.Asm.Add( " pshs d,x" );
						val.Asm.Add( " ld@e @y" );
						val.Asm.Add( " pshs d,x" );
						val.Asm.Add( " lbsr " + (exp.Text.Equals("++") ? "_INCF64" : "_DECF64" ) );
						break;
					default:
						throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
					}
				}
			}
			/// <summary>
			/// Adds one argument's code to pasm and its stack size to pbytes; char values count 2
			/// bytes because they travel as 16-bit words.
			/// </summary>
			public override void AddFuncCallPushCode(ref CalcObj v ,ref List<string> pasm , ref int pbytes)
			{
				switch ( v.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					pasm.AddRange(v.Asm.ToList());
					pbytes+=2;
					break;
				case DType.Struct:
				case DType.Union:
					// A struct argument is copied by value: its address is popped into X, size
					// bytes are reserved on the stack, and Y points at the new space; e.g. size 6
					// gives " leas -6,s".
					int size=StructTable[v.Tagkey].Bytes;
					v.Asm.Add( " puls x" );
					v.Asm.Add( string.Format( " leas {0},s" , size * -1 ) );
					v.Asm.Add( " leay ,s" );
					v.Asm.Add( " ldd #"+ size.ToString() );
					v.Asm.Add( " lbsr _TRNX2Y" );
					pasm.AddRange(v.Asm.ToList());
					pbytes+=size;
					break;
				case DType.Long:
				case DType.ULong:
				case DType.Float:
					pasm.AddRange(v.Asm.ToList());
					pbytes+=4;
					break;
				case DType.Double:
				case DType.LDouble:
					pasm.AddRange(v.Asm.ToList());
					pbytes+=8;
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, v.Text ) , ErrorCode.式不正 );
				}
			}
			/// <summary>
			/// Emits the call after all the argument code gathered in pasm, then releases the
			/// arguments and pushes the return value.
			/// </summary>
			public override void AddFuncCallCode(ref CalcObj val , ref List<string> pasm, int pbytes)
			{
				if ( val.Type==Type.Function ) {
					val.Asm.Clear();
					val.Asm.Add(pasm,false);
					val.Asm.Add( " lbsr " + IdTable[val.Text].ToVar().StaticKey );
				} else {
					pasm.AddRange(val.Asm.ToList());
					val.Asm.Clear();
					val.Asm.Add(pasm,false);
					val.Asm.Add( " puls x" );
					val.Asm.Add( " jsr ,x" );
				}
				// Removing pbytes bytes discards the arguments, e.g. pbytes 6 gives " leas 6,s";
				// with no arguments nothing is emitted.
				if ( pbytes>0 ) {
					val.Asm.Add( string.Format( " leas {0},s" , pbytes ) );
				}
				// The result is pushed from registers only after the arguments are gone, so it
				// takes their place on the stack.
				switch ( val.GetValueType() ) {
				case DType.Char:
				case DType.UChar:
				case DType.Int:
				case DType.UInt:
				case DType.Pointer:
				case DType.Enum:
					val.Asm.Add( " pshs d" );
					break;
				case DType.Long:
				case DType.ULong:
				case DType.Float:
					val.Asm.Add( " pshs d,x" );
					break;
				case DType.Double:
				case DType.LDouble:
					val.Asm.Add( " lbsr _PSHF64" );
					break;
				case DType.Struct:
				case DType.Union:
					// A struct result is represented by the address of _STWK.
					val.Asm.Add( " leax _STWK,pcr" );
					val.Asm.Add( " pshs x" );
					break;
				case DType.Void:
					break;
				default:
					throw new CException( string.Format( CMsg.ExpressionSyntaxError, val.Text ) , ErrorCode.式不正 );
				}
			}
		}
	}
}
