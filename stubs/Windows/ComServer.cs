// Stand-in for Windows' COM activation of in-process servers: registers managed class factories
// with the ole32 stand-in (libole32.so, built from ole32.c), so that Type.GetTypeFromCLSID and
// Activator.CreateInstance create their objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows
{
    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        [PreserveSig]
        int CreateInstance(IntPtr pUnkOuter, IntPtr riid, IntPtr ppvObject);

        [PreserveSig]
        int LockServer(int fLock);
    }

    public static class ComServer
    {
        private const int RTLD_NOW = 2;
        private const int RTLD_GLOBAL = 0x100;
        private const uint CLSCTX_INPROC_SERVER = 1;
        private const uint REGCLS_MULTIPLEUSE = 1;

        private static readonly List<ClassFactory> Factories = new List<ClassFactory>();

        /// <summary>
        /// Makes clsid creatable through COM activation, each object made by create.
        /// </summary>
        public static void Register(Guid clsid, Func<object> create)
        {
            LoadOle32();
            RegisterClassObject(clsid, new ClassFactory(create));
        }

        /// <summary>
        /// Loads libole32.so once by its full path, so that later look-ups of "ole32.dll", Mono's
        /// own among them, find it by its soname. The folder is that of the file this assembly was
        /// loaded from, not of a shadow copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadOle32()
        {
            var folder = Path.GetDirectoryName(new Uri(typeof(ComServer).Assembly.CodeBase).LocalPath);
            if (dlopen(Path.Combine(folder, "libole32.so"), RTLD_NOW | RTLD_GLOBAL) == IntPtr.Zero)
            {
                throw new DllNotFoundException(Marshal.PtrToStringAnsi(dlerror()));
            }
        }

        /// <summary>
        /// Kept apart from LoadOle32: Mono resolves a P/Invoke when it compiles the calling method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterClassObject(Guid clsid, ClassFactory factory)
        {
            lock (Factories)
            {
                Factories.Add(factory);
            }

            var factoryPointer = Marshal.GetComInterfaceForObject(factory, typeof(IClassFactory));
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref clsid, factoryPointer, CLSCTX_INPROC_SERVER, REGCLS_MULTIPLEUSE, out _));
        }

        /// <summary>
        /// Puts the ole32 stand-in's native proxy in front of an interface pointer of a managed
        /// object, so that a managed caller gets a COM wrapper (RCW) for it, as a native object's
        /// would give. Takes over the reference.
        /// </summary>
        public static IntPtr Wrap(IntPtr unknown) => ComProxyWrap(unknown);

        [DllImport("ole32.dll")]
        private static extern IntPtr ComProxyWrap(IntPtr unknown);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlerror();

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, IntPtr pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.None)]
        private class ClassFactory : IClassFactory
        {
            private readonly Func<object> create;

            public ClassFactory(Func<object> create)
            {
                this.create = create;
            }

            public int CreateInstance(IntPtr pUnkOuter, IntPtr riid, IntPtr ppvObject)
            {
                var unknown = Marshal.GetIUnknownForObject(create());
                try
                {
                    var iid = (Guid)Marshal.PtrToStructure(riid, typeof(Guid));
                    var hr = Marshal.QueryInterface(unknown, ref iid, out var pointer);
                    Marshal.WriteIntPtr(ppvObject, pointer);
                    return hr;
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }

            public int LockServer(int fLock) => 0;
        }
    }
}
