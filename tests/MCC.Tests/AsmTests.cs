/*
 * Runs Asm09Lib end to end. It covers assembly with a macro, a conditional and a library file,
 * error and notice reporting, branch-size rewriting, OS-9 module output, source gathering and the
 * expression calculators. TempDir writes sub.asm into a fresh temp folder, and the tests point
 * LibraryPath or a directory argument there. Execute is seen returning 0 with no entries, -1
 * alongside a type -1 entry, and -2 alongside type -2 entries.
 */
using System;
using System.IO;
using System.Linq;
using AsmLibrary;
using Xunit;

namespace MCC.Tests
{
	public class AsmTests
	{
		static string TempDir()
		{
			string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			// sub is called by the main program and unused never is, so the tests can tell kept
			// procedures from dropped ones.
			File.WriteAllLines(Path.Combine(d, "sub.asm"), new[] {
				"* library", "sub     proc", "        lda   #3", "@l      deca", "        bne   @l", "        rts", "        endp",
				"unused  proc", "        nop   ; never called", "        endp" });
			return d;
		}

		static readonly string[] Program = {
			"DEBUG   equ   1",
			"ADDM    macro val",
			"        adda  #&val",
			"        endm",
			"        org   $1000",
			"start   ldd   #$1234",
			"        ldx   #data",
			"        ADDM  2",
			"        if    DEBUG",
			"        incb",
			"        else",
			"        decb",
			"        endif",
			"        bsr   sub",
			"        rts",
			"data    fdb   $5678",
			"        lib   sub.asm",
			"        end   start" };

		[Fact]
		public void ExecuteAssemblesWithLibMacroAndConditional()
		{
			var asm = new Asm09Lib { LibraryPath = TempDir() };
			// Trace: the first twelve expected bytes put data at $100C, as the AssembleList check
			// expects. Its two-byte fdb then puts the library's sub at $100E.
			Assert.Equal(0, asm.Execute(Program, out byte[] bin, true, false));
			Assert.Equal(new byte[] { 0xCC, 0x12, 0x34, 0x8E, 0x10, 0x0C, 0x8B, 0x02, 0x5C, 0x8D, 0x03, 0x39, 0x56, 0x78,
				0x86, 0x03, 0x4A, 0x26, 0xFD, 0x39, 0x12 }, bin);
			Assert.Equal((0x1000, 0x1000), (asm.StartAddress, asm.EntryAddress));
			Assert.Equal(0x100E, asm.LabelInformation["SUB"]);
			Assert.Empty(asm.ErrorInformation);
			Assert.Contains(asm.AssembleList, l => l.Contains("100C  5678") && l.Contains("data"));
			Assert.Equal(-1, asm.Execute(new[] { " ifp1", " lib none.asm", " endif" }, out _, true, false));
			Assert.Contains(asm.ErrorInformation, e => e.Type == -1 && e.Code == 68 && e.Line == 1);
			// OUT's body calls IN with 5, so OUT's own argument 3 never reaches the output.
			Assert.Equal(0, asm.Execute(new[] { "IN macro v", " lda #&v", " endm", "OUT macro v", " IN 5", " endm", " OUT 3" }, out bin, true, false));
			Assert.Equal(new byte[] { 0x86, 0x05 }, bin);
		}

		[Theory]
		[InlineData(" ldx #nowhere", 80, "nowhere")]
		[InlineData(" foo 1", 10, "foo")]
		[InlineData("a nop\na nop", 21, "(a)")]
		[InlineData(" lda #300", 82, "")]
		public void ExecuteReportsErrors(string src, int code, string text)
		{
			var asm = new Asm09Lib();
			Assert.Equal(-2, asm.Execute(src.Split('\n'), out _, true, false));
			// Line is zero-based. Each case puts the faulty line last, so the expected index is
			// the line count minus one, which is 1 for the duplicate label.
			Assert.Contains(asm.ErrorInformation, e => e.Type == -2 && e.Code == code && e.Line == src.Split('\n').Length - 1 && e.Message.Contains(text));
		}

