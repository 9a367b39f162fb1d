/*
 * Mirrors the Windows credential provider enumerations that LogonUI and a provider exchange
 * through COM. Each member is pinned to its native integer, so these numbers must not be
 * renumbered or reordered.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Interop;

public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
{
	CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
	CPGSR_NO_CREDENTIAL_FINISHED = 1,
	CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
	CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3,
}

public enum _CREDENTIAL_PROVIDER_STATUS_ICON
{
	CPSI_NONE = 0,
	CPSI_ERROR = 1,
	CPSI_WARNING = 2,
	CPSI_SUCCESS = 3,
}

public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
{
	CPUS_INVALID = 0,
	CPUS_LOGON = 1,
	CPUS_UNLOCK_WORKSTATION = 2,
	CPUS_CHANGE_PASSWORD = 3,
	CPUS_CREDUI = 4,
	CPUS_PLAP = 5,
}

public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
{
	CPFT_INVALID = 0,
	CPFT_LARGE_TEXT = 1,
	CPFT_SMALL_TEXT = 2,
	CPFT_COMMAND_LINK = 3,
	CPFT_EDIT_TEXT = 4,
	CPFT_PASSWORD_TEXT = 5,
	CPFT_TILE_IMAGE = 6,
	CPFT_CHECKBOX = 7,
	CPFT_COMBOBOX = 8,
	CPFT_SUBMIT_BUTTON = 9,
}

/// <summary>
/// The flags combine: showing a field in both tiles is 3, which is selected (1) OR deselected (2).
/// </summary>
public enum _CREDENTIAL_PROVIDER_FIELD_STATE
{
	CPFS_HIDDEN = 0,
	CPFS_DISPLAY_IN_SELECTED_TILE = 1,
	CPFS_DISPLAY_IN_DESELECTED_TILE = 2,
	CPFS_DISPLAY_IN_BOTH = 3,
}

public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
{
	CPFIS_NONE = 0,
	CPFIS_READONLY = 1,
	CPFIS_DISABLED = 2,
	CPFIS_FOCUSED = 3,
}
