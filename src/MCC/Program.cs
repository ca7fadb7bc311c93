/*
 * Runs the compiler from the command line. Options come from the DefaultOptions application
 * setting and then from the arguments, CLib compiles the listed C files into assembly text, and
 * Asm09Lib assembles that text into a binary. Switches live in static fields that GetParameters
 * sets and Main reads afterwards. Each stage prints its errors before a result of -2 ends the run,
 * and the .asm, S-record and .bin files are written only when asked for.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using CLibrary;
using AsmLibrary;
using Common;
using System.Linq;
namespace MCC
{
	class Program
	{
		/// <summary>
		/// A bare /O, /B or /A sets its flag so Main derives the name from the first input, while
		/// /Oname sets the name and clears the flag; IsJ, IsR and IsL start true and are cleared by
		/// /-J, /-REMOVE and /-L.
		/// </summary>
		static bool IsO = false;
		static bool IsB = false;
		static bool IsA = false;
		static bool IsJ = true;
		static bool IsR = true;
		static bool IsM = false;
		static bool IsL = true;
		/// <summary>
		/// Warnings with a level below this are hidden: 0 shows all, and 99 from /-W hides any
		/// lower level.
		/// </summary>
		static int wlvl = 3;
		static string path = "";
		static string outFile = "";
		static string binFile = "";
		static string asmFile = "";
		static string[] asmtext;
		static string[] lib;
		static List<string> inFile = new List<string>();
		static Dictionary<string, int> Defines = new Dictionary<string, int>();
		
		static string[][] ctext;
		static string options = "";
		
		static int Main(string[] args)
		{
			try
			{	CLib cc = new CLib();
				SetDefaultOptions(cc);
				// Defaults are parsed first, so the arguments change flags and names afterwards;
				// CLib gets the default options through cc.Option and the argument options through
				// Execute.
				options = GetParameters(args, true);
				if (inFile.Count == 0)
				{	Console.WriteLine("使い方: MCC [オプション] ファイル名.c ...");
					Console.WriteLine("  /O[名前]  Sフォーマットを出力    /B[名前]  バイナリを出力    /A[名前]  アセンブラを出力");
					Console.WriteLine("  /D名前=値 マクロ定義    /Sアドレス 開始アドレス    /W[n] 警告レベル(1～5)    /-W 警告なし");
					Console.WriteLine("  /M 削除した関数を表示    /F floatを許可    /-OPT 最適化なし    /-REMOVE 未使用関数を残す");
					Console.WriteLine("  /-I 暗黙の関数宣言なし    /-J 漢字処理なし    /-L ブランチ最適化なし");
					return 0;}
				path = Path.GetDirectoryName(Path.GetFullPath(inFile[0]));
				string name = Path.Combine(path, Path.GetFileNameWithoutExtension(inFile[0]));
				cc.LibPath = path;
				cc.Defines = Defines;
				cc.IsKanji = IsJ;
				cc.EnableCallBack = true;
				cc.SendMessage = SendMessage;
				ctext = inFile.Select(f => cc.ReadText(f, IsJ)).ToArray();
				int res = cc.Execute(ctext, inFile.Select(f => GetFilename(Path.GetFullPath(f))).ToArray(), out asmtext, options);
				ErrorList(cc);
				// Errors are listed before the -2 check, so they are shown even when compiling
				// fails.
				if (res == -2) return 1;
				if (IsA) asmFile = name + ".asm";
				if (!asmFile.Equals("")) cc.WriteText(asmFile, asmtext, IsJ);
				Asm09Lib asm = new Asm09Lib();
				asm.EnableCallBack = true;
				asm.SendMessage = SendMessage;
				lib = asm.GetIncludedSource(asmtext, path, true, IsJ, false, IsR);
				byte[] bin;
				int ares = asm.Execute(lib, out bin, IsL, false, true, IsJ);
				AssembleList(asm);
				if (ares == -2) return 1;
				if (IsO) outFile = name + ".mot";
				if (!outFile.Equals("")) FileUtility.WriteMotorolaS(outFile, bin, asm.StartAddress, asm.EntryAddress, Path.GetFileNameWithoutExtension(outFile), IsJ ? Encode.Encoding.SJIS : Encode.Encoding.ASCII);
				if (IsB) binFile = name + ".bin";
				if (!binFile.Equals("")) File.WriteAllBytes(binFile, asm.BinaryCode);
				return 0;}
			catch (Exception e)
			{	Console.WriteLine(e.Message);
				return 1;}
		}
		static void SetDefaultOptions(CLib cc)
		{
			options = ConfigurationManager.AppSettings["DefaultOptions"];
			if (!string.IsNullOrEmpty(options)){
				// The setting is upper-cased and split on spaces, and a file name in it is a
				// syntax error, because IsSetFile is false.
				string[] opts = options.ToUpper().Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries);
				cc.Option = GetParameters(opts,false);}
		}
		static string GetParameters(string[] args, bool IsSetFile)
		{
			string cclibopt = "";
			// Exact switches are matched first; other forms fall to the prefix tests, where an
			// optional colon after the letter is skipped, so /Ofoo and /O:foo both name foo.
			// Library options build up as comma-ended pairs such as start=32768,.
			foreach (string opt in args)
				{switch (opt.ToUpper())
					{case "/O" : IsO = true; continue;
					 case "/B" : IsB = true; continue;
					 case "/A" : IsA = true; continue;
					 case "/M" : IsM = true; continue;
					 case "/W" : wlvl = 0; continue;
					 case "/-W": wlvl = 99; continue;
					 case "/-J": IsJ = false; continue;
					 case "/-L": IsL = false; continue;
					 case "/-REMOVE": cclibopt += "remove=false,"; IsR = false; continue;
					 case "/-OPT": cclibopt += "optimize=false,"; continue;
					 case "/-I": cclibopt += "implict=false,"; continue;
					 case "/F": cclibopt += "float=true,"; continue;}
				 // A later switch wins: /Ofoo after /O clears IsO, while /O after /Ofoo sets it
				 // again and Main then replaces the name.
				 if (opt.ToUpper().StartsWith("/O"))
					{outFile = opt.Substring(opt[2].Equals(':')?3:2); IsO = false;}
				else if (opt.ToUpper().StartsWith("/B"))
					{binFile = opt.Substring(opt[2].Equals(':')?3:2); IsB = false;}
				else if (opt.ToUpper().StartsWith("/A"))
					{asmFile = opt.Substring(opt[2].Equals(':')?3:2); IsA = false;}
				else if (opt.ToUpper().StartsWith("/D"))
					{AddDefine(opt.Substring(opt[2].Equals(':')?3:2));}
				else if (opt.ToUpper().StartsWith("/S"))
					{cclibopt += "start=" + GetAddress(opt.Substring(opt[2].Equals(':')?3:2)) + ",";}
				else if (opt.ToUpper().StartsWith("/W"))
					{string wl = opt.Substring(opt[2].Equals(':')?3:2); if (wl.Equals("")) wlvl = 0;
					 else if (!(int.TryParse(wl, out wlvl) && wlvl >= 1) || wlvl > 5) 
						throw new Exception(string.Format("警告レベルの指定が誤っています。({0})", wl));}
				else {if (IsSetFile) inFile.Add(opt); else throw new Exception("コマンドの構文が誤っています。");}}
			return cclibopt;
		}
		static void AddDefine(string def)
		{
			string[] mac = def.Split(new char[]{'='}, StringSplitOptions.None);
			int val;
			if (mac.Length != 2 || !int.TryParse(mac[1],out val)) throw new Exception("コマンドの構文が誤っています。");
			// The first definition of a name is kept, so one from DefaultOptions is not replaced
			// by a /D argument.
			if (!Defines.ContainsKey(mac[0])) Defines.Add(mac[0], val);
		}
		
		static string GetFilename(string fn)
		{
			string dir = System.IO.Path.GetDirectoryName(fn);
			char dirsep = System.IO.Path.AltDirectorySeparatorChar;
			return dir + dirsep.ToString() + System.IO.Path.GetFileName(fn);
		}
		
		static int GetAddress(string adrs)
		{
			int addr = 0;
			try{
				if (adrs.StartsWith("$")) adrs = adrs.Substring(1);
				else if (adrs.ToUpper().StartsWith("&H") || adrs.ToUpper().StartsWith("0X")) adrs = adrs.Substring(2);
				// Convert.ToUInt16 limits the address to 0 through 0xFFFF; $8000, &H8000 and
				// 0x8000 all give 32768, and any parse or range failure becomes the address error.
				addr = Convert.ToUInt16(adrs, 16);} 
			catch {throw new Exception(string.Format("アドレスの指定が誤っています。({0})", adrs));}
			return addr;
		}
		
		static void ErrorList(CLib cc)
		{
			int preidx = -1;
			string prevfile = "";
			bool reassemble = false;
			// Sorting by line lets each source line print once above its messages; link errors are
			// held back for the LINK: list after this loop.
			foreach (CLib.ErrorInfo ei in cc.ErrorInformation.OrderBy(e => e.Line).ToArray())
			{	if (ei.Code == CLib.ErrorCode.リンク不正) 
					{reassemble = true; continue;}
				if (ei.Type == -1 && ei.Level < wlvl)
					continue;
				if (!ei.FileName.Equals(prevfile))
				{	Console.WriteLine();
					Console.WriteLine(ei.FileName);
					prevfile = ei.FileName;}
				if (ei.Line != preidx)
					Console.WriteLine(ei.FileLine.ToString("d6") + " " + cc.SourceText[ei.Line]);
				Console.WriteLine(string.Format("***{0}{1}  {2}", ei.Type == -2 ? "E" : "W", (int)ei.Code, ei.Message));
				preidx = ei.Line;}
			if (reassemble) Console.WriteLine("");
			foreach (CLib.ErrorInfo ei in cc.ErrorInformation)
			{	if (ei.Code != CLib.ErrorCode.リンク不正) 
					continue;
				if (ei.Type == -1 && ei.Level < wlvl)
					continue;
				Console.WriteLine(string.Format("LINK:{0}{1}  {2}", ei.Type == -2 ? "E" : "W", (int)ei.Code, ei.Message));}
		}
		static void AssembleList(Asm09Lib asm)
		{
			int line = 0;
			foreach (string s in asm.AssembleList)
			{	if (int.TryParse(s.Substring(0,5), out line))
				{	bool wrote = false;
					foreach (Asm09Lib.ErrorInfo ei in asm.ErrorInformation)
					{	if (ei.Line != line - 1) continue;
						if (ei.Type == -2)
						{	if (!wrote) {Console.WriteLine("  " + s); wrote = true;}
							Console.WriteLine(string.Format("***E{0}  {1}", ei.Code, ei.Message));}
						else if (ei.Type == -1)
						{	if (!wrote) {Console.WriteLine("  " + s); wrote = true;}
							Console.WriteLine(string.Format("***W{0}  {1}", ei.Code, ei.Message));}}}}
			foreach (Asm09Lib.ErrorInfo ei in asm.ErrorInformation)
				if (ei.Line == -1 && ei.Type == -2)
					Console.WriteLine(string.Format("***E{0}  {1}", ei.Code, ei.Message));
		}
		static void SendMessage(string text)
		{	if (!IsM && text.Contains("removed")) return;
			Console.WriteLine(text);}
	}
}
