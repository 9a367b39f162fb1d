/*
 * Owns one LSA_STRING whose Buffer is an ANSI copy on the HGlobal heap. It frees that copy on
 * Dispose or in the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
    public class LsaStringWrapper : IDisposable
    {
        public LSA_STRING _string;

        public LsaStringWrapper(string value)
        {
            _string = new LSA_STRING();
            // Both lengths take the character count, which equals the byte count for single-byte
            // text; "Negotiate" gives 9 and 9.
            _string.Length = (ushort)value.Length;
            _string.MaximumLength = (ushort)value.Length;
            _string.Buffer = Marshal.StringToHGlobalAnsi(value);
        }

        ~LsaStringWrapper()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Clearing Buffer after the free makes a second Dispose, or a later finalizer run, do
            // nothing.
            if (_string.Buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_string.Buffer);

                _string.Buffer = IntPtr.Zero;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
