using System;
using System.Globalization;
using System.Runtime.InteropServices;
using NativeInterop;

/// <summary>
/// The main dialog's actions: connect and disconnect, the board's answers, no response, the console.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Set by a connect until its version answer (or no response) comes, so that the answer turns the action
	/// buttons on.
	/// </summary>
	internal static bool DlgConnecting;

	/// <summary>
	/// Appends a line to the console text at 3364, pushes it to the edit box and puts the caret at its end.
	/// </summary>
	internal static unsafe void DlgPrint(AlberoBootloaderUBLDlg* n, string text)
	{
		NativeHandle* console = (NativeHandle*)((nint)n + 3364);
		string all = new string(StringViewGetString((StringView*)console)) + text + "\r\n";
		IntPtr line = Marshal.StringToHGlobalAnsi(all);
		StringAssign(console, (sbyte*)line);
		Marshal.FreeHGlobal(line);
		WindowUpdateData((CWnd*)n, 0);
		EditSetSel((CEdit*)((nint)n + 3280), all.Length, all.Length, 0);
	}

	/// <summary>
	/// Connect (1012). Connected through the port last opened, it disconnects: the thread stops, the port
	/// closes, the buttons go back to how they were before. Otherwise it takes the dialog's values, asks an
	/// Ethernet board by SNMP to enter its bootloader, opens the chosen port, starts RxTxThread and reads the
	/// version.
	/// </summary>
	internal static unsafe void DlgOnConnect(AlberoBootloaderUBLDlg* n)
	{
		CBootLoader* bootLoader = (CBootLoader*)((nint)n + 120);
		uint portType = (uint)(*(int*)((nint)n + 2432));
		if (BootLoaderIsPortOpen(bootLoader, (uint)(*(int*)((nint)bootLoader + 1304))) != 0)
		{
			BootLoaderStopThread(bootLoader);
			BootLoaderClosePort(bootLoader, portType);
			DlgConnecting = false;
			DlgEnableButtons(n, false);
			WindowEnable((CWnd*)((nint)n + 3452), 1);
			WindowSetText((CWnd*)((nint)n + 3452), Ansi("Connect"));
			DlgSetDeviceName(n, Ansi("AlberoBootloaderUBL"));
			DlgPrint(n, "Disconnected");
			return;
		}
		if (WindowUpdateData((CWnd*)n, 1) == 0)
		{
			return;
		}
		uint ip = *(uint*)((nint)n + 4416);
		string address = (ip >> 24) + "." + (ip >> 16 & 255) + "." + (ip >> 8 & 255) + "." + (ip & 255);
		uint.TryParse(new string(*(sbyte**)((nint)n + 4312)), NumberStyles.HexNumber, null, out uint vid);
		uint.TryParse(new string(*(sbyte**)((nint)n + 4316)), NumberStyles.HexNumber, null, out uint pid);
		int comport = ComboGetCurSel((CComboBox*)((nint)n + 2436)) + 1;
		int baud = BaudRates[ComboGetCurSel((CComboBox*)((nint)n + 2776))];
		string port = portType == 0u ? string.Format("USB {0:X4}:{1:X4}", vid, pid) : portType == 1u ? "COM" + comport + " at " + baud : address + ":" + *(uint*)((nint)n + 4420);
		if (portType == 2u)
		{
			ConnectSNMPBootloader((byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip, (byte)(*(uint*)((nint)n + 4424)));
		}
		BootLoaderOpenPort(bootLoader, portType, (uint)comport, (uint)baud, vid, pid, (ushort)(*(uint*)((nint)n + 4420)), inet_addr(Ansi(address)), WindowGetSafeHwnd((CWnd*)n));
		if (BootLoaderIsPortOpen(bootLoader, portType) == 0)
		{
			DlgPrint(n, "Could not open " + port);
			return;
		}
		*(byte*)((nint)bootLoader + 1308) = 0;
		*(void**)bootLoader = CreateThread(null, 0u, (delegate*<void*, uint>)&RxTxThread, bootLoader, 0u, null);
		DlgSetDeviceName(n, Ansi("AlberoBootloaderUBL - " + port));
		WindowSetText((CWnd*)((nint)n + 3452), Ansi("Disconnect"));
		DlgPrint(n, "Connected to " + port);
		DlgConnecting = true;
		DlgStartOperation1(n);
	}

	/// <summary>
	/// A frame from the board (1025, WM_USER + 1): its command in wParam, its bytes at the bootloader's
	/// receive frame. The buttons come back as they were; after a connect, the actions that need no hex file
	/// come on.
	/// </summary>
	internal static unsafe int DlgOnAnswer(AlberoBootloaderUBLDlg* n, uint wParam, int lParam)
	{
		CBootLoader* bootLoader = (CBootLoader*)((nint)n + 120);
		byte* frame = (byte*)((nint)bootLoader + 1010);
		byte* hex = (byte*)((nint)bootLoader + 1284);
		switch (wParam)
		{
		case 1u:
			DlgPrint(n, "Bootloader version " + frame[1] + "." + frame[2]);
			break;
		// While the erase-program-verify flag at 2428 is set, each answer starts the next step.
		case 2u:
			DlgPrint(n, "Flash erased");
			if (*(byte*)((nint)n + 2428) != 0)
			{
				BootLoaderSendCommand(bootLoader, 3, 3, 5000);
				return 0;
			}
			break;
		case 3u:
			if (*(int*)(hex + 12) < *(int*)(hex + 8))
			{
				BootLoaderSendCommand(bootLoader, 3, 3, 5000);
				return 0;
			}
			DlgPrint(n, "Programming completed: " + *(int*)(hex + 8) + " records");
			if (*(byte*)((nint)n + 2428) != 0)
			{
				BootLoaderSendCommand(bootLoader, 4, 3, 5000);
				return 0;
			}
			break;
		case 4u:
			ushort crc = (ushort)(frame[1] | frame[2] << 8);
			DlgPrint(n, crc == *(ushort*)(hex + 16) ? string.Format("Verification passed: CRC 0x{0:X4}", crc) : string.Format("Verification failed: the board's CRC 0x{0:X4}, the file's 0x{1:X4}", crc, *(ushort*)(hex + 16)));
			*(byte*)((nint)n + 2428) = 0;
			break;
		}
		DlgSaveOrRestoreButtons(n, 2u);
		if (DlgConnecting)
		{
			DlgConnecting = false;
			DlgEnableButtons(n, true);
			foreach (int offset in new[] { 3028, 3196, 3704 })
			{
				WindowEnable((CWnd*)((nint)n + offset), 0);
			}
		}
		return 0;
	}

	/// <summary>
	/// No answer after the retries (1026, WM_USER + 2, from BootLoaderNotifyProgress), the command in wParam.
	/// Erase-program-verify stops there, and programming starts from the first record again.
	/// </summary>
	internal static unsafe int DlgOnNoResponse(AlberoBootloaderUBLDlg* n, uint wParam, int lParam)
	{
		DlgPrint(n, "No response from the board");
		DlgConnecting = false;
		*(byte*)((nint)n + 2428) = 0;
		HexManagerRewind((CHexManager*)((nint)n + 120 + 1284));
		DlgSaveOrRestoreButtons(n, 2u);
		return 0;
	}

	/// <summary>
	/// The USB device went away while connected: reported, then disconnected.
	/// </summary>
	internal static unsafe void DlgOnDeviceRemoved(AlberoBootloaderUBLDlg* n)
	{
		DlgPrint(n, "The USB device was removed");
		DlgOnConnect(n);
	}

	/// <summary>
	/// Load Hex (1001): the file chosen; the actions that need it come on when it holds Intel HEX records.
	/// </summary>
	internal static unsafe void DlgOnLoadHex(AlberoBootloaderUBLDlg* n)
	{
		bool loaded = BootLoaderCheckHexFile((CBootLoader*)((nint)n + 120));
		DlgPrint(n, loaded ? "Hex file loaded: " + *(int*)((nint)n + 120 + 1292) + " records" : "No Intel HEX file loaded");
		foreach (int offset in new[] { 3028, 3196, 3704 })
		{
			WindowEnable((CWnd*)((nint)n + offset), loaded ? 1 : 0);
		}
	}

	/// <summary>
	/// Erase (1000).
	/// </summary>
	internal static unsafe void DlgOnErase(AlberoBootloaderUBLDlg* n)
	{
		DlgSaveOrRestoreButtons(n, 1u);
		DlgEnableButtons(n, false);
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 2, 3, 5000);
	}

	/// <summary>
	/// Run application (1016): sent once, no answer awaited.
	/// </summary>
	internal static unsafe void DlgOnRunApplication(AlberoBootloaderUBLDlg* n)
	{
		BootLoaderSendCommand((CBootLoader*)((nint)n + 120), 5, 1, 1000);
		DlgPrint(n, "Application started");
	}

	/// <summary>
	/// Minimised, the dialog erases its background (WM_ICONERASEBKGND, 39) and draws its icon (offset 116)
	/// centred in the client area, the icon's size from SM_CXICON (11) and SM_CYICON (12). Otherwise the
	/// default painting.
	/// </summary>
	internal static unsafe void DlgOnPaint(AlberoBootloaderUBLDlg* n)
	{
		if (WindowIsIconic((CWnd*)n) != 0)
		{
			CPaintDC dc = default(CPaintDC);
			PaintDCConstruct(&dc, (CWnd*)n);
			WindowSendMessageWrapper((CWnd*)n, 39u, (uint)DCGetSafeHdc((CDC*)&dc), 0);
			int cxIcon = GetSystemMetrics(11);
			int cyIcon = GetSystemMetrics(12);
			CRect rect = default(CRect);
			WindowGetClientRect((CWnd*)n, (tagRECT*)RectAsPointer(&rect));
			int x = (RectWidth(&rect) - cxIcon + 1) / 2;
			int y = (RectHeight(&rect) - cyIcon + 1) / 2;
			DCDrawIcon((CDC*)&dc, x, y, *(HICON__**)((nint)n + 116));
			PaintDCDestruct(&dc);
		}
		else
		{
			WindowDefault((CWnd*)n);
		}
	}

	/// <summary>
	/// The progress timer (1): the bar follows BootLoaderGetProgress.
	/// </summary>
	internal static unsafe void DlgOnTimer(AlberoBootloaderUBLDlg* n, uint nIDEvent)
	{
		int lower = 0;
		int upper = 0;
		BootLoaderGetProgress((CBootLoader*)((nint)n + 120), &lower, &upper);
		ProgressSetRange((CProgressCtrl*)((nint)n + 3368), 0, (short)upper);
		ProgressSetPos((CProgressCtrl*)((nint)n + 3368), lower);
		WindowOnTimer((CWnd*)n, nIDEvent);
	}
}
