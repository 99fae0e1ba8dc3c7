// Stand-in: the native types of MFC, Windows and the C runtime that the program passes by pointer, as sized
// blocks with the 32-bit layouts that the program reads. Their fields are read at offsets.
using System.Runtime.InteropServices;

namespace NativeInterop
{
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct CObject { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CWnd { }
	[StructLayout(LayoutKind.Sequential, Size = 116)] public struct CDialog { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CButton { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CEdit { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CComboBox { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CProgressCtrl { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CIPAddressCtrl { }
	/// <summary>CDialog (116), then the chosen path (a CString) at 116 and the open/save flag at 120.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 124)] public struct CFileDialog { }
	[StructLayout(LayoutKind.Sequential, Size = 192)] public struct CWinApp { }
	/// <summary>Save flag at 0, dialog at 4.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct CDataExchange { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] public struct CDC { }
	[StructLayout(LayoutKind.Sequential, Size = 84)] public struct CPaintDC { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct CMenu { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] public struct CRect { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct CArchive { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct CDumpContext { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct COccManager { }
	/// <summary>The current app at 4.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct AFX_MODULE_STATE { }
	/// <summary>Base map at 0, entries at 4: 24 bytes each (message, code, first id, last id, signature, handler), ended by message 0.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct AFX_MSGMAP { }
	/// <summary>CString: one char*.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct NativeHandle { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] public struct StringView { }

	public struct HWND__ { public int unused; }
	public struct HICON__ { public int unused; }
	public struct HDC__ { public int unused; }
	public struct HMENU__ { public int unused; }
	public struct HINSTANCE__ { public int unused; }

	[StructLayout(LayoutKind.Sequential, Size = 16)] public struct tagRECT { }
	[StructLayout(LayoutKind.Sequential, Size = 12)] public struct tagNMHDR { }
	[StructLayout(LayoutKind.Sequential, Size = 32)] public struct _iobuf { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct _EXCEPTION_POINTERS { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] public struct _GUID { }
	[StructLayout(LayoutKind.Sequential, Size = 28)] public struct _DCB { }
	[StructLayout(LayoutKind.Sequential, Size = 20)] public struct _COMMTIMEOUTS { }
	[StructLayout(LayoutKind.Sequential, Size = 20)] public struct _OVERLAPPED { }
	[StructLayout(LayoutKind.Sequential, Size = 12)] public struct _SECURITY_ATTRIBUTES { }
	[StructLayout(LayoutKind.Sequential, Size = 28)] public struct _SP_DEVICE_INTERFACE_DATA { }
	[StructLayout(LayoutKind.Sequential, Size = 28)] public struct _SP_DEVINFO_DATA { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] public struct _SP_DEVICE_INTERFACE_DETAIL_DATA_A { }
	/// <summary>Size, device type (5: an interface), reserved, the class GUID, then the path at 28.</summary>
	[StructLayout(LayoutKind.Sequential, Size = 32)] public struct _DEV_BROADCAST_DEVICEINTERFACE_A { }
	[StructLayout(LayoutKind.Sequential, Size = 400)] public struct WSAData { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] public struct sockaddr { }
}
