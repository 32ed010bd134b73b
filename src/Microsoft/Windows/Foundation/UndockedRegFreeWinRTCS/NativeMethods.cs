/*
 * Declares a P/Invoke entry point in the Windows App SDK runtime library, using Unicode
 * marshalling and the exact export name.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
  static class NativeMethods
  {
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
  }
}
