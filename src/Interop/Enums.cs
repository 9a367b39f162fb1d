using System.Runtime.InteropServices;

namespace ZenveLin.Interop;

/// <summary>
/// Values mirror the native credential provider interface; the numbers must not change or the
/// provider's reply is misread.
/// </summary>
[TypeIdentifier( "D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE" )]
public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
{
	CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
	CPGSR_NO_CREDENTIAL_FINISHED = 1,
	CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
	CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3,
}

/// <summary>
/// Order differs from StatusIconKind, where Success is 1 and Error is 3, so map by name, never by
/// cast.
/// </summary>
[TypeIdentifier( "D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_STATUS_ICON" )]
public enum _CREDENTIAL_PROVIDER_STATUS_ICON
{
	CPSI_NONE = 0,
	CPSI_ERROR = 1,
	CPSI_WARNING = 2,
	CPSI_SUCCESS = 3,
}

/// <summary>
/// Numeric values must match the native scenario codes.
/// </summary>
[TypeIdentifier( "D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO" )]
public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
{
	CPUS_INVALID = 0,
	CPUS_LOGON = 1,
	CPUS_UNLOCK_WORKSTATION = 2,
	CPUS_CHANGE_PASSWORD = 3,
	CPUS_CREDUI = 4,
	CPUS_PLAP = 5,
}