		[Fact]
		public void BranchOptimisation()
		{
			string[] src = { " org $100", " bra far", " rmb 200", "far lbra near", "near rts" };
			var asm = new Asm09Lib();
			Assert.Equal(-2, asm.Execute(src, out _, false, false));
			Assert.Contains(asm.ErrorInformation, e => e.Message == "ショートブランチが届きません" && e.Line == 1);
			Assert.Contains(asm.ErrorInformation, e => e.Type == -1 && e.Line == 3);
			Assert.NotEqual(-2, asm.Execute(src, out byte[] bin, true, false));
			// With replacement on, the first branch becomes three bytes whose offset $00C8 skips
			// the 200 reserved bytes. From byte 203 on, the lbra has shrunk to two bytes with
			// offset 0.
			Assert.Equal(new byte[] { 0x16, 0x00, 0xC8 }, bin.Take(3).ToArray());
			Assert.Equal(new byte[] { 0x20, 0x00, 0x39 }, bin.Skip(203).ToArray());
		}

		[Fact]
		public void ExecuteOs9BuildsModule()
		{
			string[] src = { " mod eom,name,$11,$81,entry,256", "name fcs \"Hi\"", "entry clrb", " os9 $06", " emod", "eom equ *" };
			var asm = new Asm09Lib();
			Assert.Equal(0, asm.ExecuteOs9(src, out byte[] bin, true, false));
			// The size word $0016 equals the module length checked below, and $000D is the offset
			// of name after the 13-byte header. $11 and $81 come from the mod operands.
			Assert.Equal(new byte[] { 0x87, 0xCD, 0x00, 0x16, 0x00, 0x0D, 0x11, 0x81 }, bin.Take(8).ToArray());
			Assert.Equal(0x16, bin.Length);
		}

		[Fact]
		public void IncludedSourceAndSources()
		{
			string dir = TempDir();
			string main = Path.Combine(dir, "main.asm");
			File.WriteAllLines(main, new[] { "* main", " lbsr sub ; call", " lib sub.asm ; library" });
			var asm = new Asm09Lib();
			string[] all = asm.GetIncludedSource(main, dir, false, true, false, false);
			Assert.Contains(all, l => l.StartsWith("unused"));
			Assert.Contains("* library", all);
			string[] used = asm.GetIncludedSource(main, dir, false, true, true, true);
			Assert.DoesNotContain(used, l => l.StartsWith("unused") || l.Contains("*") || l.Contains(";"));
			Assert.Contains(used, l => l.StartsWith("sub"));

			var sources = asm.GetSources(main, dir, true, 1, false);
			Assert.Equal(2, sources.Count);
			Assert.Contains(sources["main.asm"], l => l.Contains("bsr       sub") && !l.Contains("lbsr"));
			Assert.Contains("unused    proc", sources["sub.asm"]);
			File.WriteAllLines(Path.Combine(dir, "both.asm"), new[] { " lib main.asm", " lib sub.asm" });
			// sub.asm is reached twice through both.asm but counted once, which gives three files.
			Assert.Equal(3, asm.GetSources(Path.Combine(dir, "both.asm"), dir, true, 0, false).Count);
		}

		[Fact]
		public void CalcEvaluatesExpressions()
		{
			var asm = new Asm09Lib();
			Assert.Equal(0x1234 + 6, asm.Calc16("$1234+2*3"));
			// Calc16 returns a signed value, so $FFFF reads as -1, while Calc32 carries $FFFF+1
			// past 16 bits.
			Assert.Equal(-1, asm.Calc16("$FFFF"));
			Assert.Equal(7, asm.Calc8("%111"));
			Assert.Equal(0x10000, asm.Calc32("$FFFF+1"));
		}
	}
}
