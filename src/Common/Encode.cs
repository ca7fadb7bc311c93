/*
 * Converts strings to and from bytes in a chosen code page, and escapes control characters as
 * backslash sequences for display. Each method casts an Encoding member to int for
 * System.Text.Encoding.GetEncoding, so the members are code page numbers; the non-Unicode pages
 * resolve only after the module initializer has registered the code pages provider. Escape and
 * UnEscape share the esc table, and UnEscape undoes Escape's steps in the opposite order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Common
{
	public static class Encode
	{
		public enum Encoding {
			SJIS = 932,
			UTF16 = 1200,
			UTF16BE = 1201,
			ASCII = 1252,
			JMAC = 10001,
			UTF32 = 12000,
			UTF32BE = 12001,
			EBCDIC = 20290,
			JIS = 50220,
			KANA = 50221,
			KANASISO = 50222,
			EUC = 51932,
			UTF7 = 65000,
			UTF8 = 65001}
		// Shift JIS などのコードページを使えるようにする
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void RegisterCodePages()
		{
			// The ModuleInitializer attribute makes the runtime call this once when the module
			// loads, so no caller has to register the provider first.
			System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}
		public static byte[] Str2Bin(string s, Encoding encode)
		{
			return System.Text.Encoding.GetEncoding((int)encode).GetBytes(s);
		}
		public static string Bin2Str(byte[] bin, int start, int length, Encoding encode)
		{
			if (start < 0 || start + length > bin.Length)
				throw new IndexOutOfRangeException();
			byte[] workbin = new byte[length];
			Array.Copy(bin, start, workbin, 0, length);
			return System.Text.Encoding.GetEncoding((int)encode).GetString(workbin);
		}
		public static string Bin2Str(byte[] bin, Encoding encode)
		{
			return Bin2Str(bin, 0, bin.Length, encode);
		}
		public static string Escape(string s)
		{
			// Doubling backslashes first keeps an existing backslash-t from being read back as a
			// tab; a tab becomes backslash-t, while backslash-t becomes two backslashes and t.
			s = s.Replace("\\","\\\\");
			foreach (KeyValuePair<string, string> item in esc)
			{	StringBuilder work = new StringBuilder();
				for (int idx = 0; idx < s.Length; idx++)
				{	if (s.Substring(idx).StartsWith(item.Key, StringComparison.Ordinal)) {work.Append(item.Value);}
					else work.Append(s[idx]);}
				s = work.ToString();}
			return s;
		}
		/// <summary>
		/// A match preceded by an odd run of backslashes is the second half of a doubled backslash
		/// and is left alone. idx++ skips the second character of the two-character escape.
		/// </summary>
		public static string UnEscape(string s)
		{	
			foreach (KeyValuePair<string, string> item in esc)
			{	StringBuilder work = new StringBuilder();
				for (int idx=0; idx < s.Length; idx++)
				{	if (s.Substring(idx).StartsWith(item.Value) && (idx - s.Substring(0, idx).TrimEnd('\\').Length) % 2 == 0) 
						{work.Append(item.Key); idx++;}
					else work.Append(s[idx]);}
				s = work.ToString();}
			return s.Replace("\\\\","\\");
		}
		static Dictionary<string, string> esc = new Dictionary<string, string>()
		{	{"\0","\\0"}, {"\r","\\r"}, {"\n","\\n"}, {"\t","\\t"}, 
			{"\b","\\b"}, {"\f","\\f"}, {"\v","\\v"}, {"\a","\\a"}
		};
	}
}
