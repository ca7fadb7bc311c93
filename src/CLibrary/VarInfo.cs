/*
 * Extends the type description with what a declared variable needs for code generation: name,
 * class, static label, frame Offset, a K&R flag, initializer values and code, and a used flag.
 * GetVarOperand uses StaticKey when it is set and Offset otherwise. Both Equals overloads delegate
 * to BaseObj.Equals, and Redifinable adds a stricter token check before it.
 */
using System;
using System.Collections.Generic;

namespace CLibrary
{
    public partial class CLib
    {
        private partial class VarInfo : BaseObj
        {
            public string Name;
            public string Class;
            public string StaticKey;
            public int Offset;
            public bool IsKR;
            public ListIniVals Inivals;
            public List<string> Inicode;
            public bool Used;

            public VarInfo()
                : base()
            {
                this.Type = Type.Var;
                this.Name = string.Empty;
                this.Class = string.Empty;
                this.StaticKey = string.Empty;
                this.Offset = 0;
                this.IsKR = false;
                this.Inivals = new ListIniVals();
                this.Inicode = new List<string>();
                this.Used = false;
            }

            /// <summary>
            /// The copy refers to the same Inicode list as the original, so code added through one
            /// is seen by the other.
            /// </summary>
            public VarInfo(VarInfo other)
                : base(other)
            {
                this.Type = other.Type;
                this.Name = other.Name;
                this.Class = other.Class;
                this.StaticKey = other.StaticKey;
                this.Offset = other.Offset;
                this.IsKR = other.IsKR;
                this.Inivals = other.Inivals;
                this.Inicode = other.Inicode;
                this.Used = other.Used;
            }

            /// <summary>
            /// 他のオブジェクトと一致するか
            /// </summary>
            /// <param name="var">比較対象</param>
            public new bool Equals(VarInfo var)
            {
                return base.Equals(var);
            }

            /// <summary>
            /// 他のオブジェクトと一致するか
            /// </summary>
            /// <param name="val">比較対象</param>
            public new bool Equals(CalcObj val)
            {
                return base.Equals(val);
            }

            /// <summary>
            /// 同一変数の再定義可能か
            /// </summary>
            public bool Redifinable(VarInfo var)
            {
                BaseObj base1 = new VarInfo(this);
                BaseObj base2 = new VarInfo(var);
                // Unlike Equals, array tokens must also match in Value and Text here, so int a[3]
                // does not match int a[4]; the walk covers this object's tokens.
                for (int i = 0; i < base1.Structure.Count(); i++) {
                    Token a1 = base1.Structure[i];
                    Token a2 = base2.Structure[i];                    

                    // IntArray[3][5]と IntArray[][5]はCompareならOK
                    if (a1.Type != a2.Type || a1.Value != a2.Value || !a1.Text.Equals(a2.Text)) {
                        return false;
                    }
                }

                // After the token check, the full BaseObj.Equals still applies: base type, tag
                // key, const flag and parameters.
                return base.Equals(var);
            }
        }
    }
}
