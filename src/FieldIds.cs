/*
 * Numeric ids for the credential tile fields and GUIDs identifying field types; the five fixed ids
 * are constants, while SFI_TILE_IMAGE, SFI_TILE_IDENTIFIER and SFI_PASSWORD_POLICIES are writable
 * statics that start at 0 until assigned.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveLin
{
    using Interop = ZenveLin.Interop;

    [ComVisible(false)]
    public static class FieldIds
    {
        public const uint SFI_USERNAME = 1;
        public const uint SFI_PASSWORD = 2;
        public const uint SFI_NEW_PASSWORD = 3;
        public const uint SFI_CONFIRM_PASSWORD = 4;
        public const uint SFI_LOGON_DOMAIN = 8;
        /// <summary>
        /// Default to 0, which none of the constant ids above uses, until code assigns them.
        /// </summary>
        public static uint SFI_TILE_IMAGE;
        public static uint SFI_TILE_IDENTIFIER;
        public static uint SFI_PASSWORD_POLICIES;

        // Field Type GUIDs
        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LOGO = new Guid("2d837775-f6cd-464e-a745-482fd0b47493");
        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LABEL = new Guid("286BBFF3-BAD4-438F-B007-79B7267C3D48");
    }

    [ComVisible(false)]
    public static class KnownFieldGuids
    {
        public static readonly Guid CurrentPassword = new Guid("60624cfa-a477-47b1-8a8e-3a4a19981827"); // https://msdn.microsoft.com/en-us/library/windows/desktop/hh829157.aspx - required for automatic URG save
        public static readonly Guid GarsaviaPasswordPolicies = new Guid("f981a6a8-eab3-4582-b601-7878bff900da");
    }
}
