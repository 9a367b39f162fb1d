/*
 * Small data holders: FieldInfoData describes one tile field by id, type, type GUID and state. The
 * RefWrapper classes hold one to three values in public fields, so several pieces of code can
 * share and change them through one reference. ReportStatusResult pairs status text with an icon
 * kind.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin.Models
{
    using Interop = ZenveLin.Interop;

    [ComVisible(false)]
    public class FieldInfoData
    {
        public uint Id;
        public Interop._CREDENTIAL_PROVIDER_FIELD_TYPE FieldType;
        public Guid FieldTypeGuid;
        public Interop._CREDENTIAL_PROVIDER_FIELD_STATE State;
    }

    [ComVisible(false)]
    public class RefWrapper<T>
    {
        public T Value;

        public RefWrapper(T value)
        {
            Value = value;
        }
    }

    public class RefWrapper<T0, T1>
    {
        public T0 Value0;
        public T1 Value1;

        public RefWrapper(T0 value0, T1 value1)
        {
            Value0 = value0;
            Value1 = value1;
        }
    }

    public class RefWrapper<T0, T1, T2>
    {
        public T0 Value0;
        public T1 Value1;
        public T2 Value2;

        public RefWrapper(T0 value0, T1 value1, T2 value2)
        {
            Value0 = value0;
            Value1 = value1;
            Value2 = value2;
        }
    }

    [ComVisible(false)]
    public class ReportStatusResult
    {
        public string Text { get; set; }
        public StatusIconKind IconKind { get; set; }
    }
}
