// Stand-in support: the COM class every stand-in object extends, so that Mono makes each one a
// runtime-callable wrapper and Marshal.ReleaseComObject works on it as it does on the objects
// that Outlook, Redemption and Add-in Express hand out. Each concrete class registers the
// creation callback in its own static constructor (Mono looks it up by the exact type).
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    [ComImport, Guid("5C7B1D2E-3F4A-4B6C-8D9E-0A1B2C3D4E5F")]
    public class ComObject { }

    public static class StandIn
    {
        /// <summary>The object-creation callback that each stand-in class registers.</summary>
        public static IntPtr Create(IntPtr aggregator)
        {
            return Marshal.GetIUnknownForObject(new object());
        }
    }
}
