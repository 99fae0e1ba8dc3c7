using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using NativeInterop;

/// <summary>
/// The app, the main dialog and the About box: construction, vtables, message maps and their handlers.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// The global app object (theApp), constructed by the native initializer.
	/// </summary>
	internal static unsafe AlberoBootloaderUBLApp* theApp;

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SetTimer(HWND__* p0, uint p1, uint p2, void* p3);

	/// <summary>
	/// The vtables: CObject's Serialize, AssertValid and Dump, GetMessageMap, then DoDataExchange (the app:
	/// InitInstance) and OnInitDialog, in the slots that the MFC stand-in calls.
	/// </summary>
	internal static unsafe readonly void* AppVtable = Vtable((delegate*<CObject*, CArchive*, void>)&Serialize, (delegate*<CObject*, void>)&AssertValid, (delegate*<CObject*, CDumpContext*, void>)&Dump, (delegate*<AlberoBootloaderUBLApp*, AFX_MSGMAP*>)&AppGetMessageMap, (delegate*<AlberoBootloaderUBLApp*, int>)&InitInstance);

	internal static unsafe readonly void* DlgVtable = Vtable((delegate*<CObject*, CArchive*, void>)&Serialize, (delegate*<CObject*, void>)&AssertValid, (delegate*<CObject*, CDumpContext*, void>)&Dump, (delegate*<AlberoBootloaderUBLDlg*, AFX_MSGMAP*>)&DlgGetMessageMap, (delegate*<AlberoBootloaderUBLDlg*, CDataExchange*, void>)&DlgDoDataExchange, (delegate*<AlberoBootloaderUBLDlg*, int>)&DlgOnInitDialog);

	internal static unsafe readonly void* AboutDlgVtable = Vtable((delegate*<CObject*, CArchive*, void>)&Serialize, (delegate*<CObject*, void>)&AssertValid, (delegate*<CObject*, CDumpContext*, void>)&Dump, (delegate*<CAboutDlg*, AFX_MSGMAP*>)&AboutDlgGetMessageMap, (delegate*<CAboutDlg*, CDataExchange*, void>)&AboutDlgDoDataExchange, (delegate*<CDialog*, int>)&DialogOnInitDialog);

	/// <summary>
	/// The app's map is empty; the About box's too (its OK is the dialog's default).
	/// </summary>
	internal static unsafe readonly AFX_MSGMAP* AppMessageMap = MessageMap();

	internal static unsafe readonly AFX_MSGMAP* AboutDlgMessageMap = MessageMap();

	/// <summary>
	/// The main dialog's map: a row a handler (message, notification code, first and last control id, how it is
	/// called, the handler). 274 WM_SYSCOMMAND, 15 WM_PAINT, 55 WM_QUERYDRAGICON, 537 WM_DEVICECHANGE, 273
	/// WM_COMMAND with BN_CLICKED (0), 78 WM_NOTIFY with IPN_FIELDCHANGED (-860), 1025 and 1026 the bootloader's
	/// answer and its no response (WM_USER + 1 and + 2), 275 WM_TIMER.
	/// </summary>
	internal static unsafe readonly AFX_MSGMAP* DlgMessageMap = MessageMap(
		274u, 0u, 0u, 0u, Mfc.AfxSig_vwl, (uint)(delegate*<AlberoBootloaderUBLDlg*, uint, int, void>)&DlgOnSysCommand,
		15u, 0u, 0u, 0u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnPaint,
		55u, 0u, 0u, 0u, Mfc.AfxSig_hv, (uint)(delegate*<AlberoBootloaderUBLDlg*, HICON__*>)&DlgQueryDragIcon,
		537u, 0u, 0u, 0u, Mfc.AfxSig_lwl, (uint)(delegate*<AlberoBootloaderUBLDlg*, uint, uint, int>)&DlgOnDeviceChange,
		273u, 0u, 1022u, 1022u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnComPortSelected,
		273u, 0u, 1023u, 1023u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnUsbSelected,
		273u, 0u, 1026u, 1026u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnEthernetSelected,
		78u, 4294966436u, 1025u, 1025u, Mfc.AfxSig_vNMHDRpl, (uint)(delegate*<AlberoBootloaderUBLDlg*, tagNMHDR*, int*, void>)&DlgOnIpAddressChanged,
		273u, 0u, 1002u, 1002u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgStartOperation1,
		273u, 0u, 1017u, 1017u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgStartOperation2,
		273u, 0u, 1003u, 1003u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgStartOperation3,
		273u, 0u, 1004u, 1004u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgStartOperation4,
		273u, 0u, 1012u, 1012u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnConnect,
		1025u, 0u, 0u, 0u, Mfc.AfxSig_lwl, (uint)(delegate*<AlberoBootloaderUBLDlg*, uint, int, int>)&DlgOnAnswer,
		1026u, 0u, 0u, 0u, Mfc.AfxSig_lwl, (uint)(delegate*<AlberoBootloaderUBLDlg*, uint, int, int>)&DlgOnNoResponse,
		273u, 0u, 1001u, 1001u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnLoadHex,
		273u, 0u, 1000u, 1000u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnErase,
		273u, 0u, 1016u, 1016u, Mfc.AfxSig_vv, (uint)(delegate*<AlberoBootloaderUBLDlg*, void>)&DlgOnRunApplication,
		275u, 0u, 0u, 0u, Mfc.AfxSig_vw, (uint)(delegate*<AlberoBootloaderUBLDlg*, uint, void>)&DlgOnTimer);

	/// <summary>
	/// The offsets of the dialog's member controls, by kind: combo boxes, buttons (radio buttons too), edit
	/// boxes, then the progress bar, the IP address box and the control 1014.
	/// </summary>
	internal static readonly int[] DlgCombos = { 2436, 2776 };

	internal static readonly int[] DlgButtons = { 2860, 2944, 3028, 3112, 3196, 3452, 3620, 3704, 3808, 3892, 4328 };

	internal static readonly int[] DlgEdits = { 3280, 3976, 4060, 4144, 4228, 4512 };

	internal static readonly int[] DlgStrings = { 3364, 4312, 4316, 4320, 4324 };

	internal static readonly int[] BaudRates = { 9600, 19200, 38400, 57600, 115200 };

	private static readonly Dictionary<string, IntPtr> AnsiTexts = new Dictionary<string, IntPtr>();

	/// <summary>
	/// The module initializer that a mixed build emits.
	/// </summary>
	static unsafe Module1()
	{
		b.LanguageSupport languageSupport = default(b.LanguageSupport);
		LanguageSupportConstruct(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			LanguageSupportDestruct(&languageSupport);
		}
	}

	internal static unsafe void* Vtable(params void*[] slots)
	{
		void** table = (void**)Marshal.AllocHGlobal(slots.Length * 4);
		for (int i = 0; i < slots.Length; i++)
		{
			table[i] = slots[i];
		}
		return table;
	}

	/// <summary>
	/// A message map: no base map, then the entries, six values each, and an empty one at the end.
	/// </summary>
	internal static unsafe AFX_MSGMAP* MessageMap(params uint[] entries)
	{
		uint* map = (uint*)Marshal.AllocHGlobal(8 + entries.Length * 4 + 24);
		map[0] = 0u;
		map[1] = (uint)(map + 2);
		Marshal.Copy((int[])(object)entries, 0, (IntPtr)(map + 2), entries.Length);
		memset(map + 2 + entries.Length, 0, 24u);
		return (AFX_MSGMAP*)map;
	}

	/// <summary>
	/// A text as a constant char* (kept, one copy a text).
	/// </summary>
	internal static unsafe sbyte* Ansi(string text)
	{
		lock (AnsiTexts)
		{
			if (!AnsiTexts.ContainsKey(text))
			{
				AnsiTexts[text] = Marshal.StringToHGlobalAnsi(text);
			}
			return (sbyte*)AnsiTexts[text];
		}
	}

	internal static unsafe AFX_MSGMAP* AppGetThisMessageMap()
	{
		return AppMessageMap;
	}

	internal static unsafe AFX_MSGMAP* AboutDlgGetThisMessageMap()
	{
		return AboutDlgMessageMap;
	}

	internal static unsafe AFX_MSGMAP* DlgGetThisMessageMap()
	{
		return DlgMessageMap;
	}

	/// <summary>
	/// The app's dynamic initializer: constructs theApp and puts its destructor on the app-domain exit list.
	/// </summary>
	internal static unsafe void InitializeApp()
	{
		theApp = (AlberoBootloaderUBLApp*)Marshal.AllocHGlobal(sizeof(AlberoBootloaderUBLApp));
		memset(theApp, 0, (uint)sizeof(AlberoBootloaderUBLApp));
		WinAppConstruct((CWinApp*)theApp, null);
		*(void**)theApp = AppVtable;
		_atexit_m_appdomain((delegate*<void>)&DestroyApp);
	}

	internal static unsafe void DestroyApp()
	{
		AppDestruct(theApp);
	}

	/// <summary>
	/// Adds a function to the app-domain exit list, which _app_exit_callback runs from the last entry to the
	/// first. The list holds 32 entries; -1 when it is full or not set up.
	/// </summary>
	internal static unsafe int _atexit_m_appdomain(void* function)
	{
		int result = -1;
		if (__onexitbegin_app_domain != null && EnterLock())
		{
			void** end = (void**)_decode_pointer(__onexitend_app_domain);
			if (end < (void**)_decode_pointer(__onexitbegin_app_domain) + __exit_list_size_app_domain)
			{
				*end = _encode_pointer(function);
				__onexitend_app_domain = _encode_pointer(end + 1);
				result = 0;
			}
			ExitLock();
		}
		return result;
	}

	/// <summary>
	/// The app's InitInstance: the main dialog runs on its stack; returning 0 ends the program.
	/// </summary>
	internal static unsafe int InitInstance(AlberoBootloaderUBLApp* n)
	{
		InitCommonControls();
		AppInitInstance((CWinApp*)n);
		AfxEnableControlContainer(null);
		AppSetRegistryKey((CWinApp*)n, Ansi("Local AppWizard-Generated Applications"));
		AlberoBootloaderUBLDlg dlg = default(AlberoBootloaderUBLDlg);
		DlgConstruct(&dlg, null);
		DialogDoModal((CDialog*)&dlg);
		DlgDestruct(&dlg);
		return 0;
	}

	/// <summary>
	/// Dialog 102. The values start as the controls show them first: the serial port chosen, the USB board's
	/// VID and PID, this machine's address and the board's UDP port.
	/// </summary>
	internal static unsafe AlberoBootloaderUBLDlg* DlgConstruct(AlberoBootloaderUBLDlg* n, CWnd* pParent)
	{
		DialogConstruct((CDialog*)n, 102u, pParent);
		*(void**)n = DlgVtable;
		EthernetConstruct((CEthernet*)((nint)n + 2008));
		UsbHidConstruct((CUsbHid*)((nint)n + 1960));
		foreach (int offset in new[] { 3368, 3536, 4428 })
		{
			WindowConstruct((CWnd*)((nint)n + offset));
		}
		foreach (int[] controls in new[] { DlgCombos, DlgButtons, DlgEdits })
		{
			foreach (int offset in controls)
			{
				WindowConstruct((CWnd*)((nint)n + offset));
			}
		}
		foreach (int offset in DlgStrings)
		{
			StringConstruct((NativeHandle*)((nint)n + offset));
		}
		StringAssign((NativeHandle*)((nint)n + 4312), Ansi("04D8"));
		StringAssign((NativeHandle*)((nint)n + 4316), Ansi("003C"));
		*(int*)((nint)n + 3800) = 1;
		*(int*)((nint)n + 2432) = 1;
		// 127.0.0.1, its first field in the high byte.
		*(uint*)((nint)n + 4416) = 2130706433u;
		*(uint*)((nint)n + 4420) = 6234u;
		*(HICON__**)((nint)n + 116) = AppLoadIcon(AfxGetApp(), 128u);
		return n;
	}

	internal static unsafe void DlgDestruct(AlberoBootloaderUBLDlg* n)
	{
		BootLoaderDestruct((CBootLoader*)((nint)n + 120));
		foreach (int offset in DlgStrings)
		{
			StringDestruct((NativeHandle*)((nint)n + offset));
		}
		foreach (int offset in DlgCombos)
		{
			ComboBoxDestruct((CComboBox*)((nint)n + offset));
		}
		foreach (int offset in DlgButtons)
		{
			ButtonDestruct((CButton*)((nint)n + offset));
		}
		foreach (int offset in DlgEdits)
		{
			EditDestruct((CEdit*)((nint)n + offset));
		}
		ProgressCtrlDestruct((CProgressCtrl*)((nint)n + 3368));
		WindowDestruct((CWnd*)((nint)n + 3536));
		IPAddressCtrlDestruct((CIPAddressCtrl*)((nint)n + 4428));
		DialogDestruct((CDialog*)n);
	}

	/// <summary>
	/// Stops the polling thread and closes whatever port is open.
	/// </summary>
	internal static unsafe void BootLoaderDestruct(CBootLoader* n)
	{
		BootLoaderStopThread(n);
		UsbHidClose((CUsbHid*)((nint)n + 1840));
		ComPortDestruct((CComPort*)((nint)n + 1312));
		EthernetDestruct((CEthernet*)((nint)n + 1888));
	}

	/// <summary>
	/// Adds the About item (IDM_ABOUTBOX, 16) to the system menu, sets the icons, fills the port and baud
	/// lists, starts the progress timer (1, every 100 ms), and chooses the serial port through its own handler.
	/// The action buttons wait for a connection.
	/// </summary>
	internal static unsafe int DlgOnInitDialog(AlberoBootloaderUBLDlg* n)
	{
		DialogOnInitDialog((CDialog*)n);
		CMenu* sysMenu = WindowGetSystemMenu((CWnd*)n, 0);
		if (sysMenu != null)
		{
			NativeHandle about = default(NativeHandle);
			StringConstruct(&about);
			// 101 is IDS_ABOUTBOX.
			StringLoad(&about, 101u);
			if (!StringViewIsEmpty((StringView*)&about))
			{
				// 2048 is MF_SEPARATOR, 0 MF_STRING.
				MenuAppend(sysMenu, 2048u, 0u, null);
				MenuAppend(sysMenu, 0u, 16u, StringViewGetString((StringView*)&about));
			}
			StringDestruct(&about);
		}
		WindowSetIcon((CWnd*)n, *(HICON__**)((nint)n + 116), 1);
		WindowSetIcon((CWnd*)n, *(HICON__**)((nint)n + 116), 0);
		for (int port = 1; port <= 16; port++)
		{
			ComboInsertString((CComboBox*)((nint)n + 2436), -1, Ansi("COM" + port));
		}
		foreach (int baud in BaudRates)
		{
			ComboInsertString((CComboBox*)((nint)n + 2776), -1, Ansi(baud.ToString()));
		}
		ComboSetCurSel((CComboBox*)((nint)n + 2436), 0);
		ComboSetCurSel((CComboBox*)((nint)n + 2776), BaudRates.Length - 1);
		*(HWND__**)((nint)n + 124) = WindowGetSafeHwnd((CWnd*)n);
		SetTimer(WindowGetSafeHwnd((CWnd*)n), 1u, 100u, null);
		DlgEnableButtons(n, false);
		DlgOnComPortSelected(n);
		return 1;
	}

	/// <summary>
	/// The About item (IDM_ABOUTBOX, 16) opens the About box; every other command goes to the window.
	/// </summary>
	internal static unsafe void DlgOnSysCommand(AlberoBootloaderUBLDlg* n, uint nID, int lParam)
	{
		if ((nID & 65520) == 16)
		{
			CAboutDlg about = default(CAboutDlg);
			AboutDlgConstruct(&about);
			DialogDoModal((CDialog*)&about);
			AboutDlgDestruct(&about);
		}
		else
		{
			WindowOnSysCommand((CWnd*)n, nID, lParam);
		}
	}

	/// <summary>
	/// Dialog 100.
	/// </summary>
	internal static unsafe CAboutDlg* AboutDlgConstruct(CAboutDlg* n)
	{
		DialogConstruct((CDialog*)n, 100u, null);
		*(void**)n = AboutDlgVtable;
		AboutDlgInitialize(n);
		return n;
	}
}
