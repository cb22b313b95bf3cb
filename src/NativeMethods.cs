/*
 * Exposes two msi.dll functions through virtual instance methods that forward to private P/Invoke
 * declarations, so a derived class can replace the native calls. Both return Windows error codes,
 * with 0 meaning success.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.Client.Framework.AutoUpdate
{
    public class NativeMethods
    {
        public virtual int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex,
            StringBuilder lpProductBuf)
        {
            return StaticMethods.MsiEnumRelatedProducts(lpUpgradeCode, dwReserved, iProductIndex, lpProductBuf);
        }


        /// <summary>
        /// cchValueBuf carries the buffer size in characters on entry and the length of the value
        /// on return.
        /// </summary>
        public virtual int MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref int cchValueBuf)
        {
            return StaticMethods.MsiGetProductInfo(product, property, valueBuf, ref cchValueBuf);
        }

        private static class StaticMethods
        {
            /// <summary>
            /// CharSet.Unicode binds the wide-character entry points, and the StringBuilder
            /// arguments serve as output buffers filled by the native call.
            /// </summary>
            [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex,
                StringBuilder lpProductBuf);

            [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int MsiGetProductInfo(string product, string property,
                StringBuilder valueBuf, ref int cchValueBuf);
        }
    }
}
