/*
 * Builds a small C program in a temporary folder of its own, then runs the built MCC.dll there
 * through the dotnet host. Each test checks what the program gives back for a set of command-line
 * switches: the exit code, the console output, and the files it writes (assembly listing,
 * S-records, binary). One test runs a private copy of the program so that it can edit the config
 * file without touching the shared build output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MCC.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// main returns add(2, 3) only when the preprocessor sees X == 1, so which branch was
		/// compiled shows in the generated assembly.
		/// </summary>
		const string Prog = "int add(int a, int b) { return a + b; }\nint main()\n{\n#if X == 1\n    return add(2, 3);\n#else\n    return 0;\n#endif\n}\n";

		// Runs the built program the way its users do, in a folder of its own; returns exit code and output.
		static (int, string) Run(string dir, params string[] args)
		{
			// UTF-8 decoding lets the Japanese messages compare exactly. Output is read to the end
			// before WaitForExit, so a full pipe cannot block the child.
			var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MCC.dll"));
			foreach (string a in args) psi.ArgumentList.Add(a);
			using var p = Process.Start(psi);
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return (p.ExitCode, output);
		}

		static string Dir(string source = Prog)
		{
			// A GUID in "N" form gives a fresh folder on every call, so tests never see each
			// other's outputs. The folders are left in place.
			string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			File.WriteAllText(Path.Combine(d, "prog.c"), source);
			return d;
		}

		[Fact]
		public void CompilesAssemblesAndWritesOutputs()
		{
			string d = Dir();
			// The load of 3 exists only in the X == 1 branch, so the assertion at 42 holds only if
			// that branch survives both /D switches.
			var (rc, output) = Run(d, "prog.c", "/A", "/B", "/DX=1", "/DX=2", "/S$2000");
			Assert.Equal(0, rc);
			string[] asm = File.ReadAllLines(Path.Combine(d, "prog.asm"));
			Assert.Contains(" org $2000", asm);
			Assert.Contains(asm, l => l.StartsWith(" ldd #$0003"));
			string[] mot = File.ReadAllLines(Path.Combine(d, "prog.mot"));
			Assert.StartsWith("S1", mot[1]);
			Assert.Equal("S9032000DC", mot[^1]);
			byte[] bin = File.ReadAllBytes(Path.Combine(d, "prog.bin"));
			// In an S1 record the data starts at index 8, after "S1", two count digits and four
			// address digits. So the first data byte must equal the first byte of the binary.
			Assert.Equal(Convert.ToByte(mot[1].Substring(8, 2), 16), bin[0]);
			Assert.Contains("compiling", output);
		}

		[Fact]
		public void OutputNamesFollowTheSwitchForm()
		{
			string d = Dir();
			// The output name may follow a colon, as in /O:x.s, or come right after the letter, as
			// in /Ay.txt.
			Assert.Equal(0, Run(d, "prog.c", "/O:x.s", "/Ay.txt").Item1);
			Assert.True(File.Exists(Path.Combine(d, "x.s")) && File.Exists(Path.Combine(d, "y.txt")));
			Assert.False(File.Exists(Path.Combine(d, "prog.mot")));
		}

		[Theory]
		[InlineData("/W6", "警告レベルの指定が誤っています。(6)")]
		[InlineData("/S$12345", "アドレスの指定が誤っています。(12345)")]
		[InlineData("/DX", "コマンドの構文が誤っています。")]
		public void BadOptionsAreRejected(string option, string message)
		{
			// Each case gets a new folder, so no output from an earlier case is left behind.
			var (rc, output) = Run(Dir(), "prog.c", option);
			Assert.NotEqual(0, rc);
			Assert.Contains(message, output);
		}

		[Fact]
		public void ErrorsAndWarningsAreListed()
		{
			string d = Dir("int main()\n{\n    int a;\n    a = 1 +;\n}\n");
			var (rc, output) = Run(d, "prog.c");
			Assert.NotEqual(0, rc);
			// The listing prints the six-digit source line number and then the error line below
			// it. Carriage returns are removed so the match holds with Windows line endings.
			Assert.Contains("000004     a = 1 +;\n***E80  式の構文が不正です(;)", output.Replace("\r", ""));
			Assert.False(File.Exists(Path.Combine(d, "prog.mot")));
			d = Dir("int main()\n{\n    return foo();\n}\nint foo() { return 1; }\n");
			// The call to foo comes before foo is defined. That gives no message by default, a W54
			// warning under /W1, no warning with /-W, and an E50 error with a failing exit under
			// /-I.
			Assert.DoesNotContain("foo", Run(d, "prog.c").Item2);
			Assert.Contains("***W54", Run(d, "prog.c", "/W1").Item2);
			Assert.DoesNotContain("***W54", Run(d, "prog.c", "/W1", "/-W").Item2);
			(rc, output) = Run(d, "prog.c", "/-I");
			Assert.Contains("***E50", output);
			Assert.NotEqual(0, rc);
		}

		[Fact]
		public void NoInputGivesUsageAndMissingInputFails()
		{
			Assert.StartsWith("使い方: MCC", Run(Dir()).Item2);
			Assert.NotEqual(0, Run(Dir(), "none.c").Item1);
		}

		[Fact]
		public void DefaultOptionsComeFromTheConfigFile()
		{
			// The program files are copied to a private bin folder, skipping test assemblies, so
			// the config edit affects only this run.
			string d = Dir(), exe = Path.Combine(d, "bin");
			Directory.CreateDirectory(exe);
			foreach (string f in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !Path.GetFileName(f).Contains("Test")))
				File.Copy(f, Path.Combine(exe, Path.GetFileName(f)));
			string config = Path.Combine(exe, "MCC.dll.config");
			Assert.Contains("value=\"/O\"", File.ReadAllText(config));
			// With prog.c also in the config options the run fails with the syntax message. Once
			// it is removed at 110, the same start info succeeds and the config's /B writes
			// prog.bin.
			File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"/O\"", "value=\"/B /DX=1 prog.c\""));
			var psi = new ProcessStartInfo("dotnet", new[] { Path.Combine(exe, "MCC.dll"), "prog.c" }) { WorkingDirectory = d, RedirectStandardOutput = true };
			using var p = Process.Start(psi);
			Assert.Contains("コマンドの構文が誤っています。", p.StandardOutput.ReadToEnd());
			p.WaitForExit();
			Assert.NotEqual(0, p.ExitCode);
			File.WriteAllText(config, File.ReadAllText(config).Replace(" prog.c\"", "\""));
			using var q = Process.Start(psi);
			q.WaitForExit();
			Assert.Equal(0, q.ExitCode);
			Assert.True(File.Exists(Path.Combine(d, "prog.bin")));
		}
	}
}
