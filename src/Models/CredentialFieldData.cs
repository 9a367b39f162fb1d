/*
 * Carries one credential field's id, display states and an untyped value that ValueAs reads back.
 */
using System;
using System.Runtime.InteropServices;
using ZenveLin.Interop;

namespace ZenveLin.Models
{
    [ComVisible(false)]
    public class CredentialFieldData
    {
        public uint Id { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_STATE State { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE InteractiveState { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// A failed cast returns default(T) instead of throwing. For example, a boxed int read with
        /// ValueAs&lt;long&gt;() gives 0, because unboxing needs the exact type.
        /// </summary>
        public T ValueAs<T>()
        {
            try
            {
                return (T)Value;
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
