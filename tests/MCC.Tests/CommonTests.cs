/*
 * Checks the shared Common helpers: Shift JIS and escape handling in Encode, and in FileUtility
 * the text round trip and the Motorola S-record and Intel HEX writers and readers. Each file check
 * writes to a new temp file, reads it back and compares. It then feeds hand-made records that must
 * raise particular exceptions.
 */
using System;
using System.IO;
using Common;
using Xunit;

namespace MCC.Tests
{
	public class CommonTests
	{
		static string Temp(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

		[Fact]
		public void EncodeShiftJisAndEscapes()
		{
			byte[] b = Encode.Str2Bin("漢字A", Encode.Encoding.SJIS);
			Assert.Equal(new byte[] { 0x8A, 0xBF, 0x8E, 0x9A, 0x41 }, b);
			Assert.Equal("漢字A", Encode.Bin2Str(b, Encode.Encoding.SJIS));
			Assert.Equal("字", Encode.Bin2Str(b, 2, 2, Encode.Encoding.SJIS));
			// Offset 4 with length 2 runs past the five-byte array.
			Assert.Throws<IndexOutOfRangeException>(() => Encode.Bin2Str(b, 4, 2, Encode.Encoding.SJIS));
			Assert.Equal("é", Encode.Bin2Str(new byte[] { 0xE9 }, Encode.Encoding.ASCII));
			Assert.Equal("a\\\\b\\n\\t", Encode.Escape("a\\b\n\t"));
			Assert.Equal("a\\b\n\t\0", Encode.UnEscape("a\\\\b\\n\\t\\0"));
			Assert.Equal("\\\t\\\n", Encode.UnEscape(Encode.Escape("\\\t\\\n")));
		}

		[Fact]
		public void TextRoundTripInCodePage()
		{
			string f = Temp(".txt");
			FileUtility.WriteText(f, new[] { "全角", "abc" });
			// Two kanji in UTF-8 plus abc would already fill 9 bytes before any line end. A 9-byte
			// file therefore means each kanji takes two bytes.
			Assert.Equal(9, File.ReadAllBytes(f).Length);
			Assert.Equal(new[] { "全角", "abc" }, FileUtility.ReadText(f));
			FileUtility.WriteText(f, new[] { "café" }, Encode.Encoding.ASCII);
			Assert.Equal(new[] { "café" }, FileUtility.ReadText(f, Encode.Encoding.ASCII));
		}

		[Fact]
		public void MotorolaSRoundTripAndErrors()
		{
			string f = Temp(".mot");
			byte[] data = new byte[20];
			for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 7);
			// Data starts at $FFF8. Its first 8 bytes fit an S1 record with count $0B (2 address,
			// 8 data, 1 checksum), and the other 12 cross $10000 into a 24-bit S2 record.
			FileUtility.WriteMotorolaS(f, data, 0xFFF8, 0x1234, "HDR");
			string[] lines = File.ReadAllLines(f);
			Assert.Equal("S00600004844521B", lines[0]);
			Assert.StartsWith("S10BFFF8", lines[1]);
			Assert.StartsWith("S210010000", lines[2]);
			Assert.Equal("S9031234B6", lines[^1]);
			int start = 0, entry = 0; string header = "";
			Assert.Equal(data, FileUtility.ReadMotorolaS(f, ref start, ref entry, ref header));
			Assert.Equal((0xFFF8, 0x1234, "HDR"), (start, entry, header));

			File.WriteAllLines(f, new[] { "S1051000AABB00" });
			// This record's checksum is wrong. Next, S5 is an unsupported type, and S1051000AA is
			// shorter than its count.
			Assert.Throws<ArithmeticException>(() => FileUtility.ReadMotorolaS(f, ref start, ref entry, ref header));
			File.WriteAllLines(f, new[] { "S5030000FC" });
			Assert.Throws<NotSupportedException>(() => FileUtility.ReadMotorolaS(f, ref start, ref entry, ref header));
			File.WriteAllLines(f, new[] { "S1051000AA" });
			Assert.Throws<FormatException>(() => FileUtility.ReadMotorolaS(f, ref start, ref entry, ref header));
		}

		[Fact]
		public void IntelHexRoundTripAndErrors()
		{
			string f = Temp(".hex");
			byte[] data = new byte[24];
			for (int i = 0; i < data.Length; i++) data[i] = (byte)(255 - i);
			// The first 16 bytes fit below $10000. A type 02 record with segment $1000 then sets
			// base $10000 for the rest. The entry 0x12345 is written as type 03, segment $1000
			// offset $2345.
			FileUtility.WriteIntelHex(f, data, 0xFFF0, 0x12345);
			string[] lines = File.ReadAllLines(f);
			Assert.StartsWith(":10FFF000FFFE", lines[0]);
			Assert.Equal(":020000021000EC", lines[1]);
			Assert.StartsWith(":040000031000234", lines[^2]);
			Assert.Equal(":00000001FF", lines[^1]);
			int start = 0, entry = 0;
			Assert.Equal(data, FileUtility.ReadIntelHex(f, ref start, ref entry));
			Assert.Equal((0xFFF0, 0x12345), (start, entry));

			FileUtility.WriteIntelHex(f, data, 0x2000000, 0x2000010);
			Assert.Equal(":020000040200F8", File.ReadAllLines(f)[0]);
			Assert.Equal(data, FileUtility.ReadIntelHex(f, ref start, ref entry));
			Assert.Equal((0x2000000, 0x2000010), (start, entry));
			File.WriteAllLines(f, new[] { ":04000005000123458E", ":02100000AABB89", ":00000001FF" });
			// A type 05 record sets only the entry, so start comes from the first data address,
			// $1000.
			Assert.Equal(new byte[] { 0xAA, 0xBB }, FileUtility.ReadIntelHex(f, ref start, ref entry));
			Assert.Equal((0x1000, 0x12345), (start, entry));
			File.WriteAllLines(f, new[] { ":040000031000234581", ":02100000AABB89", ":00000001FF" });
			FileUtility.ReadIntelHex(f, ref start, ref entry);
			Assert.Equal((0x1000, 0x12345), (start, entry));

			File.WriteAllLines(f, new[] { ":0210000001020A" });
			// The three cases are a bad checksum, a nonzero address on a type 02 record, and the
			// unsupported type 06.
			Assert.Throws<ArithmeticException>(() => FileUtility.ReadIntelHex(f, ref start, ref entry));
			File.WriteAllLines(f, new[] { ":020001021000EB" });
			Assert.Throws<FormatException>(() => FileUtility.ReadIntelHex(f, ref start, ref entry));
			File.WriteAllLines(f, new[] { ":0000000600FA" });
			Assert.Throws<NotSupportedException>(() => FileUtility.ReadIntelHex(f, ref start, ref entry));
		}
	}
}
