/*
 * Declares helpers that copy runs of unmanaged values into managed arrays and write managed
 * booleans back as native integers.
 */
using System;

namespace ZenveLin.Abstract
{
    public interface IMarshalUtils
    {
        T[] PtrToArray<T>(IntPtr ptr, uint count);
        TTo[] PtrToArrayWithConversion<TFrom, TTo>(IntPtr ptr, uint count, Func<TFrom, TTo> convertFunc);
        bool[] PtrToBoolArray(IntPtr ptr, uint count);
        Guid[] PtrToGuidArray(IntPtr ptr, uint count);
        void WriteBoolArray(IntPtr ptr, bool[] items);
    }
}
