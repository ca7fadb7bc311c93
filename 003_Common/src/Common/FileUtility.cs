using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
namespace Common
{
	public static class FileUtility
	{
		#region Text
		public static string[] ReadText(string textFile, Encode.Encoding encode)
		{
			return File.ReadAllLines(textFile, System.Text.Encoding.GetEncoding((int)encode));
		}
		public static string[] ReadText(string textFile)
		{
			return ReadText(textFile, Encode.Encoding.SJIS);
		}
		public static void WriteText(string textFile, string[] text, Encode.Encoding encode)
		{
			System.IO.File.WriteAllLines(textFile, text, System.Text.Encoding.GetEncoding((int)encode));
		}
		public static void WriteText(string textFile, string[] text)
		{
			WriteText(textFile, text, Encode.Encoding.SJIS);
		}
		#endregion
		#region Motorola S
		/// <summary>
		/// Record length counts address, data and checksum bytes. Later records overwrite earlier
		/// bytes at the same address. A file with no data records makes Min() throw.
		/// </summary>
		public static byte[] ReadMotorolaS(string textFile, ref int start, ref int entry, ref string header, Encode.Encoding encode)
		{   // Read  Motorola S file
			using (StreamReader sr = new StreamReader(textFile, System.Text.Encoding.GetEncoding((int)encode)))
			{   Dictionary<int, byte> bin = new Dictionary<int, byte>();
				int rlength = 0, addr = 0, sum = 0;
				entry = -1;
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					try {
						if (!line[0].Equals('S') || line.Length < 10)
							throw new FormatException("Bad File Format");
						string rtype = line.Substring(0, 2);
						rlength = int.Parse(line.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
						switch (rtype)
						{	case "S0":	//head
								byte[] head = new byte[rlength - 3];
								sum = rlength;
								for (int i = 0; i < rlength - 3; i++)
								{	head[i] = byte.Parse(line.Substring(i * 2 + 8, 2), System.Globalization.NumberStyles.HexNumber);
									sum += head[i];}
								header = Encode.Bin2Str(head, encode).TrimEnd(null);
								break;
							case "S1":	case "S2": case "S3":	//write or set entry
								// Address width in bytes: S1=2, S2=3, S3=4. Data bytes = rlength -
								// width - 1; e.g. "S113" with a 2-byte address holds 16 bytes.
								int seg = rtype.Equals("S1") ? 2 : rtype.Equals("S2") ? 3 : 4;
								addr = int.Parse(line.Substring(4, seg * 2), System.Globalization.NumberStyles.HexNumber);
								sum = rlength + (addr >> 24) + (addr >> 16) + (addr >> 8) + addr;
								for (int i = 0; i < rlength - seg - 1; i++)
								{	byte d = byte.Parse(line.Substring(i * 2 + 4 + seg * 2, 2), System.Globalization.NumberStyles.HexNumber);
									if (bin.ContainsKey(addr)) bin[addr] = d;else bin.Add(addr, d);
									sum += d;
									addr++;}
								break;
							case "S7": case "S8": case "S9":	//end of file
								int s = rtype.Equals("S9") ? 2 : rtype.Equals("S8") ? 3 : 4;
								entry = int.Parse(line.Substring(4, s * 2), System.Globalization.NumberStyles.HexNumber);
								sum = rlength+ (entry>> 24) + (entry>> 16) + (entry>> 8) + entry;
								break;
							default:
								throw new NotSupportedException("NotSupportedRecord");}
						// The checksum is the one's complement of the low byte of the running sum;
						// the byte cast drops the carries.
						sum = (byte)(~sum);
						if (!line.EndsWith(sum.ToString("X2")))
							throw new ArithmeticException("BadCheckSum");
					}
					catch (ArgumentOutOfRangeException) { throw new FormatException("BadFileFormat");}}
				start = bin.Keys.Min();
				// Without an S7/S8/S9 record, the entry falls back to start or to the last data
				// address reached.
				if (entry == -1)
				{	if (addr == 0 && sum == 0 && rlength == 0) entry = start;
					else entry = addr;}
				sr.Close();
				return GetBinary(bin, start);}}
		
