using System;
using System.Collections.Generic;
using System.Linq;

namespace CLibrary
{
    /// <summary>
    /// This partial class store variables for CLib class.
    /// </summary>
    public partial class CLib
    {
        /// <summary>
        /// These are static, so all CLib instances in a process share one compile state.
        /// </summary>
        static AsmCode Code;
        static List<CText> Text; //Array of texts
        static TokenList List;  //List of tokens derived from source program
        static AsmList AsmLines;     //List of assembly code
        static Dictionary<string, TokenList> DefineTable;
        static Dictionary<string, int> MacroTable;
        static Table<string, Symbol> IdTable;
        static Table<string, Tag> TagTable;
        static List<Dictionary<string, Symbol>> IdTables;
        /// <summary>
        /// Shared by generated labels, static function keys and names of unnamed parameters. It
        /// only ever increases, which keeps these names unique.
        /// </summary>
        static int labelno = 0;     // counter for making label
    }
}
