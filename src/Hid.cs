using System;
using System.Collections.Generic;

namespace PELVERIA
{

    /// Programın debug listesi
    internal sealed class Hid
    {
        internal static List<string> DebugLines = new List<string>();
        internal static int DebugCount = 512;

        internal static void DebugInsert(string debugStr)
        {
            DebugLines.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " " + debugStr);
            while (DebugLines.Count > DebugCount) DebugLines.RemoveAt(0);
        }
    }
}
