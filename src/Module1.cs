/*
 * Drives a device bootloader tool from an MFC dialog, reading and writing raw native objects at
 * fixed byte offsets, and also carries the module's load and unload plumbing. A dialog handler
 * snapshots and disables its buttons, then hands a command to the bootloader object embedded at
 * offset 120 of the dialog. A polling thread repeatedly receives and parses escaped, CRC-checked
 * frames, then resends the pending message on a retry deadline. Send, receive and close go to the
 * USB, serial or UDP transport named by the port-type code stored at offset 1304. Statics such as
 * qw, EscapePending and RetryDeadline are shared by every instance, and module startup counts app
 * domains and keeps a GCHandle-held message that becomes the load exception's text.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.VisualC;
using NativeInterop;

internal partial class Module1
{
	/// <summary>
	/// Set to 1 through Interlocked.Exchange in DomainUnload so that the exit work there runs at
	/// most once; ResetExitSignaled puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitSignaled;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateMain;

	[FixedAddressValueType]
	internal static bool IsReady;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateAux;

	/// <summary>
	/// DomainUnload does nothing while this is 0, so exit callbacks run only after something sets
	/// it nonzero.
	/// </summary>
	[FixedAddressValueType]
	internal static int ExitHandlerEnabled;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateSecondary;

	[FixedAddressValueType]
	internal static b.Progress.State ProgressStateTertiary;

	/// <summary>
	/// Written by _initatexit_app_domain together with the two pointers below: an empty list starts
	/// with begin equal to end and a capacity of 32.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Holds the encoded pointer from _encode_pointer, not the raw block address, so it must be
	/// decoded before use.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal static unsafe void* __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value; GetLockHandle turns it back into a GCHandle only when it is non-null,
	/// and AddLockReference clears it before storing a new lock object.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* ManagedHandle;

	/// <summary>
	/// Reference count for the lock object: AddLockReference raises it and ReleaseLock frees the
	/// lock handle when it drops back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int InitDepth;

	/// <summary>
	/// Each extern here has a native body (MethodImplOptions.Unmanaged), and
	/// SuppressUnmanagedCodeSecurity skips the code-access security stack walk on every call.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[STAThread]
	public static extern uint _WinMainCRTStartup();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* StringConstruct(NativeHandle* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void IPAddressCtrlDestruct(CIPAddressCtrl* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ProgressCtrlDestruct(CProgressCtrl* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void EditDestruct(CEdit* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ButtonDestruct(CButton* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ComboBoxDestruct(CComboBox* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DialogDestruct(CDialog* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DialogDoModal(CDialog* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void AppSetRegistryKey(CWinApp* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void AfxEnableControlContainer(COccManager* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int AppInitInstance(CWinApp* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void InitCommonControls();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void ReleaseMemory(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void OperatorDelete(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void WinAppDestruct(CWinApp* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe CWinApp* WinAppConstruct(CWinApp* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int fclose(_iobuf* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void StringDestruct(NativeHandle* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern unsafe bool StringViewIsEmpty(StringView* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* StringConstructFromView(NativeHandle* p0, StringView* p1);

	/// <summary>
	/// DialogCreate reaches this by passing a numeric template ID disguised as a name pointer.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DialogCreateFromName(CDialog* p0, sbyte* p1, CWnd* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void WindowSetText(CWnd* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WindowIsEnabled(CWnd* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint inet_addr(sbyte* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeHandle* StringConstruct(NativeHandle* p0, NativeHandle* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void WindowSetCaption(CWnd* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WindowEnable(CWnd* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WindowUpdateData(CWnd* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WindowMessageBox(CWnd* p0, sbyte* p1, sbyte* p2, uint p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DialogOnOK(CDialog* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DrawIcon(HDC__* p0, int p1, int p2, HICON__* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetClientRect(HWND__* p0, tagRECT* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int GetSystemMetrics(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void PaintDCDestruct(CPaintDC* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe CPaintDC* PaintDCConstruct(CPaintDC* p0, CWnd* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int IsIconic(HWND__* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WindowDefault(CWnd* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SendMessageA(HWND__* p0, uint p1, uint p2, int p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* StringViewGetString(StringView* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int AppendMenuA(HMENU__* p0, uint p1, uint p2, sbyte* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe CMenu* MenuFromHandle(HMENU__* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HMENU__* GetSystemMenu(HWND__* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DialogOnInitDialog(CDialog* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DDX_Text(CDataExchange* p0, int p1, uint* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DDX_IPAddress(CDataExchange* p0, int p1, uint* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DDX_Check(CDataExchange* p0, int p1, int* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DDX_Text(CDataExchange* p0, int p1, NativeHandle* p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void DDX_Control(CDataExchange* p0, int p1, CWnd* p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe AFX_MODULE_STATE* AfxGetModuleState();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HICON__* LoadIconA(HINSTANCE__* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HINSTANCE__* AfxFindResourceHandle(sbyte* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int StringLoad(NativeHandle* p0, uint p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe NativeHandle* StringAssign(NativeHandle* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* StringConstruct(NativeHandle* p0, sbyte* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe CWnd* WindowConstruct(CWnd* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void WindowDestruct(CWnd* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int EnableWindow(HWND__* p0, int p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe CDialog* DialogConstruct(CDialog* p0, uint p1, CWnd* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetTickCount();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int PostMessageA(HWND__* p0, uint p1, uint p2, int p3);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int CloseHandle(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int TerminateThread(void* p0, uint p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetCommState(void* p0, _DCB* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int GetCommState(void* p0, _DCB* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetCommTimeouts(void* p0, _COMMTIMEOUTS* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void SNMP_Set(int p0, int p1, int p2, int p3, int p4);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern int WSACleanup();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern int closesocket(uint p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int recvfrom(uint p0, sbyte* p1, int p2, int p3, sockaddr* p4, int* p5);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int sendto(uint p0, sbyte* p1, int p2, int p3, sockaddr* p4, int p5);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern ushort htons(ushort p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int setsockopt(uint p0, int p1, int p2, sbyte* p3, int p4);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern uint socket(int p0, int p1, int p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int WSAStartup(ushort p0, WSAData* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* memset(void* p0, int p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int fseek(_iobuf* p0, int p1, int p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe sbyte* fgets(sbyte* p0, int p1, _iobuf* p2);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int feof(_iobuf* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* FileDialogGetPathName(CFileDialog* p0, NativeHandle* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* StringAssign(NativeHandle* p0, NativeHandle* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FileDialogDoModal(CFileDialog* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void FileDialogDestruct(CFileDialog* p0);

	/// <summary>
	/// The string arguments are ANSI (sbyte*) pointers, like every string passed to the externs in
	/// this class.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe CFileDialog* FileDialogConstruct(CFileDialog* p0, int p1, sbyte* p2, sbyte* p3, uint p4, sbyte* p5, CWnd* p6, uint p7, int p8);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe NativeHandle* StringTrim(NativeHandle* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int StringCompare(NativeHandle* p0, sbyte* p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int UnregisterDeviceNotification(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe int CancelIo(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe uint WaitForSingleObject(void* p0, uint p1);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* CreateEventA(_SECURITY_ATTRIBUTES* p0, int p1, int p2, sbyte* p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* RegisterDeviceNotificationA(void* p0, void* p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* malloc(uint p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetupDiGetDeviceInterfaceDetailA(void* p0, _SP_DEVICE_INTERFACE_DATA* p1, _SP_DEVICE_INTERFACE_DETAIL_DATA_A* p2, uint p3, uint* p4, _SP_DEVINFO_DATA* p5);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetupDiEnumDeviceInterfaces(void* p0, _SP_DEVINFO_DATA* p1, _GUID* p2, uint p3, _SP_DEVICE_INTERFACE_DATA* p4);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* SetupDiGetClassDevsA(_GUID* p0, sbyte* p1, HWND__* p2, uint p3);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void _amsg_exit(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	public static extern void __security_init_cookie();

	/// <summary>
	/// Initialize calls this with the text currently held in the LanguageSupport handle slot, so
	/// the message names the startup step that was running.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0, Exception p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern void AbortModuleLoad();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterModuleUninitializer(EventHandler p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void terminate();

	/// <summary>
	/// _initatexit_m and _initatexit_app_domain store list pointers only in this encoded form.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _encode_pointer(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _decode_pointer(void* p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	public static extern unsafe void* _encoded_null();

	/// <summary>
	/// The socket at offset 400 holds -1 once closed or never opened, so a destroyed, unopened
	/// object skips EthernetClose; EthernetClose repeats the same check.
	/// </summary>
	internal static unsafe void EthernetDestruct(CEthernet* n)
	{
		if (*(int*)((nint)n + 400) != -1)
		{
			EthernetClose(n);
		}
	}

	/// <summary>
	/// A null handle at offset 520 means the port is closed, which ComPortClose ensures by nulling
	/// the slot after closing it.
	/// </summary>
	internal static unsafe void ComPortDestruct(CComPort* n)
	{
		if (*(void**)((nint)n + 520) != null)
		{
			ComPortClose(n);
		}
	}

	/// <summary>
	/// Zeroing the two handle slots at 36 and 40 and the open flag at 44 makes UsbHidClose skip
	/// CloseHandle and UsbHidIsOpen report 0 on a fresh object.
	/// </summary>
	internal static unsafe void UsbHidConstruct(CUsbHid* n)
	{
		*(int*)n = 0;
		*(int*)((nint)n + 36) = 0;
		*(int*)((nint)n + 40) = 0;
		*(int*)((nint)n + 44) = 0;
	}

	internal static unsafe AFX_MSGMAP* AppGetMessageMap(AlberoBootloaderUBLApp* n)
	{
		return AppGetThisMessageMap();
	}

	/// <summary>
	/// Only the CWinApp base teardown runs; this type adds no cleanup of its own.
	/// </summary>
	internal static unsafe void AppDestruct(AlberoBootloaderUBLApp* n)
	{
		WinAppDestruct((CWinApp*)n);
	}

	internal static unsafe void Dump(CObject* n, CDumpContext* dc)
	{
	}

	internal static unsafe void AssertValid(CObject* n)
	{
	}

	internal static unsafe void Serialize(CObject* n, CArchive* ar)
	{
	}

	/// <summary>
	/// Releases memory through the native operator delete, so it must only receive blocks from the
	/// matching native allocator.
	/// </summary>
	internal static unsafe void DeleteInstance(void* p)
	{
		OperatorDelete(p);
	}

	/// <summary>
	/// Stores the -1 sentinel that EthernetDestruct, EthernetClose and EthernetIsOpen all compare
	/// against to tell whether a socket is open.
	/// </summary>
	internal static unsafe CEthernet* EthernetConstruct(CEthernet* n)
	{
		*(int*)((nint)n + 400) = -1;
		return n;
	}

	internal static unsafe void AboutDlgDestruct(CAboutDlg* n)
	{
		DialogDestruct((CDialog*)n);
	}

	internal static unsafe void AboutDlgDoDataExchange(CAboutDlg* n, CDataExchange* pDX)
	{
		WindowDoDataExchange((CWnd*)n, pDX);
	}

	internal static unsafe AFX_MSGMAP* AboutDlgGetMessageMap(CAboutDlg* n)
	{
		return AboutDlgGetThisMessageMap();
	}

	/// <summary>
	/// Binds each dialog resource ID to a member object or value, in the direction MFC picks from
	/// pDX: controls to members on save, members to controls on load. Control objects sit 84 bytes
	/// apart, so 2860 + 84 = 2944 and so on, while the pair at 2436 and 2776 is 340 bytes apart.
	/// </summary>
	internal static unsafe void DlgDoDataExchange(AlberoBootloaderUBLDlg* n, CDataExchange* pDX)
	{
		// The base exchange runs first, matching the order used in AboutDlgDoDataExchange.
		WindowDoDataExchange((CWnd*)n, pDX);
		DDX_Control(pDX, 1007, (CWnd*)((nint)n + 2436));
		DDX_Control(pDX, 1008, (CWnd*)((nint)n + 2776));
		DDX_Control(pDX, 1001, (CWnd*)((nint)n + 2860));
		DDX_Control(pDX, 1000, (CWnd*)((nint)n + 2944));
		DDX_Control(pDX, 1003, (CWnd*)((nint)n + 3028));
		DDX_Control(pDX, 1002, (CWnd*)((nint)n + 3112));
		DDX_Control(pDX, 1004, (CWnd*)((nint)n + 3196));
		DDX_Control(pDX, 1006, (CWnd*)((nint)n + 3280));
		// ID 1006 is bound twice, once as a control object and once as a string value at offset
		// 3364.
		DDX_Text(pDX, 1006, (NativeHandle*)((nint)n + 3364));
		DDX_Control(pDX, 1005, (CWnd*)((nint)n + 3368));
		DDX_Control(pDX, 1012, (CWnd*)((nint)n + 3452));
		DDX_Control(pDX, 1014, (CWnd*)((nint)n + 3536));
		DDX_Control(pDX, 1016, (CWnd*)((nint)n + 3620));
		DDX_Control(pDX, 1017, (CWnd*)((nint)n + 3704));
		// The int flags at 3800, 3804 and 4412 are the ones the three transport-selection handlers
		// set to 1 or 0, so these check boxes mirror the selected transport.
		DDX_Check(pDX, 1022, (int*)((nint)n + 3800));
		DDX_Check(pDX, 1023, (int*)((nint)n + 3804));
		DDX_Control(pDX, 1022, (CWnd*)((nint)n + 3808));
		DDX_Control(pDX, 1023, (CWnd*)((nint)n + 3892));
		DDX_Control(pDX, 1019, (CWnd*)((nint)n + 3976));
		DDX_Control(pDX, 1020, (CWnd*)((nint)n + 4060));
		DDX_Control(pDX, 1024, (CWnd*)((nint)n + 4144));
		DDX_Control(pDX, 1021, (CWnd*)((nint)n + 4228));
		DDX_Text(pDX, 1019, (NativeHandle*)((nint)n + 4312));
		DDX_Text(pDX, 1020, (NativeHandle*)((nint)n + 4316));
		DDX_Text(pDX, 1024, (NativeHandle*)((nint)n + 4320));
		DDX_Text(pDX, 1021, (NativeHandle*)((nint)n + 4324));
		DDX_Control(pDX, 1026, (CWnd*)((nint)n + 4328));
		DDX_Check(pDX, 1026, (int*)((nint)n + 4412));
		// The IP address control's value is exchanged as one 32-bit uint at 4416, and the two uint
		// text fields that follow sit at 4420 and 4424.
		DDX_IPAddress(pDX, 1025, (uint*)((nint)n + 4416));
		DDX_Text(pDX, 1027, (uint*)((nint)n + 4420));
		DDX_Text(pDX, 1028, (uint*)((nint)n + 4424));
		DDX_Control(pDX, 1025, (CWnd*)((nint)n + 4428));
		DDX_Control(pDX, 1027, (CWnd*)((nint)n + 4512));
	}

	internal static unsafe AFX_MSGMAP* DlgGetMessageMap(AlberoBootloaderUBLDlg* n)
	{
		return DlgGetThisMessageMap();
	}

	/// <summary>
	/// Returns the icon handle cached at offset 116 of the dialog; nothing here loads or changes
	/// it.
	/// </summary>
	internal static unsafe HICON__* DlgQueryDragIcon(AlberoBootloaderUBLDlg* n)
	{
		return *(HICON__**)((nint)n + 116);
	}

	/// <summary>
	/// Covers seven controls; the eighth one saved by DlgSaveOrRestoreButtons, at 3452, is not
	/// touched here, so DlgStartOperation2 disables it itself.
	/// </summary>
	internal static unsafe void DlgEnableButtons(AlberoBootloaderUBLDlg* n, [MarshalAs(UnmanagedType.U1)] bool enbl)
	{
		int state = enbl ? 1 : 0;
		WindowEnable((CWnd*)((nint)n + 2860), state);
		WindowEnable((CWnd*)((nint)n + 2944), state);
		WindowEnable((CWnd*)((nint)n + 3028), state);
		WindowEnable((CWnd*)((nint)n + 3112), state);
		WindowEnable((CWnd*)((nint)n + 3196), state);
		WindowEnable((CWnd*)((nint)n + 3620), state);
		WindowEnable((CWnd*)((nint)n + 3704), state);
	}

	/// <summary>
	/// The snapshot must come before disabling; reversed, it would record every button as disabled,
	/// and a later restore would leave them all off.
	/// </summary>
	internal static unsafe void DlgStartOperation3(AlberoBootloaderUBLDlg* n)
	{
		DlgSaveOrRestoreButtons(n, 1u);
		DlgEnableButtons(n, false);
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 3, 3, 5000);
	}

	/// <summary>
	/// Same sequence as operation 3 with command code 4 and the same 3 and 5000 arguments.
	/// </summary>
	internal static unsafe void DlgStartOperation4(AlberoBootloaderUBLDlg* n)
	{
		DlgSaveOrRestoreButtons(n, 1u);
		DlgEnableButtons(n, false);
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 4, 3, 5000);
	}

	/// <summary>
	/// Unlike the other operations, this also disables the control at 3452 and sets the byte flag
	/// at 2428 before sending command 2.
	/// </summary>
	internal static unsafe void DlgStartOperation2(AlberoBootloaderUBLDlg* n)
	{
		DlgSaveOrRestoreButtons(n, 1u);
		DlgEnableButtons(n, false);
		WindowEnable((CWnd*)((nint)n + 3452), 0);
		*(byte*)((nint)n + 2428) = 1;
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 2, 3, 5000);
	}

	/// <summary>
	/// Passes 50 and 200 to BootLoaderSendCommand, where operations 2 to 4 pass 3 and 5000.
	/// </summary>
	internal static unsafe void DlgStartOperation1(AlberoBootloaderUBLDlg* n)
	{
		DlgSaveOrRestoreButtons(n, 1u);
		DlgEnableButtons(n, false);
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 1, 50, 200);
	}

	/// <summary>
	/// Operation 1 snapshots the enabled state of eight controls into bits 1 to 128. Any other
	/// value restores them as saved.
	/// </summary>
	internal static unsafe void DlgSaveOrRestoreButtons(AlberoBootloaderUBLDlg* n, uint oprn)
	{
		// qw is a static, so a single snapshot is shared by every dialog instance and a new
		// snapshot overwrites the old one. Bits above 128 are never touched.
		if (oprn == 1u)
		{
			// Each line sets or clears one bit. If only the controls at 2860 and 3452 are enabled,
			// qw ends up with bits 1 and 32 set, which is 33.
			qw = WindowIsEnabled((CWnd*)((nint)n + 2860)) != 0 ? qw | 1u : qw & ~1u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 2944)) != 0 ? qw | 2u : qw & ~2u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3028)) != 0 ? qw | 4u : qw & ~4u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3112)) != 0 ? qw | 8u : qw & ~8u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3196)) != 0 ? qw | 16u : qw & ~16u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3452)) != 0 ? qw | 32u : qw & ~32u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3620)) != 0 ? qw | 64u : qw & ~64u;
			qw = WindowIsEnabled((CWnd*)((nint)n + 3704)) != 0 ? qw | 128u : qw & ~128u;
		}
		else
		{
			// Restores each control from its bit, so a restore before any snapshot applies
			// whatever qw already holds.
			WindowEnable((CWnd*)((nint)n + 2860), (qw & 1u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 2944), (qw & 2u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3028), (qw & 4u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3112), (qw & 8u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3196), (qw & 16u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3452), (qw & 32u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3620), (qw & 64u) != 0u ? 1 : 0);
			WindowEnable((CWnd*)((nint)n + 3704), (qw & 128u) != 0u ? 1 : 0);
		}
	}

	/// <summary>
	/// UpdateData(1) first copies the current control values into the members, so the later
	/// UpdateData(0) pushes back the user's other entries along with the new flags rather than
	/// stale values.
	/// </summary>
	internal static unsafe void DlgOnComPortSelected(AlberoBootloaderUBLDlg* n)
	{
		WindowUpdateData((CWnd*)n, 1);
		*(int*)((nint)n + 3800) = 1;
		*(int*)((nint)n + 3804) = 0;
		*(int*)((nint)n + 4412) = 0;
		*(int*)((nint)n + 2432) = 1;
		WindowEnable((CWnd*)((nint)n + 2776), 1);
		WindowEnable((CWnd*)((nint)n + 2436), 1);
		// The USB fields (3976 to 4228) and the IP fields (4428, 4512) are disabled while the
		// serial controls at 2776 and 2436 stay usable.
		WindowEnable((CWnd*)((nint)n + 3976), 0);
		WindowEnable((CWnd*)((nint)n + 4060), 0);
		WindowEnable((CWnd*)((nint)n + 4144), 0);
		WindowEnable((CWnd*)((nint)n + 4228), 0);
		WindowEnable((CWnd*)((nint)n + 4428), 0);
		WindowEnable((CWnd*)((nint)n + 4512), 0);
		WindowUpdateData((CWnd*)n, 0);
	}

	internal static unsafe void DlgOnUsbSelected(AlberoBootloaderUBLDlg* n)
	{
		WindowUpdateData((CWnd*)n, 1);
		*(int*)((nint)n + 3804) = 1;
		*(int*)((nint)n + 3800) = 0;
		*(int*)((nint)n + 4412) = 0;
		*(int*)((nint)n + 2432) = 0;
		WindowEnable((CWnd*)((nint)n + 2776), 0);
		WindowEnable((CWnd*)((nint)n + 2436), 0);
		WindowEnable((CWnd*)((nint)n + 3976), 1);
		WindowEnable((CWnd*)((nint)n + 4060), 1);
		WindowEnable((CWnd*)((nint)n + 4144), 1);
		WindowEnable((CWnd*)((nint)n + 4228), 1);
		WindowEnable((CWnd*)((nint)n + 4428), 0);
		WindowEnable((CWnd*)((nint)n + 4512), 0);
		WindowUpdateData((CWnd*)n, 0);
	}

	internal static unsafe void DlgOnEthernetSelected(AlberoBootloaderUBLDlg* n)
	{
		WindowUpdateData((CWnd*)n, 1);
		*(int*)((nint)n + 4412) = 1;
		*(int*)((nint)n + 3800) = 0;
		*(int*)((nint)n + 3804) = 0;
		*(int*)((nint)n + 2432) = 2;
		WindowEnable((CWnd*)((nint)n + 2776), 0);
		WindowEnable((CWnd*)((nint)n + 2436), 0);
		WindowEnable((CWnd*)((nint)n + 3976), 0);
		WindowEnable((CWnd*)((nint)n + 4060), 0);
		WindowEnable((CWnd*)((nint)n + 4144), 0);
		WindowEnable((CWnd*)((nint)n + 4228), 0);
		WindowEnable((CWnd*)((nint)n + 4428), 1);
		WindowEnable((CWnd*)((nint)n + 4512), 1);
		WindowUpdateData((CWnd*)n, 0);
	}

	/// <summary>
	/// Acts only when lParam points to a broadcast header whose int at offset 4 equals 5 and wParam
	/// lies in 32769 to 32773. The name at offset 28 goes to BootLoaderCheckDevice, and
	/// DlgOnDeviceRemoved runs on a nonzero result. The return value is 1 in every case, including
	/// lParam 0.
	/// </summary>
	internal static unsafe int DlgOnDeviceChange(AlberoBootloaderUBLDlg* n, uint wParam, uint lParam)
	{
		if (lParam != 0u)
		{
			_DEV_BROADCAST_DEVICEINTERFACE_A* broadcast = (_DEV_BROADCAST_DEVICEINTERFACE_A*)lParam;
			if (*(int*)((nint)broadcast + 4) == 5 && wParam > 32768u && wParam <= 32773u)
			{
				if (BootLoaderCheckDevice((CBootLoader*)((nint)n + 120), (uint)(*(int*)((nint)n + 2432)), (sbyte*)((nint)broadcast + 28)) != 0)
				{
					DlgOnDeviceRemoved(n);
				}
			}
		}
		return 1;
	}

	internal static unsafe void DlgSetDeviceName(AlberoBootloaderUBLDlg* n, sbyte* lpDeviceName)
	{
		// Sets the dialog's own window text to the given name, not a child control's.
		WindowSetText((CWnd*)n, lpDeviceName);
	}

	/// <summary>
	/// Leaves the notification result at 0 and does nothing else.
	/// </summary>
	internal static unsafe void DlgOnIpAddressChanged(AlberoBootloaderUBLDlg* n, tagNMHDR* pNMHDR, int* pResult)
	{
		*pResult = 0;
	}

	internal static unsafe void AboutDlgInitialize(CAboutDlg* n)
	{
	}

	internal static unsafe int DialogCreate(CDialog* n, uint nIDTemplate, CWnd* pParentWnd)
	{
		// The ID is truncated to 16 bits and passed as a pointer value, the Win32 convention for
		// naming a resource by number. Template ID 102 becomes pointer value 102, and 65541 would
		// become 5.
		return DialogCreateFromName(n, (sbyte*)(ushort)nIDTemplate, pParentWnd);
	}

	internal static unsafe void EditSetSel(CEdit* n, int nStartChar, int nEndChar, int bNoScroll)
	{
		// The window handle lives at offset 32 of every CWnd-derived object here, and every helper
		// below that reads it assumes n is non-null.
		SendMessage(*(HWND__**)((nint)n + 32), 177u, (uint)nStartChar, nEndChar);
		// A second message, with zero parameters, is sent only when bNoScroll is 0.
		if (bNoScroll == 0)
		{
			SendMessage(*(HWND__**)((nint)n + 32), 183u, 0u, 0);
		}
	}

	/// <summary>
	/// The timer ID is ignored; only default window processing runs.
	/// </summary>
	internal static unsafe void WindowOnTimer(CWnd* n, uint nIDEvent)
	{
		WindowDefault(n);
	}

	internal static unsafe int ProgressSetPos(CProgressCtrl* n, int nPos)
	{
		// Returns whatever SendMessage returns for the position message.
		return SendMessage(*(HWND__**)((nint)n + 32), 1026u, (uint)nPos, 0);
	}

	internal static unsafe void ProgressSetRange(CProgressCtrl* n, short nLower, short nUpper)
	{
		// Packs lower into the low 16 bits and upper into the high 16 bits. Lower 0 and upper 100
		// give 100 << 16 = 6553600. Masking with 65535 keeps a negative lower bound from
		// sign-extending into the upper half.
		SendMessage(*(HWND__**)((nint)n + 32), 1025u, 0u, (nLower & 65535) | (nUpper & 65535) << 16);
	}

	internal static unsafe int ComboSetCurSel(CComboBox* n, int nSelect)
	{
		return SendMessage(*(HWND__**)((nint)n + 32), 334u, (uint)nSelect, 0);
	}

	internal static unsafe int ComboInsertString(CComboBox* n, int nIndex, sbyte* lpszString)
	{
		// The string pointer is cast to int, so this only works where pointers fit in 32 bits.
		return SendMessage(*(HWND__**)((nint)n + 32), 330u, (uint)nIndex, (int)lpszString);
	}

	internal static unsafe HWND__* WindowGetSafeHwnd(CWnd* n)
	{
		// Unlike the other window helpers, this tolerates a null object and returns a null handle
		// for it.
		return n == null ? null : *(HWND__**)((nint)n + 32);
	}

	internal static unsafe int ComboGetCurSel(CComboBox* n)
	{
		return SendMessage(*(HWND__**)((nint)n + 32), 327u, 0u, 0);
	}

	internal static unsafe int WindowShowMessage(CWnd* n, sbyte* lpszText, sbyte* lpszCaption, uint nType)
	{
		return WindowMessageBox(n, lpszText, lpszCaption, nType);
	}

	internal static unsafe int DCDrawIcon(CDC* n, int x, int y, HICON__* hIcon)
	{
		// A CDC keeps its device-context handle at offset 4.
		return DrawIcon(*(HDC__**)((nint)n + 4), x, y, hIcon);
	}

	internal static unsafe int RectHeight(CRect* n)
	{
		// Bottom (offset 12) minus top (offset 4) in the standard RECT layout; top 10 and bottom
		// 50 give 40.
		return *(int*)((nint)n + 12) - *(int*)((nint)n + 4);
	}

	internal static unsafe int RectWidth(CRect* n)
	{
		// Right (offset 8) minus left (offset 0); left 5 and right 125 give 120.
		return *(int*)((nint)n + 8) - *(int*)n;
	}

	internal static unsafe void WindowGetClientRect(CWnd* n, tagRECT* lpRect)
	{
		GetClientRect(*(HWND__**)((nint)n + 32), lpRect);
	}

	internal static unsafe CRect* RectAsPointer(CRect* n)
	{
		return n;
	}

	/// <summary>
	/// Null-tolerant counterpart of the direct HDC read in DCDrawIcon.
	/// </summary>
	internal static unsafe HDC__* DCGetSafeHdc(CDC* n)
	{
		return n == null ? null : *(HDC__**)((nint)n + 4);
	}

	internal static unsafe int WindowSendMessage(CWnd* n, uint message, uint wParam, int lParam)
	{
		return SendMessage(*(HWND__**)((nint)n + 32), message, wParam, lParam);
	}

	internal static unsafe int WindowSendMessageWrapper(CWnd* n, uint message, uint wParam, int lParam)
	{
		return WindowSendMessage(n, message, wParam, lParam);
	}

	internal static unsafe int WindowIsIconic(CWnd* n)
	{
		return IsIconic(*(HWND__**)((nint)n + 32));
	}

	/// <summary>
	/// nID and lParam are ignored; only default processing runs.
	/// </summary>
	internal static unsafe void WindowOnSysCommand(CWnd* n, uint nID, int lParam)
	{
		WindowDefault(n);
	}

	internal static unsafe int SendMessage(HWND__* hWnd, uint Msg, uint wParam, int lParam)
	{
		// Routes all window messages through the ANSI entry point.
		return SendMessageA(hWnd, Msg, wParam, lParam);
	}

	internal static unsafe HICON__* WindowSetIcon(CWnd* n, HICON__* hIcon, int bBigIcon)
	{
		// bBigIcon goes in wParam and the icon handle, cast to int, in lParam; the previous icon
		// comes back from the message result.
		return (HICON__*)SendMessage(*(HWND__**)((nint)n + 32), 128u, (uint)bBigIcon, (int)hIcon);
	}

	internal static unsafe int MenuAppend(CMenu* n, uint nFlags, uint nIDNewItem, sbyte* lpszNewItem)
	{
		// A CMenu keeps its menu handle at offset 4, unlike the offset 32 used for window handles.
		return AppendMenuA(*(HMENU__**)((nint)n + 4), nFlags, nIDNewItem, lpszNewItem);
	}

	internal static unsafe CMenu* WindowGetSystemMenu(CWnd* n, int bRevert)
	{
		// Wraps the raw system menu handle in a CMenu object through MenuFromHandle, so the caller
		// gets an object rather than a handle.
		return MenuFromHandle(GetSystemMenu(*(HWND__**)((nint)n + 32), bRevert));
	}

	internal static unsafe CWinApp* AfxGetApp()
	{
		// Reads the application object pointer from offset 4 of the current module state.
		return *(CWinApp**)((nint)AfxGetModuleState() + 4);
	}

	internal static unsafe HICON__* AppLoadIcon(CWinApp* n, uint nIDResource)
	{
		// The same 16-bit ID is used to find the module that holds the resource, with resource
		// type 14, and then to load the icon from it.
		return LoadIconA(AfxFindResourceHandle((sbyte*)(ushort)nIDResource, (sbyte*)14), (sbyte*)(ushort)nIDResource);
	}

	internal static unsafe void WindowBeginModalState(CWnd* n)
	{
		// Disables the real window directly; each call must be matched by WindowEndModalState, or
		// the window stays disabled.
		EnableWindow(*(HWND__**)((nint)n + 32), 0);
	}

	internal static unsafe void WindowEndModalState(CWnd* n)
	{
		EnableWindow(*(HWND__**)((nint)n + 32), 1);
	}

	/// <summary>
	/// Empty base exchange that both dialogs call before binding their own controls.
	/// </summary>
	internal static unsafe void WindowDoDataExchange(CWnd* n, CDataExchange* pDX)
	{
	}

	/// <summary>
	/// Worker loop for one bootloader object: receive, then transmit, then sleep 1 ms, until the
	/// stop byte at 1308 becomes nonzero. Setting 1309 on the way out is the acknowledgement
	/// BootLoaderStopThread checks before deciding to kill the thread.
	/// </summary>
	internal static unsafe uint RxTxThread(void* lpParam)
	{
		CBootLoader* n = (CBootLoader*)lpParam;
		while (*(byte*)((nint)n + 1308) == 0)
		{
			BootLoaderProcessReceive(n);
			BootLoaderProcessTransmit(n);
			Sleep(1u);
		}
		*(byte*)((nint)n + 1309) = 1;
		return 0u;
	}

	/// <summary>
	/// Asks the polling thread to stop, then gives it one second. If the exit acknowledgement at
	/// offset 1309 has not appeared, the thread is killed. The handle is closed and its slot cleared
	/// either way, so a second call does nothing.
	/// </summary>
	internal static unsafe void BootLoaderStopThread(CBootLoader* n)
	{
		if (*(void**)n != null)
		{
			*(byte*)((nint)n + 1308) = 1;
			*(byte*)((nint)n + 1309) = 0;
			// Gives the loop one second to notice the stop flag, many times its 1 ms cycle.
			Sleep(1000u);
			if (*(byte*)((nint)n + 1309) == 0)
			{
				// The exit code 4294966296 is -1000 read as a signed 32-bit value.
				TerminateThread(*(void**)n, 4294966296u);
			}
			CloseHandle(*(void**)n);
			*(void**)n = null;
		}
	}

	internal static unsafe void BootLoaderNotifyProgress(CBootLoader* n)
	{
		// The progress state byte at 1271 is posted only for values 1 to 4; 0 and anything above
		// 4, including 5, which BootLoaderGetProgress accepts, post nothing.
		int state = *(byte*)((nint)n + 1271);
		if (state > 0 && state <= 4)
		{
			// PostMessageA queues the message and returns, so the calling thread does not wait for
			// the window to handle it. The state goes in wParam.
			PostMessageA(*(HWND__**)((nint)n + 4), 1026u, (uint)state, 0);
		}
	}

	/// <summary>
	/// Decodes a byte stream into the frame buffer at 1010, with its write index at 1266. An
	/// unescaped 1 restarts the frame, 16 escapes the next byte, and an unescaped 4 ends it.
	/// Decoding stops once the done byte at 1270 is set, so later bytes in the same call are
	/// dropped. EscapePending is static, so an escape byte split across two reads still applies.
	/// </summary>
	internal static unsafe void BootLoaderParseReceived(CBootLoader* n, byte* p, ushort t)
	{
		ushort* index = (ushort*)((nint)n + 1266);
		sbyte* frame = (sbyte*)((nint)n + 1010);
		while (t > 0 && *(byte*)((nint)n + 1270) == 0)
		{
			t--;
			// Wraps the index before writing, so no write ever lands at position 253 or beyond; an
			// overlong frame restarts from 0 instead.
			if (*index >= 253)
			{
				*index = 0;
			}
			switch (*p)
			{
			case 1:
				if (EscapePending)
				{
					frame[*index] = (sbyte)*p;
					(*index)++;
					EscapePending = false;
				}
				else
				{
					*index = 0;
				}
				break;
			case 4:
				if (EscapePending)
				{
					frame[*index] = (sbyte)*p;
					(*index)++;
					EscapePending = false;
				}
				else if (*index > 1)
				{
					// Only the last two stored bytes are taken as a little-endian CRC. frame is
					// sbyte, so the high byte is sign-extended when shifted and masking with 65280
					// trims it: bytes 0x34 and 0xB2 (-78) give 0x34 | 0xB200 = 0xB234.
					ushort crc = (ushort)((frame[*index - 2] & 255) | (frame[*index - 1] << 8 & 65280));
					// The CRC covers every byte before the last two, and the index must exceed 2,
					// so at least one payload byte is required. On a mismatch the index is kept,
					// and later bytes append until an unescaped 1 resets it.
					if (CalculateCrc(frame, *index - 2u) == crc && *index > 2)
					{
						*(byte*)((nint)n + 1270) = 1;
					}
				}
				break;
			case 16:
				if (EscapePending)
				{
					frame[*index] = (sbyte)*p;
					(*index)++;
					EscapePending = false;
				}
				else
				{
					// The escape byte itself is not stored; only the byte after it is.
					EscapePending = true;
				}
				break;
			default:
				frame[*index] = (sbyte)*p;
				(*index)++;
				EscapePending = false;
				break;
			}
			p++;
		}
	}

	/// <summary>
	/// Runs a two-state retry machine. State 0 sends the message at offset 8, whose length is at
	/// 1008, if retries remain, then moves to state 1 with a deadline of now plus the timeout at
	/// 1282. State 1 resends once the tick count passes the deadline, and when retries run out it
	/// sets the flag at 1272 and returns to state 0. With 3 retries the message goes out at most 3
	/// times.
	/// </summary>
	internal static unsafe void BootLoaderProcessTransmit(CBootLoader* n)
	{
		ushort* retries = (ushort*)((nint)n + 1268);
		switch (*(int*)((nint)n + 1276))
		{
		case 0:
			if (*retries != 0)
			{
				BootLoaderSend(n, (sbyte*)((nint)n + 8), *(ushort*)((nint)n + 1008));
				(*retries)--;
				*(int*)((nint)n + 1276) = 1;
				RetryDeadline = GetTickCount() + *(ushort*)((nint)n + 1282);
			}
			break;
		case 1:
			if (*retries != 0)
			{
				if (RetryDeadline < GetTickCount())
				{
					RetryDeadline = GetTickCount() + *(ushort*)((nint)n + 1282);
					BootLoaderSend(n, (sbyte*)((nint)n + 8), *(ushort*)((nint)n + 1008));
					(*retries)--;
				}
			}
			else
			{
				*(byte*)((nint)n + 1272) = 1;
				*(int*)((nint)n + 1276) = 0;
			}
			break;
		}
	}

	/// <summary>
	/// Zeroing both the state and the retry count leaves state 0 with nothing to send, which stops
	/// further resends.
	/// </summary>
	internal static unsafe void BootLoaderResetTransmit(CBootLoader* n)
	{
		*(int*)((nint)n + 1276) = 0;
		*(short*)((nint)n + 1268) = 0;
	}

	/// <summary>
	/// States 1, 2, 4 and 5 report retries already used: total 3 with 1 remaining gives Lower 2 and
	/// Upper 3. State 3 reports the ints at 1296 and 1292 instead. Any other state leaves both
	/// outputs unchanged, so callers must initialize them.
	/// </summary>
	internal static unsafe void BootLoaderGetProgress(CBootLoader* n, int* Lower, int* Upper)
	{
		switch (*(byte*)((nint)n + 1271))
		{
		case 1:
		case 2:
		case 4:
		case 5:
			*Lower = *(ushort*)((nint)n + 1280) - *(ushort*)((nint)n + 1268);
			*Upper = *(ushort*)((nint)n + 1280);
			break;
		case 3:
			*Lower = *(int*)((nint)n + 1296);
			*Upper = *(int*)((nint)n + 1292);
			break;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool BootLoaderCheckHexFile(CBootLoader* n)
	{
		// Delegates to the hex manager embedded at offset 1284.
		return HexManagerLoadFile((CHexManager*)((nint)n + 1284));
	}

	/// <summary>
	/// Stores the port type before opening, so Send, Receive and ClosePort dispatch on it. A type
	/// outside 0 to 2 is still stored, but nothing is opened.
	/// </summary>
	internal static unsafe void BootLoaderOpenPort(CBootLoader* n, uint portType, uint comport, uint baud, uint vid, uint pid, ushort skt, uint ip, HWND__* hwnd)
	{
		*(int*)((nint)n + 1304) = (int)portType;
		switch (portType)
		{
		case 0u:
			UsbHidOpen((CUsbHid*)((nint)n + 1840), vid, pid, hwnd);
			break;
		case 1u:
			ComPortOpen((CComPort*)((nint)n + 1312), comport, baud);
			break;
		case 2u:
			EthernetOpen((CEthernet*)((nint)n + 1888), skt, ip);
			break;
		}
	}

	/// <summary>
	/// Checks the type passed in, not the stored one, and reports 0 for any unknown type.
	/// </summary>
	internal static unsafe int BootLoaderIsPortOpen(CBootLoader* n, uint PortType)
	{
		int open = 0;
		switch (PortType)
		{
		case 0u:
			open = UsbHidIsOpen((CUsbHid*)((nint)n + 1840));
			break;
		case 1u:
			open = ComPortIsOpen((CComPort*)((nint)n + 1312)) ? 1 : 0;
			break;
		case 2u:
			open = EthernetIsOpen((CEthernet*)((nint)n + 1888));
			break;
		}
		return open;
	}

	/// <summary>
	/// The PortType argument is ignored; the type recorded by BootLoaderOpenPort decides which
	/// transport is closed.
	/// </summary>
	internal static unsafe void BootLoaderClosePort(CBootLoader* n, uint PortType)
	{
		switch ((uint)(*(int*)((nint)n + 1304)))
		{
		case 0u:
			UsbHidClose((CUsbHid*)((nint)n + 1840));
			break;
		case 1u:
			ComPortClose((CComPort*)((nint)n + 1312));
			break;
		case 2u:
			EthernetClose((CEthernet*)((nint)n + 1888));
			break;
		}
	}

	/// <summary>
	/// With an unknown stored type the buffer is silently not sent.
	/// </summary>
	internal static unsafe void BootLoaderSend(CBootLoader* n, sbyte* buffer, int bufflen)
	{
		switch ((uint)(*(int*)((nint)n + 1304)))
		{
		case 0u:
			UsbHidSend((CUsbHid*)((nint)n + 1840), buffer, bufflen);
			break;
		case 1u:
			ComPortSend((CComPort*)((nint)n + 1312), buffer, bufflen);
			break;
		case 2u:
			EthernetSend((CEthernet*)((nint)n + 1888), (byte*)buffer, bufflen);
			break;
		}
	}

	/// <summary>
	/// Returns 0 when the stored type matches no transport, the same value as a read that got
	/// nothing.
	/// </summary>
	internal static unsafe ushort BootLoaderReceive(CBootLoader* n, sbyte* buffer, int bufflen)
	{
		ushort received = 0;
		switch ((uint)(*(int*)((nint)n + 1304)))
		{
		case 0u:
			received = UsbHidReceive((CUsbHid*)((nint)n + 1840), buffer, bufflen);
			break;
		case 1u:
			received = ComPortReceive((CComPort*)((nint)n + 1312), buffer, bufflen);
			break;
		case 2u:
			received = EthernetReceive((CEthernet*)((nint)n + 1888), (byte*)buffer, bufflen);
			break;
		}
		return received;
	}

	/// <summary>
	/// Only USB can match a device path; every other transport reports 0.
	/// </summary>
	internal static unsafe int BootLoaderCheckDevice(CBootLoader* n, uint portType, sbyte* devPath)
	{
		if (portType == 0u)
		{
			return UsbHidCheckDevice((CUsbHid*)((nint)n + 1840), devPath);
		}
		return 0;
	}

	internal static unsafe void ComPortClose(CComPort* n)
	{
		// Closes without checking for null; ComPortDestruct performs that check before calling.
		CloseHandle(*(void**)((nint)n + 520));
		*(void**)((nint)n + 520) = null;
	}

	internal static unsafe ushort ComPortReceive(CComPort* n, sbyte* p, int t)
	{
		// With no OVERLAPPED structure the read completes before returning. The byte count
		// ReadFile writes at offset 524 is what gets returned, truncated to 16 bits, and
		// ReadFile's own result is not examined.
		ReadFile(*(void**)((nint)n + 520), p, (uint)t, (uint*)((nint)n + 524), null);
		return *(ushort*)((nint)n + 524);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool ComPortIsOpen(CComPort* n)
	{
		return *(void**)((nint)n + 520) != null;
	}

	internal static unsafe int MessageBox(HWND__* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType)
	{
		return MessageBoxA(hWnd, lpText, lpCaption, uType);
	}

	internal static void ConnectSNMPBootloader(byte IP_Addr0, byte IP_Addr1, byte IP_Addr2, byte IP_Addr3, byte SNMP_Gateway)
	{
		SNMP_Set(IP_Addr0, IP_Addr1, IP_Addr2, IP_Addr3, SNMP_Gateway);
	}

	internal static unsafe void EthernetSend(CEthernet* n, byte* p, int t)
	{
		// Sends to the address stored at offset 404, with 16 as its length, the size of a
		// sockaddr_in. The result of sendto is ignored.
		sendto((uint)(*(int*)((nint)n + 400)), (sbyte*)p, t, 0, (sockaddr*)((nint)n + 404), 16);
	}

	internal static unsafe ushort EthernetReceive(CEthernet* n, byte* p, int t)
	{
		// No source address is requested, and a -1 error result becomes 0, so callers see an error
		// the same way as an empty read.
		int received = recvfrom((uint)(*(int*)((nint)n + 400)), (sbyte*)p, t, 0, null, null);
		return received == -1 ? (ushort)0 : (ushort)received;
	}

	internal static unsafe void EthernetClose(CEthernet* n)
	{
		// closesocket and WSACleanup are paired per open socket, and resetting to -1 makes a
		// second call do nothing.
		if (*(int*)((nint)n + 400) != -1)
		{
			closesocket((uint)(*(int*)((nint)n + 400)));
			WSACleanup();
			*(int*)((nint)n + 400) = -1;
		}
	}

	internal static unsafe int EthernetIsOpen(CEthernet* n)
	{
		return *(int*)((nint)n + 400) != -1 ? 1 : 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HexManagerRewind(CHexManager* n)
	{
		// Returns false when no file is open at offset 4; otherwise it seeks to the start and
		// zeroes the counter at offset 12.
		if (*(_iobuf**)((nint)n + 4) == null)
		{
			return false;
		}
		fseek(*(_iobuf**)((nint)n + 4), 0, 0);
		*(int*)((nint)n + 12) = 0;
		return true;
	}

	internal static unsafe int CopyDeviceName(DeviceNameBuffer* _Dest, sbyte* _Source)
	{
		// 35 is the destination capacity including the terminator, so at most 34 characters fit;
		// the short and extended copies below allow 4 and 6.
		return strcpy_s((sbyte*)_Dest, 35u, _Source);
	}

	internal static unsafe int CopyShortName(ShortNameBuffer* _Dest, sbyte* _Source)
	{
		return strcpy_s((sbyte*)_Dest, 5u, _Source);
	}

	internal static unsafe int CopyExtendedName(ExtendedNameBuffer* _Dest, sbyte* _Source)
	{
		return strcpy_s((sbyte*)_Dest, 7u, _Source);
	}

	internal static unsafe int UsbHidIsOpen(CUsbHid* n)
	{
		// The int at offset 44 is the open flag set to 0 by UsbHidConstruct and UsbHidClose.
		return *(int*)((nint)n + 44) != 0 ? 1 : 0;
	}

	internal static unsafe void UsbHidClose(CUsbHid* n)
	{
		if (*(void**)((nint)n + 36) != null)
		{
			CloseHandle(*(void**)((nint)n + 36));
		}
		// Each handle is closed only if non-null; the notification is unregistered only when the
		// open flag is exactly 1, using the static DeviceNotificationHandle.
		if (*(void**)((nint)n + 40) != null)
		{
			CloseHandle(*(void**)((nint)n + 40));
		}
		if (*(int*)((nint)n + 44) == 1)
		{
			*(int*)((nint)n + 44) = 0;
			UnregisterDeviceNotification(DeviceNotificationHandle);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool StringEquals(NativeHandle* str1, NativeHandle* str2)
	{
		// Gets the raw characters of str2 and compares them with str1; a compare result of 0 means
		// equal.
		return StringCompare(str1, StringViewGetString((StringView*)str2)) == 0;
	}

	internal static unsafe int CopyPath(PathBuffer* _Dest, sbyte* _Source)
	{
		return strcpy_s((sbyte*)_Dest, 500u, _Source);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsStartupReasonValid()
	{
		// An unset DllMain reason (all bits set) or any recorded vcclrit reason counts as valid;
		// otherwise reasons 0 and 1 are rejected.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	internal static unsafe int KeepAliveCookie(void* cookie)
	{
		// The cookie argument is ignored and the result is always 0.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ShouldRunNativeInitialization()
	{
		// && binds tighter than ||, so this is true when per-process setup exists but has not run,
		// or when native setup exists, has not run, and the startup state is still default.
		return HasPerProcessInitialization() && !PerProcessInitialized || HasNativeInitialization() && !NativeInitialized && __native_startup_state == default(__enative_startup_state);
	}

	internal static void ResetExitHandlerEnabled()
	{
		ExitHandlerEnabled = 0;
	}

	internal static void ResetExitSignaled()
	{
		ExitSignaled = 0;
	}

	internal static void ResetIsReady()
	{
		IsReady = false;
	}

	/// <summary>
	/// Each of these reset helpers returns one static to its default, the same value a fresh load
	/// would have.
	/// </summary>
	internal static void ResetProgressStateSecondary()
	{
		ProgressStateSecondary = default(b.Progress.State);
	}

	internal static void ResetProgressStateAux()
	{
		ProgressStateAux = default(b.Progress.State);
	}

	internal static void ResetProgressStateTertiary()
	{
		ProgressStateTertiary = default(b.Progress.State);
	}

	internal static void ResetProgressStateMain()
	{
		ProgressStateMain = default(b.Progress.State);
	}

	internal static unsafe void InitializeDefaultAppDomain(b.LanguageSupport* n)
	{
		// The message is stored before the work, so if RunNativeInitializers throws, Initialize
		// reports this text as the load failure.
		HandleSlotSetTarget((HandleSlot*)n, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		RunNativeInitializers();
	}

	[DebuggerStepThrough]
	internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* n)
	{
		// Same pattern: a failure while registering DomainUnload is reported with this message.
		HandleSlotSetTarget((HandleSlot*)n, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	internal static void ExitCallbackAppDomain()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Runs native exit callbacks and clears the two startup flags. The C runtime is torn down only
	/// if the OwnsNativeRuntime flag is set, and that flag is cleared afterwards so this happens once.
	/// </summary>
	internal static unsafe int NativeExitCallback(void* cookie)
	{
		_exit_callback();
		PerProcessInitialized = false;
		if (OwnsNativeRuntime)
		{
			_cexit();
			// Returning the startup state to default lets the third condition of
			// ShouldRunNativeInitialization hold again.
			__native_startup_state = default(__enative_startup_state);
			OwnsNativeRuntime = false;
		}
		NativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Exchange returns the old value, so only the first call after ExitSignaled was 0 gets
		// past here, even when several threads race.
		if (ExitHandlerEnabled != 0 && Interlocked.Exchange(ref ExitSignaled, 1) == 0)
		{
			// Decides whether this is the last domain before running the callbacks, so the
			// default-domain teardown follows them and happens only for the final domain.
			bool last = Interlocked.Decrement(ref AppDomainCount) == 0;
			_app_exit_callback();
			if (last)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void CleanupOnFailure(b.LanguageSupport* n, Exception innerException)
	{
		// Undoes Initialize's domain count like DomainUnload, but without the ExitSignaled guard,
		// because this runs only on a failed load.
		try
		{
			bool last = Interlocked.Decrement(ref AppDomainCount) == 0;
			ExitCallbackAppDomain();
			if (last)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception ex)
		{
			// A failure during cleanup is reported together with the original load failure, so
			// neither exception is lost.
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			// Catches thrown objects that do not derive from Exception, which the first catch
			// cannot see.
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void Initialize(b.LanguageSupport* n)
	{
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			HandleSlotSetTarget((HandleSlot*)n, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in the finally of an empty try inside a constrained region, so a
			// thread abort cannot land between the increment and setting counted; counted then
			// tells the catch blocks whether to undo it.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref AppDomainCount);
				counted = true;
			}
			// Every later step replaces the slot's message, so a failure is reported with the text
			// of whichever step was running.
			InitializeCore(n);
		}
		catch (Exception ex)
		{
			if (counted)
			{
				CleanupOnFailure(n, ex);
			}
			// Cleanup runs before the throw, so the domain count is balanced even though this
			// method never returns normally after a failure.
			ThrowModuleLoadException(HandleSlotGetTarget((HandleSlot*)n), ex);
		}
		catch
		{
			if (counted)
			{
				CleanupOnFailure(n, null);
			}
			ThrowModuleLoadException(HandleSlotGetTarget((HandleSlot*)n), (Exception)null);
		}
	}

	internal static unsafe b.LanguageSupport* LanguageSupportConstruct(b.LanguageSupport* n)
	{
		// A LanguageSupport object is used here only as its leading HandleSlot.
		HandleSlotConstruct((HandleSlot*)n);
		return n;
	}

	internal static unsafe void LanguageSupportDestruct(b.LanguageSupport* n)
	{
		HandleSlotDestruct((HandleSlot*)n);
	}

	[DebuggerStepThrough]
	internal static unsafe HandleSlot* HandleSlotConstruct(HandleSlot* n)
	{
		// Allocates a normal GCHandle with no target and stores its IntPtr in the first
		// pointer-sized slot. Each construction needs exactly one HandleSlotDestruct to free it.
		IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(null));
		*(void**)n = handle.ToPointer();
		return n;
	}

	[DebuggerStepThrough]
	internal static unsafe void HandleSlotDestruct(HandleSlot* n)
	{
		// FromIntPtr needs the live value written by HandleSlotConstruct, so a second destruct,
		// after the slot is nulled, is not valid.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)n));
		handle.Free();
		*(void**)n = null;
	}

	[DebuggerStepThrough]
	internal static unsafe HandleSlot* HandleSlotSetTarget(HandleSlot* n, string t)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)n));
		// Replaces the target in place; the handle value in the slot stays the same, so earlier
		// readers still find it.
		handle.Target = t;
		return n;
	}

	internal static unsafe string HandleSlotGetTarget(HandleSlot* n)
	{
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(*(void**)n));
		// Only strings are stored in these slots here, so the cast matches what
		// HandleSlotSetTarget wrote.
		return (string)handle.Target;
	}

	[DebuggerStepThrough]
	internal static unsafe ValueType GetLockHandle()
	{
		if (ManagedHandle != null)
		{
			// The GCHandle is boxed into the ValueType return, and null is returned when no handle
			// has been stored.
			return GCHandle.FromIntPtr(new IntPtr(ManagedHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockInitialized()
	{
		return GetLockObject() != null;
	}

	[DebuggerStepThrough]
	internal static unsafe void AddLockReference()
	{
		// Only the first reference creates the lock object, clearing ManagedHandle first and
		// resetting the depth to 0; every call then adds one, so the first call leaves InitDepth
		// at 1.
		if (!IsLockInitialized())
		{
			object lockObject = new object();
			ManagedHandle = null;
			SetLockObject(lockObject);
			InitDepth = 0;
		}
		InitDepth = InitDepth + 1;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnterLock()
	{
		// Returns whether the monitor was actually entered; when no lock exists, this and ExitLock
		// both do nothing and return false, so calls still pair up.
		bool entered = false;
		if (IsLockInitialized())
		{
			Monitor.Enter(GetLockObject());
			entered = true;
		}
		return entered;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ExitLock()
	{
		bool exited = false;
		if (IsLockInitialized())
		{
			Monitor.Exit(GetLockObject());
			exited = true;
		}
		return exited;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeLock()
	{
		// Always adds a reference, even on a later call, which ReleaseLock must balance.
		AddLockReference();
		return IsLockInitialized();
	}

	[DebuggerStepThrough]
	internal static void ReleaseLock()
	{
		// The lock handle is freed only when the count returns to exactly 0.
		InitDepth = InitDepth - 1;
		if (InitDepth == 0)
		{
			FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_m()
	{
		int result = 0;
		if (InitializeLock())
		{
			// A 128-byte unmanaged block is recorded as a capacity of 32 entries, and setting
			// current equal to begin marks the list as empty. The return value is 1 on success and
			// 0 if the lock could not be set up.
			IntPtr block = Marshal.AllocHGlobal(128);
			InitAtExitPointer = (delegate*<void>*)_encode_pointer(block.ToPointer());
			InitAtExitCurrent = InitAtExitPointer;
			InitAtExitSize = 32u;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when the lock could not be set up and no block
		// was allocated.
		if (InitializeLock())
		{
			IntPtr block = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(block.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Resolves through the module that defines b.ThisModule, which ResolveMethodPointer uses
		// as the scope for method tokens.
		return typeof(b.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
	{
		ModuleHandle module = GetThisModuleHandle();
		// The incoming pointer value is treated as a metadata method token and truncated to 32
		// bits; the function pointer of the resolved method is returned in its place.
		RuntimeMethodHandle method = module.ResolveMethodHandle((int)(nint)methodToken);
		IntPtr pointer = method.GetFunctionPointer();
		return (delegate*<void*>)pointer.ToPointer();
	}
}
