/*
 * Drives CLib from C source to assembly text and checks both the generated lines and the
 * diagnostics. Compile writes the source next to my.h in a fresh temp folder and runs Execute with
 * messages discarded. Ok also demands result 0, while Error demands -2 and checks that the first
 * type -2 entry's FileLine and Line name the same source text. Seq checks expected prefixes in
 * order and lets other lines fall between them. The CLib collection keeps these tests from running
 * in parallel, since one changes CurrentCulture and compiler state outlasts a run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CLibrary;
using Xunit;

namespace MCC.Tests
{
	[Collection("CLib")]
	public class CLibTests
	{
		static string TempDir()
		{
			string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			File.WriteAllLines(Path.Combine(d, "my.h"), new[] { "/* header */", "#define SQR(x) ((x)*(x))", "#define TEN 10" });
			return d;
		}

		static string[] Compile(string src, out int r, out CLib cc, string option = "")
		{
			string d = TempDir(), fn = Path.Combine(d, "t.c");
			File.WriteAllText(fn, src);
			// LibPath is set to the temp folder so that #include "my.h" resolves, and the empty
			// SendMessage drops messages.
			cc = new CLib { LibPath = d, SendMessage = _ => { } };
			r = cc.Execute(File.ReadAllLines(fn), fn, out string[] asm, option);
			return asm;
		}

		static string[] Ok(string src)
		{
			string[] asm = Compile(src, out int r, out CLib cc);
			Assert.True(r == 0, string.Join("\n", cc.ErrorInformation.Select(e => e.Message)));
			return asm;
		}

		// Each expected line must appear, in this order, at the start of an assembly line.
		static void Seq(string[] asm, params string[] lines)
		{
			int i = 0;
			// Matching is greedy: each assembly line can satisfy only the next pending prefix, so
			// one line never counts twice.
			foreach (string s in asm) if (i < lines.Length && s.StartsWith(lines[i])) i++;
			Assert.True(i == lines.Length, "missing: " + (i < lines.Length ? lines[i] : ""));
		}

		static CLib.ErrorInfo Error(string src, string option = "")
		{
			Compile(src, out int r, out CLib cc, option);
			Assert.Equal(-2, r);
			var err = cc.ErrorInformation.First(e => e.Type == -2);
			// FileLine is 1-based in the user's text, while Line indexes SourceText; this ties the
			// two numberings to the same line.
			Assert.Equal(src.Split('\n')[err.FileLine - 1], cc.SourceText[err.Line]);
			return err;
		}

		[Fact]
		public void ExecuteCompilesOneAndSeveralSources()
		{
			Seq(Ok("int main()\n{\n    return 3;\n}\n"), " lbsr main", " lib cint09.asm", "main proc", " ldd #$0003", " puls u,pc", " endp");
			var cc = new CLib { SendMessage = _ => { } };
			int r = cc.Execute(new[] { new[] { "int g = 7;" }, new[] { "extern int g;", "int main() { return g; }" } },
				new[] { "a.c", "b.c" }, out string[] asm);
			Assert.Equal(0, r);
			// g's initial store comes before the per-unit markers, and g is placed relative to
			// _WORK. With the units swapped, the store still comes before main.
			Seq(asm, " ldd #$0007", " std <g+0", "*翻訳単位'a.c'", "*翻訳単位'b.c'", "main proc", " ldd <g+0", "g equ _WORK+");
			cc.Execute(new[] { new[] { "extern int g;", "int main() { return g; }" }, new[] { "int g = 7;" } }, new[] { "a.c", "b.c" }, out asm);
			Seq(asm, " ldd #$0007", " std <g+0", "main proc", " ldd <g+0", "g equ _WORK+");
		}

		[Fact]
		public void GetIncludedSourceWithAndWithoutComments()
		{
			string d = TempDir(), fn = Path.Combine(d, "m.c");
			File.WriteAllLines(fn, new[] { "#include \"my.h\"", "int a = TEN; /* note */" });
			string[] all = new CLib().GetIncludedSource(fn, "", false, true);
			Assert.Contains("/* header */", all);
			Assert.Contains("int a = 10; /* note */", all);
			string[] bare = new CLib().GetIncludedSource(fn, "", true, true);
			Assert.DoesNotContain(bare, s => s.Contains("/*") || s.Contains("note"));
			Assert.Contains(bare, s => s.Trim() == "int a = 10;");
		}

		[Fact]
		public void ReadAndWriteTextInKanjiAndWestern()
		{
			string fn = Path.Combine(TempDir(), "k.c");
			var cc = new CLib();
			cc.WriteText(fn, new[] { "/* 漢字 */" }, true);
			Assert.Equal(new byte[] { 0x8A, 0xBF, 0x8E, 0x9A }, File.ReadAllBytes(fn).Skip(3).Take(4).ToArray());
			Assert.Equal("/* 漢字 */", cc.ReadText(fn, true)[0]);
			cc.WriteText(fn, new[] { "/* café */" }, false);
			Assert.Equal(0xE9, File.ReadAllBytes(fn)[6]);
			Assert.Equal("/* café */", cc.ReadText(fn, false)[0]);
		}

		[Fact]
		public void PreprocessorDefinesConditionsAndIncludes()
		{
			// Trace: SQR(3) is ((3)*(3)) = 9 and ADD(TEN, 2) is 12, giving $0009 and $000C. F() +
			// TEN is 4 + 10 = 14, or $000E. (6 & 3) is 2 and (4 | 1) is 5, so x = 1 is kept.
			Seq(Ok("#include \"my.h\"\n#define ADD(a, b) ((a) + (b))\n#if TEN > 5\nint x = SQR(3);\n#elif 1\nint x = 1;\n#else\nint x = 2;\n#endif\n" +
				"#ifdef NOPE\nint y = 1;\n#else\nint y = ADD(TEN, 2);\n#endif\n#ifndef TEN\n#error no\n#endif\nint main() { return x + y; }\n"),
				" ldd #$0009", " std <x+0", " ldd #$000C", " std <y+0");
			// Sibling includes do not nest; F() takes no arguments.
			Seq(Compile(string.Concat(Enumerable.Repeat("#include \"my.h\"\n", 300)) + "#define F() 4\nint main() { return F() + TEN; }\n", out _, out _),
				" ldd #$000E");
			// & and | in #if; an #elif inside a skipped block stays off.
			Seq(Ok("#if (6 & 3) == 2 && (4 | 1) == 5\nint x = 1;\n#endif\n#if 0\n#if 0\n#elif 1\nint x = 2;\n#endif\n#endif\nint main() { return x; }\n"),
				" ldd #$0001", " std <x+0");
		}

		[Fact]
		public void DeclarationsOfGlobalsArraysPointersStructsEnumsTypedefsAndBitFields()
		{
			string[] asm = Ok("long l = 100000; char s[] = \"hi\"; int a[2][2] = {{1, 2}, {3, 4}}; char *m = s;\n" +
				"typedef struct pt { int x; char c; } PT; PT q = {5, 6}; union u { long l; int w[2]; } uu;\n" +
				"enum e { A, B = 5, C }; struct bits { unsigned f : 1; unsigned g : 3; } bf;\n" +
				"int main() { bf.g = C; return l + s[0] + a[1][0] + *m + q.x + sizeof(PT) + uu.w[1]; }\n");
			// 100000 is $186A0, stored as a high word $0001 and a low word $86A0. C is 6, and g
			// sits three bits wide above the one-bit f. It is set by masking with 241 (11110001),
			// keeping 3 bits of the value and shifting it left once.
			Seq(asm, " ldd #$0001", " ldx #$86A0", " std <l+0", " stx <l+0+2", " leax s+0,pcr", " ldb #$0068", " stb 0,x", " ldb #$0000",
				" stb 2,x", " leax __a+0,pcr", " ldd #$0004", " std 6,x", " leax s+0,pcr", " stx <m+0", " ldd #$0005", " ldb #$0006", " stb 2,x",
				"main proc", " ldd #$0006", " lda #241", " andb #7", " lslb", " leax __a+0+4,pcr", " ldb [m+0,pcr]", " ldx #$0003",
				" leax uu+0+2,pcr");
			// Offsets from l: a run that used doubles before reserves 12 bytes at _WORK for the rest of the process.
			int Off(string name) => int.Parse(asm.First(x => x.StartsWith(name + " equ _WORK+")).Split('+')[1]);
			// Each offset is the previous one plus that variable's size. l takes 4, putting m at
			// 4, and m takes 2, putting s at 6. "hi" with its terminator takes 3, putting __a at
			// 9, and four ints take 8, putting q at 17. PT's int and char take 3, putting uu at
			// 20, and the union's long takes 4, putting bf at 24. One byte of bits puts _SSTACK at
			// 25.
			Assert.Equal(new[] { 4, 6, 9, 17, 20, 24, 25 }, new[] { "m", "s", "__a", "q", "uu", "bf", "_SSTACK" }.Select(n => Off(n) - Off("l")));
			// A bit-field initializer pushes nothing that stays; a union is as big as its largest member.
			string[] bits = Ok("struct b { unsigned f : 3; int i; } g = {5, 7};\nunion u { int i; unsigned f : 3; };\nunion v { unsigned f : 3; int i; };\n" +
				"int main() { return g.i + sizeof(union u) * 10 + sizeof(union v); }\n");
			// f's three bits are cleared with 248 (11111000). Both unions take 2 bytes, so
			// sizeof(union u) * 10 adds $0014 and sizeof(union v) adds $0002.
			Seq(bits, " ldd #$0005", " lda #248", " ldd #$0007", " addd #$0014", " addd #$0002");
			Assert.DoesNotContain(bits, x => x.StartsWith(" pshs d"));
			// An array parameter takes the 2 bytes of a pointer.
			Seq(Ok("int f(int a[3], int b) { return a[1] + b; }\nint main() { int x[3]; return f(x, 1); }\n"), "f proc", " addd 6,u");
		}

		[Fact]
		public void StatementsBranchAsTheCSays()
		{
			string[] asm = Ok("int f(int n)\n{\n    int i, s;\n    s = 0;\n    for (i = 0; i < n; i++) { if (i == 3) continue; if (i > 8) break; s += i; }\n" +
				"    while (s > 100) s--;\n    do { s++; } while (s < 20);\n    switch (s) { case 1: s = 2; break; case 20: s = 3; break; default: s = 4; }\n" +
				"    if (s != 3) goto out;\n    return s;\nout:\n    return 0;\n}\nint main() { return f(4); }\n");
			// _l000000 is the for loop's condition, _l000001 the i++ that continue jumps to, and
			// _l000002 the exit used by break. Switch labels carry the switch's number and the
			// case value.
			Seq(asm, "f proc", "_l000000 equ *", " subd 4,u", " lbge _l000002", " subd #$0003", " lbne _l000003", " lbra _l000001",
				" subd #$0008", " lble _l000004", " lbra _l000002", " addd -2,u", "_l000001 equ *", " addd #$0001", " lbra _l000000",
				"_l000002 equ *", "_l000005 equ *", " subd #$0064", " lble _l000006", " lbra _l000005", "_l000007 equ *", " addd #$0001",
				" lblt _l000007", " cmpd #$0001", " lbeq _sw000010_1", " cmpd #$0014", " lbeq _sw000010_20", " lbra _sw000010_default",
				" ldd #$0002", " lbra _l000011", " ldd #$0003", " lbra _l000011", "_sw000010_default equ *", " ldd #$0004", "_l000011 equ *",
				" subd #$0003", " lbeq _l000012", " lbra _l000013", "_l000012 equ *", " ldd -4,u", "_l000013 equ *", " clra", " endp");
			// -5 is compared as $FFFB, and its label suffix 65531 is the same 16 bits read
			// unsigned.
			Seq(Ok("int f(int n) { switch (n) { case -5: return 1; } return 0; }\nint main() { return f(-5); }\n"), " cmpd #$FFFB", " lbeq _sw000000_65531");
		}

		[Fact]
		public void ExpressionsOfCharIntLongFloatAndDouble()
		{
			string[] asm = Ok("char c = -3; unsigned char uc = 250; int i, *p, *q; long l; float f = 1.5; double d = 2.25;\n" +
				"int main() { i = c + 1; i = q - p; i = i / 2; i = i % 5 << 1; l = l * 2; f = f * 2.0; d = d / 3.0; return i > 3 && l < 10 || !c; }\n");
			// Each operator is expected to call its runtime routine. Int / and % call _DIVS16 and
			// _MODS16, and long * calls _MULS32. Float arithmetic goes through double via _F32TO64
			// and _F64TO32 around _MULF64 and _DIVF64.
			Seq(asm, " ldb #$FFFD", " stb <c+0", " ldd #$7F40", " ldd #$8010", " ldb <c+0", " sex", " subd ,s++", " ldx #2", " lbsr _DIVS16", " ldx #$0002", " lbsr _DIVS16", " lbsr _MODS16",
				" lbsr _MULS32", " lbsr _F32TO64", " ldd #$8000", " lbsr _MULF64", " lbsr _F64TO32", " ldd #$8040", " lbsr _DIVF64");
			// The conditional groups to the right, so 1 picks 10, or $000A.
			Seq(Ok("int main() { return 1 ? 10 : 0 ? 20 : 30; }\n"), " ldd #$000A");
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");	// a comma as decimal separator
			// Under a comma-decimal culture the '.' literals must still parse. 100 + 5 + 15 +
			// sizeof(40000U), which is 2, gives 122, or $007A.
			try { Seq(Ok("int main() { return (int)1e2 + (int)(2.5 * 2.0) + (int)1.5e1 + sizeof(40000U); }\n"), " ldd #$007A"); }
			finally { CultureInfo.CurrentCulture = culture; }
			// *a of an int array reads its first element; a call through a struct member passes the long as an int.
			Seq(Ok("int x[3];\nstruct s { int (*fp)(int); } v;\nlong l;\nint main() { return *x + v.fp(l); }\n"), " ldd <x+0", " jsr ,x");
		}

		[Fact]
		public void FloatAndDoubleAsTruthValues()
		{
			// After the value is tested on the stack, a float pops 4 bytes and a double pops 8.
			Seq(Ok("float f, g; double d;\nint main() { if (f) return 1; return (f && !g) + (g || d); }\n"),
				" tst ,s", " leas 4,s", " lbeq", " ldb ,s", " sex", " leas 4,s", " lbeq", " ldb ,s", " sex", " leas 4,s", " lbne",
				" ldb ,s", " sex", " leas 8,s", " lbeq");
		}

		[Fact]
		public void EscapedDoubleQuoteStaysInTheString()
		{
			// The escaped quote stays a character: a, the quote, b and the terminator give
			// $61,$22,$62,0.
			Seq(Ok("char *s = \"a\\\"b\";\nint main() { return s[1]; }\n"), " fcb $61,$22,$62,0");
			string fn = Path.Combine(TempDir(), "q.c");
			File.WriteAllText(fn, "char *s = \"say \\\"hi\\\"\";\n");
			Assert.Contains("char *s = \"say \\\"hi\\\"\";", new CLib().GetIncludedSource(fn, "", true, true));
		}

		[Fact]
		public void ComparesBranchOnTheFlagsOfASubtraction()
		{
			// u < v + 1 on unsigned ints skips the return on lbhs, the unsigned opposite of <.
			Seq(Ok("unsigned int u, v;\nint main() { if (u < v + 1) return 1; return 0; }\n"),
				" ldd <u+0", " pshs d", " ldd <v+0", " addd #$0001", " pshs d", " ldd 2,s", " subd ,s++", " leas 2,s", " lbhs");
			Seq(Ok("char p, q;\nint main() { if (p == q) return 1; return 0; }\n"),
				" ldb <p+0", " clra", " pshs d", " ldb <q+0", " clra", " pshs d", " ldd 2,s", " subd ,s++", " leas 2,s", " lbne");
			Seq(Ok("int a;\nint main() { return a < -3; }\n"), " ldx #$FFFD");
			// Constant compares: an L suffix keeps a literal signed; unsigned longs past the int range.
			Seq(Ok("int main() { return (70000L > -1) + (40000L > -1) * 2 + (4000000000UL > 3000000000UL) * 4; }\n"), " ldd #$0007");
		}

		[Fact]
		public void SyntaxErrorGivesLineAndMessage()
		{
			var e = Error("int main()\n{\n    int a;\n    a = 1 +;\n    return a;\n}\n");
			Assert.Equal(4, e.FileLine);
			Assert.Equal("式の構文が不正です(;)", e.Message);
			Compile("int main()\n{\n#warning check this\n    int x;\n    x = 3 +;\n    return 0;\n}\n", out int r, out CLib cc);
			Assert.Equal(new[] { 3, 5 }, cc.ErrorInformation.Select(x => x.FileLine));
			Assert.Equal(3, Error("int main()\n{\n#error stop\n    return 0;\n}\n").FileLine);
		}

		[Fact]
		public void UndeclaredNameWithImplicitFunctionsOff()
		{
			const string src = "int main()\n{\n    int a;\n    a = foo(1);\n    return a;\n}\n";
			var e = Error("#pragma implict=false\n" + src);
			Assert.Equal(5, e.FileLine);
			Assert.Equal("'foo'は定義されていません", e.Message);
			Assert.Equal(4, Error(src, "implict=false").FileLine);
			Compile(src, out int r, out CLib cc);
			Assert.Equal(-1, r);
		}

		[Fact]
		public void TypeMismatchIsAnError()
		{
			var e = Error("struct s { int x; } v;\nint main()\n{\n    int *p;\n    p = v;\n    return 0;\n}\n");
			Assert.Equal(5, e.FileLine);
			Assert.Equal("構造体の型が一致しません", e.Message);
			Assert.Equal("'double'から'int *'へはキャストできません", Error("int main()\n{\n    int *p;\n    p = 2.5;\n}\n").Message);
			Assert.Equal("'p'の型が前の宣言と一致しません('int *', 'int')", Error("int *p;\nint p;\n").Message);
		}
	}
}
