/*
 * Compiles C source in-process with CLib, pulls in the runtime library sources that lie in the
 * test output folder, and assembles the result with Asm09Lib. Each test writes source that uses
 * many operators and conversions, so that the compiler calls the helper routines for them. It then
 * checks that every expected routine name ends up as a defined label.
 */
using System;
using System.Linq;
using AsmLibrary;
using CLibrary;
using Xunit;

namespace MCC.Tests
{
	/// <summary>
	/// Tests in the same xUnit collection run one after another, never in parallel with each other.
	/// </summary>
	[Collection("CLib")]
	public class RuntimeTests
	{
		// Compiles like the program does and assembles with the runtime files beside it; returns the labels.
		static string[] Labels(string src)
		{
			// Compiler messages are thrown away. Only the return code and the produced assembly
			// lines matter here.
			var cc = new CLib { SendMessage = _ => { } };
			Assert.Equal(0, cc.Execute(src.Split('\n'), "rt.c", out string[] asm));
			var a = new Asm09Lib();
			string[] lib = a.GetIncludedSource(asm, AppContext.BaseDirectory, true, true, false, true);
			// Neither the assemble result nor any recorded error may be -2, or the run fails
			// before labels are read.
			Assert.NotEqual(-2, a.Execute(lib, out byte[] bin, true, false, true, true));
			Assert.DoesNotContain(a.ErrorInformation, e => e.Type == -2);
			return a.LabelInformation.Keys.ToArray();
		}

		[Fact]
		public void IntegerRoutinesAreDefined()
		{
			string[] labels = Labels("struct S { int x; char c; } s1, s2; long _stmr; int i, j, r[20]; unsigned u, v; long l, m, q[20]; unsigned long ul, um;\n" +
				"int main(int argc, char **argv) { s2 = s1; r[0] = -i; r[1] = i * j; r[2] = i / j; r[3] = i % j; r[4] = u / v; r[5] = u % v;\n" +
				"r[6] = i << j; r[7] = i >> j; r[8] = u << j; r[9] = u >> j; r[10] = (i == j) + (i != j) + (i > j) + (i < j) + (i >= j) + (i <= j);\n" +
				"r[11] = (u > v) + (u < v) + (u >= v) + (u <= v); q[0] = i; if (l) q[1] = l + m; q[2] = l & m; q[3] = l | m; q[4] = l ^ m;\n" +
				"q[5] = l * m; q[6] = l / m; q[7] = l % m; q[8] = ul / um; q[9] = ul % um; q[10] = -l; q[11] = l << i; q[12] = l >> i;\n" +
				"q[13] = ul << i; q[14] = ul >> i; r[12] = (l == m) + (l != m) + (l > m) + (l < m) + (l >= m) + (l <= m);\n" +
				"r[13] = (ul > um) + (ul < um) + (ul >= um) + (ul <= um); return argc; }");
			// Except leaves the expected names that are not defined as labels. Asserting it is
			// empty makes a failure list exactly the missing routines.
			Assert.Empty("_NEGD _MULS16 _DIVU16 _MODU16 _DIVS16 _MODS16 _SLS16 _SLU16 _SRS16 _SRU16 _BEQ16 _BNE16 _BGT16 _BLT16 _BGE16 _BLE16 _BHI16 _BLO16 _BHS16 _BLS16 _SEX32 _TST32 _ADDS32 _AND32 _OR32 _EOR32 _MULS32 _DIVU32 _MODU32 _DIVS32 _MODS32 _NEGD32 _SLS32 _SLU32 _SRS32 _SRU32 _BEQ32 _BNE32 _BGT32 _BLT32 _BGE32 _BLE32 _BHI32 _BLO32 _BHS32 _BLS32 _TRNX2Y _GETPRM _RTIMER"
				.Split(' ').Except(labels));
		}

		[Fact]
		public void FloatRoutinesAreDefined()
		{
			string[] labels = Labels("float f, g; double d, e; long l; unsigned long ul; int r[20];\n" +
				"double half(double x) { return x / 2.0; }\n" +
				"int main() { f = f + g; f = f - g; f = f * g; f = f / g; d = d + e; d = d - e; d = d * e; d = half(d - e * e);\n" +
				"r[0] = (f == g) + (f != g) + (f < g) + (f <= g) + (f > g) + (f >= g); r[1] = (d == e) + (d != e) + (d < e) + (d <= e) + (d > e) + (d >= e);\n" +
				"f = -f; f++; f--; d++; d--; f = l; f = ul; d = l; d = ul; l = f; l = d; d = f; f = d; return (int)f; }");
			// As above, each name here must come from the float and double operations and the
			// conversions in the source at 159.
			Assert.Empty("_ADDF32 _SUBF32 _MULF32 _DIVF32 _ADDF64 _SUBF64 _MULF64 _DIVF64 _BEQF32 _BNEF32 _BLTF32 _BLEF32 _BGTF32 _BGEF32 _BEQF64 _BNEF64 _BLTF64 _BLEF64 _BGTF64 _BGEF64 _NEGF _INCF32 _DECF32 _INCF64 _DECF64 _L2F32 _UL2F32 _L2F64 _UL2F64 _F322L _F642L _F32TO64 _F64TO32 _PSHF64 _PULF64"
				.Split(' ').Except(labels));
		}
	}
}