		public static byte[] ReadMotorolaS(string textFile, ref int start, ref int entry, ref string header)
		{
			return ReadMotorolaS(textFile, ref start, ref entry, ref header, Encode.Encoding.SJIS);
		}
		public static void WriteMotorolaS(string textFile, byte[] binary, int start, int entry, string header, Encode.Encoding encode)
		{   // Write Motorola S file
			using (StreamWriter sw = new StreamWriter(textFile, false, System.Text.Encoding.GetEncoding((int)encode)))
			{	
				int seg = 0, addr = start;
				int chksum, reclen = 0;
				string b = "";
				byte[] headerbyte = Encode.Str2Bin(header, encode);
				// S0 length = header bytes + 2 address bytes + 1 checksum byte.
				chksum = (byte)headerbyte.Length + 3;
				for (int i = 0; i < headerbyte.Length; i++)
				{	b += headerbyte[i].ToString("X2");
					chksum += headerbyte[i];}
				b = "S0" + ((byte)(headerbyte.Length + 3)).ToString("X2") + "0000" + b + ((byte)(~chksum)).ToString("X2");
				sw.WriteLine(b);
				GetAddrHeader(addr, ref seg, ref b, ref chksum);		//GetS1 header
				for (int i = 0; i < binary.Length; )
				{	b += binary[i].ToString("X2");
					chksum += binary[i];
					i++;
					addr++;
					// A record ends after 16 bytes, at the end of data, or when the address needs
					// a wider S type, so no record spans two address widths.
					if (++reclen > 15 || i >= binary.Length || seg != (addr > 0x00FFFFFF ? 4 : addr > 0xFFFF ? 3 : 2))
					{	chksum += seg + reclen + 1;
						// The type digit is width - 1 (2→S1); the length is width + data + 1, e.g.
						// 16 bytes at 0x1000 gives 0x13.
						b = "S" + (seg - 2 + 1).ToString() + (seg + reclen + 1).ToString("X2") + b + ((byte)(~chksum)).ToString("X2");
						sw.WriteLine(b);
						reclen = 0;
						GetAddrHeader(addr, ref seg, ref b, ref chksum);}}
				// The end record type follows the entry width: S7 for 4 bytes, S8 for 3, S9 for 2.
				if (entry > 0x00FFFFFF)
				{	b = "S705" + ((uint)entry).ToString("X8");
					chksum = (entry >> 24) + (entry >> 16) + (entry >> 8) + entry + 4 + 1;}
				else if (entry > 0xFFFF)
				{	b = "S804" + ((uint)entry).ToString("X6");
					chksum = (entry >> 16) + (entry >> 8) + entry + 3 + 1;}
				else
				{	b = "S903" + ((ushort)entry).ToString("X4");
					chksum = (entry >> 8) + entry + 2 + 1;}
				sw.WriteLine(b + ((byte)(~chksum)).ToString("X2"));
				sw.Flush(); sw.Close();}}
		
		public static void WriteMotorolaS(string textFile, byte[] binary, int start, int entry, string header)
		{
			WriteMotorolaS(textFile, binary, start, entry, header, Encode.Encoding.SJIS);
		}
		
