/*
 * Checks the dialog the program shows at start, its system menu, minimising and restoring, the
 * transport radios and a clean close, each through a Session. A further test saves and restores
 * the enabled state of eight controls by calling Module1 on the live dialog. Session.Started holds
 * the output up to the first progress line, so the start tests read it without sending anything.
 */
using NativeInterop;
using Xunit;

public unsafe class StartTests
{
	[Fact]
	public void StartShowsTheDialogWithItsDefaultsAndTheAboutItem()
	{
		using (var session = new Session())
		{
			Assert.Contains("dialog 102 \"AlberoBootloaderUBL\"", session.Started);
			Assert.Contains("system menu: 61728 \"Restore\", 61472 \"Minimize\", 61536 \"Close\", 16 \"&About AlberoBootloaderUBL...\"", session.Started);
			// Carriage returns are dropped so that a line end can be matched. Serial is the
			// default transport.
			Assert.Contains("1022 radio \"Serial port\" checked\n", session.Started.Replace("\r", ""));
			Assert.Contains("1007 combo \"COM1\" (item 0 of COM1 COM2", session.Started);
			Assert.Contains("1008 combo \"115200\" (item 4 of 9600 19200 38400 57600 115200)\n", session.Started.Replace("\r", ""));
			Assert.Contains("1025 ip address \"127.0.0.1\" disabled", session.Started);
			// Load Hex stays disabled until a board is connected.
			Assert.Contains("1001 button \"Load Hex\" disabled", session.Started);
		}
	}

	[Fact]
	public void AboutItemOpensTheAboutBoxAndItsOkClosesIt()
	{
		using (var session = new Session())
		{
			// System command 16 is the About item, and button 1 closes the about box.
			session.Send("sysmenu 16", "dialog 100 \"About AlberoBootloaderUBL\"");
			session.Send("click 1", "dialog 100 closed");
			// After the about box closes, the main dialog is as it was.
			session.Send("click 1001", "1001 is disabled");
		}
	}

	/// <summary>
	/// Minimised, the 32 by 32 icon goes in the middle of the 48 by 48 client area: (48 - 32 + 1) / 2.
	/// </summary>
	[Fact]
	public void MinimizeDrawsTheIconCentredAndRestoreShowsTheDialog()
	{
		using (var session = new Session())
		{
			session.Send("sysmenu 61472", "dialog 102 draws icon 128 at 8, 8");
			// Restoring redraws the whole dialog, again ending at the progress line.
			string restored = session.Send("sysmenu 61728", "1005 progress").Replace("\r", "");
			Assert.Contains("dialog 102 \"AlberoBootloaderUBL\"\n", restored);
		}
	}

	[Fact]
	public void EachTransportEnablesItsOwnFieldsOnly()
	{
		using (var session = new Session())
		{
			// USB disables the COM combo and enables edit 1019, which shows 04D8.
			string usb = session.Send("click 1023", "1021 edit \"\"").Replace("\r", "");
			Assert.Contains("1007 combo \"COM1\" (item 0 of", usb);
			Assert.Contains(") disabled\n", usb);
			Assert.Contains("1019 edit \"04D8\"\n", usb);
			string ethernet = session.Send("click 1026", "1027 edit \"6234\"\n").Replace("\r", "");
			Assert.Contains("1019 edit \"04D8\" disabled", ethernet);
			Assert.Contains("1025 ip address \"127.0.0.1\"\n", ethernet);
			// Back on serial, the Ethernet port edit is disabled again and the baud combo keeps
			// its default.
			string serial = session.Send("click 1022", "1027 edit \"6234\" disabled").Replace("\r", "");
			Assert.Contains("1022 radio \"Serial port\" checked", serial);
			Assert.Contains("1008 combo \"115200\" (item 4 of 9600 19200 38400 57600 115200)\n", serial);
		}
	}

	[Fact]
	public void CloseEndsTheProgramWithExitCodeZero()
	{
		// End is called directly, without using, to read the exit code.
		var session = new Session();
		session.Send("close", "dialog 102 closed");
		Assert.Equal(0, session.End());
	}

	/// <summary>
	/// The snapshot keeps each of the eight controls; the restore brings all eight back as saved.
	/// </summary>
	[Fact]
	public void RestoreBringsBackAllEightControlsAsSaved()
	{
		using (var session = new Session())
		{
			AlberoBootloaderUBLDlg* n = session.Dialog;
			// These are the byte offsets of the eight controls in the dialog. 3028 starts disabled
			// and the rest enabled, so the restore must bring back a mix.
			int[] controls = { 2860, 2944, 3028, 3112, 3196, 3452, 3620, 3704 };
			foreach (int offset in controls)
			{
				Module1.WindowEnable((CWnd*)((nint)n + offset), offset == 3028 ? 0 : 1);
			}
			// 1 saves the states and 2 restores them. In between, every control is disabled and
			// 3452 is changed again, so the test passes only if the saved states come back.
			Module1.DlgSaveOrRestoreButtons(n, 1u);
			Module1.DlgEnableButtons(n, false);
			Module1.WindowEnable((CWnd*)((nint)n + 3452), 0);
			Module1.DlgSaveOrRestoreButtons(n, 2u);
			foreach (int offset in controls)
			{
				Assert.Equal(offset == 3028 ? 0 : 1, Module1.WindowIsEnabled((CWnd*)((nint)n + offset)));
			}
		}
	}
}
