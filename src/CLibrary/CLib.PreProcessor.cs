using System;
using System.Collections.Generic;

namespace CLibrary
{
    public partial class CLib
    {
        /// <summary>
        /// Do a preprocessing of each C source text.
        /// </summary>
        /// <param name="ctext">lines of each C source.</param>
        /// <param name="filename">file name of each C source.</param>
        int PreProcess(string[][] ctext, string[] filename)
        {
            // Each source file starts with its own define and macro tables, seeded from Defines.
            // That way a #define in one file never leaks into the next.
            for (int i = 0; i < ctext.Length; i++)
            {
                DefineTable.Clear();
                MacroTable.Clear();
                foreach (KeyValuePair<string,int> kv in Defines)
                {
                    TokenList List = new TokenList();
                    // Each predefined name expands to one int constant token holding its value.
                    List.Add(kv.Value.ToString(), Type.Val, DType.Int, kv.Value, 0);
                    DefineTable.Add(kv.Key, List);
                    MacroTable.Add(kv.Key, -1);
                }
                _PreProcess(ctext[i], filename[i], i, 0);
            }
            return GetErrStatus();
        }
    }
}
