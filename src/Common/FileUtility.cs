/*
 * Reads and writes text files in a chosen code page, and converts between byte images and Motorola
 * S-record or Intel HEX text. Both readers collect bytes in an address-keyed dictionary, so a
 * later record overwrites an earlier one at the same address, and GetBinary then lays the bytes
 * out from the lowest address with zero-filled gaps. Both writers split the image into records of
 * up to 16 data bytes, widen the address form once the address passes 0xFFFF, and finish with the
 * entry address. The overloads without an encoding use Shift JIS.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// ファイル操作のユーティリティクラス
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// テキストファイルを行単位で読み込む
        /// </summary>
        /// <param name="textFile">テキストファイル</param>
        /// <returns>テキスト（改行区切り）</returns>
        public static string[] ReadText(string textFile, Encode.Encoding encode)
        {
            return File.ReadAllLines(textFile, System.Text.Encoding.GetEncoding((int)encode));
        }
        public static string[] ReadText(string textFile)
        {
            return ReadText(textFile, Encode.Encoding.SJIS);
        }

        /// <summary>
        /// テキストファイルに行を書き込む
        /// </summary>
        /// <param name="textfile">生成するファイル</param>
        /// <param name="text">テキスト（改行区切り）</param>
        public static void WriteText(string textFile, string[] text, Encode.Encoding encode)
        {
            File.WriteAllLines(textFile, text, System.Text.Encoding.GetEncoding((int)encode));
        }
        public static void WriteText(string textFile, string[] text)
        {
            WriteText(textFile, text, Encode.Encoding.SJIS);
        }

        /// <summary>
        /// SフォーマットをテキストファイルからByte配列に読み込む
        /// </summary>
        /// <param name="textFile">フルネーム</param>
        /// <param name="start">開始アドレス</param>
        /// <param name="entry">実行開始アドレス</param>
        /// <param name="header">ヘッダー文字列</param>
        /// <returns>Byte配列</returns>
        public static Byte[] ReadMotorolaS(string textFile, ref int start, ref int entry, ref string header, Encode.Encoding encode)
        {
            // Each line must be one S-record: 'S', a type digit, a two-digit hex count of the
            // bytes after it (address, data, checksum), the address, the data and a checksum.
            using (StreamReader sr = new StreamReader(textFile, System.Text.Encoding.GetEncoding((int)encode)))
            {
                Dictionary<int, Byte> bin = new Dictionary<int, byte>();
                // These are declared outside the loop because the entry fallback after it reads
                // the values that the last line left in them.
                int reccnt = 0, addr = 0, sum = 0;
                entry = -1;

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    try
                    {
                        // ヘッダ行は「S」起算
                        if (line.Length < 10 || !line[0].Equals('S'))
                        {
                            throw new System.FormatException("Bad File Format");
                        }
                        // レコードタイプを取得
                        string rectype = line.Substring(0, 2);
                        // レコードの長さを取得
                        reccnt = int.Parse(line.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);

                        switch (rectype)
                        {
                            case "S0": // ヘッダ
                                // The count covers two address bytes and the checksum, so the
                                // header holds reccnt - 3 bytes, starting at column 8 after 'S0',
                                // the count and the four-digit address; the address is left out of
                                // this sum.
                                Byte[] h = new Byte[reccnt - 3];
                                sum = reccnt;
                                for (int i = 0; i < reccnt - 3; i++)
                                {
                                    h[i] = byte.Parse(line.Substring(i * 2 + 8, 2), System.Globalization.NumberStyles.HexNumber);
                                    sum += h[i];
                                }
                                // TrimEnd(null) strips trailing white space from the decoded
                                // header.
                                header = Encode.Bin2Str(h, encode).TrimEnd(null);
                                break;
                            case "S1": // データ
                            case "S2":
                            case "S3":
                                // S1, S2 and S3 carry 2-, 3- and 4-byte addresses, so the data
                                // holds reccnt - sz - 1 bytes and starts after 4 + sz * 2
                                // characters.
                                int sz = (rectype.Equals("S1")) ? 2 : (rectype.Equals("S2")) ? 3 : 4;
                                addr = int.Parse(line.Substring(4, sz * 2), System.Globalization.NumberStyles.HexNumber);
                                // The shifted values are added unmasked, but only the low 8 bits
                                // of sum are compared, and the low byte of each shift is one
                                // address byte; for addr 0x12345 the terms add to 0x12469, whose
                                // low byte 0x69 equals 0x01 + 0x23 + 0x45.
                                sum = reccnt + (addr >> 24) + (addr >> 16) + (addr >> 8) + addr;
                                for (int i = 0; i < reccnt - sz - 1; i++)
                                {
                                    Byte v = byte.Parse(line.Substring(i * 2 + 4 + sz * 2, 2), System.Globalization.NumberStyles.HexNumber);
                                    if (bin.ContainsKey(addr))
                                    {
                                        bin[addr] = v;
                                    }
                                    else
                                    {
                                        bin.Add(addr, v);
                                    }
                                    sum += v;
                                    addr++;
                                }
                                break;
                            case "S7": // エンドレコード
                            case "S8":
                            case "S9":
                                // The end record's width mirrors the data records: S9 has 2
                                // address bytes, S8 has 3 and S7 has 4; its address becomes the
                                // entry.
                                int sz2 = (rectype.Equals("S9")) ? 2 : (rectype.Equals("S8")) ? 3 : 4;
                                entry = int.Parse(line.Substring(4, sz2 * 2), System.Globalization.NumberStyles.HexNumber);
                                sum = reccnt + (entry >> 24) + (entry >> 16) + (entry >> 8) + entry;
                                break;
                            default:
                                throw new System.NotSupportedException("NotSupportedRecord");
                        }

                        // チェックサム
                        sum = (Byte)~sum;
                        // sum now holds the ones' complement of the record's byte total, which
                        // must end the line as two uppercase hex digits; for S9030000FC the total
                        // is 3 and (Byte)~3 is 0xFC.
                        if (!line.EndsWith(sum.ToString("X2")))
                        {
                            throw new System.ArithmeticException("BadCheckSum");
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A line too short for the fields its type and count call for makes
                        // Substring throw, and that is reported as a format error; parse,
                        // record-type and checksum errors pass through unchanged.
                        throw new System.FormatException("BadFileFormat");
                    }
                }

                // Min throws InvalidOperationException when the file holds no data bytes.
                start = bin.Keys.Min();

                // エンドレコードがないとエントリが見つからないので、
                // 途中でエンドレコードが変わっていたら、とりあえずバイナリの開始アドレスを指定しておく
                if (entry == -1)
                {
                    // addr is one past the last byte of the latest data record (0 if there was
                    // none), while reccnt and sum come from the last line read; only when all
                    // three are zero does the entry become start, otherwise it is addr.
                    if (addr == 0 && sum == 0 && reccnt == 0)
                    {
                        entry = start;
                    }
                    else
                    {
                        entry = addr;
                    }
                }

                sr.Close();

                return GetBinary(bin, start);
            }
        }

        public static Byte[] ReadMotorolaS(string textFile, ref int start, ref int entry, ref string header)
        {
            return ReadMotorolaS(textFile, ref start, ref entry, ref header, Encode.Encoding.SJIS);
        }

        /// <summary>
        /// SフォーマットをByte配列からテキストファイルに書き込む
        /// </summary>
        /// <param name="textFile">フルネーム</param>
        /// <param name="binary">Byte配列</param>
        /// <param name="start">開始アドレス</param>
        /// <param name="entry">実行開始アドレス</param>
        /// <param name="header">ヘッダー文字列</param>
        public static void WriteMotorolaS(string textFile, Byte[] binary, int start, int entry, string header, Encode.Encoding encode)
        {
            // Writes one S0 header record, then data records, then a single S7, S8 or S9 record
            // carrying entry, which is the last line of the file.
            using (StreamWriter sw = new StreamWriter(textFile, false, System.Text.Encoding.GetEncoding((int)encode)))
            {
                int segmul = 0;    // アドレスの桁数
                int addr = start;  // 開始アドレス
                int sum = 0;      // チェックサム
                int hexcnt = 0;   // バイナリカウンタ
                int cnt = 0;      // レコード内のデータ数
                string s = "";

                // ヘッダの書き込み
                Byte[] h = Encode.Str2Bin(header, encode);
                // The S0 count is the header length plus two address bytes and the checksum; the
                // address is written as 0000 and so adds nothing to the sum.
                sum = h.Length + 3;
                for (int i = 0; i < h.Length; i++)
                {
                    s += h[i].ToString("X2");
                    sum += h[i];
                }
                s = "S0" + ((Byte)(h.Length + 3)).ToString("X2") + "0000" + s + ((Byte)~sum).ToString("X2");
                sw.WriteLine(s);

                // 最初のアドレス桁を取得
                GetAddrHeader(addr, ref segmul, ref s, ref sum);

                // データレコードの書き込み
                while (hexcnt < binary.Length)
                {
                    // s begins each record with the address digits from GetAddrHeader, and sum
                    // with the address bytes; data bytes are appended until the record closes.
                    s += binary[hexcnt].ToString("X2");
                    sum += binary[hexcnt];
                    hexcnt++;
                    addr++;

                    // A record stays open while it holds fewer than 16 bytes, data remains and the
                    // next address still fits the current width; crossing 0xFFFF or 0xFFFFFF
                    // closes it, so the next record starts with a wider S2 or S3 address.
                    if ((++cnt) <= 15 && hexcnt < binary.Length)
                    {
                        if (segmul == ((addr > 16777215) ? 4 : (addr > 65535) ? 3 : 2))
                        {
                            continue;
                        }
                    }

                    // The count is address bytes plus data bytes plus the checksum, and the type
                    // digit is segmul - 1; sixteen bytes at 0x0000 give count 2 + 16 + 1 = 0x13
                    // and the prefix S1130000.
                    sum += segmul + cnt + 1;
                    s = "S" + (segmul - 1).ToString() + (segmul + cnt + 1).ToString("X2") + s + ((Byte)~sum).ToString("X2");
                    sw.WriteLine(s);

                    cnt = 0;
                    // The next record starts at addr, the address after the last byte written, so
                    // the records stay contiguous.
                    GetAddrHeader(addr, ref segmul, ref s, ref sum);
                }

                // エンドレコードの書き込み
                if (entry > 16777215)
                {
                    // The entry's width chooses S7, S8 or S9 on its own, apart from the data
                    // width, and each sum includes the count, which is the address bytes plus one.
                    s = "S705" + ((uint)entry).ToString("X8");
                    sum = (entry >> 24) + (entry >> 16) + (entry >> 8) + entry + 4 + 1;
                }
                else if (entry > 65535)
                {
                    s = "S804" + ((uint)entry).ToString("X6");
                    sum = (entry >> 16) + (entry >> 8) + entry + 3 + 1;
                }
                else
                {
                    s = "S903" + ((UInt16)entry).ToString("X4");
                    sum = (entry >> 8) + entry + 2 + 1;
                }
                sw.WriteLine(s + ((Byte)~sum).ToString("X2"));

                sw.Flush();
                sw.Close();
            }

        }
        public static void WriteMotorolaS(string textFile, Byte[] binary, int start, int entry, string header)
        {
            WriteMotorolaS(textFile, binary, start, entry, header, Encode.Encoding.SJIS);
        }

        /// <summary>  
        /// アドレスによってセグメント番号を計算する  
        /// </summary>  
        private static void GetAddrHeader(int addr, ref int seg, ref string s, ref int sum)
        {
            // Addresses above 0xFFFFFF take 4 bytes, those above 0xFFFF take 3 and the rest take
            // 2; seg gets that width, s the address in as many hex digit pairs, and sum its bytes,
            // added unmasked as in the reader.
            if (addr > 16777215)
            {
                seg = 4;
                sum = (addr >> 24) + (addr >> 16) + (addr >> 8) + addr;
                s = ((uint)addr).ToString("X8");
            }
            else if (addr > 65535)
            {
                seg = 3;
                sum = (addr >> 16) + (addr >> 8) + addr;
                s = ((uint)addr).ToString("X6");
            }
            else
            {
                seg = 2;
                sum = (addr >> 8) + addr;
                s = ((UInt16)addr).ToString("X4");
            }
        }

        /// <summary>
        /// IntelHexFormatをテキストファイルからByte配列に読み込む
        /// </summary>
        /// <param name="textFile">フルネーム</param>
        /// <param name="start">開始アドレス</param>
        /// <param name="entry">実行開始アドレス</param>
        /// <returns>Byte配列</returns>
        public static Byte[] ReadIntelHex(string textFile, ref int start, ref int entry, Encode.Encoding encode)
        {
            // Each line must be ':', a two-digit count of data bytes, a four-digit address, a
            // two-digit type, the data and a checksum; the type sits at columns 7 and 8.
            using (StreamReader sr = new StreamReader(textFile, System.Text.Encoding.GetEncoding((int)encode)))
            {
                Dictionary<int, Byte> bin = new Dictionary<int, byte>();
                int reccnt = 0, addrhigh = 0, addr = 0, sum = 0;
                entry = -1;

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    try
                    {
                        // ヘッダ行は「:」起算
                        if (line.Length < 11 || !line[0].Equals(':'))
                        {
                            throw new System.FormatException("Bad File Format");
                        }

                        // レコードタイプを取得
                        string rectype = line.Substring(7, 2);

                        // エンドレコードであれば終わり
                        if (rectype.Equals("01"))
                        {
                            // The end record stops reading at once, so its checksum is not checked
                            // and any later lines are ignored.
                            break;
                        }

                        switch (rectype)
                        {
                            case "00": // データレコード
                                // Data bytes land at addrhigh + addr, where addrhigh is the base
                                // set by the latest 02 or 04 record (0 before any); the type is 0,
                                // so it adds nothing to the checksum.
                                reccnt = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                                addr = int.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                                sum = reccnt + (addr >> 8) + addr;
                                for (int i = 0; i < reccnt; i++)
                                {
                                    Byte v = byte.Parse(line.Substring(i * 2 + 9, 2), System.Globalization.NumberStyles.HexNumber);
                                    if (bin.ContainsKey(addrhigh + addr))
                                    {
                                        bin[addrhigh + addr] = v;
                                    }
                                    else
                                    {
                                        bin.Add(addrhigh + addr, v);
                                    }
                                    sum += v;
                                    addr++;
                                }
                                break;
                            case "02": // 拡張セグメントアドレスレコード
                                CheckAddressRecord(line, rectype);
                                // A segment value is multiplied by 16, so 1000 gives a base of
                                // 0x10000; the 4 in the sum is count 2 plus type 2.
                                addrhigh = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
                                addrhigh = addrhigh * 16;
                                sum = 4 + (addrhigh / 16 >> 8) + addrhigh / 16;
                                break;
                            case "03": // スタートセグメントアドレスレコード
                                CheckAddressRecord(line, rectype);
                                // The entry's segment and offset go into locals, so the data base
                                // address (addrhigh) and addr are left as they were.
                                int seg = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
                                int ofs = int.Parse(line.Substring(13, 4), System.Globalization.NumberStyles.HexNumber);
                                // The entry is seg * 16 + ofs, and the 7 in the sum is count 4
                                // plus type 3.
                                entry = seg * 16 + ofs;
                                sum = 7 + (seg >> 8) + seg + (ofs >> 8) + ofs;
                                break;
                            case "04": // 拡張リニアアドレスレコード
                                CheckAddressRecord(line, rectype);
                                addrhigh = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
                                // A linear record supplies the upper 16 bits, so 0002 gives a base
                                // of 0x20000; the 6 is count 2 plus type 4.
                                addrhigh = addrhigh * 65536;
                                sum = 6 + (addrhigh >> 24) + (addrhigh >> 16);
                                break;
                            case "05": // スタートリニアアドレスレコード
                                CheckAddressRecord(line, rectype);
                                int high = int.Parse(line.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
                                int low = int.Parse(line.Substring(13, 4), System.Globalization.NumberStyles.HexNumber);
                                // The 32-bit entry arrives as two 16-bit halves; the 9 is count 4
                                // plus type 5.
                                entry = high * 65536 + low;
                                sum = 9 + (high >> 8) + high + (low >> 8) + low;
                                break;
                            default:
                                throw new System.NotSupportedException("NotSupportedRecord");
                        }

                        // チェックサム
                        sum = (Byte)(~sum + 1);
                        // Intel HEX uses the two's complement of the low byte of the total:
                        // :020000021000EC totals 0x14, and -0x14 as a byte is 0xEC.
                        if (!line.EndsWith(sum.ToString("X2")))
                        {
                            throw new System.ArithmeticException("BadCheckSum");
                        }
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        throw new System.FormatException("BadFileFormat");
                    }
                }

                // As in the S-record reader, a file with no data bytes makes Min throw.
                start = bin.Keys.Min();

                // エンドレコードがないとエントリが見つからないので、
                // 途中でエンドレコードが変わっていたら、とりあえずバイナリの開始アドレスを指定しておく
                if (entry == -1)
                {
                    // The writer marks entry == start with ":0000000000". That record leaves addr
                    // 0, reccnt 0 and sum (Byte)(~0 + 1) = 0, so it lands here and entry becomes
                    // start, as does a last record that holds data. A zero-length record carrying
                    // an address lands in the else branch instead, which returns that address as
                    // the entry.
                    if (reccnt != 0 || addr == 0 && sum == 0)
                    {
                        entry = start;
                    }
                    else
                    {
                        entry = addr;
                    }
                }

                sr.Close();

                return GetBinary(bin, start);
            }
        }

        public static Byte[] ReadIntelHex(string textFile, ref int start, ref int entry)
        {
            return ReadIntelHex(textFile, ref start, ref entry, Encode.Encoding.SJIS);
        }

        private static Byte[] GetBinary(Dictionary<int, Byte> bin, int start)
        {
            // Walks the addresses in ascending order from start and appends a zero for each
            // missing address before every stored byte; bytes at 0x100 and 0x103 with start 0x100
            // give four bytes, the middle two 0x00. The length is the highest address minus start
            // plus one.
            Byte[] b = new Byte[0];
            int index = start;
            foreach (KeyValuePair<int, Byte> kv in bin.OrderBy(x => x.Key))
            {
                for (; index < kv.Key; index++)
                {
                    Array.Resize(ref b, b.Length + 1);
                    b[b.Length - 1] = 0x00;
                }
                Array.Resize(ref b, b.Length + 1);
                b[b.Length - 1] = kv.Value;
                index++;
            }
            return b;
        }

        private static void CheckAddressRecord(string txt, string rtype)
        {
            // Substring(1, 6) is the count and address fields: 02 and 04 records must have count
            // 02 with address 0000, and 03 and 05 records count 04 with address 0000, or the line
            // is a format error.
            if (rtype == "02" || rtype == "04")
            {
                if (!txt.Substring(1, 6).Equals("020000"))
                {
                    throw new System.FormatException("BadFileFormat");
                }
            }
            if (rtype == "03" || rtype == "05")
            {
                if (!txt.Substring(1, 6).Equals("040000"))
                {
                    throw new System.FormatException("BadFileFormat");
                }
            }
        }

        /// <summary>
        /// IntelHexFormatをByte配列からテキストファイルに書き込む
        /// </summary>
        /// <param name="textFile">フルネーム</param>
        /// <param name="binary">Byte配列</param>
        /// <param name="start">開始アドレス</param>
        /// <param name="entry">実行開始アドレス</param>
        public static void WriteIntelHex(string textFile, Byte[] binary, int start, int entry, Encode.Encoding encode)
        {
            using (StreamWriter sw = new StreamWriter(textFile, false, System.Text.Encoding.GetEncoding((int)encode)))
            {
                int addr = start;
                int addrhigh = 0;
                int hexcnt = 0;
                int cnt = 0;
                int sum = (addr >> 8) + addr;

                // s collects the address, type 00 and data digits of the open record; the colon
                // and count are added only when it closes, since the count is not known until
                // then.
                string s = ((UInt16)addr).ToString("X4") + "00";

                while (hexcnt < binary.Length)
                {
                    // addrhigh starts at 0, so a start of 0x10000 or above writes an address
                    // record before the first byte; the record prepared above is then dropped,
                    // because cnt is still 0.
                    if ((addr >> 16) != addrhigh)
                    {
                        if (cnt > 0)
                        {
                            /* 終了カウント */
                            sum += cnt;
                            s = ":" + ((Byte)cnt).ToString("X2") + s + ((Byte)(~sum + 1)).ToString("X2");
                            sw.WriteLine(s);
                        }
                        string x = ":020000";
                        addrhigh = addr >> 16;
                        // Bases below 0x100000 use a 02 segment record whose segment is addrhigh *
                        // 4096, since segment * 16 equals addrhigh * 65536; higher bases use a 04
                        // linear record. For addr 0x20000 the line is :020000022000 with checksum
                        // -(4 + 0x20) = 0xDC.
                        if (addrhigh < 16)
                        {
                            x += "02" + (addrhigh * 4096).ToString("X4");
                            sum = 4 + addrhigh * 16;
                        }
                        else
                        {
                            x += "04" + addrhigh.ToString("X4");
                            sum = 6 + (addrhigh >> 8) + addrhigh;
                        }
                        sw.WriteLine(x + ((Byte)(~sum + 1)).ToString("X2"));
                        s = ((UInt16)addr).ToString("X4") + "00";
                        sum = (addr >> 8) + addr;
                        cnt = 0;
                    }

                    s += binary[hexcnt].ToString("X2");
                    sum += binary[hexcnt];
                    hexcnt++;
                    addr++;

                    // A record closes after 16 bytes or at the last byte of the image.
                    if ((++cnt) > 15 || hexcnt >= binary.Length)
                    {
                        // 終了カウント
                        sum += cnt;
                        s = ":" + ((Byte)cnt).ToString("X2") + s + ((Byte)(~sum + 1)).ToString("X2");
                        sw.WriteLine(s);

                        s = ((UInt16)addr).ToString("X4") + "00";
                        sum = (addr >> 8) + addr;
                        cnt = 0;
                    }
                }

                //
                // Start Linear Address レコード
                //
                // An entry of 0 with another start is written here too (segment 0, offset 0), since
                // the zero-length record below would read back as the start.
                if (entry > 65535 || entry == 0 && start != 0)
                {
                    s = ":040000";
                    // Entries below 0x100000 fit a start segment record with segment (entry >> 16)
                    // * 4096 and offset entry & 0xFFFF, which the reader turns back into seg * 16
                    // + ofs; larger entries go into a start linear record.
                    if (entry < 1048576)
                    {
                        s += "03" + ((UInt16)((entry >> 16) * 4096)).ToString("X4") + ((UInt16)(entry & 65535)).ToString("X4");
                        // The segment's only nonzero byte is (entry >> 16) * 16, and the 7 is
                        // count 4 plus type 3.
                        sum = 7 + (entry >> 16) * 16 + (entry >> 8) + entry;
                    }
                    else
                    {
                        s += "05" + ((uint)entry).ToString("X8");
                        sum = 9 + (entry >> 24) + (entry >> 16) + (entry >> 8) + entry;
                    }
                    sw.WriteLine(s + ((Byte)(~sum + 1)).ToString("X2"));
                }
                else if (start == entry)
                {
                    // 開始アドレスからデータを始めた場合は、アドレスは不要
                    sw.WriteLine(":0000000000");
                }
                else
                {
                    // An entry from 1 to 0xFFFF goes into the address field of a zero-length
                    // data record, which the reader returns as the entry.
                    sum = (entry >> 8) + entry;
                    // For entry 0x1234 this writes :00123400BA, since 0x12 + 0x34 = 0x46 and -0x46
                    // as a byte is 0xBA.
                    s = ":00" + ((UInt16)entry).ToString("X4") + "00" + ((Byte)(~sum + 1)).ToString("X2");
                    sw.WriteLine(s);
                }

                // エンドレコード
                sw.WriteLine(":00000001FF");

                sw.Flush();
                sw.Close();

            }

        }
        public static void WriteIntelHex(string textFile, Byte[] binary, int start, int entry)
        {
            WriteIntelHex(textFile, binary, start, entry, Encode.Encoding.SJIS);
        }
    }
}
