using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Obtanix.Utility
{
    // A handle to a library loaded through kernel32; freed when disposed.
    public class Win32LibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Win32LibraryHandle NativeLoadLibrary(string fileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(Win32LibraryHandle module, string procName);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr module);

        private Win32LibraryHandle()
            : base(true)
        {
        }

        public static Win32LibraryHandle LoadLibrary(string path)
        {
            return NativeLoadLibrary(path);
        }

        // The export as a delegate of type T; throws when the library has no such export.
        public T GetFunction<T>(string name) where T : class
        {
            T function = FindFunction<T>(name);
            if (function == null)
            {
                throw new EntryPointNotFoundException(string.Format("{0} has no export {1}", GetType().Name, name));
            }
            return function;
        }

        // The export as a delegate of type T, or null when the library has no such export.
        public T FindFunction<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(this, name);
            if (address == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        protected override bool ReleaseHandle()
        {
            return FreeLibrary(handle);
        }
    }
}
