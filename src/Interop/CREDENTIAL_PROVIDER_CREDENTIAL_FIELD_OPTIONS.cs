/*
 * Flags a credential can request for each field, such as password reveal or numbers-only input.
 * The values are powers of two, so they combine with bitwise OR.
 */
using ZenveLin.Interop;
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
    public enum CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS
    {
        CPCFO_NONE = 0,
        CPCFO_ENABLE_PASSWORD_REVEAL = 1,
        CPCFO_IS_EMAIL_ADDRESS = 2,
        CPCFO_ENABLE_TOUCH_KEYBOARD_AUTO_INVOKE = 4,
        CPCFO_NUMBERS_ONLY = 8,
        CPCFO_SHOW_ENGLISH_KEYBOARD = 16
    }
}
