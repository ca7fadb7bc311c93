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
    }
}
