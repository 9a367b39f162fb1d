/*
 * Reads and writes arrays of fixed-size unmanaged values at a pointer. PtrToArray steps through
 * memory by Marshal.SizeOf of the element type, and the conversion variants build on it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using GarsaviaSharedCode.PInvoke;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class MarshalUtils : IMarshalUtils
    {
        public T[] PtrToArray<T>(IntPtr ptr, uint count)
        {
            var items = new T[count];
            for (var i=0; i<count; ++i)
            {
                // Element i starts i * SizeOf(T) bytes past ptr; a count of 0 returns an empty
                // array without reading.
                var current = IntPtr.Add(ptr, i * Marshal.SizeOf(typeof(T)));
                items[i] = (T)Marshal.PtrToStructure(current, typeof(T));
            }
            return items;
        }

        public TTo[] PtrToArrayWithConversion<TFrom, TTo>(IntPtr ptr, uint count, Func<TFrom, TTo> convertFunc)
        {
            return PtrToArray<TFrom>(ptr, count).
                Select<TFrom, TTo>(convertFunc).
                ToArray();
        }

        public bool[] PtrToBoolArray(IntPtr ptr, uint count)
        {
            // Each element is read as a 4-byte int, and any non-zero value counts as true.
            return PtrToArrayWithConversion<int, bool>(ptr, count, x => (x != 0));
        }

        public Guid[] PtrToGuidArray(IntPtr ptr, uint count)
        {
            return PtrToArrayWithConversion<GuidStruct, Guid>(ptr, count, x => x.ToGuid());
        }

        public void WriteBoolArray(IntPtr ptr, bool[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                // Writes 1 or 0 as 4-byte ints, so the target must hold items.Length * 4 bytes.
                Marshal.WriteInt32(ptr, i * Marshal.SizeOf(typeof(Int32)), items[i] ? 1 : 0);
            }
        }
    }
}
