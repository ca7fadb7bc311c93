/*
 * Assembles 6809 source lines into an address-to-byte map, plus a listing, a label table and an
 * error list, and can also merge LIB/USE files into one source. _Execute runs Pass0 to gather
 * macros (Pass1 never clears MacroTable), then Pass1 to size lines and record labels, then Pass2
 * repeatedly until a pass changes no label, a file error or duplicate label appears, or Pass
 * reaches MaxCnt. Each pass splits a line with LineAnalysis into shared
 * Label/Opecode/Operand/Comment fields, substitutes macro parameters, updates conditionals,
 * recurses for LIB, macros and PROC, and otherwise encodes the line through Output1Byte, which
 * advances PC. Most methods read those shared fields, so they must run right after LineAnalysis of
 * their own line.
 */
namespace AsmLibrary
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// All state of a run lives in instance fields, so one instance handles one assembly at a time;
    /// IMPORT assembles another file with a separate instance, which leaves this instance's fields
    /// untouched.
    /// </summary>
    public class Asm09Lib
    {
        /// <summary>
        /// Listing lines. Pass2 clears this list before it starts, so after _Execute it holds only
        /// the listing of the last pass.
        /// </summary>
        private List<string> AsmList = new List<string>();
        /// <summary>
        /// Labels that AddLabel found already present in LabelTable during pass 1, unless the line
        /// is SET. CheckLabel reports them from Pass2sub, and _Execute runs no further Pass2 once
        /// this list is non-empty.
        /// </summary>
        private List<string> DupLabelList = new List<string>();
        /// <summary>
        /// Keys of labels whose defining line has been reached in the current Pass2 sweep.
        /// GetLabelValue treats a known label that is missing from this list as a forward
        /// reference.
        /// </summary>
        private List<string> DefLabel = new List<string>();
        /// <summary>
        /// Errors of the current run. Pass2 clears the list at its start, so after _Execute it
        /// holds the errors of the last pass plus any pass-limit error.
        /// </summary>
        private List<ErrorInfo> Err = new List<ErrorInfo>();
        /// <summary>
        /// Lookup table that SetMnemonic builds from Directives, Standard and, optionally,
        /// Undefined. Its IsCase is false, so any spelling of a mnemonic matches. Each value is
        /// {base opcode, kind}, and the kind selects the encoder in BinaryGenerate6809.
        /// </summary>
        private Table<string, int[]> Mnemonic = new Table<string, int[]>();
        private Table<string, int> LabelTable = new Table<string, int>();
        /// <summary>
        /// Maps each macro name to the parameter names of its MACRO operand, in order.
        /// GetMacroParam binds call arguments to these names by position.
        /// </summary>
        private Table<string, List<string>> MacroParam = new Table<string, List<string>>();
        /// <summary>
        /// Maps each macro name to its body lines, with the closing ENDM included. Only Pass0
        /// clears this table, so a macro defined further down is already known when pass 1 reaches
        /// a call to it.
        /// </summary>
        private Table<string, List<string>> MacroTable = new Table<string, List<string>>();
        /// <summary>
        /// Holds one IfCondition per open IF-type directive. IsAssemble is recomputed from the top
        /// entry after every line, and PROC and ExpandMacro pop any entries left open inside their
        /// blocks.
        /// </summary>
        private Stack<IfCondition> ifstack = new Stack<IfCondition>();
        /// <summary>
        /// Holds one parameter table per active REPT, IRP, IRPC or macro expansion. LOCAL adds
        /// names to the top table, and TryGetMacroParam searches from the top down.
        /// </summary>
        private Stack<Table<string, string>> paramstack = new Stack<Table<string, string>>();
        /// <summary>
        /// Block numbers of the PROCs being processed, innermost on top. GetLabelName and
        /// GetLocalLabel use them to give '@' labels names that belong to one block.
        /// </summary>
        private Stack<int> procstack = new Stack<int>();
        /// <summary>
        /// Set to -1 before Pass0, then 0, 1 and 2 upward. Code tests Pass &lt; 2 to pick Pass1sub
        /// or Pass2sub for nested text, and Pass &gt; 1 before branch range checks and
        /// undefined-label errors.
        /// </summary>
        private int Pass;
        /// <summary>
        /// Running line counter stamped on errors and listing lines. It keeps counting through
        /// included and expanded text, and only Pass2 resets it to 0.
        /// </summary>
        private int Line;
        /// <summary>
        /// Address at which Output1Byte stores the next byte. ORG sets it, and every byte emitted
        /// outside IFP1 advances it.
        /// </summary>
        private int PC;
        /// <summary>
        /// Value of PC at the start of the current line. In expressions '*' reads it, branch
        /// offsets are measured from it and listing lines print it.
        /// </summary>
        private int beforePC;
        /// <summary>
        /// Page value set by SETDP. Encoders compare it with the high byte of an operand: if they
        /// match, the one-byte address form can be used; an explicit '&lt;' operand on another page
        /// only draws a warning.
        /// </summary>
        private int DP;
        /// <summary>
        /// In OS9 mode RMB advances this counter instead of emitting bytes, and ORG sets it instead
        /// of PC. In expressions '.' reads the value it had at the start of the line (beforeDC).
        /// </summary>
        private int DC;
        private int beforeDC;
        /// <summary>
        /// Start and End are the lowest and highest addresses in Obj after SetAddress. Pass2 sets
        /// Entry to 0x10000, and SetAddress replaces that with Start when END gave no operand.
        /// </summary>
        private int Start;
        private int End;
        private int Entry;
        /// <summary>
        /// Counts the LIB/USE includes done in the current pass; IncludeSource refuses the 256th.
        /// </summary>
        private int CntLib;
        /// <summary>
        /// Next PROC block number. It is reset every pass, so each block gets the same number, and
        /// its local labels the same suffixes, in every pass.
        /// </summary>
        private int CntProc;
        /// <summary>
        /// Raised for each macro-style expansion and lowered by the ENDM at the end of its body, so
        /// it is above zero while expanded text is being processed. EXITM handling, hiding of ';;'
        /// comments and the '+' listing mark all test it.
        /// </summary>
        private int CntMacro;
        /// <summary>
        /// Counter behind the '__nnnn' names that LOCAL hands out. It is reset every pass, so the
        /// same source yields the same names in every pass.
        /// </summary>
        private int CntLocal;
        /// <summary>
        /// Depth of open IFP1 blocks; IsP1 is cleared when the last one closes.
        /// </summary>
        private int CntP1;
        /// <summary>
        /// Fields of the line last parsed by LineAnalysis. Most methods read these instead of
        /// taking parameters, so parsing another line, as PROC, ExpandMacro and RemoveUnused do
        /// while collecting, replaces them.
        /// </summary>
        private string Label = "";
        private string Opecode = "";
        private string Operand = "";
        private string Comment = "";
        /// <summary>
        /// Column widths used by listings and by GetSources output; the setters keep each width at
        /// least 1.
        /// </summary>
        private int labelWidth = 10;
        private int opecodeWidth = 10;
        private int operandWidth = 10;
        /// <summary>
        /// Upper bound for Pass. When the pass loop reaches it, _Execute records a PassAborted
        /// error.
        /// </summary>
        private int MaxCnt = 16;
        /// <summary>
        /// If true, an ORG onto an address that Obj already holds gives a warning; if false, it
        /// gives an error.
        /// </summary>
        private bool overlap = true;
        /// <summary>
        /// When true, SetMnemonic also merges the Undefined table so its mnemonics assemble. The
        /// flag is read on every SetMnemonic call.
        /// </summary>
        private bool undefined;
        /// <summary>
        /// Optimize mode turns out-of-range short branches into long ones and reachable long ones
        /// into short ones, and stops GetLabelValue from flagging forward references.
        /// </summary>
        private bool IsOptimize;
        /// <summary>
        /// Set when the last evaluated expression used an unknown label or, from pass 2 on without
        /// optimizing, a label not yet defined; Calc32 clears it first. Encoders then choose their
        /// long address or offset form.
        /// </summary>
        private bool IsUndefLabel;
        /// <summary>
        /// Set when a label value differs from the stored one. _Execute clears it before each Pass2
        /// and runs another pass while it is set; once it is set, Pass2sub stops writing Obj and
        /// the listing for the rest of that pass.
        /// </summary>
        private bool IsContinue;
        /// <summary>
        /// False inside a conditional block that is not being assembled. Label entry, includes,
        /// expansions and code generation are all skipped while it is false.
        /// </summary>
        private bool IsAssemble;
        /// <summary>
        /// Selects shift_jis instead of windows-1252, both when reading files and when turning
        /// string literals into bytes.
        /// </summary>
        private bool IsKanji;
        /// <summary>
        /// Set when a LIB/USE file or an IMPORT fails; it ends the pass loop in _Execute.
        /// </summary>
        private bool IsFileErr;
        /// <summary>
        /// OS9 mode enables MOD, EMOD and OS9, sends RMB to DC instead of emitting bytes, and lets
        /// '.' stand for beforeDC.
        /// </summary>
        private bool IsOs9;
        /// <summary>
        /// True inside an IFP1 block. Output1Byte then only counts bytes, errors other than file
        /// errors are dropped, listing lines without errors are left out, and END does not stop the
        /// pass.
        /// </summary>
        private bool IsP1;
        /// <summary>
        /// When false, label, macro and parameter names are uppercased so spelling case makes no
        /// difference.
        /// </summary>
        private bool IsCase;

        // 疑似命令
        private Table<string, int[]> Directives = new Table<string, int[]>()
        {
            { "BSZ", new int[] { 0xff, 0 } },
            { "ELSE", new int[] { 0xff, 19 } },
            { "EMOD", new int[] { 0xff, 0 } },
            { "ENDC", new int[] { 0xff, 19 } },
            { "ENDIF", new int[] { 0xff, 19 } },
            { "ENDM", new int[] { 0xff, 0 } },
            { "ENDP", new int[] { 0xff, 0 } },
            { "END", new int[] { 0xff, 0 } },
            { "EQU", new int[] { 0xff, 0 } },
            { "EXITM", new int[] { 0xff, 0 } },
            { "FCB", new int[] { 0xff, 0 } },
            { "FCC", new int[] { 0xff, 0 } },
            { "FCN", new int[] { 0xff, 0 } },
            { "FCS", new int[] { 0xff, 0 } },
            { "FDB", new int[] { 0xff, 0 } },
            { "FQB", new int[] { 0xff, 0 } },
            { "IF", new int[] { 0xff, 19 } },
            { "IFEQ", new int[] { 0xff, 19 } },
            { "IFGE", new int[] { 0xff, 19 } },
            { "IFGT", new int[] { 0xff, 19 } },
            { "IFLE", new int[] { 0xff, 19 } },
            { "IFLT", new int[] { 0xff, 19 } },
            { "IFNE", new int[] { 0xff, 19 } },
            { "IFP1", new int[] { 0xff, 19 } },
            { "IFDEF", new int[] { 0xff, 19 } },
            { "IFNDEF", new int[] { 0xff, 19 } },
            { "IMPORT", new int[] { 0xff, 19 } },
            { "IRPC", new int[] { 0xff, 0 } },
            { "IRP", new int[] { 0xff, 0 } },
            { "LIB", new int[] { 0xff, 0 } },
            { "LOCAL", new int[] { 0xff, 0 } },
            { "MACRO", new int[] { 0xff, 0 } },
            { "MOD", new int[] { 0xff, 0 } },
            { "NAM", new int[] { 0xff, 0 } },
            { "OPT", new int[] { 0xff, 0 } },
            { "ORG", new int[] { 0xff, 0 } },
            { "OS9", new int[] { 0xff, 0 } },
            { "PAG", new int[] { 0xff, 0 } },
            { "PROC", new int[] { 0xff, 0 } },
            { "RMB", new int[] { 0xff, 0 } },
            { "SETDP", new int[] { 0xff, 0 } },
            { "SET", new int[] { 0xff, 0 } },
            { "SPC", new int[] { 0xff, 0 } },
            { "TTL", new int[] { 0xff, 0 } },
            { "USE", new int[] { 0xff, 0 } },
        };

        // 標準命令
        private Table<string, int[]> Standard = new Table<string, int[]>()
        {
            { "ABX", new int[] { 0x3a, 1 } },
            { "ADCA", new int[] { 0x89, 2 } },
            { "ADCB", new int[] { 0xc9, 2 } },
            { "ADDA", new int[] { 0x8b, 2 } },
            { "ADDB", new int[] { 0xcb, 2 } },
            { "ADDD", new int[] { 0xc3, 7 } },
            { "ANDA", new int[] { 0x84, 2 } },
            { "ANDB", new int[] { 0xc4, 2 } },
            { "ANDCC", new int[] { 0x1c, 6 } },
            { "ASLA", new int[] { 0x48, 1 } },
            { "ASLB", new int[] { 0x58, 1 } },
            { "ASL", new int[] { 0x08, 3 } },
            { "ASRA", new int[] { 0x47, 1 } },
            { "ASRB", new int[] { 0x57, 1 } },
            { "ASR", new int[] { 0x07, 3 } },
            { "BCC", new int[] { 0x24, 4 } },
            { "LBCC", new int[] { 0x24, 5 } },
            { "BCS", new int[] { 0x25, 4 } },
            { "LBCS", new int[] { 0x25, 5 } },
            { "BEQ", new int[] { 0x27, 4 } },
            { "LBEQ", new int[] { 0x27, 5 } },
            { "BGE", new int[] { 0x2c, 4 } },
            { "LBGE", new int[] { 0x2c, 5 } },
            { "BGT", new int[] { 0x2e, 4 } },
            { "LBGT", new int[] { 0x2e, 5 } },
            { "BHI", new int[] { 0x22, 4 } },
            { "LBHI", new int[] { 0x22, 5 } },
            { "BHS", new int[] { 0x24, 4 } },
            { "LBHS", new int[] { 0x24, 5 } },
            { "BITA", new int[] { 0x85, 2 } },
            { "BITB", new int[] { 0xc5, 2 } },
            { "BLE", new int[] { 0x2f, 4 } },
            { "LBLE", new int[] { 0x2f, 5 } },
            { "BLO", new int[] { 0x25, 4 } },
            { "LBLO", new int[] { 0x25, 5 } },
            { "BLS", new int[] { 0x23, 4 } },
            { "LBLS", new int[] { 0x23, 5 } },
            { "BLT", new int[] { 0x2d, 4 } },
            { "LBLT", new int[] { 0x2d, 5 } },
            { "BMI", new int[] { 0x2b, 4 } },
            { "LBMI", new int[] { 0x2b, 5 } },
            { "BNE", new int[] { 0x26, 4 } },
            { "LBNE", new int[] { 0x26, 5 } },
            { "BPL", new int[] { 0x2a, 4 } },
            { "LBPL", new int[] { 0x2a, 5 } },
            { "BRA", new int[] { 0x20, 17 } },
            { "LBRA", new int[] { 0x16, 18 } },
            { "BRN", new int[] { 0x21, 4 } },
            { "LBRN", new int[] { 0x21, 5 } },
            { "BSR", new int[] { 0x8d, 17 } },
            { "LBSR", new int[] { 0x17, 18 } },
            { "BVC", new int[] { 0x28, 4 } },
            { "LBVC", new int[] { 0x28, 5 } },
            { "BVS", new int[] { 0x29, 4 } },
            { "LBVS", new int[] { 0x29, 5 } },
            { "CLRA", new int[] { 0x4f, 1 } },
            { "CLRB", new int[] { 0x5f, 1 } },
            { "CLR", new int[] { 0x0f, 3 } },
            { "CMPA", new int[] { 0x81, 2 } },
            { "CMPB", new int[] { 0xc1, 2 } },
            { "CMPD", new int[] { 0x83, 8 } },
            { "CMPS", new int[] { 0x8c, 8 } },
            { "CMPU", new int[] { 0x83, 8 } },
            { "CMPX", new int[] { 0x8c, 8 } },
            { "CMPY", new int[] { 0x8c, 8 } },
            { "COMA", new int[] { 0x43, 1 } },
            { "COMB", new int[] { 0x53, 1 } },
            { "COM", new int[] { 0x03, 3 } },
            { "CWAI", new int[] { 0x3c, 6 } },
            { "DAA", new int[] { 0x19, 1 } },
            { "DECA", new int[] { 0x4a, 1 } },
            { "DECB", new int[] { 0x5a, 1 } },
            { "DEC", new int[] { 0x0a, 3 } },
            { "EORA", new int[] { 0x88, 2 } },
            { "EORB", new int[] { 0xc8, 2 } },
            { "EXG", new int[] { 0x1e, 14 } },
            { "INCA", new int[] { 0x4c, 1 } },
            { "INCB", new int[] { 0x5c, 1 } },
            { "INC", new int[] { 0x0c, 3 } },
            { "JMP", new int[] { 0x0e, 11 } },
            { "JSR", new int[] { 0x9d, 12 } },
            { "LDA", new int[] { 0x86, 2 } },
            { "LDB", new int[] { 0xc6, 2 } },
            { "LDD", new int[] { 0xcc, 9 } },
            { "LDS", new int[] { 0xce, 9 } },
            { "LDU", new int[] { 0xce, 9 } },
            { "LDX", new int[] { 0x8e, 9 } },
            { "LDY", new int[] { 0x8e, 9 } },
            { "LEAS", new int[] { 0x32, 13 } },
            { "LEAU", new int[] { 0x33, 13 } },
            { "LEAX", new int[] { 0x30, 13 } },
            { "LEAY", new int[] { 0x31, 13 } },
            { "LSLA", new int[] { 0x48, 1 } },
            { "LSLB", new int[] { 0x58, 1 } },
            { "LSL", new int[] { 0x08, 3 } },
            { "LSRA", new int[] { 0x44, 1 } },
            { "LSRB", new int[] { 0x54, 1 } },
            { "LSR", new int[] { 0x04, 3 } },
            { "MUL", new int[] { 0x3d, 1 } },
            { "NEGA", new int[] { 0x40, 1 } },
            { "NEGB", new int[] { 0x50, 1 } },
            { "NEG", new int[] { 0x00, 3 } },
            { "NOP", new int[] { 0x12, 1 } },
            { "ORA", new int[] { 0x8a, 2 } },
            { "ORB", new int[] { 0xca, 2 } },
            { "ORCC", new int[] { 0x1a, 6 } },
            { "PSHS", new int[] { 0x34, 15 } },
            { "PSHU", new int[] { 0x36, 15 } },
            { "PULS", new int[] { 0x35, 15 } },
            { "PULU", new int[] { 0x37, 15 } },
            { "ROLA", new int[] { 0x49, 1 } },
            { "ROLB", new int[] { 0x59, 1 } },
            { "ROL", new int[] { 0x09, 3 } },
            { "RORA", new int[] { 0x46, 1 } },
            { "RORB", new int[] { 0x56, 1 } },
            { "ROR", new int[] { 0x06, 3 } },
            { "RTI", new int[] { 0x3b, 1 } },
            { "RTS", new int[] { 0x39, 1 } },
            { "SBCA", new int[] { 0x82, 2 } },
            { "SBCB", new int[] { 0xc2, 2 } },
            { "SEX", new int[] { 0x1d, 1 } },
            { "STA", new int[] { 0x97, 10 } },
            { "STB", new int[] { 0xd7, 10 } },
            { "STD", new int[] { 0xdd, 10 } },
            { "STS", new int[] { 0xdf, 10 } },
            { "STU", new int[] { 0xdf, 10 } },
            { "STX", new int[] { 0x9f, 10 } },
            { "STY", new int[] { 0x9f, 10 } },
            { "SUBA", new int[] { 0x80, 2 } },
            { "SUBB", new int[] { 0xc0, 2 } },
            { "SUBD", new int[] { 0x83, 7 } },
            { "SWI", new int[] { 0x3f, 1 } },
            { "SWI2", new int[] { 0x3f, 16 } },
            { "SWI3", new int[] { 0x3f, 16 } },
            { "SYNC", new int[] { 0x13, 1 } },
            { "TFR", new int[] { 0x1f, 14 } },
            { "TSTA", new int[] { 0x4d, 1 } },
            { "TSTB", new int[] { 0x5d, 1 } },
            { "TST", new int[] { 0x0d, 3 } },
        };

        // 未定義命令
        private Table<string, int[]> Undefined = new Table<string, int[]>()
        {
            { "ANDCC2", new int[] { 0x38, 6 } },
            { "ASLCC", new int[] { 0x18, 1 } },
            { "CLCA", new int[] { 0x4e, 1 } },
            { "CLCB", new int[] { 0x5e, 1 } },
            { "DCC", new int[] { 0x0b, 3 } },
            { "DCCA", new int[] { 0x4b, 1 } },
            { "DCCB", new int[] { 0x5b, 1 } },
            { "FLAG", new int[] { 0x87, 6 } },
            { "FLAG2", new int[] { 0xc7, 6 } },
            { "FLAG3", new int[] { 0x8f, 6 } },
            { "FLAG4", new int[] { 0xcf, 6 } },
            { "HCF", new int[] { 0x14, 1 } },
            { "HCF2", new int[] { 0x15, 1 } },
            { "HCF3", new int[] { 0xcd, 1 } },
            { "LSRA2", new int[] { 0x45, 1 } },
            { "LSRB2", new int[] { 0x55, 1 } },
            { "LSR2", new int[] { 0x05, 3 } },
            { "NEGA2", new int[] { 0x41, 1 } },
            { "NEGB2", new int[] { 0x51, 1 } },
            { "NEG2", new int[] { 0x01, 3 } },
            { "NGCA", new int[] { 0x42, 1 } },
            { "NGCB", new int[] { 0x52, 1 } },
            { "NGC", new int[] { 0x02, 3 } },
            { "NOP2", new int[] { 0x1b, 1 } },
            { "RST", new int[] { 0x3e, 1 } },
        };

        // 警告コード
        private const int MESSAGE = 0; // メッセージ
        /// <summary>
        /// These three values are the ErrorInfo.Type values and also what _Execute returns: any
        /// ERROR gives -2, otherwise any WARNING gives -1. MESSAGE entries never change the result.
        /// </summary>
        private const int WARNING = -1; // 警告
        private const int ERROR = -2; // エラー
        /// <summary>
        /// Code values go into ErrorInfo.Code. AddErrorInfo keeps only ファイル処理不正 inside IFP1 blocks
        /// and only 条件命令不正 inside skipped conditional blocks; every other code is dropped there.
        /// </summary>
        private const int 未定義命令 = 10;
        private const int ラベル重複定義 = 21;
        private const int ラベル不正 = 22;
        private const int 式不正 = 80;
        private const int 値不正 = 82;
        private const int ORG不正 = 60;
        private const int 命令不正 = 62;
        private const int 処理不正 = 64;
        private const int 条件命令不正 = 66;
        private const int ファイル処理不正 = 68;
        private const int ブランチ不正 = 70;
        private const int アドレッシング不正 = 12;
        private const int レジスタ不正 = 40;
        private const int オペランド不正 = 30;
        private const int インデックス不正 = 32;
        private const int ブランチ警告 = 72;
        private const int ブランチ最適化 = 74;
        private const int マクロ不正 = 24;

        /// <summary>
        /// Token kinds produced by ExpAnalysis and LineParamAnalysis; only equality is tested,
        /// never the numbers. ConvertParam sets LinkedAmpersand on the '&amp;' joiners it drops,
        /// and Tokens returns Eof past the end of the list.
        /// </summary>
        private enum Type
        {
            Label = 10,
            NumberLiteral = 20,
            StringConst = 22,
            Operator = 30,
            ShiftOperator = 32,
            EqualOperator = 34,
            ComparisonOperator = 35,
            LogicalOperator = 36,
            Parenthesis = 40,
            Ampersand = 50,
            LinkedAmpersand = 52,
            Other = 90,
            Blank = 96,
            Comment = 98,
            Eof = 99
        }

        /// <summary>
        /// Result of GetAddressing. ExtOrDirect means the operand has no prefix and no comma, so
        /// the encoder picks the one- or two-byte address form from the value and DP.
        /// </summary>
        private enum Addressing
        {
            Inhelent,
            Direct,
            Extend,
            Immediate,
            Index,
            Relative,
            ExtInDirect,
            ExtOrDirect
        }

        /// <summary>
        /// Index forms found by IndexAnalysis. AutoInc2 and AutoDec2 are the doubled '++' and '--'
        /// forms, and PCR means the register written was PC or PCR.
        /// </summary>
        private enum IndexMode
        {
            ZeroOffset,         // ゼロオフセット
            ConstantOffset,     // 定数オフセット
            AccumuOffset,       // アキュームレータオフセット
            AutoInc,            // オートインクリメント
            AutoInc2,
            AutoDec,            // オートデクリメント
            AutoDec2,
            PCR,                // プログラムカウンタ相対
        }

        /// <summary>
        /// Receives progress text such as 'pass2...' and notices of removed procs, but only when
        /// EnableCallBack is true.
        /// </summary>
        public delegate void CallBack(string text);

        // shift_jis と windows-1252 を使えるようにする
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterEncodings()
        {
            // Without this registration, Encoding.GetEncoding fails for shift_jis and windows-1252
            // on .NET Core and later, and every file read and string literal here depends on one
            // of them.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Final object code as address to byte. Output1Byte writes into dictionaries that belong
        /// to one line; Pass2sub merges those here through UpdateObject, and Pass1 and Pass2 clear
        /// this map first.
        /// </summary>
        public Dictionary<int, byte> Obj { get; } = new Dictionary<int, byte>();

        public ushort StartAddress
        {
            get
            {
                // Start is an int, so the 0x10000 that SetAddress leaves when nothing was emitted
                // casts to 0.
                return (ushort)this.Start;
            }
        }

        public ushort EndAddress
        {
            get
            {
                return (ushort)this.End;
            }
        }

        public ushort EntryAddress
        {
            get
            {
                return (ushort)this.Entry;
            }
        }

        public ErrorInfo[] ErrorInformation
        {
            get
            {
                return this.Err.ToArray();
            }
        }

        public Dictionary<string, int> LabelInformation
        {
            get
            {
                // Keeps only labels whose key has no '@', which drops every '@' label together
                // with its ',n' suffix; IMPORT copies only these labels from a child assembly.
                // Keys appear in stored form, uppercase unless IsCase is set.
                return this.LabelTable.Where(kvp => !kvp.Key.Contains("@")).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }

        public string[] AssembleList
        {
            get
            {
                return this.AsmList.ToArray();
            }
        }

        public string LibraryPath { get; set; } = "";

        public byte[] BinaryCode
        {
            get
            {
                // Rebuilt from Obj on every read, with any gaps between Start and the highest
                // address filled with zeros.
                return this.GetBinary();
            }
        }

        public int MaxNumberOfAssembly
        {
            get
            {
                // The pass loop runs while Pass is below this value; reaching it reports the run
                // as aborted.
                return this.MaxCnt;
            }
            set
            {
                this.MaxCnt = value;
            }
        }

        // 未定義命令を処理するかどうか
        public bool EnableUndefinedInstructions
        {
            get
            {
                return this.undefined;
            }
            set
            {
                this.undefined = value;
            }
        }

        // オーバーラップを処理するかどうか
        public bool AllowOverlap
        {
            set
            {
                this.overlap = value;
            }
        }

        // ラベルの桁数
        public int ListLabelWidth
        {
            set
            {
                // The value is clamped to 1 because GetListString formats each field with width -
                // 1. A width of 1 gives '{0,-0}', a field with no padding.
                this.labelWidth = value > 1 ? value : 1;
            }
        }

        // オペコードの桁数
        public int ListOpecodeWidth
        {
            set
            {
                this.opecodeWidth = value > 1 ? value : 1;
            }
        }

        // オペランドの桁数
        public int ListOperandWidth
        {
            set
            {
                this.operandWidth = value > 1 ? value : 1;
            }
        }

        // コールバックを使用するかどうか
        public bool EnableCallBack { get; set; }

        // コールバック関数
        public Asm09Lib.CallBack SendMessage;

        // 正常にアセンブルすると return(0)
        // 警告があると     return(-1)
        // エラーがあると   return(-2)
        public int Execute(string[] source, out byte[] binary, bool optimize, bool iscase)
        {
            // This overload fixes os9 to false and kanji to true.
            return this._Execute(source, out binary, optimize, false, iscase, true);
        }

        /// <summary>
        /// Same as Execute but with os9 set, which enables MOD, EMOD and OS9 and sends RMB to DC;
        /// kanji is on.
        /// </summary>
        public int ExecuteOs9(string[] source, out byte[] binary, bool optimize, bool iscase)
        {
            return this._Execute(source, out binary, optimize, true, iscase, true);
        }

        public int Execute(string[] source, out byte[] binary, bool optimize, bool os9, bool iscase, bool kanji)
        {
            return this._Execute(source, out binary, optimize, os9, iscase, kanji);
        }

        // LIBを1つのファイルにまとめる
        public string[] GetIncludedSource(string fileName, string path, bool iscase, bool kanji, bool rmcomment, bool rmunused)
        {
            // path is used both to locate fileName and as the LIB search path for nested includes.
            string[] source = File.ReadAllLines(this.GetFilePath(fileName, path), Encoding.GetEncoding(kanji ? "shift_jis" : "windows-1252"));
            return this.GetIncludedSource(source, path, iscase, kanji, rmcomment, rmunused);
        }

        // 取り込んだ全ソースを返す
        public string[] GetIncludedSource(string[] source, string path, bool iscase, bool kanji, bool rmcomment, bool rmunused)
        {
            this.IsCase = iscase;
            this.IsKanji = kanji;
            this.LibraryPath = path;
            // Mnemonic must be filled before LineAnalysis runs, because LineAnalysis uses the
            // mnemonic kind to decide whether a line has an operand.
            this.SetMnemonic();

            string[] included = this._GetIncludedSource(source, 0);           // 全ソースの取得
            if (rmunused)
            {
                included = this.RemoveUnused(included);                       // PROC - ENDP未使用のダミールーチンを除く
            }

            if (rmcomment)
            {
                included = this.RemoveComment(included);                      // コメントを取り除く
            }

            return included;
        }

        // 取り込んだ各ソースリストを返す
        public Dictionary<string, List<string>> GetSources(string fileName, string path, bool kanji, int branch, bool semicomment)
        {
            // Unlike GetIncludedSource this keeps the files apart: the result maps each file name
            // to that file's reformatted lines.
            this.IsKanji = kanji;
            this.LibraryPath = path;
            this.SetMnemonic();
            return this._GetSources(fileName, branch, semicomment, 0);                // 全ソースの取得
        }

        /// <summary>
        /// Replaces each LIB or USE line with the lines of the named file, recursively, so no
        /// include lines remain; all other lines, comments included, pass through unchanged.
        /// Nesting beyond the limit throws IOException.
        /// </summary>
        private string[] _GetIncludedSource(string[] source, int nest)
        {
            if (++nest > 256)
            {
                throw new IOException(AsmMsg.NestingOverflowInLib);
            }

            List<string> res = new List<string>();

            foreach (string str in source)
            {
                // Blank and comment lines skip LineAnalysis and are kept exactly as written.
                if (str.Trim().Equals("") || str.StartsWith("*") || str.Trim().StartsWith(";"))
                {
                    res.Add(str);
                    continue;
                }

                this.LineAnalysis(str);
                if (!this.IsOpecode("LIB") && !this.IsOpecode("USE"))
                {
                    res.Add(str);
                    continue;
                }

                // The operand is the file name, and quotes are allowed because GetFilePath strips
                // them. If the file is missing, File.ReadAllLines throws and the exception reaches
                // the caller.
                string fileName = this.Operand;

                string path = this.GetFilePath(fileName, this.LibraryPath);

                foreach (string str2 in this._GetIncludedSource(File.ReadAllLines(path, Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252")), nest++))
                {
                    res.Add(str2);
                }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Builds one entry per file, keyed by the file name without directory, holding that file's
        /// lines reformatted into label, opcode, operand and comment columns; included files are
        /// collected recursively and the outer file is added last. If two included files share a
        /// name, the later one wins the key.
        /// </summary>
        private Dictionary<string, List<string>> _GetSources(string fileName, int branch, bool semicomment, int nest)
        {
            if (++nest > 255)
            {
                throw new IOException(AsmMsg.NestingOverflowInLib);
            }

            string path = this.GetFilePath(fileName, this.LibraryPath);
            string[] source = File.ReadAllLines(path, Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252"));
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            List<string> res = new List<string>();

            foreach (string str in source)
            {
                if (str.Trim().Equals("") || str.StartsWith("*"))
                {
                    res.Add(str.TrimEnd());
                    continue;
                }

                this.LineAnalysis(str);
                // Branch kinds come from the mnemonic table: 5 and 18 are long forms, 4 and 17
                // short ones. branch 1 drops the leading 'L', branch 2 adds one, and branch 0
                // leaves branches alone.
                if (branch != 0 && this.Mnemonic.ContainsKey(this.Opecode.ToUpper()))
                {
                    if ((branch == 1) && ((this.Mnemonic[this.Opecode.ToUpper()][1] == 5) || (this.Mnemonic[this.Opecode.ToUpper()][1] == 18)))
                    {
                        this.Opecode = this.Opecode.Substring(1);
                    }

                    if ((branch == 2) && ((this.Mnemonic[this.Opecode][1] == 4) || (this.Mnemonic[this.Opecode][1] == 17)))
                    {
                        this.Opecode = "L" + this.Opecode;
                    }
                }

                // Each field is padded to its width and gets two extra spaces if it already fills
                // the width, so the columns stay separated; an 11-character label with width 10
                // becomes the label followed by two spaces.
                string lbl = this.Label.PadRight(this.labelWidth);
                string opc = this.Opecode.PadRight(this.opecodeWidth);
                string opr = this.Operand.PadRight(this.operandWidth);
                string comment = this.Comment;
                lbl = lbl.EndsWith(" ") ? lbl : lbl + "  ";
                opc = opc.EndsWith(" ") ? opc : opc + "  ";
                opr = opr.EndsWith(" ") ? opr : opr + "  ";
                // With semicomment set, a non-empty comment that does not start with ';' gets one
                // prefixed.
                comment = !comment.Trim().Equals("") && semicomment && !comment.StartsWith(";") ? ";" + comment : comment;
                res.Add((lbl + opc + opr + comment).TrimEnd());

                // The LIB/USE line stays in this file's list, while the included file becomes its
                // own entry in the dictionary.
                if (this.IsOpecode("LIB") || this.IsOpecode("USE"))
                {
                    foreach (var temp in this._GetSources(this.Operand, branch, semicomment, ++nest))
                    {
                        dict[temp.Key] = temp.Value;
                    }
                }
            }

            dict[Path.GetFileName(path)] = res;
            return dict;
        }

        /// <summary>
        /// Rebuilds each line from label, opcode and operand joined by single spaces and drops
        /// lines that end up empty, so comment and blank lines vanish. A line without a label keeps
        /// one leading space, which LineAnalysis needs in order to see no label: '  LDA #1 ; x'
        /// becomes ' LDA #1'.
        /// </summary>
        private string[] RemoveComment(string[] source)
        {
            string[] res = new string[0];

            foreach (string str in source)
            {
                this.LineAnalysis(str);
                string v = (this.Label + " " + this.Opecode + " " + this.Operand).TrimEnd(' ');
                if (!v.Equals(""))
                {
                    Array.Resize(ref res, res.Length + 1);
                    res[res.Length - 1] = v;
                }
            }

            return res;
        }

        /// <summary>
        /// Deletes PROC...ENDP blocks whose label no operand mentions. It repeats because removing
        /// one block can leave another routine unreferenced, and it stops when a round finds
        /// nothing to remove. Only labeled PROCs whose names do not start with '@' are candidates,
        /// and names are matched as substrings of operands, case-folded unless IsCase is set.
        /// </summary>
        private string[] RemoveUnused(string[] source)
        {
            HashSet<string> set = new HashSet<string>();
            List<string> temp = new List<string>(source);
            List<string> res = new List<string>();

            do
            {
                // 使用されていないルーチンの登録
                set.Clear();
                for (int i = 0; i < temp.Count; i++)
                {
                    this.LineAnalysis(temp[i]);

                    // The inner loop starts on the PROC line itself, so cnt reaches 1 there and
                    // returns to 0 at the matching ENDP. PROCs nested inside are skipped and never
                    // registered on their own.
                    if ((!this.Label.Equals("")) && (!this.Label.StartsWith("@")) && this.IsOpecode("PROC"))
                    {
                        set.Add(this.IsCase ? this.Label : this.Label.ToUpper());
                        int cnt = 0;

                        for (; i < temp.Count; i++)
                        {
                            this.LineAnalysis(temp[i]);
                            if (this.IsOpecode("PROC"))
                            {
                                cnt++;
                            }

                            if (this.IsOpecode("ENDP"))
                            {
                                if (--cnt <= 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // 登録されているルーチンを参照しているかどうか検索し、参照していればセットから削除
                res.Clear();
                for (int i = 0; i < temp.Count; i++)
                {
                    this.LineAnalysis(temp[i]);
                    // Names are tried longest first, and each operand removes at most one name.
                    // With both PUT and PUTCHAR registered, the operand 'PUTCHAR' marks only
                    // PUTCHAR as used; a shorter name registered alone still matches inside a
                    // longer word.
                    IComparer comp = new StrLenComparer();
                    string[] array = set.ToArray();
                    Array.Sort(array, comp);
                    foreach (string str in array)
                    {
                        if (this.IsCase ? this.Operand.Contains(str) : this.Operand.ToUpper().Contains(str))
                        {
                            set.Remove(str);
                            break;
                        }
                    }
                }

                // 使用してないルーチンを消す
                for (int i = 0; i < temp.Count; i++)
                {
                    this.LineAnalysis(temp[i]);

                    // Third sweep: each registered block is copied or dropped whole, from its PROC
                    // line to the matching ENDP, using the same depth counting as the first sweep.
                    if ((!this.Label.Equals("")) && (!this.Label.StartsWith("@")) && this.IsOpecode("PROC"))
                    {
                        int cnt = 0;
                        bool isdel = set.Contains(this.IsCase ? this.Label : this.Label.ToUpper());

                        if (isdel && (this.EnableCallBack == true))
                        {
                            this.SendMessage($"proc'{this.Label}' removed");
                        }

                        while (i < temp.Count)
                        {
                            this.LineAnalysis(temp[i]);

                            if (!isdel)
                            {
                                res.Add(temp[i]);
                            }

                            if (this.IsOpecode("PROC"))
                            {
                                cnt++;
                            }

                            if (this.IsOpecode("ENDP"))
                            {
                                if (--cnt <= 0)
                                {
                                    break;
                                }
                            }

                            i++;
                        }
                    }
                    else
                    {
                        res.Add(temp[i]);
                    }
                }

                // The next round scans the shortened source.
                temp = new List<string>(res);
            } while (set.Count > 0);

            return res.ToArray();
        }

        /// <summary>
        /// Runs a complete assembly. The return value is 0, -1 or -2 depending on the errors left
        /// after the last pass, and binary receives GetBinary's output from that pass.
        /// </summary>
        private int _Execute(string[] source, out byte[] binary, bool optimize, bool os9, bool iscase, bool kanji)
        {
            byte[] obj = new byte[0];
            int res = 0;
            this.IsOptimize = optimize;
            this.IsOs9 = os9;
            this.IsCase = iscase;
            this.IsKanji = kanji;

            this.IsContinue = true;
            this.IsFileErr = false;

            this.Start = 0;
            this.End = 0;
            this.Entry = 0;
            this.Err.Clear();

            // SetMnemonic reads the undefined flag, so EnableUndefinedInstructions must be set
            // before this call. SetTableCase applies IsCase to the label and macro tables.
            this.SetMnemonic();
            this.SetTableCase();

            // Pass0 leaves only its macro tables behind. Pass1 then clears labels and object bytes
            // and sizes the program from scratch.
            this.Pass0(source);
            this.Pass1(source);

            do
            {
                if (this.EnableCallBack == true)
                {
                    this.SendMessage($"pass{Pass}...");
                }

                // Pass2 sets IsContinue again whenever a label value changes, which asks for
                // another pass using the updated values.
                this.IsContinue = false;
                obj = this.Pass2(source);
                // When duplicate labels are present, no further pass is run.
                if (this.DupLabelList.Count > 0)
                {
                    this.IsContinue = false;
                }
            } while (this.Pass < this.MaxCnt && this.IsContinue && !this.IsFileErr);

            // Line -1 keeps this error from being tied to any source line.
            if (this.Pass >= this.MaxCnt)
            {
                this.Line = -1;
                this.AddErrorInfo(ERROR, 処理不正, AsmMsg.PassAborted);
                res = -2;
            }

            // A single ERROR makes the result -2. A WARNING only lowers 0 to -1, and MESSAGE
            // entries such as branch replacements leave the result unchanged.
            foreach (var error in this.Err)
            {
                if ((res == 0) && (error.Type == WARNING))
                {
                    res = -1;
                }

                if (error.Type == ERROR)
                {
                    res = -2;
                }
            }

            binary = obj;

            return res;
        }

        /// <summary>
        /// Rebuilds Mnemonic on every run, so a change to EnableUndefinedInstructions takes effect.
        /// IsCase is set to false before adding so every key is stored uppercase. Table.Add throws
        /// on a name already present, so the three tables must not share names. Kinds 0 and 19 mark
        /// directives that BinaryGenerate handles, 19 covering IF-family, ELSE, ENDIF/ENDC and
        /// IMPORT, and 1 to 18 select an encoder.
        /// </summary>
        private void SetMnemonic()
        {
            this.Mnemonic.Clear();
            this.Mnemonic.IsCase = false;

            foreach (var o in this.Directives)
            {
                this.Mnemonic.Add(o.Key, o.Value);
            }

            foreach (var o in this.Standard)
            {
                this.Mnemonic.Add(o.Key, o.Value);
            }

            if (this.undefined)
            {
                foreach (var o in this.Undefined)
                {
                    this.Mnemonic.Add(o.Key, o.Value);
                }
            }
        }

        private void SetTableCase()
        {
            this.LabelTable.IsCase = this.IsCase;
            this.MacroParam.IsCase = this.IsCase;
            this.MacroTable.IsCase = this.IsCase;
        }

        /// <summary>
        /// Resolves an include name. It first tries the name itself, relative to the current
        /// directory, then each ';'-separated entry of libraryPath after expanding %SOURCE_DIR% and
        /// %PROGRAM_DIR% and appending the name's own directory and the program's directory when
        /// they are missing. If nothing exists, the name is returned unchanged and the caller's
        /// read raises the error.
        /// </summary>
        private string GetFilePath(string fileName, string libraryPath)
        {
            fileName = fileName.Trim('\"');
            string sourcePath = Path.GetDirectoryName(fileName);
            string programPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            libraryPath = libraryPath.Replace("%SOURCE_DIR%", sourcePath).Replace("%PROGRAM_DIR%", programPath);

            if (!sourcePath.Equals("") && !libraryPath.Contains(sourcePath))
            {
                libraryPath = libraryPath + ";" + sourcePath + ";";
            }

            if (!libraryPath.Contains(programPath))
            {
                libraryPath = libraryPath + ";" + programPath + ";";
            }

            string[] pathlist = libraryPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (File.Exists(fileName))
            {
                return fileName;
            }

            foreach (string str in pathlist)
            {
                string fn = fileName;
                string s = str;

                // A separator is inserted only when neither side supplies one. Where the separator
                // is '/', entry 'libs' and name 'a.asm' give 'libs/a.asm'.
                if (!s.EndsWith($"{Path.DirectorySeparatorChar}"))
                {
                    if (!fn.StartsWith($"{Path.DirectorySeparatorChar}"))
                    {
                        fn = $"{Path.DirectorySeparatorChar}" + fn;
                    }
                }

                if (File.Exists(str + fn))
                {
                    return str + fn;
                }
            }

            return fileName;
        }

        /// <summary>
        /// Splits on any sep character except inside double-quoted text, which is kept with its
        /// quotes, and inside &lt;...&gt;, whose outer brackets are removed while nested &lt;&gt;
        /// pairs stay. Empty input gives no elements. For example, 'a,&lt;b,c&gt;,"d,e"' gives a,
        /// then b,c, then "d,e".
        /// </summary>
        private string[] Split(string str, char[] sep, bool trim)
        {
            string[] res = new string[0];
            string s = "";
            int i = 0;

            if (str.Equals(""))
            {
                return res;
            }

            while (i < str.Length)
            {
                if (str[i].Equals('"'))
                {
                    char c = str[i];
                    s += c.ToString();
                    while ((++i < str.Length) && !str[i].Equals(c))
                    {
                        s += str[i].ToString();
                    }

                    s += c.ToString();
                    i++;
                }
                else if (str[i].Equals('<'))
                {
                    int count = 0;
                    while (++i < str.Length)
                    {
                        if (str[i].Equals('<'))
                        {
                            count++;
                        }

                        if (str[i].Equals('>'))
                        {
                            if (--count < 0)
                            {
                                break;
                            }
                        }

                        s += str[i].ToString();
                    }

                    i++;
                }
                else if (sep.Contains(str[i]))
                {
                    Array.Resize(ref res, res.Length + 1);
                    res[res.Length - 1] = (trim) ? s.Trim() : s;
                    s = "";
                    i++;
                }
                else
                {
                    s += str[i++].ToString();
                }
            }

            // The last field is added when it is non-empty or when the input ends with a
            // separator, so 'a,' yields a and an empty string.
            if (!s.Equals("") || sep.Contains(str[str.Length - 1]))
            {
                Array.Resize(ref res, res.Length + 1);
                res[res.Length - 1] = (trim) ? s.Trim() : s;
            }

            return res;
        }

        /// <summary>
        /// Records an error unless a filter applies. Inside an IFP1 block only file errors are
        /// kept, and inside a skipped conditional block only conditional-directive errors. An entry
        /// with the same line, type and code is never added twice, so a line evaluated again within
        /// one pass reports its error once.
        /// </summary>
        private void AddErrorInfo(int line, int type, int code, string message)
        {
            if ((this.IsP1) && (code != ファイル処理不正))
            {
                return;
            }

            if ((!this.IsAssemble) && (code != 条件命令不正))
            {
                return;
            }

            foreach (var error in this.Err)
            {
                if ((error.Line == line) && (error.Type == type) && (error.Code == code))
                {
                    return;
                }
            }

            this.Err.Add(new ErrorInfo(line, type, code, message));
        }

        private void AddErrorInfo(int type, int code, string message)
        {
            this.AddErrorInfo(this.Line, type, code, message);
        }

        // 式演算
        public int Calc32(string exp)
        {
            try
            {
                // IsUndefLabel is cleared after tokenizing and before evaluating, so afterwards it
                // describes only this expression. Any token left unread makes the whole expression
                // an error with result 0, for example the '2' in '1 2', where the blank is an
                // Other token.
                Tokens list = this.ExpAnalysis(exp);
                this.IsUndefLabel = false;
                int result = this.CalcSub(ref list);
                if (!list.IsToken(Type.Eof))
                {
                    this.AddErrorInfo(ERROR, 式不正, string.Format(AsmMsg.IncorrectFormula, exp));
                    return 0;
                }

                return result;
            }
            catch (Exception e)
            {
                // Exceptions raised while tokenizing or evaluating, such as a decimal literal too
                // large for Convert.ToInt32 or a division by zero, become an expression error with
                // result 0.
                this.AddErrorInfo(ERROR, 式不正, e.Message);
                return 0;
            }
        }

        private int Calc(string exp)
        {
            // Calc and Calc16 keep the low 16 bits as a signed value: 0x12345 gives 0x2345, and
            // 0xFFFF gives -1.
            return (short)Calc32(exp);
        }

        // 16ビット演算
        public int Calc16(string exp)
        {
            return (short)Calc32(exp);
        }

        // 8ビット演算
        public byte Calc8(string exp)
        {
            // Keeps the low 8 bits: 0x1FF gives 0xFF, and -1 gives 255.
            return (byte)Calc32(exp);
        }

        private int CalcSub(ref Tokens list)
        {
            // Precedence runs from LogicalOr (lowest) through ^, &, = and <>, comparisons, shifts,
            // + and -, then *, / and %, down to Sign and Num. Every level is left-associative.
            return this.LogicalOr(ref list);
        }

        // 論理和演算
        // ex. val OR var;
        private int LogicalOr(ref Tokens list)
        {
            int left = this.LogicalXor(ref list);

            // Operands are full 32-bit ints, so '|' works on every bit; $F0|$0F gives 255.
            while (list.IsToken(Type.LogicalOperator, "|"))
            {
                list.MoveNext();
                left |= this.LogicalXor(ref list);
            }

            return left;
        }

        // XOR演算
        // ex. val XOR var;
        private int LogicalXor(ref Tokens list)
        {
            int left = this.LogicalAnd(ref list);

            while (list.IsToken(Type.LogicalOperator, "^"))
            {
                list.MoveNext();
                left ^= this.LogicalAnd(ref list);
            }

            return left;
        }

        // 論理積演算
        // ex. val AND var;
        private int LogicalAnd(ref Tokens list)
        {
            int left = this.Equal(ref list);

            while (list.IsToken(Type.LogicalOperator, "&"))
            {
                list.MoveNext();
                left &= this.Equal(ref list);
            }

            return left;
        }

        // 等値演算
        // ex. val{=|<>} var;
        private int Equal(ref Tokens list)
        {
            int left = this.Comparison(ref list);

            // True is -1 (all bits set) and false is 0, so results combine with '&', '|' and '!'
            // as expected, and IF treats -1 as true. For example, '3=3' gives -1.
            while (list.IsToken(Type.EqualOperator))
            {
                switch (list.Current().Text)
                {
                    case "=":
                        list.MoveNext();
                        if (left == this.Comparison(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                    case "<>":
                        list.MoveNext();
                        if (left != this.Comparison(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                }
            }

            return left;
        }

        // 比較演算
        // ex. val rel val;
        private int Comparison(ref Tokens list)
        {
            int left = this.Shift(ref list);

            // Comparisons chain left to right on their 0 or -1 results: '1<2<3' is (1<2) = -1,
            // then -1<3, which gives -1.
            while (list.IsToken(Type.ComparisonOperator))
            {
                switch (list.Current().Text)
                {
                    case ">":
                        list.MoveNext();
                        if (left > this.Shift(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                    case "<":
                        list.MoveNext();
                        if (left < this.Shift(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                    case ">=":
                        list.MoveNext();
                        if (left >= this.Shift(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                    case "<=":
                        list.MoveNext();
                        if (left <= this.Shift(ref list))
                        {
                            left = -1;
                        }
                        else
                        {
                            left = 0;
                        }

                        break;
                }
            }

            return left;
        }

        // シフト演算
        // ex. val {<<|>>} val;
        private int Shift(ref Tokens list)
        {
            int left = this.AddSub(ref list);

            // '>>' shifts a signed int, so negative values keep their sign, and C# uses only the
            // low five bits of the shift count.
            while (list.IsToken(Type.ShiftOperator))
            {
                switch (list.Current().Text)
                {
                    case "<<":
                        list.MoveNext();
                        left <<= this.AddSub(ref list);
                        break;
                    case ">>":
                        list.MoveNext();
                        left >>= this.AddSub(ref list);
                        break;
                }
            }

            return left;
        }

        // 加減演算
        // ex. val {+|-} val;
        private int AddSub(ref Tokens list)
        {
            int left = this.MulDiv(ref list);

            while (list.IsToken(Type.Operator, "+") || list.IsToken(Type.Operator, "-"))
            {
                switch (list.Current().Text)
                {
                    case "+":
                        list.MoveNext();
                        left = left + this.MulDiv(ref list);
                        break;
                    case "-":
                        list.MoveNext();
                        left = left - this.MulDiv(ref list);
                        break;
                }
            }

            return left;
        }

        // 乗除算演算
        // ex. val {*|/|%} val;
        private int MulDiv(ref Tokens list)
        {
            int left = this.Sign(ref list);

            while (list.IsToken(Type.Operator, "*") || list.IsToken(Type.Operator, "/") || list.IsToken(Type.Operator, "%"))
            {
                switch (list.Current().Text)
                {
                    case "*":
                        list.MoveNext();
                        left = left * this.Sign(ref list);
                        break;
                    // Integer division truncates toward zero, so '-7/2' gives -3. A zero divisor
                    // throws DivideByZeroException, which Calc32 turns into an error.
                    case "/":
                        list.MoveNext();
                        left = left / this.Sign(ref list);
                        break;
                    case "%":
                        list.MoveNext();
                        left = left % this.Sign(ref list);
                        break;
                }
            }

            return left;
        }

        // 符号
        // ex. {+|-) Number;
        private int Sign(ref Tokens list)
        {
            int result = 0;
            // A sign applies only to the primary right after it. A second sign, as in '--1',
            // reaches Num as an operator and is an error.
            switch (list.Current().Text)
            {
                case "+":
                    list.MoveNext();
                    result = this.Num(ref list);
                    break;
                case "-":
                    list.MoveNext();
                    result = this.Num(ref list) * (-1);
                    break;
                default:
                    result = this.Num(ref list);
                    break;
            }

            return result;
        }

        // 数値
        // ex. (const | )var | const | (exp)
        private int Num(ref Tokens list)
        {
            // Reads one primary and moves past it. The '!' case returns directly because its
            // recursive Sign call has already moved past its own operand.
            int val = 0;

            switch (list.Current().Type)
            {
                // 数値リテラル
                case Type.NumberLiteral:
                    val = list.Current().Value;
                    break;

                // 文字列リテラル
                case Type.StringConst:
                    try
                    {
                        string text = list.Current().Text;
                        // A single-quoted constant yields the one byte of its character. A
                        // double-quoted one yields its last two bytes, high byte first, so "ABC"
                        // gives 0x4243. An empty string fails and is reported as an incorrect
                        // formula.
                        if (text[0].Equals('\''))
                        {
                            val = Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252").GetBytes(text[1].ToString())[0];
                        }
                        else
                        {
                            text = text.TrimEnd('\"').Substring(1);
                            byte[] b = Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252").GetBytes(text);
                            if (b.Length < 2)
                            {
                                val = b[0];
                            }
                            else
                            {
                                val = (b[b.Length - 2] * 256) + b[b.Length - 1];
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw new Exception(string.Format(AsmMsg.IncorrectFormula, list.Current().Text));
                    }

                    break;

                // カレントロケーション
                case Type.Operator:
                    // '*' reaches Num only in operand position, as in '*+2'; in operator position
                    // MulDiv has already taken it as multiplication.
                    if (list.Current().Text.Equals("*"))
                    {
                        val = this.beforePC;
                        break;
                    }

                    goto default;
                case Type.Other:
                    // Outside OS9 mode '.' is not a value and falls through to the error case.
                    if (list.Current().Text.Equals(".") && this.IsOs9)
                    {
                        val = this.beforeDC;
                        break;
                    }

                    goto default;
                // ラベル
                case Type.Label:
                    val = this.GetLabelValue(list.Current().Text);
                    break;
                case Type.LogicalOperator:
                    // '!' complements every bit of the signed primary that follows it, so '!0'
                    // gives -1.
                    if (list.IsToken(Type.LogicalOperator, "!"))
                    {
                        list.MoveNext();
                        return ~this.Sign(ref list);
                    }

                    goto default;
                case Type.Parenthesis:
                    // A missing ')' reports an error and returns 0 without advancing past the
                    // token.
                    if (list.Current().Text.Equals("("))
                    {
                        list.MoveNext();
                        val = this.CalcSub(ref list);
                        if (list.IsToken(Type.Parenthesis, ")"))
                        {
                            break;
                        }

                        this.AddErrorInfo(ERROR, 式不正, AsmMsg.IncorrectParentheses);
                        return 0;
                    }

                    goto default;
                default:
                    // Any other token reports an error; val stays 0 and the token is still
                    // skipped.
                    this.AddErrorInfo(ERROR, 式不正, string.Format(AsmMsg.IncorrectFormula, list.Current().Text));
                    break;
            }

            list.MoveNext();
            return val;
        }

        /// <summary>
        /// Looks a label up under its local-label key. Before pass 2 a missing label yields 0
        /// silently, so pass 1 can size code that refers forward; from pass 2 on it is an error. In
        /// both cases IsUndefLabel is set.
        /// </summary>
        private int GetLabelValue(string label)
        {
            int val;
            string key = this.GetLocalLabel(label);

            if (!this.LabelTable.TryGetValue(key, out val))
            {
                if (this.Pass < 2)
                {
                    this.IsUndefLabel = true;
                    return 0;
                }

                this.AddErrorInfo(ERROR, 式不正, string.Format(AsmMsg.UndefinedLabel, label));
                this.IsUndefLabel = true;
                return 0;
            }

            // A label known from the previous pass but not yet defined in this one is a forward
            // reference. Without optimizing it also sets IsUndefLabel, so encoders keep the same
            // longer form that pass 1 chose while the label was still missing.
            if (this.Pass > 1)
            {
                if ((!this.DefLabel.Contains(this.IsCase ? key : key.ToUpper())) && (!this.IsOptimize))
                {
                    this.IsUndefLabel = true;
                }
            }

            return val;
        }

        /// <summary>
        /// Folds one byte into the three-byte running value crc; EMOD supplies the starting value
        /// and the final complement. Union overlays D on A (high byte) and B (low byte), so 16-bit
        /// shifts of one byte can be read back as two separate bytes.
        /// </summary>
        private void CalcCRC(byte a, ref byte[] crc)
        {
            byte b;
            Union u = new Union();

            // crc[0] takes the old crc[1], and the input byte XOR the old crc[0] becomes b. The
            // next steps leave crc[1]:crc[2], read as a 16-bit value, equal to (old crc[2] << 8) ^
            // (b << 1) ^ (b << 6).
            b = (byte)(a ^ crc[0]);
            crc[0] = crc[1];
            crc[1] = crc[2];

            u.A = 0;
            u.B = b;
            u.D *= 2;
            u.A = (byte)(u.A ^ crc[1]);
            crc[1] = u.A;
            crc[2] = u.B;
            u.B = 0;
            u.A = b;
            u.D /= 4;
            u.A = (byte)(u.A ^ crc[1]);
            u.B = (byte)(u.B ^ crc[2]);
            crc[1] = u.A;
            crc[2] = u.B;

            // These three shift-and-XOR steps leave in bit 7 of u.A the XOR of all eight bits of
            // b. The test below therefore holds exactly when b has an odd number of set bits, and
            // then 0x80 is XORed into crc[0] and 0x21 into crc[2].
            u.A = (byte)(b * 2);
            u.A = (byte)(u.A ^ b);
            b = u.A;
            u.A *= 4;
            u.A = (byte)(u.A ^ b);
            b = u.A;
            u.A *= 16;
            u.A = (byte)(u.A ^ b);

            if (u.A >= 128)
            {
                u.A = 128;
                u.B = 33;
                u.A = (byte)(u.A ^ crc[0]);
                crc[0] = u.A;
                u.B = (byte)(u.B ^ crc[2]);
                crc[2] = u.B;
            }
        }

        // 式解析
        private Tokens ExpAnalysis(string exp)
        {
            // Turns an expression into tokens, trying two-character operators before one-character
            // ones. Numbers are decimal, '$' hex, '@' octal or '%' binary, but a prefix counts
            // only when a valid digit follows, so otherwise '%' becomes modulo and '@' starts a
            // label. Blanks are not skipped and become Other tokens, so an expression must not
            // contain blanks outside quotes.
            Tokens tokenList = new Tokens();
            int i = 0;

            while (i < exp.Length)
            {
                string word = i + 1 < exp.Length ? exp.Substring(i, 2) : "";

                if (word.Equals("<<") || word.Equals(">>"))
                {
                    tokenList.Add(word, Type.ShiftOperator);
                    i += 2;
                    continue;
                }

                if (word.Equals("<>"))
                {
                    tokenList.Add(word, Type.EqualOperator);
                    i += 2;
                    continue;
                }

                if (exp[i].Equals('='))
                {
                    tokenList.Add(exp[i++].ToString(), Type.EqualOperator);
                    continue;
                }

                if (word.Equals("<=") || word.Equals(">="))
                {
                    tokenList.Add(word, Type.ComparisonOperator);
                    i += 2;
                    continue;
                }

                if (Regex.IsMatch(exp[i].ToString(), @"[<>]"))
                {
                    tokenList.Add(exp[i++].ToString(), Type.ComparisonOperator); 
                    continue;
                }

                if (Regex.IsMatch(exp[i].ToString(), @"[|&!^]"))
                {
                    tokenList.Add(exp[i++].ToString(), Type.LogicalOperator);
                    continue;
                }

                if (Regex.IsMatch(exp[i].ToString(), "[0-9]"))
                {
                    string s = exp[i++].ToString();
                    while ((i < exp.Length) && Regex.IsMatch(exp[i].ToString(), "[0-9]"))
                    {
                        s += exp[i++].ToString();
                    }

                    tokenList.Add(s, Type.NumberLiteral, Convert.ToInt32(s));
                    continue;
                }

                if (exp[i].Equals('$') && i + 1 < exp.Length)
                {
                    if (Regex.IsMatch(exp[i + 1].ToString(), "[0-9A-Fa-f]"))
                    {
                        string s = exp[i++].ToString();
                        while ((i < exp.Length) && Regex.IsMatch(exp[i].ToString(), "[0-9A-Fa-f]"))
                        {
                            s += exp[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral, Convert.ToInt32(s.Substring(1), 16));
                        continue;
                    }
                }

                // Because '@' followed by 0-7 is read as octal, a name like '@1X' splits into the
                // number 1 and the label X.
                if (exp[i].Equals('@') && i + 1 < exp.Length)
                {
                    if (Regex.IsMatch(exp[i + 1].ToString(), "[0-7]"))
                    {
                        string s = exp[i++].ToString();
                        while ((i < exp.Length) && Regex.IsMatch(exp[i].ToString(), "[0-7]"))
                        {
                            s += exp[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral, Convert.ToInt32(s.Substring(1), 8));
                        continue;
                    }
                }

                if (exp[i].Equals('%') && i + 1 < exp.Length)
                {
                    if (Regex.IsMatch(exp[i + 1].ToString(), "[01]"))
                    {
                        string s = exp[i++].ToString();
                        while ((i < exp.Length) && Regex.IsMatch(exp[i].ToString(), "[01]"))
                        {
                            s += exp[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral, Convert.ToInt32(s.Substring(1), 2));
                        continue;
                    }
                }

                // A quote needs at least one more character to start a constant. GetStrConst
                // returns the literal text, so i skips the whole constant.
                if (i + 1 < exp.Length)
                {
                    if (exp[i].Equals('\'') || exp[i].Equals('"'))
                    {
                        string s = this.GetStrConst(exp.Substring(i));
                        i += s.Length;
                        tokenList.Add(s, Type.StringConst);
                        continue;
                    }
                }

                // Names may start with a letter, '_', '.' or '@', and later characters may also
                // include '$'. The lone characters '_', '.' and '@' become Other tokens, which is
                // how Num can treat '.' as beforeDC.
                if (Regex.IsMatch(exp[i].ToString(), "[A-Za-z_.@]"))
                {
                    string s = exp[i++].ToString();
                    while ((i < exp.Length) && Regex.IsMatch(exp[i].ToString(), "[A-Za-z0-9_.$]"))
                    {
                        s += exp[i++].ToString();
                    }

                    if (s.Equals("_") || s.Equals(".") || s.Equals("@"))
                    {
                        tokenList.Add(s, Type.Other);
                    }
                    else
                    {
                        tokenList.Add(s, Type.Label);
                    }

                    continue;
                }

                if (Regex.IsMatch(exp[i].ToString(), "[+\\-*/%]"))
                {
                    tokenList.Add(exp[i++].ToString(), Type.Operator);
                    continue;
                }

                if (Regex.IsMatch(exp[i].ToString(), "[()]"))
                {
                    tokenList.Add(exp[i++].ToString(), Type.Parenthesis);
                    continue;
                }

                // Anything else, including blanks, ',' and '#', becomes a one-character Other
                // token, which Num rejects.
                tokenList.Add(exp[i++].ToString(), Type.Other);
            }

            return tokenList;
        }

        // パラメータ解析
        private Tokens LineParamAnalysis(string text)
        {
            // Tokenizes one line field for ConvertParam. Unlike ExpAnalysis it keeps blanks as
            // tokens and computes no values, so joining the token texts restores the field. Quotes
            // get no special treatment, so names inside quoted text can be substituted too.
            Tokens tokenList = new Tokens();
            int i = 0;

            while (i < text.Length)
            {
                if (text[i].Equals(' ') || text[i].Equals('\t'))
                {
                    string s = "";
                    while ((i < text.Length) && (text[i].Equals(' ') || text[i].Equals('\t')))
                    {
                        s += text[i++].ToString();
                    }

                    tokenList.Add(s, Type.Blank);
                    continue;
                }

                if (Regex.IsMatch(text[i].ToString(), "[0-9]"))
                {
                    string s = text[i++].ToString();
                    while ((i < text.Length) && Regex.IsMatch(text[i].ToString(), "[0-9]"))
                    {
                        s += text[i++].ToString();
                    }

                    tokenList.Add(s, Type.NumberLiteral);
                    continue;
                }

                if (text[i].Equals('$') && i + 1 < text.Length)
                {
                    if (Regex.IsMatch(text[i + 1].ToString(), "[0-9A-Fa-f]"))
                    {
                        string s = text[i++].ToString();
                        while ((i < text.Length) && Regex.IsMatch(text[i].ToString(), "[0-9A-Fa-f]"))
                        {
                            s += text[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral);
                        continue;
                    }
                }

                if (text[i].Equals('@') && i + 1 < text.Length)
                {
                    if (Regex.IsMatch(text[i + 1].ToString(), "[0-7]"))
                    {
                        string s = text[i++].ToString();
                        while ((i < text.Length) && Regex.IsMatch(text[i].ToString(), "[0-7]"))
                        {
                            s += text[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral);
                        continue;
                    }
                }

                if (text[i].Equals('%') && i + 1 < text.Length)
                {
                    if (Regex.IsMatch(text[i + 1].ToString(), "[01]"))
                    {
                        string s = text[i++].ToString();
                        while ((i < text.Length) && Regex.IsMatch(text[i].ToString(), "[01]"))
                        {
                            s += text[i++].ToString();
                        }

                        tokenList.Add(s, Type.NumberLiteral);
                        continue;
                    }
                }

                // '@' is not a name character here, so '@&N' splits into '@', '&' and N.
                if (Regex.IsMatch(text[i].ToString(), "[A-Za-z_.]"))
                {
                    string s = text[i++].ToString();
                    while ((i < text.Length) && Regex.IsMatch(text[i].ToString(), "[A-Za-z0-9_.$]"))
                    {
                        s += text[i++].ToString();
                    }

                    tokenList.Add(s, Type.Label);
                    continue;
                }

                // '&' is kept as a token of its own; ConvertParam drops it when it sits next to a
                // parameter name.
                if (text[i].Equals('&'))
                {
                    tokenList.Add(text[i++].ToString(), Type.Ampersand);
                    continue;
                }

                tokenList.Add(text[i++].ToString(), Type.Other);
            }

            return tokenList;
        }

        // 行解析
        private void LineAnalysis(string text)
        {
            // Splits a source line into the shared fields. The label is everything before the
            // first blank, so a line starting with a blank or tab has no label; the opcode is the
            // next word, the operand the word after it, and the rest is the comment. Blank lines,
            // and lines starting with '*' or (after blanks) with ';', are entirely comment.
            int index = 0;

            this.Label = "";
            this.Opecode = "";
            this.Operand = "";
            this.Comment = "";

            if (text.Trim().Equals("") || text.StartsWith("*") || text.Trim().StartsWith(";"))
            {
                this.Comment = text;
                return;
            }

            // ラベル解析
            while ((index < text.Length) && (!text[index].Equals(' ') && !text[index].Equals('\t')))
            {
                this.Label += text[index++].ToString();
            }

            while ((index < text.Length) && (text[index].Equals(' ') || text[index].Equals('\t')))
            {
                index++;
            }

            // オペコード解析
            int temp = index;
            while ((index < text.Length) && (!text[index].Equals(' ') && !text[index].Equals('\t')))
            {
                this.Opecode += text[index++].ToString();
            }

            // An empty opcode, or one starting with ';', marks a label-only line whose remainder
            // is comment.
            if (this.Opecode.Equals("") || this.Opecode.StartsWith(";"))
            {
                this.Opecode = "";
                this.Comment = text.Substring(temp);
                return;
            }

            while ((index < text.Length) && (text[index].Equals(' ') || text[index].Equals('\t')))
            {
                index++;
            }

            int[] opInfo;
            // Kind-1 mnemonics take no operand, nor do ELSE, ENDIF and PROC, so whatever follows
            // them is comment even without ';', as in 'NOP  wait here'.
            this.Mnemonic.TryGetValue(this.Opecode.ToUpper(), out opInfo);
            if (opInfo != null)
            {
                if ((opInfo[1] == 1) || this.IsOpecode("ELSE") || this.IsOpecode("ENDIF") || this.IsOpecode("PROC"))
                {
                    this.Comment = text.Substring(index);
                    return;
                }
            }

            // オペランド解析
            if (this.IsOpecode("FCC") || this.IsOpecode("FCN") || this.IsOpecode("FCS") || this.IsOpecode("IRP") || this.IsOpecode("IRPC") || this.MacroTable.ContainsKey(this.Opecode))
            {
                while ((index < text.Length) && (!text[index].Equals(' ') && !text[index].Equals('\t')))
                {
                    if (Regex.IsMatch(text[index].ToString(), "[^A-Za-z0-9,$@%_!\\-&]"))
                    {
                        char c = text[index];
                        this.Operand += text[index++].ToString();

                        if (c.Equals('<'))
                        {
                            c = '>';
                        }

                        while (index < text.Length)
                        {
                            this.Operand += text[index].ToString();
                            if (text[index++].Equals(c))
                            {
                                break;
                            }
                        }

                        continue;
                    }

                    while ((index < text.Length) && !text[index].Equals(' ') && !text[index].Equals('\t') && !text[index].Equals(','))
                    {
                        this.Operand += text[index++].ToString();
                    }

                    if ((index < text.Length) && text[index].Equals(','))
                    {
                        this.Operand += text[index++].ToString();
                    }
                }
            }
            else
            {
                while ((index < text.Length) && (!text[index].Equals(' ') && !text[index].Equals('\t')))
                {
                    if (text[index].Equals('\'') || text[index].Equals('"'))
                    {
                        string str = this.GetStrConst(text.Substring(index));
                        this.Operand += str;
                        index += str.Length;
                        continue;
                    }

                    this.Operand += text[index++].ToString();
                }
            }

            while ((index < text.Length) && (text[index].Equals(' ') || text[index].Equals('\t')))
            {
                index++;
            }

            // コメント解析
            this.Comment = text.Substring(index);
        }

        private string GetStrConst(string text)
        {
            string str = text[0].ToString();
            int index = 0;

            if (str.Equals("'"))
            {
                if (++index < text.Length)
                {
                    str += text[index].ToString();
                    if (++index < text.Length)
                    {
                        if (text[index].Equals('\''))
                        {
                            str += "'";
                        }
                    }
                }

                return str;
            }

            if (str.Equals("\""))
            {
                while (++index < text.Length)
                {
                    str += text[index].ToString();
                    if (text[index].Equals('"'))
                    {
                        break;
                    }
                }
            }

            return str;
        }

        // インデックス解析
        private IndexInfo IndexAnalysis()
        {
            IndexInfo info = new IndexInfo();
            string operand = this.Operand;

            if (operand[0].Equals('<') || operand[0].Equals('>'))
            {
                if (operand[1].Equals('['))
                {
                    if (operand[operand.Length - 1].Equals(']'))
                    {
                        info.Indirect = true;
                        info.offset = operand[0].Equals('<') ? 8 : 16;
                        operand = operand.Substring(2, operand.Length - 3);
                    }
                }
            }

            if (operand[0].Equals('['))
            {
                if (operand[operand.Length - 1].Equals(']'))
                {
                    info.Indirect = true;
                    operand = operand.Substring(1, operand.Length - 2);
                }
            }

            if (operand[0].Equals(','))
            {
                info.Mode = IndexMode.ZeroOffset;
                info.Param1 = "";
                info.Param2 = operand.Substring(1);

                if (info.Param2.StartsWith("--"))
                {
                    info.Mode = IndexMode.AutoDec2;
                    info.Param2 = info.Param2.Substring(2);
                }
                else
                {
                    if (info.Param2.StartsWith("-"))
                    {
                        info.Mode = IndexMode.AutoDec;
                        info.Param2 = info.Param2.Substring(1);
                    }
                    else
                    {
                        if (info.Param2.EndsWith("++"))
                        {
                            info.Mode = IndexMode.AutoInc2;
                            info.Param2 = info.Param2.Substring(0, info.Param2.Length - 2);
                        }
                        else if (info.Param2.EndsWith("+"))
                        {
                            info.Mode = IndexMode.AutoInc;
                            info.Param2 = info.Param2.Substring(0, info.Param2.Length - 1);
                        }
                    }
                }

                return info;
            }

            if (operand.ToUpper().StartsWith("A,") || operand.ToUpper().StartsWith("B,") || operand.ToUpper().StartsWith("D,"))
            {
                info.Mode = IndexMode.AccumuOffset;
                info.Param1 = operand[0].ToString();
                info.Param2 = operand.Substring(2);
                return info;
            }

            info.Mode = IndexMode.ConstantOffset;

            for (int i = 0; i < operand.Length; i++)
            {
                if (operand[i].Equals('"') || operand[i].Equals('\''))
                {
                    i += this.GetStrConst(operand.Substring(i)).Length - 1;
                }
                else if (operand[i].Equals(','))
                {
                    info.Param1 = operand.Substring(0, i);
                    info.Param2 = operand.Substring(i + 1);
                    break;
                }
            }

            if (info.Param2.ToUpper().Equals("PC") || info.Param2.ToUpper().Equals("PCR"))
            {
                info.Mode = IndexMode.PCR;
            }

            return info;
        }

        // アドレッシング判別
        private Addressing GetAddressing()
        {
            if (this.Operand.Equals(""))
            {
                return Addressing.Inhelent;
            }

            for (int i = 0; i < this.Operand.Length; i++)
            {
                if (this.Operand[i].Equals('"') || this.Operand[i].Equals('\''))
                {
                    i += this.GetStrConst(this.Operand.Substring(i)).Length - 1;
                }
                else if (this.Operand[i].Equals(','))
                {
                    return Addressing.Index;
                }
            }

            if (this.Operand[0].Equals('<'))
            {
                return Addressing.Direct;
            }

            if (this.Operand[0].Equals('>'))
            {
                if (this.Operand[1].Equals('['))
                {
                    if (this.Operand[this.Operand.Length - 1].Equals(']'))
                    {
                        return Addressing.ExtInDirect;
                    }
                }

                return Addressing.Extend;
            }

            if (this.Operand[0].Equals('#'))
            {
                return Addressing.Immediate;
            }

            if (this.Operand[0].Equals('['))
            {
                if (this.Operand[this.Operand.Length - 1].Equals(']'))
                {
                    return Addressing.ExtInDirect;
                }
            }

            return Addressing.ExtOrDirect;
        }

        private string GetLabelName(string label)
        {
            label = this.IsCase ? label : label.ToUpper();

            if (!label.StartsWith("@"))
            {
                return label;
            }

            int[] proc = this.procstack.ToArray();
            if (proc.Length != 0)
            {
                label = label + "," + proc[0].ToString();
            }

            return label;
        }

        private string GetLocalLabel(string label)
        {
            label = this.IsCase ? label : label.ToUpper();

            if (!label.StartsWith("@"))
            {
                return label;
            }

            int[] proc = this.procstack.ToArray();

            foreach (int i in proc)
            {
                if (this.LabelTable.ContainsKey(label + "," + i.ToString()))
                {
                    return label + "," + i.ToString();
                }
            }

            return label;
        }

        private bool PROC(string[] text, ref int line)
        {
            if ((!this.IsAssemble) || (!this.IsOpecode("PROC")))
            {
                return false;
            }

            List<string> temp = new List<string>();
            int cnt = 0;

            // ソースコード取得
            this.WriteAsmList(new Dictionary<int, byte>(), this.beforePC, false);

            this.Line++;
            for (line = line + 1; line < text.Length; line++)
            {
                this.LineAnalysis(text[line]);
                if (this.IsOpecode("PROC"))
                {
                    cnt++;
                }

                temp.Add(text[line]);
                this.Line++;

                if (this.IsOpecode("ENDP"))
                {
                    if (cnt-- <= 0)
                    {
                        break;
                    }
                }
            }

            int n = this.ifstack.Count();
            this.procstack.Push(this.CntProc++);

            if (this.Pass < 2)
            {
                this.Pass1sub(temp.ToArray());
            }
            else
            {
                this.Pass2sub(temp.ToArray());
            }

            this.procstack.Pop();
            if (n < this.ifstack.Count())
            {
                do
                {
                    this.ifstack.Pop();
                } while (n < this.ifstack.Count());

                if ((this.ifstack.Count == 0) || this.ifstack.Peek().IsAssemble)
                {
                    this.IsAssemble = true;
                }
                else
                {
                    this.IsAssemble = false;
                }
            }

            return true;
        }

        private bool ExpandMacro(string[] text, ref int line)
        {
            if (!this.IsAssemble)
            {
                return false;
            }

            if (this.IsOpecode("ENDM"))
            {
                return this.ENDM();
            }

            List<string> temp = new List<string>();
            Table<string, string>[] ptable = new Table<string, string>[0];
            string label = this.Label;
            string opecode = this.Opecode.ToUpper();
            int count = 0;
            int cnt = 0;

            if (!this.GetMacroParam(ref count, ref ptable))
            {
                return false;
            }

            // ソースコード取得
            this.WriteAsmList(new Dictionary<int, byte>(), this.beforePC, true);

            this.Line++;

            if (!this.MacroTable.ContainsKey(this.Opecode))
            {
                for (line = line + 1; line < text.Length; line++)
                {
                    this.LineAnalysis(text[line]);
                    if (this.IsOpecode("MACRO") || this.IsOpecode("REPT") || this.IsOpecode("IRP") || this.IsOpecode("IRPC"))
                    {
                        cnt++;
                    }

                    temp.Add(text[line]);
                    this.WriteAsmList(new Dictionary<int, byte>(), this.beforePC, true);
                    this.Line++;

                    if (this.IsOpecode("ENDM"))
                    {
                        if (cnt-- <= 0)
                        {
                            break;
                        }
                    }
                }

                if (opecode.Equals("MACRO"))
                {
                    if (this.MacroTable.ContainsKey(label))
                    {
                        this.MacroTable[label] = temp;
                    }
                    else
                    {
                        this.MacroTable.Add(label, temp);
                    }
                }
            }
            else
            {
                temp = this.MacroTable[this.Opecode];
            }

            if (!opecode.Equals("MACRO"))
            {
                for (int i = 0; i < count; i++)
                {
                    int n = this.ifstack.Count();
                    if (this.CntMacro++ > 255)
                    {
                        this.AddErrorInfo(ERROR, マクロ不正, AsmMsg.NestingOverflowMacro);
                        return false;
                    }

                    this.paramstack.Push(ptable[i]);

                    if (this.Pass < 2)
                    {
                        this.Pass1sub(temp.ToArray());
                    }
                    else
                    {
                        this.Pass2sub(temp.ToArray());
                    }

                    this.paramstack.Pop();
                    if (n < this.ifstack.Count())
                    {
                        do
                        {
                            this.ifstack.Pop();
                        } while (n < this.ifstack.Count());

                        if ((this.ifstack.Count == 0) || this.ifstack.Peek().IsAssemble)
                        {
                            this.IsAssemble = true;
                        }
                        else
                        {
                            this.IsAssemble = false;
                        }
                    }

                    if (this.IsOpecode("EXITM") || this.IsOpecode("END"))
                    {
                        break;
                    }
                }
            }

            return true;
        }

        private bool GetMacroParam(ref int cnt, ref Table<string, string>[] ptable)
        {
            string[] operand = this.Split(this.Operand, new char[] { ',' }, true);

            if (this.MacroTable.ContainsKey(this.Opecode))
            {
                cnt = 1;
                Array.Resize(ref ptable, cnt);

                ptable[0] = new Table<string, string>();
                ptable[0].IsCase = this.IsCase;

                if (this.MacroParam[this.Opecode].Count() != operand.Length)
                {
                    this.AddErrorInfo(WARNING, マクロ不正, AsmMsg.MacroParamUnmatch);
                }

                for (int i = 0; i < this.MacroParam[this.Opecode].Count(); i++)
                {
                    string s = i < operand.Length ? operand[i] : "";
                    if (s.StartsWith("%") && (s.Length > 1))
                    {
                        s = this.Calc(s.Substring(1)).ToString();
                    }

                    if (ptable[0].ContainsKey(this.MacroParam[this.Opecode][i]))
                    {
                        ptable[0][this.MacroParam[this.Opecode][i]] = s;
                    }
                    else
                    {
                        ptable[0].Add(this.MacroParam[this.Opecode][i], s);
                    }
                }

                return true;
            }

            switch (this.Opecode.ToUpper())
            {
                case "REPT":
                    cnt = this.Calc(this.Operand);
                    if (cnt < 0)
                    {
                        cnt = 65536 + cnt;
                    }

                    Array.Resize(ref ptable, cnt);
                    for (int i = 0; i < cnt; i++)
                    {
                        ptable[i] = new Table<string, string>();
                        ptable[i].IsCase = this.IsCase;
                    }

                    break;

                case "IRPC":
                    if (operand.Length != 2)
                    {
                        this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                        cnt = 0;
                        break;
                    }

                    this.CheckMacro(operand[0]);
                    cnt = operand[1].Length;
                    Array.Resize(ref ptable, cnt);
                    for (int i = 0; i < cnt; i++)
                    {
                        ptable[i] = new Table<string, string>();
                        ptable[i].IsCase = this.IsCase;
                        ptable[i].Add(operand[0], operand[1][i].ToString());
                    }

                    break;

                case "IRP":
                    if (operand.Length != 2)
                    {
                        this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                        cnt = 0;
                        break;
                    }

                    this.CheckMacro(operand[0]);
                    string[] temp = this.Split(operand[1], new char[] { ',' }, false);
                    cnt = temp.Length;
                    Array.Resize(ref ptable, cnt);
                    for (int i = 0; i < cnt; i++)
                    {
                        ptable[i] = new Table<string, string>();
                        ptable[i].IsCase = this.IsCase;
                        ptable[i].Add(operand[0], temp[i]);
                    }

                    break;

                case "MACRO":
                    if (this.Label.Equals(""))
                    {
                        this.AddErrorInfo(ERROR, マクロ不正, string.Format(AsmMsg.InvalidMacroName, this.Label));
                        break;
                    }

                    this.CheckMacro(this.Label);
                    List<string> name = new List<string>();

                    foreach (string s in operand)
                    {
                        if (!s.Equals(""))
                        {
                            this.CheckMacro(s);
                            string str = this.IsCase ? s : s.ToUpper();
                            if (name.Contains(str))
                            {
                                this.AddErrorInfo(WARNING, マクロ不正, string.Format(AsmMsg.MultiplyDefinedParameter, s));
                            }
                            else
                            {
                                name.Add(str);
                            }
                        }
                    }

                    if (this.MacroParam.ContainsKey(this.Label))
                    {
                        this.MacroParam[this.Label] = operand.ToList();
                    }
                    else
                    {
                        this.MacroParam.Add(this.Label, operand.ToList());
                    }

                    break;

                default:
                    return false;
            }

            return true;
        }

        private bool ENDM()
        {
            if (--this.CntMacro < 0)
            {
                this.AddErrorInfo(ERROR, マクロ不正, AsmMsg.EndmWithoutMacro);
                this.CntMacro = 0;
                return false;
            }

            if (!this.Label.Equals(""))
            {
                return false;
            }

            return true;
        }

        private void LOCAL()
        {
            if (this.paramstack.Count == 0)
            {
                this.AddErrorInfo(ERROR, マクロ不正, AsmMsg.LocalOutsideMacro);
                return;
            }

            string[] loc = this.Split(this.Operand, new char[] { ',' }, true);
            foreach (string str in loc)
            {
                if (this.paramstack.Peek().ContainsKey(str))
                {
                    this.AddErrorInfo(WARNING, マクロ不正, string.Format(AsmMsg.MultiplyDefinedParameter, str));
                    this.CntLocal++;
                }
                else
                {
                    this.paramstack.Peek().Add(str, "__" + (++this.CntLocal).ToString("D4"));
                }
            }
        }

        private string ConvertParam(string text)
        {
            Tokens tokenList = this.LineParamAnalysis(text);
            string result = "";

            for (int i = 0; i < tokenList.Count(); i++)
            {
                string str = "";
                if (this.TryGetMacroParam(tokenList[i].Text, out str))
                {
                    if ((i != 0 && tokenList[i - 1].Text.Equals("&")) || ((i < tokenList.Count() - 1) && tokenList[i + 1].Text.Equals("&")))
                    {
                        tokenList[i].Text = str;
                        if ((i > 0) && tokenList[i - 1].Text.Equals("&"))
                        {
                            tokenList[i - 1].Type = Type.LinkedAmpersand;
                        }

                        if ((i < tokenList.Count() - 1) && tokenList[i + 1].Text.Equals("&"))
                        {
                            tokenList[i + 1].Type = Type.LinkedAmpersand;
                        }
                    }
                }
            }

            foreach (Token t in tokenList)
            {
                if (t.Type != Type.LinkedAmpersand)
                {
                    result += t.Text;
                }
            }

            return result;
        }

        private bool TryGetMacroParam(string text, out string param)
        {
            param = "";
            if (this.paramstack.Count <= 0)
            {
                return false;
            }

            Table<string, string>[] pstack = this.paramstack.ToArray();
            // ToArray lists the top of the stack first, so this loop checks the innermost
            // expansion first and the inner binding wins when names clash.
            for (int i = 0; i < pstack.Count(); i++)
            {
                if (pstack[i].ContainsKey(text))
                {
                    param = pstack[i][text];
                    return true;
                }
            }

            return false;
        }

        // オブジェクトコードの生成
        private Dictionary<int, byte> BinaryGenerate6809(int[] p)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            switch (p[1])
            {
                case 1:
                    this.Output1Byte(ref obj, p[0]);
                    break;
                case 2:
                    obj = this.AccmOperation(p[0]);
                    break;
                case 3:
                    obj = this.MemoryOperation(p[0]);
                    break;
                case 4:
                    obj = this.ShortBranch(p[0]);
                    break;
                case 5:
                    obj = this.LongBranch(p[0]);
                    break;
                case 6:
                    obj = this.Immediate(p[0]);
                    break;
                case 7:
                    obj = this.AdddSubd(p[0]);
                    break;
                case 8:
                    obj = this.CMP(p[0]);
                    break;
                case 9:
                    obj = this.LD(p[0]);
                    break;
                case 10:
                    obj = this.ST(p[0]);
                    break;
                case 11:
                    obj = this.MemoryOperation(p[0]);
                    break;
                case 12:
                    obj = this.JSR(p[0]);
                    break;
                case 13:
                    obj = this.LEA(p[0]);
                    break;
                case 14:
                    obj = this.ExgTfr(p[0]);
                    break;
                case 15:
                    obj = this.PshPul(p[0]);
                    break;
                case 16:
                    if (this.IsOpecode("SWI2"))
                    {
                        this.Output1Byte(ref obj, 16);
                    }

                    if (this.IsOpecode("SWI3"))
                    {
                        this.Output1Byte(ref obj, 17);
                    }

                    this.Output1Byte(ref obj, p[0]);
                    break;
                case 17:
                    obj = this.BraBsr(p[0], true);
                    break;
                case 18:
                    obj = this.LbraLbsr(p[0], true);
                    break;

                default:
                    this.AddErrorInfo(ERROR, 未定義命令, string.Format(AsmMsg.UnimplementedOpecode, this.Opecode));
                    break;
            }

            return obj;
        }

        // 累算器操作命令
        private Dictionary<int, byte> AccmOperation(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            switch (this.GetAddressing())
            {
                case Addressing.Immediate:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((val > 255) || (val < -128))
                    {
                        this.AddErrorInfo(ERROR, 値不正, AsmMsg.DataLengthUnmatch);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Direct:
                    this.Output1Byte(ref obj, code + 16);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((ushort)val / 256 != (ushort)this.DP)
                    {
                        this.AddErrorInfo(WARNING, 値不正, AsmMsg.NotMatchDP);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Index:
                    this.Output1Byte(ref obj, code + 0x20);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code + 0x20);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Extend:
                    this.Output1Byte(ref obj, code + 48);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.ExtOrDirect:
                    val = this.Calc(this.Operand);
                    if (((ushort)val / 256 == (ushort)this.DP) && !this.IsUndefLabel)
                    {
                        this.Output1Byte(ref obj, code + 16);
                        this.Output1Byte(ref obj, val);
                    }
                    else
                    {
                        this.Output1Byte(ref obj, code + 48);
                        this.Output2Bytes(ref obj, val);
                    }

                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // メモリ操作命令
        private Dictionary<int, byte> MemoryOperation(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            switch (this.GetAddressing())
            {
                case Addressing.Direct:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((ushort)val / 256 != (ushort)this.DP)
                    {
                        this.AddErrorInfo(WARNING, 値不正, AsmMsg.NotMatchDP);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Index:
                    this.Output1Byte(ref obj, code + 0x60);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code + 0x60);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Extend:
                    this.Output1Byte(ref obj, code + 112);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.ExtOrDirect:
                    val = this.Calc(this.Operand);
                    if (((ushort)val / 256 == (ushort)this.DP) && !this.IsUndefLabel)
                    {
                        this.Output1Byte(ref obj, code);
                        this.Output1Byte(ref obj, val);
                    }
                    else
                    {
                        this.Output1Byte(ref obj, code + 112);
                        this.Output2Bytes(ref obj, val);
                    }

                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // ブランチ命令本体
        private Dictionary<int, byte> ShortBranch(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = (ushort)this.Calc(this.Operand) - (ushort)this.beforePC - 2;
            int tpass = this.Pass;

            if (((val > 127) || (val < -128)) && (this.Pass > 1))
            {
                if (!this.IsOptimize)
                {
                    this.AddErrorInfo(ERROR, ブランチ不正, AsmMsg.ShortBranchTooFar);
                }
                else
                {
                    this.AddErrorInfo(MESSAGE, ブランチ最適化, AsmMsg.ReplacedLongBranch);
                    int[] t;
                    this.Mnemonic.TryGetValue("L" + this.Opecode.ToUpper(), out t);

                    this.Pass = 0;
                    obj = this.LongBranch(t[0]);
                    this.Pass = tpass;

                    return obj;
                }
            }

            this.Output1Byte(ref obj, code);
            this.Output1Byte(ref obj, val);
            return obj;
        }

        // 長距離ブランチ命令
        private Dictionary<int, byte> LongBranch(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = (ushort)this.Calc(this.Operand) - (ushort)this.beforePC - 4;
            int tpass = this.Pass;

            if ((val < 126) && (val > -131) && (this.Pass > 1))
            {
                if (!this.IsOptimize)
                {
                    this.AddErrorInfo(WARNING, ブランチ警告, AsmMsg.ShortBranchReachable);
                }
                else
                {
                    this.AddErrorInfo(MESSAGE, ブランチ最適化, AsmMsg.ReplacedShortBranch);
                    int[] t;
                    this.Mnemonic.TryGetValue(this.Opecode.Substring(1).ToUpper(), out t);

                    this.Pass = 0;
                    obj = this.ShortBranch(t[0]);
                    this.Pass = tpass;

                    return obj;
                }
            }

            this.Output1Byte(ref obj, 16);
            this.Output1Byte(ref obj, code);
            this.Output2Bytes(ref obj, val);
            return obj;
        }

        // イミディエイト(ビット命令)
        private Dictionary<int, byte> Immediate(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            if (this.GetAddressing() == Addressing.Immediate)
            {
                this.Output1Byte(ref obj, code);
                val = this.Calc(this.Operand.Substring(1));

                if ((code == 143) || (code == 207))
                {
                    this.Output2Bytes(ref obj, val);
                }
                else
                {
                    if ((val > 255) || (val < -128))
                    {
                        this.AddErrorInfo(ERROR, 値不正, string.Format(AsmMsg.ValueOutOfRange, this.Operand));
                    }

                    this.Output1Byte(ref obj, val);
                }
            }
            else
            {
                this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
            }

            return obj;
        }

        // 16ビット版演算
        private Dictionary<int, byte> AdddSubd(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            switch (this.GetAddressing())
            {
                case Addressing.Immediate:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Direct:
                    this.Output1Byte(ref obj, code + 16);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((ushort)val / 256 != (ushort)this.DP)
                    {
                        this.AddErrorInfo(WARNING, 値不正, AsmMsg.NotMatchDP);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Index:
                    this.Output1Byte(ref obj, code + 0x20);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code + 0x20);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Extend:
                    this.Output1Byte(ref obj, code + 48);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.ExtOrDirect:
                    val = this.Calc(this.Operand);
                    if (((ushort)val / 256 == (ushort)this.DP) && !this.IsUndefLabel)
                    {
                        this.Output1Byte(ref obj, code + 16);
                        this.Output1Byte(ref obj, val);
                    }
                    else
                    {
                        this.Output1Byte(ref obj, code + 48);
                        this.Output2Bytes(ref obj, val);
                    }

                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // CMP
        private Dictionary<int, byte> CMP(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            this.GetAddressing();

            if (this.IsOpecode("CMPD") || this.IsOpecode("CMPY"))
            {
                this.Output1Byte(ref obj, 16);
            }

            if (this.IsOpecode("CMPU") || this.IsOpecode("CMPS"))
            {
                this.Output1Byte(ref obj, 17);
            }

            foreach (var temp in this.AdddSubd(code))
            {
                obj.Add(temp.Key, temp.Value);
            }

            return obj;
        }

        // LD
        private Dictionary<int, byte> LD(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            this.GetAddressing();

            if (this.IsOpecode("LDS") || this.IsOpecode("LDY"))
            {
                this.Output1Byte(ref obj, 16);
            }

            foreach (var temp in this.AdddSubd(code))
            {
                obj.Add(temp.Key, temp.Value);
            }

            return obj;
        }

        // ST
        private Dictionary<int, byte> ST(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;
            Addressing addr = this.GetAddressing();

            if (this.IsOpecode("STS") || this.IsOpecode("STY"))
            {
                this.Output1Byte(ref obj, 16);
            }

            switch (addr)
            {
                case Addressing.Direct:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((ushort)val / 256 != (ushort)this.DP)
                    {
                        this.AddErrorInfo(WARNING, 値不正, AsmMsg.NotMatchDP);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Index:
                    this.Output1Byte(ref obj, code + 16);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code + 16);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Extend:
                    this.Output1Byte(ref obj, code + 0x20);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.ExtOrDirect:
                    val = this.Calc(this.Operand);
                    if (((ushort)val / 256 == (ushort)this.DP) && !this.IsUndefLabel)
                    {
                        this.Output1Byte(ref obj, code);
                        this.Output1Byte(ref obj, val);
                    }
                    else
                    {
                        this.Output1Byte(ref obj, code + 0x20);
                        this.Output2Bytes(ref obj, val);
                    }

                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // JSR
        private Dictionary<int, byte> JSR(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            switch (this.GetAddressing())
            {
                case Addressing.Direct:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand.Substring(1));
                    if ((ushort)val / 256 != (ushort)this.DP)
                    {
                        this.AddErrorInfo(WARNING, 値不正, AsmMsg.NotMatchDP);
                    }

                    this.Output1Byte(ref obj, val);
                    break;
                case Addressing.Index:
                    this.Output1Byte(ref obj, code + 16);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code + 16);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.Extend:
                    this.Output1Byte(ref obj, code + 0x20);
                    val = this.Calc(this.Operand.Substring(1));
                    this.Output2Bytes(ref obj, val);
                    break;
                case Addressing.ExtOrDirect:
                    val = this.Calc(this.Operand);
                    if (((ushort)val / 256 == (ushort)this.DP) && !this.IsUndefLabel)
                    {
                        this.Output1Byte(ref obj, code);
                        this.Output1Byte(ref obj, val);
                    }
                    else
                    {
                        this.Output1Byte(ref obj, code + 0x20);
                        this.Output2Bytes(ref obj, val);
                    }

                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // LEA
        private Dictionary<int, byte> LEA(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = 0;

            switch (this.GetAddressing())
            {
                case Addressing.Index:
                    this.Output1Byte(ref obj, code);
                    this.OutputPostBytes(ref obj);
                    break;
                case Addressing.ExtInDirect:
                    this.Output1Byte(ref obj, code);
                    val = this.Calc(this.Operand[0].Equals('[') ? this.Operand.Substring(1, this.Operand.Length - 2) : this.Operand.Substring(2, this.Operand.Length - 3));
                    this.Output1Byte(ref obj, 0x9f);
                    this.Output2Bytes(ref obj, val);
                    break;
                default:
                    this.AddErrorInfo(ERROR, アドレッシング不正, string.Format(AsmMsg.IllegalAddressingMode, this.Operand));
                    break;
            }

            return obj;
        }

        // EXG/TFR
        private Dictionary<int, byte> ExgTfr(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int reg1, reg2;
            string[] op = this.Operand.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (op.Length != 2)
            {
                this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
            }
            else
            {
                reg1 = this.GetRR(op[0]);
                reg2 = this.GetRR(op[1]);

                if ((reg1 & 8) != (reg2 & 8))
                {
                    this.AddErrorInfo(ERROR, レジスタ不正, AsmMsg.RegisterLengthUnmatch);
                }

                this.Output1Byte(ref obj, code);
                this.Output1Byte(ref obj, reg1 * 16 + reg2);
            }

            return obj;
        }

        // PSH/PUL
        private Dictionary<int, byte> PshPul(int code)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int post = 0;
            int temp = 0;

            foreach (string str in this.Operand.Split(','))
            {
                switch (str.ToUpper())
                {
                    case "PC":
                        temp = 0x80;
                        break;
                    case "U":
                        temp = 0x40;
                        if (this.IsOpecode("PSHU") || this.IsOpecode("PULU"))
                        {
                            this.AddErrorInfo(ERROR, レジスタ不正, string.Format(AsmMsg.IncorrectRegister, str));
                        }

                        break;
                    case "S":
                        temp = 0x40;
                        if (this.IsOpecode("PSHS") || this.IsOpecode("PULS"))
                        {
                            this.AddErrorInfo(ERROR, レジスタ不正, string.Format(AsmMsg.IncorrectRegister, str));
                        }

                        break;
                    case "Y":
                        temp = 0x20;
                        break;
                    case "X":
                        temp = 0x10;
                        break;
                    case "DP":
                        temp = 0x8;
                        break;
                    case "B":
                        temp = 0x04;
                        break;
                    case "A":
                        temp = 0x02;
                        break;
                    case "CC":
                        temp = 0x01;
                        break;
                    case "D":
                        temp = 0x06;
                        break;
                    default:
                        this.AddErrorInfo(ERROR, レジスタ不正, string.Format(AsmMsg.IncorrectRegister, str));
                        temp = 0x100;
                        break;
                }

                if ((post & temp) != 0)
                {
                    this.AddErrorInfo(ERROR, レジスタ不正, string.Format(AsmMsg.IncorrectRegister, str));
                }

                post = post | temp;
            }

            this.Output1Byte(ref obj, code);
            this.Output1Byte(ref obj, post);
            return obj;
        }

        // BRAとBSRを短距離・長路離に自動変更を施す
        private Dictionary<int, byte> BraBsr(int code, bool optimize)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = (ushort)this.Calc(this.Operand) - (ushort)this.beforePC - 2;

            if (((val > 127) || (val < -128)) && (this.Pass > 1) && optimize)
            {
                if (!this.IsOptimize)
                {
                    this.AddErrorInfo(ERROR, ブランチ不正, AsmMsg.ShortBranchTooFar);
                }
                else
                {
                    this.AddErrorInfo(MESSAGE, ブランチ最適化, AsmMsg.ReplacedLongBranch);
                    int[] t;
                    this.Mnemonic.TryGetValue("L" + this.Opecode.ToUpper(), out t);
                    return this.LbraLbsr(t[0], false);
                }
            }

            this.Output1Byte(ref obj, code);
            this.Output1Byte(ref obj, val);
            return obj;
        }

        // LBRAとLBSRを短距離に自動変更を施す
        private Dictionary<int, byte> LbraLbsr(int code, bool optimize)
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int val = (ushort)this.Calc(this.Operand) - (ushort)this.beforePC - 3;

            if ((val < 127) && (val > -130) && (this.Pass > 1) && optimize)
            {
                if (!this.IsOptimize)
                {
                    this.AddErrorInfo(WARNING, ブランチ警告, AsmMsg.ShortBranchReachable);
                }
                else
                {
                    this.AddErrorInfo(MESSAGE, ブランチ最適化, AsmMsg.ReplacedShortBranch);
                    int[] t;
                    this.Mnemonic.TryGetValue(this.Opecode.Substring(1).ToUpper(), out t);
                    return this.BraBsr(t[0], false);
                }
            }

            this.Output1Byte(ref obj, code);
            this.Output2Bytes(ref obj, val);
            return obj;
        }

        // パス0　マクロの展開を走査
        private void Pass0(string[] text)
        {
            this.Pass = -1;
            this.Err.Clear();
            this.MacroTable.Clear();
            this.MacroParam.Clear();
            this.Pass1(text);
        }

        // パス1　アドレスの決定を走査
        private void Pass1(string[] text)
        {
            this.Pass++;
            this.PC = 0;
            this.DC = 0;
            this.DP = 0;
            this.CntLib = 0;
            this.CntProc = 0;
            this.CntMacro = 0;
            this.CntLocal = 0;
            this.CntP1 = 0;
            this.IsAssemble = true;
            this.IsFileErr = false;
            this.IsP1 = false;

            this.AsmList.Clear();
            this.LabelTable.Clear();
            this.DupLabelList.Clear();
            this.Obj.Clear();
            this.ifstack.Clear();
            this.paramstack.Clear();
            this.procstack.Clear();

            this.Pass1sub(text);
        }

        private void Pass1sub(string[] text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if ((!text[i].Trim().Equals("")) && (!text[i].StartsWith("*")) && (!text[i].Trim().StartsWith(";")))
                {
                    this.beforePC = this.PC;
                    this.beforeDC = this.DC;

                    // テキスト行解析
                    this.LineAnalysis(text[i]);
                    this.Label = this.ConvertParam(this.Label).Trim();
                    this.Opecode = this.ConvertParam(this.Opecode).Trim();
                    this.Operand = this.ConvertParam(this.Operand).Trim();

                    // ラベルの追加
                    if ((!this.Label.Equals("")) && (!this.IsOpecode("MACRO")) && this.IsAssemble)
                    {
                        this.AddLabel();
                    }

                    this.ConditionalAssemble();

                    // ソースコードの取込み
                    if (!this.IncludeSource() && !this.ExpandMacro(text, ref i) && !this.PROC(text, ref i))
                    {
                        // オブジェクトコードの生成
                        this.BinaryGenerate();

                        // マクロの終了
                        if (this.IsOpecode("EXITM") && this.IsAssemble)
                        {
                            if (this.CntMacro > 0)
                            {
                                break;
                            }

                            this.AddErrorInfo(ERROR, マクロ不正, AsmMsg.ExitmOutsideMacro);
                        }

                        // アセンブル終了
                        if (this.IsOpecode("END") && this.IsAssemble && !this.IsP1)
                        {
                            break;
                        }
                    }
                }

                this.Line++;
            }
        }

        // パス2　オブジェクトコードの生成を走査
        private byte[] Pass2(string[] text)
        {
            this.Pass++;
            this.PC = 0;
            this.DC = 0;
            this.DP = 0;
            this.Line = 0;
            this.Entry = 65536;
            this.CntLib = 0;
            this.CntProc = 0;
            this.CntMacro = 0;
            this.CntLocal = 0;
            this.CntP1 = 0;
            this.IsAssemble = true;
            this.IsFileErr = false;
            this.IsP1 = false;

            this.AsmList.Clear();
            this.Err.Clear();
            this.Obj.Clear();
            this.DefLabel.Clear();
            this.ifstack.Clear();
            this.paramstack.Clear();
            this.procstack.Clear();

            this.Pass2sub(text);
            this.SetAddress();
            return this.GetBinary();
        }

        private void Pass2sub(string[] text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                // アセンブルリスト生成
                if (text[i].Trim().Equals("") || text[i].StartsWith("*") || text[i].Trim().StartsWith(";"))
                {
                    if (((this.CntMacro <= 0) || (!text[i].Trim().StartsWith(";;"))) && !this.IsP1)
                    {
                        this.AsmList.Add(((this.Line + 1).ToString("D5") + new string(' ', 24) + text[i]).Trim());
                    }
                }
                else
                {
                    this.beforePC = this.PC;
                    this.beforeDC = this.DC;

                    // テキスト行解析
                    this.LineAnalysis(text[i]);
                    this.Label = this.ConvertParam(this.Label).Trim();
                    this.Opecode = this.ConvertParam(this.Opecode).Trim();
                    this.Operand = this.ConvertParam(this.Operand).Trim();

                    // ラベルの追加
                    if ((!this.Label.Equals("")) && (!this.IsOpecode("MACRO")) && this.IsAssemble)
                    {
                        string label = this.GetLabelName(this.Label);
                        if (!this.DefLabel.Contains(label))
                        {
                            this.DefLabel.Add(label);
                        }

                        if (!this.LabelTable.ContainsKey(label))
                        {
                            this.LabelTable.Add(label, this.PC);
                        }

                        if (this.IsP1 && this.IsOpecode("EQU"))
                        {
                            this.Opecode = "SET";
                        }

                        this.CheckLabel();

                        if (!this.IsOpecode("EQU") && !this.IsOpecode("SET") && !this.IsOpecode("ORG"))
                        {
                            int a = this.IsOs9 && this.IsOpecode("RMB") ? this.DC : this.PC;
                            if (this.LabelTable[label] != a)
                            {
                                this.LabelTable[label] = a;
                                this.IsContinue = true;
                                if (this.Pass >= this.MaxCnt)
                                {
                                    this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.UndecidedLavelValue, this.Label));
                                }
                            }
                        }
                    }

                    this.ConditionalAssemble();

                    // ソースコードの取込み
                    if (!this.IncludeSource() && !this.ExpandMacro(text, ref i) && !this.PROC(text, ref i))
                    {
                        // オブジェクトコードの生成
                        Dictionary<int, byte> binary = this.BinaryGenerate();
                        if (!this.IsContinue)
                        {
                            this.UpdateObject(binary);
                        }

                        // アセンブルリスト生成
                        if (!this.IsContinue)
                        {
                            this.WriteAsmList(binary, this.beforePC, false);
                        }

                        // マクロの終了
                        if (this.IsOpecode("EXITM") && this.IsAssemble)
                        {
                            if (this.CntMacro > 0)
                            {
                                break;
                            }

                            this.AddErrorInfo(ERROR, マクロ不正, AsmMsg.ExitmOutsideMacro);
                        }

                        // アセンブル終了
                        if (this.IsOpecode("END") && this.IsAssemble && !this.IsP1)
                        {
                            break;
                        }
                    }
                }

                this.Line++;
            }
        }

        private void UpdateObject(Dictionary<int, byte> obj)
        {
            foreach (var kvp in (from kv in obj orderby kv.Key select kv))
            {
                if (this.Obj.ContainsKey(kvp.Key))
                {
                    this.Obj[kvp.Key] = kvp.Value;
                }
                else
                {
                    this.Obj.Add(kvp.Key, kvp.Value);
                }
            }
        }

        private void SetAddress()
        {
            this.Start = 0x10000;
            this.End = 0;

            foreach (var kvp in from x in this.Obj orderby x.Key select x)
            {
                if (this.Start > kvp.Key)
                {
                    this.Start = kvp.Key;
                }

                if (this.End < kvp.Key)
                {
                    this.End = kvp.Key;
                }
            }

            if (this.Entry == 0x10000)
            {
                this.Entry = this.Start;
            }
        }

        // オブジェクトコードを渡す
        private byte[] GetBinary()
        {
            byte[] obj = new byte[0];
            int cnt = this.Start;

            foreach (var kvp in from x in this.Obj orderby x.Key select x)
            {
                for (; cnt < kvp.Key;)
                {
                    Array.Resize(ref obj, obj.Length + 1);
                    obj[obj.Length - 1] = 00;
                    cnt++;
                }

                Array.Resize(ref obj, obj.Length + 1);
                obj[obj.Length - 1] = kvp.Value;
                cnt++;
            }

            return obj;
        }

        // ラベルの追加
        private void AddLabel()
        {
            string label = this.GetLabelName(this.Label);
            if (this.LabelTable.ContainsKey(label))
            {
                if (!this.IsOpecode("SET"))
                {
                    this.DupLabelList.Add(label);
                }
            }
            else
            {
                if (this.IsOs9 && this.IsOpecode("RMB"))
                {
                    this.LabelTable.Add(label, this.DC);
                }
                else
                {
                    this.LabelTable.Add(label, this.PC);
                }
            }
        }

        private void CheckLabel()
        {
            if ((this.Label.Length > 1) && Regex.IsMatch(this.Label.Substring(1), @"[^A-Za-z0-9_.$]"))
            {
                this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.IllegalLabelName, this.Label));
            }

            if (this.Label.Equals("@") || this.Label.Equals("_") || this.Label.Equals("."))
            {
                this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.InvalidLabelName, this.Label));
            }

            if (Regex.IsMatch(this.Label[0].ToString(), @"[^A-Za-z_.@]"))
            {
                this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.IllegalTopOfLabelName, this.Label));
            }

            string label = this.GetLabelName(this.Label);
            if (this.DupLabelList.Contains(label) && !this.Opecode.ToUpper().Equals("SET"))
            {
                this.AddErrorInfo(ERROR, ラベル重複定義, string.Format(AsmMsg.MultiplyDefinedLabel, this.Label));
            }
        }

        private void CheckMacro(string label)
        {
            if (Regex.IsMatch(label, @"[^A-Za-z0-9_.$]"))
            {
                this.AddErrorInfo(ERROR, マクロ不正, string.Format(AsmMsg.IllegalMacroName, label));
            }

            if (label.Equals("@") || label.Equals("_") || label.Equals("."))
            {
                this.AddErrorInfo(ERROR, マクロ不正, string.Format(AsmMsg.InvalidMacroName, label));
            }

            if (Regex.IsMatch(label[0].ToString(), @"[^A-Za-z_.@]"))
            {
                this.AddErrorInfo(ERROR, マクロ不正, string.Format(AsmMsg.IllegalTopOfMacroName, label));
            }
        }

        // 条件アセンブル
        private void ConditionalAssemble()
        {
            string opecode = this.Opecode.ToUpper();

            if (opecode.Equals("IF") || opecode.Equals("IFNE") || opecode.Equals("IFEQ") ||
                opecode.Equals("IFP1") || opecode.Equals("IFLT") || opecode.Equals("IFLE") ||
                opecode.Equals("IFGT") || opecode.Equals("IFGE") ||
                opecode.Equals("IFDEF") || opecode.Equals("IFNDEF"))
            {
                IfCondition tmp = new IfCondition();
                if ((this.ifstack.Count == 0) || this.ifstack.Peek().IsAssemble)
                {
                    switch (opecode)
                    {
                        case "IF":
                        case "IFNE":
                            tmp.IsAssemble = this.Calc(this.Operand) != 0;
                            break;
                        case "IFEQ":
                            tmp.IsAssemble = this.Calc(this.Operand) == 0;
                            break;
                        case "IFP1":
                            tmp.IsAssemble = true;
                            this.IsP1 = true;
                            tmp.IsP1 = true;
                            this.CntP1++;
                            break;
                        case "IFLT":
                            tmp.IsAssemble = this.Calc(this.Operand) < 0;
                            break;
                        case "IFLE":
                            tmp.IsAssemble = this.Calc(this.Operand) <= 0;
                            break;
                        case "IFGT":
                            tmp.IsAssemble = this.Calc(this.Operand) > 0;
                            break;
                        case "IFGE":
                            tmp.IsAssemble = this.Calc(this.Operand) >= 0;
                            break;
                        case "IFDEF":
                            tmp.IsAssemble = this.LabelTable.ContainsKey(this.Operand);
                            break;
                        case "IFNDEF":
                            tmp.IsAssemble = !this.LabelTable.ContainsKey(this.Operand);
                            break;
                    }
                }
                else
                {
                    tmp.IsAssemble = false;
                }

                this.ifstack.Push(tmp);
            }

            if (this.IsOpecode("ELSE"))
            {
                if ((this.ifstack.Count == 0) || this.ifstack.Peek().IsElse)
                {
                    this.AddErrorInfo(ERROR, 条件命令不正, AsmMsg.ElseOrEndifWithoutIf);
                    return;
                }

                if (this.ifstack.Count == 1)
                {
                    this.ifstack.Peek().IsAssemble = !this.ifstack.Peek().IsAssemble;
                    this.ifstack.Peek().IsElse = true;
                }
                else
                {
                    IfCondition tmp = this.ifstack.Pop();
                    if (this.ifstack.Peek().IsAssemble)
                    {
                        tmp.IsAssemble = !tmp.IsAssemble;
                        tmp.IsElse = true;
                    }

                    this.ifstack.Push(tmp);
                }
            }

            if (this.IsOpecode("ENDIF") || this.IsOpecode("ENDC"))
            {
                if (this.ifstack.Count == 0)
                {
                    this.AddErrorInfo(ERROR, 条件命令不正, AsmMsg.ElseOrEndifWithoutIf);
                }
                else
                {
                    if (this.ifstack.Peek().IsP1)
                    {
                        if (--this.CntP1 <= 0)
                        {
                            this.IsP1 = false;
                            this.DC = 0;
                        }
                    }

                    this.ifstack.Pop();
                }
            }

            if ((this.ifstack.Count == 0) || this.ifstack.Peek().IsAssemble)
            {
                this.IsAssemble = true;
            }
            else
            {
                this.IsAssemble = false;
            }
        }

        // ファイルの取込み
        private bool IncludeSource()
        {
            if (!this.IsAssemble || (!this.IsOpecode("LIB") && !this.IsOpecode("USE")))
            {
                return false;
            }

            if (++this.CntLib > 255)
            {
                this.AddErrorInfo(ERROR, ファイル処理不正, AsmMsg.NestingOverflowInLib);
                return false;
            }

            string fileName = this.Operand;
            try
            {
                fileName = this.GetFilePath(fileName, this.LibraryPath);
                string[] temp = File.ReadAllLines(fileName, Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252"));

                if (this.Pass < 2)
                {
                    this.Pass1sub(temp);
                    this.Line--;
                }
                else
                {
                    this.Pass2sub(temp);
                    this.Line--;
                }
            }
            catch (Exception e)
            {
                if (this.IsP1)
                {
                    this.AddErrorInfo(WARNING, ファイル処理不正, e.Message);
                }
                else
                {
                    this.AddErrorInfo(ERROR, ファイル処理不正, e.Message);
                }

                this.IsFileErr = true;
                return false;
            }

            return true;
        }

        // オブジェクトコードの生成
        private Dictionary<int, byte> BinaryGenerate()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            if (!this.IsAssemble)
            {
                return obj;
            }

            int[] operationCode;

            // ORG命令だけ特別扱い（ラベルを命令行より下に記述した場合）
            if (!this.Label.Equals("") && this.Opecode.Equals(""))
            {
                string label = this.GetLabelName(this.Label);

                if (this.LabelTable[label] != this.beforePC)
                {
                    if (this.Pass >= this.MaxCnt)
                    {
                        this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.UndecidedLavelValue, this.Label));
                    }

                    this.IsContinue = true;
                }

                this.LabelTable[label] = this.beforePC;
                return obj;
            }

            if (!this.Mnemonic.TryGetValue(this.Opecode, out operationCode))
            {
                this.AddErrorInfo(ERROR, 未定義命令, string.Format(AsmMsg.UnrecognizableMnemonic, this.Opecode));
                return obj;
            }

            if ((operationCode[1] == 0) || (operationCode[1] == 19))
            {
                switch (this.Opecode.ToUpper())
                {
                    case "ORG":
                        this.ORG();
                        break;
                    case "FCC":
                    case "FCN":
                    case "FCS":
                        obj = this.FCC();
                        break;
                    case "FCB":
                        obj = this.FCB();
                        break;
                    case "FDB":
                        obj = this.FDB();
                        break;
                    case "FQB":
                        obj = this.FQB();
                        break;
                    case "RMB":
                        obj = this.Rmb();
                        break;
                    case "BSZ":
                        obj = this.BSZ();
                        break;
                    case "SETDP":
                        int temp = this.Calc(this.Operand);
                        if ((temp > 255) || (temp < -128))
                        {
                            this.AddErrorInfo(ERROR, 値不正, string.Format(AsmMsg.ValueOutOfRange, this.Operand));
                            break;
                        }

                        this.DP = temp;
                        break;
                    case "END":
                        if (!this.Operand.Equals("") && !this.IsP1)
                        {
                            this.Entry = this.Calc(this.Operand);
                        }

                        break;
                    case "EQU":
                    case "SET":
                        this.EQUSET();
                        break;
                    case "IMPORT":
                        this.IMPORT();
                        break;
                    case "LOCAL":
                        this.LOCAL();
                        break;
                    case "OS9":
                        if (this.IsOs9)
                        {
                            this.Output2Bytes(ref obj, 0x103f);
                            this.Output1Byte(ref obj, this.Calc(this.Operand));
                        }
                        else
                        {
                            this.AddErrorInfo(ERROR, 未定義命令, string.Format(AsmMsg.UnimplementedOpecode, this.Opecode));
                        }

                        break;
                    case "MOD":
                        obj = this.MOD();
                        break;
                    case "EMOD":
                        obj = this.EMOD();
                        break;
                    case "ENDP":
                        if (this.procstack.Count == 0)
                        {
                            this.AddErrorInfo(ERROR, 命令不正, AsmMsg.EndpWithoutProc);
                        }

                        break;
                }
            }
            else
            {
                obj = this.BinaryGenerate6809(operationCode);
            }

            return obj;
        }

        // 命令
        // ORG
        private void ORG()
        {
            int val = (ushort)this.Calc(this.Operand);
            if (!this.IsOs9)
            {
                this.PC = val;
                if (this.Obj.ContainsKey(this.PC))
                {
                    this.AddErrorInfo(this.overlap ? WARNING : ERROR, ORG不正, AsmMsg.OverlappedAddress);
                }

                if (!this.Label.Equals("") && (this.LabelTable[this.Label] != this.PC))
                {
                    this.LabelTable[this.Label] = this.PC;
                    this.IsContinue = true;
                }
            }
            else
            {
                this.DC = val;
            }
        }

        // FCC
        private Dictionary<int, byte> FCC()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            for (int i = 0; i < this.Operand.Length; i++)
            {
                char delim = this.Operand[i];

                if (Regex.IsMatch(delim.ToString(), @"[^A-Za-z0-9,$@%_!\-]"))
                {
                    string str = "";
                    while ((++i < this.Operand.Length) && !this.Operand[i].Equals(delim))
                    {
                        str += this.Operand[i].ToString();
                    }

                    if ((i == this.Operand.Length) || !this.Operand[i++].Equals(delim))
                    {
                        this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, delim.ToString() + str));
                    }

                    byte[] temp = Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252").GetBytes(str);
                    for (int j = 0; j < temp.Length; j++)
                    {
                        this.Output1Byte(ref obj, temp[j]);
                    }
                }
                else
                {
                    string str = "";

                    while ((i < this.Operand.Length) && !this.Operand[i].Equals(','))
                    {
                        str += this.Operand[i++].ToString();
                    }

                    int val = this.Calc(str);
                    if ((val > 255) || (val < -128))
                    {
                        this.AddErrorInfo(ERROR, 値不正, string.Format(AsmMsg.ValueOutOfRange, str));
                    }

                    this.Output1Byte(ref obj, val);
                }

                if (i < this.Operand.Length)
                {
                    if (!this.Operand[i].Equals(','))
                    {
                        this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    }
                }

                if (i == this.Operand.Length - 1)
                {
                    if (this.Operand[i].Equals(','))
                    {
                        this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    }
                }
            }

            if (this.IsOpecode("FCN"))
            {
                this.Output1Byte(ref obj, 0);
            }

            if (this.IsOpecode("FCS") && (obj.Count > 0))
            {
                obj[this.PC - 1] = (byte)(obj[this.PC - 1] | 0x80);
            }

            return obj;
        }

        // FCB
        private Dictionary<int, byte> FCB()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            foreach (string str in this.Operand.Split(','))
            {
                if (str.Equals(""))
                {
                    this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    break;
                }

                int val = this.Calc(str);
                if ((val > 255) || (val < -128))
                {
                    this.AddErrorInfo(ERROR, 値不正, string.Format(AsmMsg.ValueOutOfRange, str));
                }

                this.Output1Byte(ref obj, val);
            }

            return obj;
        }

        private Dictionary<int, byte> FDB()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            foreach (string str in this.Operand.Split(','))
            {
                if (str.Equals(""))
                {
                    this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    break;
                }

                int val = this.Calc(str);
                this.Output2Bytes(ref obj, val);
            }

            return obj;
        }

        private Dictionary<int, byte> FQB()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            foreach (string str in this.Operand.Split(','))
            {
                if (str.Equals(""))
                {
                    this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    break;
                }

                int val = this.Calc32(str);

                this.Output2Bytes(ref obj, Convert.ToInt32(val.ToString("X8").Substring(0, 4), 16));
                this.Output2Bytes(ref obj, Convert.ToInt32(val.ToString("X8").Substring(4, 4), 16));
            }

            return obj;
        }

        // RMB
        private Dictionary<int, byte> Rmb()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int cnt = this.Calc(this.Operand);

            if (this.IsOs9)
            {
                this.DC += cnt;
            }
            else
            {
                if (!this.IsP1)
                {
                    for (int i = 0; i < cnt; i++)
                    {
                        int a = this.Obj.ContainsKey(this.PC) ? this.Obj[this.PC] : 0x0;
                        this.Output1Byte(ref obj, a);
                    }
                }
            }

            return obj;
        }

        // BSZ
        private Dictionary<int, byte> BSZ()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();
            int cnt = this.Calc(this.Operand);

            for (int i = 0; i < cnt; i++)
            {
                this.Output1Byte(ref obj, 0x00);
            }

            return obj;
        }

        // EQU/SET
        private void EQUSET()
        {
            if (this.Label.Equals(""))
            {
                this.AddErrorInfo(ERROR, ラベル不正, AsmMsg.LackOfLabel);
                return;
            }

            string label = this.GetLabelName(this.Label);
            int val = (ushort)this.Calc(this.Operand);

            if (this.DupLabelList.Contains(label) && this.IsOpecode("EQU"))
            {
                return;
            }

            if ((val != this.LabelTable[label]) && this.IsOpecode("EQU"))
            {
                if (this.Pass >= this.MaxCnt)
                {
                    this.AddErrorInfo(ERROR, ラベル不正, string.Format(AsmMsg.UndecidedLavelValue, this.Label));
                }

                this.IsContinue = true;
            }

            this.LabelTable[label] = val;
        }

        // IMPORT
        private void IMPORT()
        {
            string opecode = this.Opecode;
            string operand = this.Operand;
            string comment = this.Comment;
            string fileName = this.Operand;
            string prefix = "";

            if (this.Operand.IndexOf(",") >= 0)
            {
                fileName = this.Operand.Substring(0, this.Operand.IndexOf(","));
                prefix = this.Operand.Substring(this.Operand.IndexOf(",") + 1);
            }

            try
            {
                fileName = this.GetFilePath(fileName, this.LibraryPath);
                string[] temp = File.ReadAllLines(fileName, Encoding.GetEncoding(this.IsKanji ? "shift_jis" : "windows-1252"));

                Asm09Lib asm = new Asm09Lib();
                asm.LibraryPath = this.LibraryPath;
                byte[] obj = new byte[0];

                if (asm.Execute(temp, out obj, this.IsOptimize, this.IsCase) == -2)
                {
                    throw new Exception(string.Format(AsmMsg.ErrorOccurred, fileName));
                }

                foreach (var kvp in asm.LabelInformation)
                {
                    if (!this.LabelTable.ContainsKey(prefix + kvp.Key))
                    {
                        this.LabelTable.Add(prefix + kvp.Key, kvp.Value);
                    }
                }
            }
            catch (Exception e)
            {
                this.AddErrorInfo(ERROR, ファイル処理不正, e.Message);
                this.IsFileErr = true;
            }

            this.Opecode = opecode;
            this.Operand = operand;
            this.Comment = comment;
        }

        private Dictionary<int, byte> MOD()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            if (this.IsOs9)
            {
                string[] s = this.Operand.Split(',');

                if (s.Length != 6)
                {
                    this.AddErrorInfo(ERROR, オペランド不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                }
                else
                {
                    this.Output2Bytes(ref obj, 0x87cd);
                    this.Output2Bytes(ref obj, this.Calc(s[0]));
                    this.Output2Bytes(ref obj, this.Calc(s[1]));
                    this.Output1Byte(ref obj, this.Calc(s[2]));
                    this.Output1Byte(ref obj, this.Calc(s[3]));

                    byte parity = 0;
                    byte[] header = new byte[obj.Count];

                    obj.Values.CopyTo(header, 0);

                    for (int i = 0; i < 8; i++)
                    {
                        parity ^= header[i];
                    }

                    // 0xff - parity equals the bitwise complement of the XOR. Example: an XOR of
                    // 0x5A gives a check byte of 0xA5.
                    this.Output1Byte(ref obj, 0xff - parity);
                    this.Output2Bytes(ref obj, this.Calc(s[4]));
                    this.Output2Bytes(ref obj, this.Calc(s[5]));
                }
            }
            else
            {
                this.AddErrorInfo(ERROR, 未定義命令, string.Format(AsmMsg.UnimplementedOpecode, this.Opecode));
            }

            return obj;
        }

        private Dictionary<int, byte> EMOD()
        {
            Dictionary<int, byte> obj = new Dictionary<int, byte>();

            if (this.IsOs9)
            {
                byte[] crc = { 0xff, 0xff, 0xff };

                foreach (var o in this.GetBinary())
                {
                    this.CalcCRC(o, ref crc);
                }

                crc[0] = (byte)(~crc[0]);
                crc[1] = (byte)(~crc[1]);
                crc[2] = (byte)(~crc[2]);

                this.Output1Byte(ref obj, crc[0]);
                this.Output1Byte(ref obj, crc[1]);
                this.Output1Byte(ref obj, crc[2]);
            }
            else
            {
                this.AddErrorInfo(ERROR, 未定義命令, string.Format(AsmMsg.UnimplementedOpecode, this.Opecode));
            }

            return obj;
        }

        private void OutputPostBytes(ref Dictionary<int, byte> obj)
        {
            int post = 0;
            IndexInfo info = this.IndexAnalysis();

            if (info.Mode.Equals(IndexMode.ZeroOffset))
            {
                post = info.Indirect ? 0x94 : 0x84;
                this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
            }

            if (info.Mode.Equals(IndexMode.AutoInc) || info.Mode.Equals(IndexMode.AutoInc2))
            {
                post = info.Indirect ? 0x90 : 0x80;
                if (info.Mode.Equals(IndexMode.AutoInc2))
                {
                    post++;
                }

                this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
                if (info.Indirect && info.Mode.Equals(IndexMode.AutoInc))
                {
                    this.AddErrorInfo(ERROR, インデックス不正, AsmMsg.IllegalIndirectAutoIncDec);
                }
            }

            if (info.Mode.Equals(IndexMode.AutoDec) || info.Mode.Equals(IndexMode.AutoDec2))
            {
                post = info.Indirect ? 0x92 : 0x82;
                if (info.Mode.Equals(IndexMode.AutoDec2))
                {
                    post++;
                }

                this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
                if (info.Indirect && info.Mode.Equals(IndexMode.AutoDec))
                {
                    this.AddErrorInfo(ERROR, インデックス不正, AsmMsg.IllegalIndirectAutoIncDec);
                }
            }

            if (info.Mode.Equals(IndexMode.AccumuOffset))
            {
                switch (info.Param1.ToUpper())
                {
                    case "A":
                        post = 0x86;
                        break;
                    case "B":
                        post = 0x85;
                        break;
                    case "D":
                        post = 0x8b;
                        break;
                    default:
                        this.AddErrorInfo(ERROR, インデックス不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                        break;
                }

                if (info.Indirect)
                {
                    post += 0x10;
                }

                this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
            }

            if (info.Mode.Equals(IndexMode.ConstantOffset) || info.Mode.Equals(IndexMode.PCR))
            {
                int offset = 0;
                char c = info.Param1[0];

                if (c.Equals('<') || c.Equals('>'))
                {
                    offset = this.Calc(info.Param1.Substring(1));
                    if (info.Indirect)
                    {
                        this.AddErrorInfo(ERROR, インデックス不正, string.Format(AsmMsg.IllegalOperand, this.Operand));
                    }

                    info.offset = c.Equals('<') ? 8 : 16;
                }
                else
                {
                    offset = this.Calc(info.Param1);
                }

                if (info.Mode.Equals(IndexMode.PCR) && info.Param2.ToUpper().Equals("PCR"))
                {
                    offset = (ushort)offset - (((ushort)this.PC) + 2);

                    if ((info.offset == 16 || this.IsUndefLabel || (info.offset != 8 && (offset > 0x7f || offset < -0x80))))
                    {
                        offset--;
                        this.IsUndefLabel = true;
                    }
                }

                if ((offset >= -0x10) && (offset <= 0xf) && !info.Indirect && (!this.IsUndefLabel) && info.offset == 0 && !info.Mode.Equals(IndexMode.PCR))
                {
                    if (offset < 0)
                    {
                        post = 0x10 + (0x10 + offset);
                    }
                    else
                    {
                        post = offset;
                    }

                    this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
                }
                else
                {
                    if ((offset >= -0x80) && (offset <= 0x7f) && (!this.IsUndefLabel) || info.offset == 8)
                    {
                        if (info.offset != 16)
                        {
                            if ((offset > 0xff) || (offset < -0x80))
                            {
                                this.AddErrorInfo(ERROR, 値不正, string.Format(AsmMsg.ValueOutOfRange, info.Param1));
                            }

                            if (info.Mode.Equals(IndexMode.ConstantOffset))
                            {
                                post = info.Indirect ? 0x98 : 0x88;
                            }
                            else
                            {
                                post = info.Indirect ? 0x9c : 0x8c;
                            }

                            if (info.Mode.Equals(IndexMode.ConstantOffset))
                            {
                                this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
                            }
                            else
                            {
                                this.Output1Byte(ref obj, post);
                            }

                            this.Output1Byte(ref obj, offset);
                            return;
                        }
                    }

                    if (info.Mode.Equals(IndexMode.ConstantOffset))
                    {
                        post = info.Indirect ? 0x99 : 0x89;
                    }
                    else
                    {
                        post = info.Indirect ? 0x9d : 0x8d;
                    }

                    if (info.Mode.Equals(IndexMode.ConstantOffset))
                    {
                        this.Output1Byte(ref obj, post | this.GetIdxRR(info.Param2));
                    }
                    else
                    {
                        this.Output1Byte(ref obj, post);
                    }

                    this.Output2Bytes(ref obj, offset);
                }
            }
        }

        private int GetIdxRR(string reg)
        {
            int val = 0;

            switch (reg.ToUpper())
            {
                case "X":
                    val = 0x00;
                    break;
                case "Y":
                    val = 0x20;
                    break;
                case "U":
                    val = 0x40;
                    break;
                case "S":
                    val = 0x60;
                    break;
                default:
                    this.AddErrorInfo(ERROR, インデックス不正, string.Format(AsmMsg.IllegalIndexRegister, reg));
                    break;
            }

            return val;
        }

        private int GetRR(string reg)
        {
            int val = 0;

            switch (reg.ToUpper())
            {
                case "D":
                    val = 0x00;
                    break;
                case "X":
                    val = 0x01;
                    break;
                case "Y":
                    val = 0x02;
                    break;
                case "U":
                    val = 0x03;
                    break;
                case "S":
                    val = 0x04;
                    break;
                case "PC":
                    val = 0x05;
                    break;
                case "A":
                    val = 0x08;
                    break;
                case "B":
                    val = 0x09;
                    break;
                case "CC":
                    val = 0x0a;
                    break;
                case "DP":
                    val = 0x0b;
                    break;
                default:
                    this.AddErrorInfo(ERROR, レジスタ不正, string.Format(AsmMsg.IncorrectRegister, reg));
                    break;
            }

            return val;
        }

        private bool IsOpecode(string opecode)
        {
            return this.Opecode.ToUpper().Equals(opecode);
        }

        private void Output1Byte(ref Dictionary<int, byte> obj, int val)
        {
            // パス1は実バイト数のみ計算
            if (this.IsP1)
            {
                if (!this.IsOs9)
                {
                    this.PC++;
                }

                return;
            }

            // パス2以降はオブジェクトコード生成
            val = (ushort)val % 256;

            if (obj.ContainsKey(this.PC))
            {
                obj[this.PC] = (byte)val;
            }
            else
            {
                obj.Add(this.PC, (byte)val);
            }

            this.PC++;
        }

        private void Output2Bytes(ref Dictionary<int, byte> obj, int val)
        {
            this.Output1Byte(ref obj, (ushort)val / 256);
            this.Output1Byte(ref obj, (ushort)val % 256);
        }

        // アセンブルリスト生成
        private void WriteAsmList(Dictionary<int, byte> obj, int pc, bool ismacro)
        {
            int[] operationCode;
            string label = this.GetLocalLabel(this.Label);
            bool isErr = false;
            string mark, tmp;

            foreach (var err in this.Err)
            {
                if (err.Line == this.Line)
                {
                    isErr = true;
                    break;
                }
            }

            if (!this.Mnemonic.TryGetValue(this.Opecode, out operationCode))
            {
                Array.Resize(ref operationCode, 2);
                operationCode[0] = 0xff;
                operationCode[1] = 99;
            }

            if (!this.IsAssemble && (operationCode[1] != 19))
            {
                return;
            }

            if (!ismacro && !isErr && (operationCode[1] == 19))
            {
                return;
            }

            if (this.IsP1 && !isErr)
            {
                return;
            }

            if ((this.CntMacro > 0) && this.IsOpecode("LOCAL") && !isErr)
            {
                return;
            }

            if ((this.CntMacro > 0) && this.Comment.Trim().StartsWith(";;"))
            {
                this.Comment = "";
            }

            mark = "";
            tmp = this.GetListString();

            if (obj.Count == 0)
            {
                if (!ismacro && (this.IsOpecode("EQU") || this.IsOpecode("SET") || this.IsOpecode("")))
                {
                    if (!this.Label.Equals(""))
                    {
                        this.AsmList.Add(string.Format("{0, -21}{1,-8}", (this.Line + 1).ToString("D5"), ((short)this.LabelTable[label]).ToString("X4")) + tmp);
                    }
                    else
                    {
                        this.AsmList.Add(string.Format("{0,-21}{1,-8}", (this.Line + 1).ToString("D5"), 0.ToString("X4")) + tmp);
                    }

                    return;
                }

                if (!ismacro && this.IsOpecode("RMB") && this.IsOs9 && !this.Label.Equals(""))
                {
                    this.AsmList.Add(string.Format("{0,-21}{1,-8}", (this.Line + 1).ToString("D5"), ((short)this.LabelTable[label]).ToString("X4")) + tmp);
                    return;
                }

                if (!ismacro && this.IsOpecode("RMB") && !this.IsOs9)
                {
                    mark = (this.CntMacro > 0 ? "+" : " ") + new string(' ', 9);
                    this.AsmList.Add(string.Format("{0}  {1}{2}{3}    {4}", (this.Line + 1).ToString("D5"), ((short)pc).ToString("X4"), mark, ((short)obj.Count).ToString("X4"), tmp));
                    return;
                }

                if (ismacro)
                {
                    this.AsmList.Add((this.Line + 1).ToString("D5") + "M" + new string(' ', 23) + tmp);
                }
                else
                {
                    this.AsmList.Add((this.Line + 1).ToString("D5") + new string(' ', 24) + tmp);
                }

                return;
            }

            string[] s = new string[0];
            mark = (this.CntMacro > 0 ? "+" : " ") + " ";
            foreach (var kvp in from x in obj orderby x.Key select x)
            {
                Array.Resize(ref s, s.Length + 1);
                s[s.Length - 1] = kvp.Value.ToString("X2");
            }

            if (this.IsOpecode("FCB") || this.IsOpecode("FDB") || this.IsOpecode("FQB") || this.IsOpecode("FCC") || this.IsOpecode("FCN") || this.IsOpecode("FCS") || this.IsOpecode("BSZ") || this.IsOpecode("RMB") || this.IsOpecode("MOD") || this.IsOpecode("EMOD"))
            {
                string o = this.Opecode.ToUpper();

                if (o.Equals("FDB"))
                {
                    for (int i = 0; i < obj.Count;)
                    {
                        mark = (this.CntMacro > 0 ? "+" : " ") + " ";
                        for (int j = 0; j < 3; j++)
                        {
                            if ((i + (j * 2)) < obj.Count)
                            {
                                mark = mark + s[i + (j * 2)] + s[i + (j * 2) + 1] + " ";
                            }
                            else
                            {
                                mark += "     ";
                            }
                        }

                        if (i == 0)
                        {
                            this.AsmList.Add(string.Format("{0}  {1}{2} {3}", (this.Line + 1).ToString("D5"), ((short)pc).ToString("X4"), mark, tmp));
                        }
                        else
                        {
                            this.AsmList.Add(string.Format("       {0}{1}", ((short)(pc + i)).ToString("X4"), mark));
                        }

                        i += 6;
                    }

                    return;
                }

                if (o.Equals("FQB"))
                {
                    for (int i = 0; i < obj.Count;)
                    {
                        mark = (this.CntMacro > 0 ? "+" : " ") + " ";
                        for (int j = 0; j < 1; j++)
                        {
                            if ((i + (j * 4)) < obj.Count)
                            {
                                mark = mark + s[i + (j * 4)] + s[i + (j * 4) + 1] + " " + s[i + (j * 4) + 2] + s[i + (j * 4) + 3] + " ";
                            }
                            else
                            {
                                mark += "          ";
                            }
                        }

                        if (i == 0)
                        {
                            this.AsmList.Add(string.Format("{0}  {1}{2}      {3}", (this.Line + 1).ToString("D5"), ((short)pc).ToString("X4"), mark, tmp));
                        }
                        else
                        {
                            this.AsmList.Add(string.Format("       {0}{1}", ((short)(pc + i)).ToString("X4"), mark));
                        }

                        i += 4;
                    }

                    return;
                }

                if (o.Equals("RMB") || o.Equals("BSZ"))
                {
                    mark = (this.CntMacro > 0) ? "+" : " ";
                    mark = mark + new string(' ', 9);
                    this.AsmList.Add(string.Format("{0}  {1}{2}{3}    {4}", (this.Line + 1).ToString("D5"), ((short)pc).ToString("X4"), mark, ((short)obj.Count).ToString("X4"), tmp));
                    return;
                }

                for (int i = 0; i < obj.Count;)
                {
                    mark = (this.CntMacro > 0 ? "+" : " ") + " ";
                    for (int j = 0; j < 5; j++)
                    {
                        if ((i + j) < obj.Count)
                        {
                            mark = mark + s[i + j] + " ";
                        }
                        else
                        {
                            mark += "   ";
                        }
                    }

                    if (i == 0)
                    {
                        this.AsmList.Add(string.Format("{0}  {1}{2} {3}", (this.Line + 1).ToString("D5"), ((short)pc).ToString("X4"), mark, tmp));
                    }
                    else
                    {
                        this.AsmList.Add(string.Format("       {0}{1}", ((short)(pc + i)).ToString("X4"), mark));
                    }

                    i += 5;
                }

                return;
            }

            if (obj.Count == 1)
            {
                mark += string.Format("{0,-16}", s[0]);
            }

            if (obj.Count == 2)
            {
                mark += string.Format("{0,-5}{1,-11}", s[0], s[1]);
            }

            if (obj.Count == 3)
            {
                if (s[0].Equals("10") || s[0].Equals("11"))
                {
                    mark += string.Format("{0}{1} {2,-11}", s[0], s[1], s[2]);
                }
                else if (this.Operand.Contains(","))
                {
                    mark += string.Format("{0,-5}{1} {2,-8}", s[0], s[1], s[2]);
                }
                else
                {
                    mark += string.Format("{0,-5}{1}{2,-9}", s[0], s[1], s[2]);
                }
            }

            if (obj.Count == 4)
            {
                if (s[0].Equals("10") || s[0].Equals("11"))
                {
                    mark += string.Format("{0}{1} {2}{3,-9}", s[0], s[1], s[2], s[3]);
                }
                else
                {
                    mark += string.Format("{0,-5}{1} {2}{3,-6}", s[0], s[1], s[2], s[3]);
                }
            }

            if (obj.Count == 5)
            {
                mark += string.Format("{0}{1} {2} {3}{4,-6}", s[0], s[1], s[2], s[3], s[4]);
            }

            this.AsmList.Add((this.Line + 1).ToString("D5") + "  " + ((short)pc).ToString("X4") + mark + tmp);
        }

        // アセンブルリストの作成
        private string GetListString()
        {
            return string.Format("{0,-" + (this.labelWidth - 1).ToString() + "} {1,-" + (this.opecodeWidth - 1).ToString() + "} {2,-" + (this.operandWidth - 1).ToString() + "} {3}", this.Label, this.Opecode, this.Operand, this.Comment).TrimEnd();
        }

        // ユーザー定義クラスの定義
        // 比較Comparer
        private class StrLenComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                return ((string)y).Length - ((string)x).Length;
            }
        }

        // アセンブルリスト出力範囲の制御クラス
        private class IfCondition
        {
            internal bool IsAssemble = true;
            internal bool IsElse = false;
            internal bool IsP1 = false;
        }

        // エラーコードクラス
        public class ErrorInfo
        {
            public int Line = 0;      // エラー行数
            public int Type = 0;  // エラーのタイプ
            public int Code = 0;      // エラーコード
            public string Message = ""; // エラーメッセージ

            public ErrorInfo(int line, int type, int code, string message)
            {
                this.Line = line;
                this.Type = type;
                this.Code = code;
                this.Message = message;
            }
        }

        // インデックスクラス
        private class IndexInfo
        {
            public IndexMode Mode;
            public bool Indirect;
            public int offset;
            public string Param1 = "";
            public string Param2 = "";
        }

        // テーブルクラス
        private class Table<T1, T2> : Dictionary<string, T2>
        {
            public bool IsCase { get; set; } = true;

            public new T2 this[string key]
            {
                get
                {
                    return base[this.IsCase ? key : key.ToUpper()];
                }

                set
                {
                    base[this.IsCase ? key : key.ToUpper()] = value;
                }
            }

            public new void Add(string key, T2 value)
            {
                base.Add(this.IsCase ? key : key.ToUpper(), value);
            }

            public new bool ContainsKey(string key)
            {
                return base.ContainsKey(this.IsCase ? key : key.ToUpper());
            }

            public new bool TryGetValue(string key, out T2 value)
            {
                return base.TryGetValue(this.IsCase ? key : key.ToUpper(), out value);
            }

            public new bool Remove(string key)
            {
                return base.Remove(this.IsCase ? key : key.ToUpper());
            }
        }

        // トークンクラス
        private class Token
        {
            public string Text;
            public Type Type;
            public int Value;

            public Token(string text, Type type, int val)
            {
                this.Text = text;
                this.Type = type;
                this.Value = val;
            }

            public Token()
            {
                this.Text = "eof";
                this.Type = Type.Eof;
                this.Value = 0;
            }

            public override bool Equals(object obj)
            {
                if (obj == null || this.GetType() != obj.GetType())
                {
                    return false;
                }

                Token t = (Token)obj;
                return this.Text.Equals(t.Text) && this.Type == t.Type && this.Value == t.Value;
            }

            public override int GetHashCode()
            {
                return (int)this.Type;
            }
        }

        // トークンリストクラス
        private class Tokens : ICollection, IEnumerable
        {
            int ICollection.Count
            {
                get
                {
                    return this._list.Count;
                }
            }

            object ICollection.SyncRoot
            {
                get
                {
                    return this;
                }
            }

            bool ICollection.IsSynchronized
            {
                get
                {
                    return false;
                }
            }

            private int pos;

            private List<Token> _list = new List<Token>();

            public Tokens()
            {
                this._list.Clear();
                this.pos = 0;
            }

            void ICollection.CopyTo(Array list, int index)
            {
                foreach (var s in this._list)
                {
                    list.SetValue(s, index);
                    index++;
                }
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new Enumerator<Token>(this._list);
            }

            public Token this[int index]
            {
                get
                {
                    if ((index >= this._list.Count) || (index < 0))
                    {
                        return new Token();
                    }

                    return this._list[index];
                }
            }

            public int Pos
            {
                get
                {
                    return this.pos;
                }

                set
                {
                    this.pos = value;
                }
            }

            // トークンの追加
            public void Add(string text, Type type)
            {
                this._list.Add(new Token(text, type, 0));
            }

            public void Add(string text, Type type, int val)
            {
                this._list.Add(new Token(text, type, val));
            }

            public void Add(Token t)
            {
                this._list.Add(t);
            }

            public void Add(Tokens list)
            {
                foreach (Token token in list)
                {
                    this.Add(token);
                }
            }

            // トークンの削除
            public void Clear()
            {
                this._list.Clear();
                this.pos = 0;
            }

            // トークン数の計測
            public int Count()
            {
                return this._list.Count;
            }

            // カレントトークンを返す
            public Token Current()
            {
                if ((this.pos < 0) || (this.pos >= this._list.Count))
                {
                    return new Token();
                }

                return this._list[this.pos];
            }

            // 次のトークンを返す
            public Token NextToken()
            {
                if (this.pos + 1 < 0 || this.pos + 1 >= this._list.Count)
                {
                    return new Token();
                }

                return this._list[this.pos + 1];
            }

            // 次のトークンへ進む
            public int MoveNext()
            {
                if ((++this.pos) >= this._list.Count)
                {
                    this.pos = this._list.Count;
                }

                return this.pos;
            }

            // カレントトークンが指定のトークンかどうか
            public bool IsToken(Type type, string text)
            {
                if (this.Current().Type == type && this.Current().Text.Equals(text))
                {
                    return true;
                }

                return false;
            }

            public bool IsToken(Type type)
            {
                if (this.Current().Type == type)
                {
                    return true;
                }

                return false;
            }
        }

        // トークンリスト列挙子
        internal class Enumerator<T> : IEnumerator
        {
            object IEnumerator.Current
            {
                get
                {
                    if ((this._cursor < 0) || (this._cursor >= this._list.Count))
                    {
                        throw new InvalidOperationException();
                    }

                    return this._list[this._cursor];
                }
            }

            private int _cursor;

            private List<T> _list = new List<T>();

            public Enumerator()
            {
            }

            public Enumerator(List<T> list)
            {
                this._cursor = -1;
                this._list = list;
            }

            void IEnumerator.Reset()
            {
                this._cursor = -1;
            }

            bool IEnumerator.MoveNext()
            {
                if (this._cursor < this._list.Count)
                {
                    this._cursor++;
                }

                return !(this._cursor == this._list.Count);
            }
        }

        // CRC計算用共用体
        [StructLayout(LayoutKind.Explicit)]
        private struct Union
        {
            [FieldOffset(1)]
            public byte A;
            [FieldOffset(0)]
            public byte B;
            [FieldOffset(0)]
            public ushort D;
        }
    }
}
