/*
 * Calls ole32's CoCreateInstance to create a COM object by class id, asking for IUnknown in an
 * in-process or local-server context, and turns a failing HRESULT into an exception instead of
 * returning it.
 */
using System;
using System.Runtime.InteropServices;

namespace techdb
{
    /// <summary>
    /// Creates COM objects by class id, out of process (a local server) when asked.
    /// </summary>
    public static class ComExt
    {
        private const uint CLSCTX_INPROC_SERVER = 0x1;
        private const uint CLSCTX_LOCAL_SERVER = 0x4;

        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = true)]
        private static extern int CoCreateInstance(
            [In] ref Guid rclsid,
            IntPtr pUnkOuter,
            uint dwClsContext,
            [In] ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        public static object CreateInstance(Guid classId, bool outOfProcess)
        {
            Guid iid = IID_IUnknown;
            object instance;
            int hresult = CoCreateInstance(ref classId, IntPtr.Zero, outOfProcess ? CLSCTX_LOCAL_SERVER : CLSCTX_INPROC_SERVER, ref iid, out instance);
            // No exception is thrown for success codes, so the instance is returned only after a
            // successful call.
            Marshal.ThrowExceptionForHR(hresult);
            return instance;
        }
    }
}
