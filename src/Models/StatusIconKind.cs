/*
 * Hidden from COM; Success is 1 and Error 3, the reverse of CPSI numbering.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Models;

[ComVisible( false )]
public enum StatusIconKind
{
	None = 0x0,
	Success = 0x1,
	Warning = 0x2,
	Error = 0x3,
}