		/// <summary>
		/// Picks the address width for addr and starts both the record text and the checksum with
		/// the address bytes.
		/// </summary>
		private static void GetAddrHeader(int addr, ref int seg, ref string s, ref int sum)
		{	
			if (addr > 0x00FFFFFF)
			{	seg = 4; sum = (addr >> 24) + (addr >> 16) + (addr >> 8) + addr;
				s = ((uint)addr).ToString("X8");}
			else if (addr > 0xFFFF)
			{	seg = 3; sum = (addr >> 16) + (addr >> 8) + addr;
				s = ((uint)addr).ToString("X6");}
			else
			{	seg = 2; sum = (addr >> 8) + addr;
				s = ((ushort)addr).ToString("X4");}		}
		#endregion
		#region Intel Hex
		public static byte[] ReadIntelHex(string textFile, ref int start, ref int entry, Encode.Encoding encode)
		{   
			using (StreamReader sr = new StreamReader(textFile, System.Text.Encoding.GetEncoding((int)encode)))
			{   Dictionary<int, byte> bin = new Dictionary<int, byte>();
				int rlength = 0, addr = 0, addrbase = 0, sum = 0;
				entry = -1;		
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					try {
						if (!line[0].Equals(':') || line.Length < 11)
							throw new FormatException("Bad File Format");
						string rtype = line.Substring(7,2);
						// Type 01 ends reading; any lines after it are ignored.
						if (rtype.Equals("01")) {break;}
						switch (rtype)
						{	case "00":						//Line data
								rlength = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
								addr = int.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
								sum = rlength + (addr >> 8) + addr;
								for (int i = 0; i < rlength; i ++)
								{	byte d = byte.Parse(line.Substring(i*2+9, 2), System.Globalization.NumberStyles.HexNumber);
									if (bin.ContainsKey(addrbase+addr)) bin[addrbase+addr] = d; else bin.Add(addrbase+addr, d);
									sum += d;
									addr++;}
								break;
							case "02":						//Set base address
								CheckSegR(line, rtype);
								// Type 02 gives a segment, so the base is segment*16; e.g. 1000
								// gives 0x10000.
								addrbase = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) << 4;
								sum = 4 + (addrbase >> 12) + (addrbase >> 4);
								break;
							case "03":						//Set start address
								CheckSegR(line, rtype);
								addrbase = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) << 4;
								addr = int.Parse(line.Substring(13, 4), System.Globalization.NumberStyles.HexNumber);
								entry = addrbase + addr;
								sum = 7 + (addrbase >> 12) + (addrbase >> 4) + (addr>>8) + addr;
								break;
							case "04":						//Set base address
								CheckSegR(line, rtype);
								// Type 04 gives the upper 16 bits of the address.
								addrbase = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber) << 16;
								sum = 6 + (addrbase >> 24) + (addrbase >> 16);
								break;
							case "05":						//Set start address
								CheckSegR(line, rtype);
								addrbase = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
								addr = int.Parse(line.Substring(13, 4), System.Globalization.NumberStyles.HexNumber);
								entry = (addrbase << 16) + addr;
								sum = 9 + (addrbase >> 8) + addrbase + (addr>>8) + addr;
								break;
							default:
								throw new NotSupportedException("NotSupportedRecord");}
						// The Intel checksum is the two's complement of the low byte of the sum.
						sum = (byte)(~sum + 1);
						if (!line.EndsWith(sum.ToString("X2")))
							throw new ArithmeticException("BadCheckSum");						
					}
					catch (ArgumentOutOfRangeException) { throw new FormatException("BadFileFormat");}}
				start = bin.Keys.Min();
				if (entry == -1)
				{	if (addr == 0 && sum == 0 && rlength == 0) entry = start;
					else entry = addr;}
				sr.Close();
				return GetBinary(bin, start);}}
			
		public static byte[] ReadIntelHex(string textFile, ref int start, ref int entry)
		{   
			return ReadIntelHex(textFile, ref start, ref entry, Encode.Encoding.SJIS);
		}
		/// <summary>
		/// Fills gaps between addresses with zero bytes, so the result is contiguous from start to
		/// the highest address.
		/// </summary>
		private static byte[] GetBinary(Dictionary<int, byte> bin, int start)
		{
			byte[] bins = new byte[0];
			int nextaddr = start;
			var asbin = bin.OrderBy(x => x.Key);
			foreach (KeyValuePair<int, byte> kp in asbin)
			{	while (nextaddr < kp.Key)
				{	Array.Resize(ref bins, bins.Length + 1);
					bins[bins.Length-1] = 0;
					nextaddr++;}
				Array.Resize(ref bins, bins.Length + 1);
				bins[bins.Length-1] = kp.Value;
				nextaddr++;}
			return bins;}
		/// <summary>
		/// Base records must have length 02 and address 0000; start records must have length 04 and
		/// address 0000.
		/// </summary>
		private static void CheckSegR(string txt, string rtype)
		{
			if ((rtype == "02" || rtype == "04") && !txt.Substring(1, 6).Equals("020000"))
				throw new FormatException("BadFileFormat");
			if ((rtype == "03" || rtype == "05") && !txt.Substring(1, 6).Equals("040000"))
				throw new FormatException("BadFileFormat");
		}		
		
		public static void WriteIntelHex(string textFile, byte[] binary, int start, int entry, Encode.Encoding encode)
		{
			using (StreamWriter sw = new StreamWriter(textFile, false, System.Text.Encoding.GetEncoding((int)encode)))
			{
				int addr = start;
				int addrbase = 0;
				int pos = 0;
				int bb = 0;
				int sum = (addr >> 8) + addr;
				string s = ((ushort)addr).ToString("X4") + "00";
				while (pos < binary.Length)
				{	if (addr >> 16 != addrbase)
					{	if (bb > 0)									//Line data
						{	sum += bb;
							s = ":" + ((byte)bb).ToString("X2") + s + ((byte)(~sum + 1)).ToString("X2");
							sw.WriteLine(s);}
						string hs = ":020000";						//BaseAddress
						addrbase = addr >> 16;
						// Below 1MB, a type 02 segment is written; e.g. 0x12345 gives base 1,
						// written as segment 1000.
						if (addrbase < 16) 
						{	//rtype 02
							hs += "02" + ((ushort)(addrbase*0x1000)).ToString("X4");
							sum = 4 + addrbase * 16;
							}
						else 
						{	//rtype 04
							hs += "04" + addrbase.ToString("X4");
							sum = 6 + (addrbase>>8) + addrbase;}
						sw.WriteLine(hs + ((byte)(~sum + 1)).ToString("X2"));		
						s = ((ushort)addr).ToString("X4") + "00";		//Line Head
						sum = (addr >> 8) + addr;
						bb = 0;}
					s += binary[pos].ToString("X2");
					sum += binary[pos];
					pos++;
					addr++;
					// Lines hold at most 16 bytes; the last line may be shorter.
					if (((++bb) > 15 || pos >= binary.Length))		//Line data
					{	sum += bb;
						s = ":" + ((byte)bb).ToString("X2") + s + ((byte)(~sum + 1)).ToString("X2");
						sw.WriteLine(s);
						s = ((ushort)addr).ToString("X4") + "00";	//Line Head
						sum = (addr >> 8) + addr;
						bb = 0;}}
				// Entries above 0xFFFF use a type 03 segment:offset record below 1MB, and type 05
				// above it.
				if (entry > 0xFFFF)									//Entry Address
				{	s = ":040000";
					if (entry < 1048576)
					{	s += "03" + ((ushort)((entry >> 16)*0x1000)).ToString("X4") + ((ushort)(entry & 0xFFFF)).ToString("X4");
						sum = 7 + ((entry >> 16) * 16) + (entry >> 8) + entry;}
					else
					{	s += "05" + ((uint)entry).ToString("X8");
						sum = 9 + (entry >> 24) + (entry >> 16) + (entry >> 8) + entry;}
					sw.WriteLine(s + ((byte)(~sum + 1)).ToString("X2"));
					}
				else
				{	if (start == entry) sw.WriteLine(":0000000000");
					else
					{	sum = (entry >> 8) + entry;
						s = ":00" + ((ushort)entry).ToString("X4") +"00" + ((byte)(~sum + 1)).ToString("X2");
						sw.WriteLine(s);} }
				sw.WriteLine(":00000001FF");
				sw.Flush();
				sw.Close();}}
		
		public static void WriteIntelHex(string textFile, byte[] binary, int start, int entry)
		{
			WriteIntelHex(textFile, binary, start, entry, Encode.Encoding.SJIS);
		}
		#endregion
	}
}
