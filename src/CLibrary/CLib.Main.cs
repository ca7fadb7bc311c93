/*
 * Converts C source into assembler text. LineAnalysis cuts one source line into typed tokens, and
 * block-comment depth and #asm mode carry over from one call to the next. SetLocation tags each
 * token with the name of the top-level declaration that owns it and returns a map from each name
 * to its token positions. DelUnusedFunc walks that map from main, and from names found in the
 * initial values of root-level variables and function pointers, then rebuilds the token list
 * without the declarations it never reached. Execute runs preprocessing, the option string,
 * lexical analysis, parsing, linking, optional optimization and code output in that order. It
 * stops with an empty result at the first of the checked stages that returns ERROR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Policy;

namespace CLibrary{
    public partial class CLib{
        #region メインルーチン
        /// <summary>
        /// 文字列をトークンリストに変換します。
        /// </summary>
        /// <param name="text">文字列</param>
        /// <param name="line">行番号</param>
        TokenList LineAnalysis(string text, int line) {
            // Scans text left to right with p as the cursor. Each branch below takes one token,
            // appends it with the given line number, and then either continues scanning or breaks
            // to end the line. The order of the checks matters: ifdef and ifndef come before if,
            // comments before the '/' operator, floats before plain integers, and "..." before
            // '.'. Every exit falls through to the Eol token at the end, so an empty line yields
            // just that one token.
            TokenList list;
            // p is the scan position, m is the start of a comment opened on this line, and n is
            // the numeric value given to char and integer literal tokens.
            int p, m, n;
            string buff;
            char c;

            list = new TokenList();
            p = 0;
            while (p < text.Length) {
                if (IsComment) { //ブロックコメントの最中か
                    while (p < text.Length) {
                        if (p < text.Length - 1 && text.Substring(p, 2).Equals("/*")) {
                            comment++;
                            p += 2;
                        } else if (p < text.Length - 1 && text.Substring(p, 2).Equals("*/")) {
                            if (--comment <= 0) {
                                break;
                            }
                            p += 2;
                        } else {
                            p++;
                        }
                    }
                    if (p == text.Length) { //行末に達した場合はループを抜ける
                        // The whole line is still comment text, and IsComment stays set so that
                        // the next line also starts in this branch.
                        list.Add(text, Type.Comment, line);
                        break;
                    }
                    list.Add(text.Substring(0, p + 2), Type.Comment, line);
                    p += 2;
                    IsComment = false;
                    continue;
                }
                // In #asm mode each whole line goes out unchanged as one Asm token. A #endasm line
                // is emitted as the token "#endasm" and clears the mode.
                if (IsAsm) { //#asm文の最中か
                    if (IsPreprocess("endasm", text)) { //#asmの終わり
                        list.Add("#endasm", Type.Asm, line);
                        IsAsm = false;
                        break;
                    }
                    list.Add(text, Type.Asm, line);
                    break;
                }
                // A line that is just '#' apart from surrounding spaces becomes a single Comment
                // token.
                if (text.Trim().Equals("#")) {
                    list.Add("#", Type.Comment, line);
                    break;
                }
                // A run of spaces and tabs becomes one Blank token, so a tab and two spaces before
                // an identifier give a single Blank of three characters.
                if (text[p].Equals(' ') || text[p].Equals('\t')) {
                    buff = "";
                    while (p < text.Length && (text[p].Equals(' ') || text[p].Equals('\t'))) {
                        buff += text[p++];
                    }
                    list.Add(buff, Type.Blank, line);
                    continue;
                }
                // Directives with operands emit a token for the directive name and move p just
                // past the keyword. IndexOf finds the keyword, so spaces between '#' and the name
                // are allowed, and the operands are then scanned as ordinary tokens. For "#
                // include <a.h>" at p 0, IndexOf gives 2 and p becomes 9.
                if (IsPreprocess("include", text.Substring(p))) { //#include文
                    list.Add("#include", Type.Include, line);
                    p = text.Substring(p).IndexOf("include") + 7 + p;	//#後に空白を認める
                    continue;
                }
                // #asm is tested against the whole line and ends the scan at once, so nothing
                // after it on this line is tokenized and the following lines go to the IsAsm
                // branch.
                if (IsPreprocess("asm", text)) { //#asm文
                    IsAsm = true;
                    list.Add("#asm", Type.Asm, line);
                    break; //ループ処理をしない。
                }
                if(IsPreprocess("pragma", text.Substring(p))) { //#pragma文
                    list.Add("#pragma", Type.Pragma, line);
                    p = text.Substring(p).IndexOf("pragma") + 6 + p;
                    continue;
                }
                // For #error and #warning the token text is everything after the keyword,
                // including leading spaces, and the line ends there.
                if(IsPreprocess("error", text.Substring(p))) { //#error文
                    list.Add(text.Substring(text.IndexOf("error")+5), Type.Error, line);
                    break;
                }
                if(IsPreprocess("warning", text.Substring(p))) { //#warning文
                    list.Add(text.Substring(text.IndexOf("warning")+7), Type.Warning, line);
                    break;
                }
                if(IsPreprocess("line", text.Substring(p))) { //#line文
                    list.Add("#line", Type.Line, line);
                    p = text.Substring(p).IndexOf("line") + 4 + p;
                    continue;
                }
                if(IsPreprocess("define", text.Substring(p))) { //#define文
                    list.Add("#define", Type.Define, line);
                    p = text.Substring(p).IndexOf("define") + 6 + p;
                    continue;
                }
                if(IsPreprocess("undef", text.Substring(p))) { //#undef文
                    list.Add("#undef", Type.Define, line);
                    p = text.Substring(p).IndexOf("undef") + 5 + p;
                    continue;
                }
                // ifdef and ifndef must be tested before if, since IsPreprocess only checks that
                // the name starts with the given word, and "#ifdef" would also match "if".
                if(IsPreprocess("ifdef", text.Substring(p))) { //#ifdef文
                    list.Add("#ifdef", Type.If, line);
                    p = text.Substring(p).IndexOf("ifdef") + 5 + p;
                    continue;
                }
                if(IsPreprocess("ifndef", text.Substring(p))) { //#ifndef文
                    list.Add("#ifndef", Type.If, line);
                    p = text.Substring(p).IndexOf("ifndef") + 6 + p;
                    continue;
                }
                if(IsPreprocess("if", text.Substring(p))) { //#if文
                    list.Add("#if", Type.If, line);
                    p = text.Substring(p).IndexOf("if") + 2 + p;
                    continue;
                }
                if (IsPreprocess("elif", text.Substring(p))) { //#elif文
                    list.Add("#elif", Type.If, line);
                    p = text.Substring(p).IndexOf("elif") + 4 + p;
                    continue;
                }
                // #else and #endif are tested on the whole line and end it, so text after them is
                // not tokenized.
                if (IsPreprocess("else", text)) { //#else文
                    list.Add("#else", Type.If, line);
                    break;
                }
                if (IsPreprocess("endif", text)) { //#endif文
                    list.Add("#endif", Type.If, line);
                    break;
                }
                // Each predefined name becomes an Identifier token of 8 characters, and p skips
                // past it. Leading blanks were already taken by the Blank branch, so p is at the
                // name itself.
                if (text.Substring(p).Trim().StartsWith("__FILE__")) {
                    list.Add("__FILE__", Type.Identifier, line);
                    p = text.Substring(p).IndexOf("__FILE__") + 8 + p;
                    continue;
                }
                if (text.Substring(p).Trim().StartsWith("__TIME__")) {
                    list.Add("__TIME__", Type.Identifier, line);
                    p = text.Substring(p).IndexOf("__TIME__") + 8 + p;
                    continue;
                }
                if (text.Substring(p).Trim().StartsWith("__DATE__")) {
                    list.Add("__DATE__", Type.Identifier, line);
                    p = text.Substring(p).IndexOf("__DATE__") + 8 + p;
                    continue;
                }
                if (text.Substring(p).Trim().StartsWith("__LINE__")) {
                    list.Add("__LINE__", Type.Identifier, line);
                    p = text.Substring(p).IndexOf("__LINE__") + 8 + p;
                    continue;
                }
                if (text.Substring(p).Trim().StartsWith("__STDC__")) {
                    list.Add("__STDC__", Type.Identifier, line);
                    p = text.Substring(p).IndexOf("__STDC__") + 8 + p;
                    continue;
                }
                if (p < text.Length - 1 && text.Substring(p, 2).Equals("/*")) { //ブロックコメント
                    m = p;
                    p += 2;
                    comment++;
                    while (p < text.Length && comment > 0) {
                        if (p < text.Length - 1 && text.Substring(p, 2).Equals("/*")) {
                            comment++;
                            p += 2;
                        } else if (p < text.Length - 1 && text.Substring(p, 2).Equals("*/")) {
                            if (--comment <= 0) {
                                break;
                            }
                            p += 2;
                        } else {
                            p++;
                        }
                    }
                    if (p == text.Length) { //行末に達した場合はループを抜ける
                        list.Add(text.Substring(m), Type.Comment, line);
                        IsComment = true;
                        break;
                    }
                    list.Add(text.Substring(m, p - m + 2), Type.Comment, line);
                    p += 2;
                    continue;
                }
                // A line comment takes the rest of the line and ends the scan.
                if (p < text.Length - 1 && text.Substring(p, 2).Equals("//")) { //行コメント
                    list.Add(text.Substring(p), Type.Comment, line);
                    break;
                }
                c = text[p];
                // The quotes are not kept in the token text, and p ends just past the closing
                // quote or at the end of the line.
                if (Regex.IsMatch(c.ToString(), @"[""]")) { //文字列
                    buff = "";
                    // Escape pairs are copied as backslash plus the next character, so an escaped
                    // quote does not end the string. UnEscape then resolves them, and an escaped
                    // double quote is reduced to '"' here. A string with no closing quote takes the
                    // rest of the line.
                    while (p++ < text.Length - 1) {
                        if (text[p].Equals('\\') && p < text.Length - 2) {
                            buff += "\\" + text[p + 1];
                            p++;
                        } else if (text[p].Equals('"')) {
                            p++;
                            break;
                        } else {
                            buff += text[p];
                        }
                    }
                    buff = Common.Encode.UnEscape(buff).Replace("\\\"", "\"");
                    list.Add(buff, Type.String, line);
                    continue;
                }
                // A character literal is read like a string. Its value then comes from its bytes,
                // encoded as Shift JIS when IsKanji is set and ASCII otherwise.
                if (Regex.IsMatch(c.ToString(), @"[\']")) { //文字
                    buff = "";
                    n = 0; //ASCIIコード
                    DType type = DType.Char;
                    while (p++ < text.Length - 1) {
                        if (text[p].Equals('\\') && p < text.Length - 2) {
                            buff += "\\" + text[p + 1];
                            p++;
                        } else if (text[p].Equals('\'')) {
                            p++;
                            break;
                        } else {
                            buff += text[p];
                        }
                    }
                    buff = Common.Encode.UnEscape(buff).Replace("\\'", "'");
                    byte[] b = Common.Encode.Str2Bin(buff, IsKanji ? Common.Encode.Encoding.SJIS : Common.Encode.Encoding.ASCII);	//日本語対応
                    // One byte gives a Char of that value. Two or more bytes use the first two as
                    // a big-endian value cast to short, giving an Int that can be negative: bytes
                    // 0x82 0xA0 give 33440, which becomes -32096. An empty literal keeps n at 0
                    // and the type Char.
                    if (b.Length == 1) {
                        n = b[0];
                        type = DType.Char;
                    } else if (b.Length >= 2) {
                        n = (short)(b[0] * 256 + b[1]);
                        type = DType.Int;
                    }
                    list.Add(buff, Type.Char, type, n, line);

                    continue;
                }
                Match mt;
                // Hex digits are matched in either case and converted as a 64-bit value before the
                // cast to int, and the token text keeps the "0x" prefix. For 0xFFFF, n is 65535
                // and GetIntType gives UInt.
                if ((mt = Regex.Match(text.Substring(p), @"^0x[0-9a-f]+", RegexOptions.IgnoreCase)).Success) { //整数(0x**)
                    p += mt.Value.Length;
                    n = (int)Convert.ToInt64(mt.Value.Substring(2), 16);
                    list.Add(mt.Value, Type.Val, GetIntType(n), n, line, "");
                    ULSuffix(text, ref p, ref list);
                    continue;
                }
                // A leading 0 followed by at least one octal digit is octal, so "017" gives 15. A
                // lone "0" does not match here and is read by the decimal branch.
                if ((mt = Regex.Match(text.Substring(p), @"^0[0-7]+")).Success) { //整数(0**)
                    p += mt.Value.Length;
                    n = (int)Convert.ToInt64(mt.Value, 8);
                    list.Add(mt.Value, Type.Val, GetIntType(n), n, line, "");
                    ULSuffix(text, ref p, ref list);

                    continue;
                }
                // Literals with an exponent are tried first, since the plain forms below would
                // stop at the 'e': "1.5e3" gives 1500. Without a suffix the type is Float when
                // AsFloat is set and Double otherwise.
                if ((mt = Regex.Match(text.Substring(p), @"^([0-9]*\.[0-9]+|[0-9]+\.?)[Ee][-|+]?[0-9]+")).Success) { //浮動小数点型
                    p += mt.Value.Length;
                    // Parsing with the invariant culture keeps '.' as the decimal point whatever
                    // the system locale is.
                    list.Add(mt.Value, Type.Val, AsFloat ? DType.Float : DType.Double, double.Parse(mt.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture), line, "");
                    FLSuffix(text, ref p, ref list);
                    continue;
                }
                // The first pattern needs digits after the point, as in ".5", and the second needs
                // digits before it, as in "5." or "2.25". Both must come before the integer
                // branch, which would take only the digits before the point.
                if ((mt = Regex.Match(text.Substring(p), @"^[0-9]*\.[0-9]+")).Success 
                    || (mt = Regex.Match(text.Substring(p), @"^[0-9]+\.[0-9]*")).Success) { //浮動小数点型
                    p += mt.Value.Length;
                    list.Add(mt.Value, Type.Val, AsFloat ? DType.Float : DType.Double, double.Parse(mt.Value, System.Globalization.CultureInfo.InvariantCulture), line, "");
                    FLSuffix(text, ref p, ref list);
                    continue;
                }
                // Decimal integers are parsed as long and cast to int. "40000" gets UInt from
                // GetIntType because it passes 32767 but not 65535, and "70000" gets Long.
                if ((mt = Regex.Match(text.Substring(p), @"^[0-9][0-9]*")).Success) { //整数(**)
                    p += mt.Value.Length;
                    n = (int)long.Parse(mt.Value);
                    list.Add(mt.Value, Type.Val, GetIntType(n), n, line, "");
                    ULSuffix(text, ref p, ref list);
                    continue;
                }
                // Identifiers and keywords share this pattern. The predefined names such as
                // __LINE__ were already taken above.
                if ((mt = Regex.Match(text.Substring(p), @"^[_a-z][_a-z0-9]*", RegexOptions.IgnoreCase)).Success) {
                    p += mt.Value.Length;
                    list.Add(mt.Value, Type.Identifier, line);
                    continue;
                }
                c = text[p];
                // A '/' reaches this point only when it does not start a comment, since both
                // comment forms were tested first. The longest operator wins: "++" and "--" are
                // IncDec, "+=" and similar forms are Assign, "->" is StructRef, and a single
                // character stays Arithmetic.
                if (Regex.IsMatch(c.ToString(), @"[+\-*/%]")) { //算術演算子
                    Type type = Type.Arithmetic;
                    switch (text[p++]) {
                        case '+':
                            if (p < text.Length && text[p].Equals('+')) {
                                type = Type.IncDec;
                                buff = text[p - 1].ToString() + text[p++];
                            } else if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '-':
                            if (p < text.Length && text[p].Equals('-')) {
                                type = Type.IncDec;
                                buff = text[p - 1].ToString() + text[p++];
                            } else if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else if (p < text.Length && text[p].Equals('>')) {
                                type = Type.StructRef;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '*':
                            if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '/':
                            if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '%':
                            if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        default:
                            buff = text[p - 1].ToString();
                            break;
                    }
                    list.Add(buff, type, line);
                    continue;
                }
                // A '=' followed by another '=' becomes the Compare token "=="; otherwise it is a
                // plain Assign.
                if (Regex.IsMatch(c.ToString(), @"[=]")) { //代入演算子
                    Type type = Type.Assign;
                    buff = text[p++].ToString();
                    if (p < text.Length && text[p].Equals('=')) {
                        type = Type.Compare;
                        buff += text[p++];
                    }
                    list.Add(buff, type, line);
                    continue;
                }
                // Two-character "&&" and "||" stay Logical, "&=", "|=" and "^=" are Assign, and
                // "!=" is Compare. Single '&', '|', '!', '^' and '~' are Logical tokens.
                if (Regex.IsMatch(c.ToString(), @"[&|!^~]")) { //論理演算子
                    Type type = Type.Logical;
                    switch (text[p++]) {
                        case '&':
                            if (p < text.Length && text[p].Equals('&')) {
                                type = Type.Logical;
                                buff = text[p - 1].ToString() + text[p++];
                            } else if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '|':
                            if (p < text.Length && text[p].Equals('|')) {
                                type = Type.Logical;
                                buff = text[p - 1].ToString() + text[p++];
                            } else if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '!':
                            if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Compare;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '^':
                            if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Assign;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '~':
                            type = Type.Logical;
                            buff = text[p - 1].ToString();
                            break;
                        default:
                            buff = text[p - 1].ToString();
                            break;
                    }
                    list.Add(buff, type, line);
                    continue;
                }
                // Shifts are checked before comparisons so that "<<" is not read as two '<', and a
                // following '=' makes "<<=" or ">>=" an Assign. After '<', both '=' and '>' form
                // two-character Compare tokens ("<=" and "<>"), while after '>' only '=' does.
                if (Regex.IsMatch(c.ToString(), @"[<>]")) { //比較演算子・移動演算
                    Type type = Type.Compare;
                    switch (text[p++]) {
                        case '<':
                            if (p < text.Length && text[p].Equals('<')) {
                                type = Type.Shift;
                                buff = text[p - 1].ToString() + text[p++];
                                if (p < text.Length && text[p].Equals('=')) {
                                    type = Type.Assign;
                                    buff = buff + text[p++];
                                }
                            } else if (p < text.Length && Regex.IsMatch(text[p].ToString(), "[=>]")) {
                                type = Type.Compare;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        case '>':
                            if (p < text.Length && text[p].Equals('>')) {
                                type = Type.Shift;
                                buff = text[p - 1].ToString() + text[p++];
                                if (p < text.Length && text[p].Equals('=')) {
                                    type = Type.Assign;
                                    buff = buff + text[p++];
                                }
                            } else if (p < text.Length && text[p].Equals('=')) {
                                type = Type.Compare;
                                buff = text[p - 1].ToString() + text[p++];
                            } else {
                                buff = text[p - 1].ToString();
                            }
                            break;
                        default:
                            buff = text[p - 1].ToString();
                            break;
                    }
                    list.Add(buff, type, line);
                    continue;
                }
                // The three-dot token must be matched before the single '.' Period below.
                if ((mt = Regex.Match(text.Substring(p), @"^\.\.\.")).Success) {
                    p += mt.Value.Length;
                    list.Add(mt.Value, Type.Omit, line);
                    continue;
                }
                // Each punctuation character becomes its own one-character token, except "##",
                // which is kept together as one Sharp token for token pasting.
                if (Regex.IsMatch(c.ToString(), @"[{}()\[\],:;\.#?]")) {
                    Type type = Type.Comma;
                    switch (text[p]) {
                        case '{': type = Type.LCurl; break;
                        case '}': type = Type.RCurl; break;
                        case '(': type = Type.LParen; break;
                        case ')': type = Type.RParen; break;
                        case '[': type = Type.LBracket; break;
                        case ']': type = Type.RBracket; break;
                        case ',': type = Type.Comma; break;
                        case ':': type = Type.Colon; break;
                        case ';': type = Type.SemiColon; break;
                        case '.': type = Type.Period; break;
                        case '#':
                            type = Type.Sharp;
                            if (p < text.Length - 1) {
                                if (text[p + 1].Equals('#')) {
                                    list.Add("##", type, line);	//トークン結合
                                    p += 2;
                                    continue;
                                }
                            }
                            break;
                        case '?': type = Type.Question; break;
                    }
                    list.Add(text[p++].ToString(), type, line);
                    continue;
                }
                // Any character not matched above becomes a one-character Other token, so every
                // pass of the loop moves p forward.
                list.Add(text[p++].ToString(), Type.Other, line);
            }
            // Every line ends with an Eol token. Its text is a backslash and 'n', because the
            // verbatim string keeps both characters.
            list.Add(@"\n", Type.Eol, line);

            return list;
        }
        /// <summary>
        /// プリプロセス指令の解析
        /// </summary>
        bool IsPreprocess(string s, string text) {
            // Trims the text, then checks for a leading '#' followed, after any spaces, by a name
            // that starts with s. It is a prefix test, so "#ifdef X" also matches s "if", which is
            // why LineAnalysis tests ifdef and ifndef before if.
            text = text.Trim();
            if (text.Length > 0 && text[0] == '#' && text.Substring(1).Trim().StartsWith(s)) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 即値からデータタイプを得る
        /// </summary>
        DType GetIntType(int val) {
            // Int covers -32768 to 32767, UInt covers values up to 65535, and anything beyond
            // either bound is Long. For example, 32768 gives UInt and -40000 gives Long.
            DType type = DType.Int;
            if (val > short.MaxValue) {
                type = DType.UInt;
            }
            if (val > ushort.MaxValue || val < short.MinValue) {
                type = DType.Long;
            }
            if (val > int.MaxValue) {
                type = DType.ULong;
            }
            return type;
        }
        /// <summary>
        /// サフィックス'UL'を加味した
        /// </summary>
        void ULSuffix(string text, ref int p, ref TokenList list) {
            // Reads the U and L letters after an integer in either case and order, taking each
            // letter at most once: "5ul" consumes "ul", but "5LL" consumes only one L. The result
            // is applied to the last token in the list, which must be the literal just added. For
            // example, 40000L goes from UInt to Long, and 70000U goes from Long to ULong.
            string num = "";
            while (Regex.IsMatch(text.Substring(p), @"^[ULul]") && !num.ToUpper().Contains(text[p].ToString().ToUpper())) {
                num += text[p++].ToString();
            }
            // With U, Int or UInt gives UInt and Long or ULong gives ULong.
            if (num.ToUpper().Contains("U")) {
                list[list.Count() - 1].DataType = list[list.Count() - 1].DataType == DType.Int || list[list.Count() - 1].DataType == DType.UInt ? DType.UInt : DType.ULong;
            }
            // L is applied after U. Without U it gives Long, after U it gives ULong. So 5UL
            // goes Int to UInt to ULong.
            if (num.ToUpper().Contains("L") && list[list.Count() - 1].DataType != DType.ULong) {
                list[list.Count() - 1].DataType = !num.ToUpper().Contains("U") ? DType.Long : DType.ULong;
            }
            list[list.Count() - 1].Text += num;
        }
        /// <summary>
        /// サフィックス'FL'を加味した
        /// </summary>
        void FLSuffix(string text, ref int p, ref TokenList list) {
            // Takes at most one F or L after a float literal. F makes the token Float and L makes
            // it Double, overriding the AsFloat default, and the letter is appended to the token
            // text. With AsFloat off, "1.5f" becomes a Float token with the text "1.5f".
            if (Regex.IsMatch(text.Substring(p), @"^[FLfl]")) {
                list[list.Count() - 1].Text += text[p].ToString();
                list[list.Count() - 1].DataType = text[p].ToString().ToUpper().Equals("F") ? DType.Float : DType.Double;
                p++;
            }
        }
        /// <summary>
        /// トークンの位置情報を設定する
        /// </summary>
        Dictionary<string, List<int>> SetLocation() {
            // Walks the token list once, from position 0 to the Null token, and tags tokens with
            // the name of the declaration that owns them. Returns a map from each name to the
            // positions of its tokens. These positions index List as it stands now, so
            // DelUnusedFunc needs this map before List is rebuilt.
            Dictionary<string, List<int>> list;
            int num;        //ソースファイルの番号
            int p;

            list = new Dictionary<string, List<int>>();
            num = 0;


            // The tables are reset and a scope pushed before the walk, and again whenever the
            // tokens move to a different source unit, so each unit is read with freshly reset
            // tables.
            ClearTables();
            PushTables();
            List.Pos = 0;
            while (!List.IsToken(Type.Null)) { //終端に達するまで繰り返す
                if (Text[List.Line].Unit != num) {
                    ClearTables();
                    PushTables();
                    num = Text[List.Line].Unit;
                }
                // Asm blocks and stray semicolons are skipped and not tagged here.
                if (List.IsToken(Type.Asm)) {
                    List.MoveNext();
                    continue;
                }
                if (List.IsToken(Type.SemiColon)) {
                    List.MoveNext();
                    continue;
                }

                // p keeps the start of the declaration so it can be read again and tagged after
                // Declare has moved the position.
                p = List.Pos;
                string name = Declare(ref List);

                // When Declare returns an empty name, no location is recorded and the loop starts
                // over from wherever Declare left the position.
                if (name.Equals("")) {
                    continue;
                }

                // For a name missing from the root table, the declaration is read again from p
                // through DeclareFunc, followed by one IdTable.Pop.
                if (!IdTable.Root().ContainsKey(name)) { //静的なテーブルに含まれない
                    //ローカルで宣言されている場合がある
                    List.Pos = p;
                    DeclareFunc(ref List);
                    IdTable.Pop();
                }

                //位置情報の設定
                if (!list.ContainsKey(name)) {
                    list.Add(name, new List<int>());
                }
                // Every token from the declaration start up to and including the one under the
                // cursor gets the name.
                for (int q = p; q <= List.Pos; q++) {
                    List[q].Location = name;
                }

                // From here, tokens are tagged and their positions recorded until a '}' brings the
                // brace count to zero or below, the source unit changes, or the list ends. The
                // closing '}' is included and then skipped. For "{ {} }" the count goes 1, 2, 1, 0
                // and stops at the last brace.
                int bracket = 0;
                while (!List.IsToken(Type.Null) && Text[List.Line].Unit == num) {//終端に達するまで繰り返す
                    List.Current().Location = name;
                    list[name].Add(List.Pos);

                    if (List.IsToken(Type.LCurl)) {
                        bracket++;
                    }
                    if (List.IsToken(Type.RCurl) && --bracket <= 0) {
                        List.MoveNext();
                        break;
                    }
                    List.MoveNext();
                }

            }
            return list;
        }
        /// <summary>
        /// 未使用の関数削除
        /// </summary>
        void DelUnusedFunc(Dictionary<string, List<int>> ft) {
            // Keeps only the declarations reachable from main. ft is the map from SetLocation and
            // must hold an entry for "main", since GetUsedFunction reads ft[funcname] directly.
            // Tokens with an empty location are always copied.
            List<string> used = new List<string>();
            TokenList temp = new TokenList();
            // Pos is reset so that the rebuild below starts at the first token.
            List.Pos = 0;

            GetUsedFunction("main", ft, ref used);

            //プログラム（中間言語表現）にプリセットされた関数が含まれているか
            var ppfunc = IdTable.Root().Values.Where(id => id.Type == Type.Var || id.Type == Type.FuncPtr).ToList();
            foreach (var item in ppfunc) {
                var list = GetInivalList(item.ToVar().Inivals);
                foreach (var name in list) {
                    if (ft.ContainsKey(name) && !used.Contains(name)) {
                        used.Add(name);
                        GetUsedFunction(name, ft, ref used);
                    }
                }
            }

            // The list is rebuilt into temp. A run of tokens whose location is an unused name is
            // skipped in one go, with a message when EnableCallBack is set, and every other token
            // is copied in order. List is replaced only at the end, so the positions in ft stay
            // valid while GetUsedFunction reads them.
            while (!List.IsToken(Type.Null)) {
                string loc = List.Location;
                if (!loc.Equals("") && !used.Contains(loc)) { //未使用の関数？
                    if (EnableCallBack) {
                        SendMessage(string.Format(@"func'{0}' removed", loc));
                    }
                    while (List.Location.Equals(loc)) {
                        List.MoveNext();
                    }
                    continue;
                }
                temp.Add(List.Current());
                List.MoveNext();
            }
            List = temp;
        }
        /// <summary>
        /// 使われている関数一覧の取得
        /// </summary>
        void GetUsedFunction(string funcname, Dictionary<string, List<int>> ft, ref List<string> used) {
            // Depth-first search over ft: marks funcname as used, then recurses into any owned
            // token whose text is another key of ft, is not the owner's own name, and is not yet
            // marked. If main calls f and f calls g, used ends as main, f, g. Marking before
            // recursing stops f and g from looping when they call each other.
            used.Add(funcname);
            foreach (var pos in ft[funcname]) {
                var t = List[pos];
                if (ft.ContainsKey(t.Text) && !t.Text.Equals(t.Location) && !used.Contains(t.Text)) {
                    GetUsedFunction(t.Text, ft, ref used);
                }
            }
        }
        /// <summary>
        /// 即値に含まれる変数一覧の取得
        /// </summary>
        List<string> GetInivalList(ListIniVals vals) {
            // Flattens an initializer list into the text of each value, descending into nested
            // Block items, so {f, {g, 1}} yields f, g and 1. DelUnusedFunc keeps only the entries
            // that name a function in ft.
            var list = new List<string>();
            foreach (var item in vals) {
                if (item.Type == Type.Block) {
                    list.AddRange(GetInivalList(item.ToBlock()));
                    continue;
                }
                list.Add(item.ToVal().Text);
            }
            return list;
        }

        #endregion

        #region フィールド・プロパティ

        /// <summary>
        /// コマンドラインオプション
        /// </summary>
        public string Option {
            set {
                try {
                    TokenList t = LineAnalysis(value, 0);
                    Pragma(ref t);
                } catch { }
            }
        }
        /// <summary>
        /// プログラム開始位置
        /// </summary>
        public int StartAddr {
            // Backs the start field directly, with no range check.
            get { return start; }
            set { start = value; }
        }
        /// <summary>
        /// Cソース
        /// </summary>
        public string[] SourceText {
            // Builds a new array on each read, holding the Text of every entry in Text in order.
            get {
                string[] s = new string[Text.Count()];
                for (int i = 0; i < s.Length; i++) {
                    s[i] = Text[i].Text;
                }
                return s;
            }
        }
        /// <summary>
        /// エラー情報
        /// </summary>
        public ErrorInfo[] ErrorInformation {
            // Reads Err, which Execute clears at the start of each run, so it holds the errors of
            // the latest run.
            get { return Err.ToArray(); }
        }
        /// <summary>
        /// 未使用の関数の削除
        /// </summary>
        public bool RemoveUnused {
            get { return isremove; }
            set { isremove = value; }
        }
        /// <summary>
        /// コード最適化
        /// </summary>
        public bool OptimizeCode {
            // Execute reads isoptimize after Link and runs Optimize before the code output when it
            // is true.
            get { return isoptimize; }
            set { isoptimize = value; }
        }

        /// <summary>
        /// 漢字処理
        /// </summary>
        public bool IsKanji{
            // Forwards to KanjiEnabled. LineAnalysis reads IsKanji to choose Shift JIS instead of
            // ASCII when turning a character literal into its value.
            get { return KanjiEnabled; }
            set { KanjiEnabled = value; }
        }
        /// <summary>
        /// 単精度浮動小数点の許可
        /// </summary>
        public bool AsFloat { get; set; }
        /// <summary>
        /// コールバックを行うか
        /// </summary>
        public bool EnableCallBack { get; set; }
        #endregion

        /// <summary>
        /// 変換処理実行メソッド
        /// </summary>
        /// <param name="CText">Cソース</param>
        /// <param name="FileName">ファイル名</param>
        /// <param name="AsmText">アセンブラ言語に変換されたテキスト</param>
        /// <param name="option">オプション</param>
        /// <returns>ステータス</returns>
        public int Execute(string[] CText, string FileName, out string[] AsmText, string option = "") {
            // Wraps the single source and file name into one-element arrays and runs the
            // multi-unit overload, so both entry points share one path.
            string[][] text = { CText };
            string[] file = { FileName };
            return Execute(text, file, out AsmText, option);
        }
        /// <summary>
        /// 変換処理実行メソッド
        /// </summary>
        /// <param name="CText">Cソース</param>
        /// <param name="FileName">ファイル名</param>
        /// <param name="AsmText">アセンブラ言語に変換されたテキスト</param>
        /// <param name="option">オプション</param>
        /// <returns>ステータス</returns>
        public int Execute(string[][] CText, string[] FileName, out string[] AsmText, string option = "") {
            // Each run clears the source lines and errors and creates a new AsmCode09, so Text,
            // Err and Code start fresh.
            Text.Clear();
            Err.Clear();
            UnitName = FileName;
            Code = new AsmCode09();

            //プリプロセス
            if (PreProcess(CText, FileName) == ERROR) {	//プリコンパイルに失敗した場合
                AsmText = new string[0];	//空の文字列配列
                return ERROR;
            }
            // The option string is applied after preprocessing and before lexical analysis. An
            // empty string leaves the settings unchanged.
            if (!option.Equals("")) {
                Option = option;
            }
            //字句解析
            if (LexAnalysis(Text) == ERROR) {	//字句解析に失敗した場合
                AsmText = new string[0];	//空の文字列配列
                return ERROR;				//終了
            }

            //構文解析
            if (Parse() == ERROR) {
                AsmText = new string[0];
                return ERROR;
            }

            //リンク
            if (Link() == ERROR) {
                AsmText = new string[0];
                return ERROR;
            }

            if (isoptimize) {   //最適化処理
                Optimize();
            }

            //中間コードの出力
            Trans09();

            // The output lines come from AsmLines, and the result comes from GetErrStatus rather
            // than a fixed success value.
            AsmText = AsmLines.ToArray();
            return GetErrStatus();
        }
    }
}
