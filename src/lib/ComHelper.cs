/*
 * Releases a runtime-callable wrapper and clears the caller's variable, so later calls on the same
 * variable do nothing.
 */
using System.Runtime.InteropServices;

namespace WordOllama.lib
{
    /// <summary>
    /// COM 对象释放辅助
    /// </summary>
    public static class ComHelper
    {
        /// <summary>释放真正的 COM 对象（其他对象不动），然后把变量置为 null</summary>
        public static void ReleaseCom<T>(ref T comObject) where T : class
        {
            if (comObject != null && Marshal.IsComObject(comObject))
                Marshal.ReleaseComObject(comObject);
            comObject = null;
        }
    }
}
