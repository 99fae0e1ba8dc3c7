using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("AlberoBootloaderUBL.Tests")]

// The program's own native types: sized blocks that Module1 reads at fixed offsets (32-bit layout).

[StructLayout(LayoutKind.Sequential, Size = 192)]
internal struct AlberoBootloaderUBLApp
{
}

/// <summary>
/// The main dialog: CDialog (116), icon at 116, CBootLoader at 120, the erase-program-verify flag at 2428, the
/// port type at 2432, then the controls and values that DlgDoDataExchange binds, up to the UDP port edit at 4512.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4596)]
internal struct AlberoBootloaderUBLDlg
{
}

[StructLayout(LayoutKind.Sequential, Size = 116)]
internal struct CAboutDlg
{
}

/// <summary>
/// 0 thread handle, 4 owner window, 8 transmit packet, 1008 its length, 1010 receive frame, 1266 receive index,
/// 1268 retries left, 1270 frame complete, 1271 last command, 1272 no-response flag, 1276 transmit state,
/// 1280 retry total, 1282 retry delay, 1284 CHexManager, 1304 port type, 1308 stop request, 1309 thread exited,
/// 1312 CComPort, 1840 CUsbHid, 1888 CEthernet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 2308)]
internal struct CBootLoader
{
}

[StructLayout(LayoutKind.Sequential, Size = 528)]
internal struct CComPort
{
}

[StructLayout(LayoutKind.Sequential, Size = 420)]
internal struct CEthernet
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct CHexManager
{
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct CUsbHid
{
}

[StructLayout(LayoutKind.Sequential, Size = 35)]
internal struct DeviceNameBuffer
{
}

[StructLayout(LayoutKind.Sequential, Size = 7)]
internal struct ExtendedNameBuffer
{
}

[StructLayout(LayoutKind.Sequential, Size = 500)]
internal struct PathBuffer
{
}

[StructLayout(LayoutKind.Sequential, Size = 5)]
internal struct ShortNameBuffer
{
}

/// <summary>
/// The C++ runtime's slot for one GC handle (gcroot).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HandleSlot
{
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

namespace b
{
	internal struct Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Finished
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LanguageSupport
	{
	}

	internal struct ThisModule
	{
	}
}
