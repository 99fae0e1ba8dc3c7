/*
 * Tests loading, erasing, programming and verifying an Intel HEX file against the board through a
 * serial Session. It then calls Module1 directly to check how a failure stops the Erase, Program,
 * Verify chain and how the image is built from segment and linear addresses. Hex files are written
 * to the temp folder first; a session clicks Load Hex (1001) and then sends the path as its next
 * line.
 */
using System.IO;
using System.Runtime.InteropServices;
using NativeInterop;
using Xunit;

public unsafe class ProgramTests
{
	/// <summary>
	/// Five records: an extended linear address (0x1D00), 36 data bytes at 0x1D000000, the end.
	/// </summary>
	private static readonly string Hex = Write("app.hex", ":020000041D00DD\n:10000000000102030405060708090A0B0C0D0E0F78\n:10001000101112131415161718191A1B1C1D1E1F68\n:0400200001020304D2\n:00000001FF\n");

	private static string Write(string name, string text)
	{
		// The name is fixed inside the temp folder, so each run overwrites the file from the last
		// run.
		string path = Path.Combine(Path.GetTempPath(), "AlberoBootloaderUBL-" + name);
		File.WriteAllText(path, text);
		return path;
	}

	private static Session Connected()
	{
		var session = new Session();
		session.Send("select 1007 2", "1007 combo \"COM3\"");
		session.Send("click 1012", "1006 | Bootloader version 1.2");
		return session;
	}

	/// <summary>
	/// Connected over the serial port with the hex file loaded.
	/// </summary>
	private static Session Loaded()
	{
		Session session = Connected();
		// The click opens the file dialog, and the next line sent is read as the chosen path.
		session.Send("click 1001", "file dialog");
		session.Send(Hex, "1006 | Hex file loaded: 5 records");
		return session;
	}

	[Fact]
	public void LoadHexReportsTheFileAndRefusesAMissingOrNonHexOne()
	{
		using (Session session = Connected())
		{
			session.Send("click 1001", "file dialog");
			// Neither a path that does not exist nor a file with a line that is no record leaves a
			// file loaded.
			session.Send(Hex + ".missing", "1006 | No Intel HEX file loaded");
			session.Send("click 1001", "file dialog");
			session.Send(Write("mixed.hex", ":00000001FF\nnot a record\n"), "1006 | No Intel HEX file loaded");
			session.Send("click 1001", "file dialog");
			string loaded = session.Send(Hex, "1006 | Hex file loaded: 5 records");
			// The line must end right after the label, so Program is enabled once a file is
			// loaded.
			Assert.Contains("1003 button \"Program\"\n", loaded.Replace("\r", ""));
		}
	}

	[Fact]
	public void EraseErasesTheBoard()
	{
		using (Session session = Loaded())
		{
			Assert.Contains("board: erase", session.Send("click 1000", "1006 | Flash erased"));
			session.Send("click 1001", "file dialog");
			session.Send(Hex, "1006 | Hex file loaded: 5 records");
		}
	}

	[Fact]
	public void ProgramSendsEachRecordAndTheBarReachesTheTotal()
	{
		using (Session session = Loaded())
		{
			string programmed = session.Send("click 1003", "1006 | Programming completed: 5 records");
			// The last data record, at offset 0x0020 under the linear base 0x1D00, lands at
			// 0x1D000020.
			Assert.Contains("board: record type 0 at 0x1D000020, 4 bytes", programmed);
			// Progress bar 1005 ends at 5, one step per record.
			session.WaitFor("1005 progress 5 in 0..5");
		}
	}

	[Fact]
	public void VerifyReportsAMatchAfterProgramAndAMismatchAfterErase()
	{
		using (Session session = Loaded())
		{
			session.Send("click 1003", "1006 | Programming completed");
			session.Send("click 1004", "1006 | Verification passed: CRC 0x870B");
			session.Send("click 1000", "1006 | Flash erased");
			// After the erase the board's CRC changes, while the file's stays 0x870B.
			session.Send("click 1004", "1006 | Verification failed: the board's CRC 0xAC39, the file's 0x870B");
		}
	}

	[Fact]
	public void EraseProgramVerifyRunsTheThreeInTurn()
	{
		using (Session session = Loaded())
		{
			string chain = session.Send("click 1017", "1006 | Verification passed");
			// During the chain the Disconnect button is disabled. Afterwards, show prints it with
			// no disabled mark.
			Assert.Contains("1012 button \"Disconnect\" disabled", chain);
			Assert.True(chain.IndexOf("Flash erased") < chain.IndexOf("Programming completed"));
			session.Send("show", "1012 button \"Disconnect\"\n");
		}
	}

	[Fact]
	public void RunApplicationLeavesTheBootloader()
	{
		using (Session session = Loaded())
		{
			session.Send("click 1016", "board: run application");
			// Unplug and plug carry empty expectations, so they are only queued.
			session.Send("unplug", "");
			session.Send("plug", "");
		}
	}

	/// <summary>
	/// A failure in the chain clears its flag, so the next answer starts no further step.
	/// </summary>
	[Fact]
	public void EraseProgramVerifyStopsAtAFailure()
	{
		using (Session session = Loaded())
		{
			AlberoBootloaderUBLDlg* n = session.Dialog;
			*((byte*)n + 2428) = 1;
			Module1.DlgOnNoResponse(n, 2u, 0);
			Assert.Equal(0, *((byte*)n + 2428));
			*((byte*)n + 120 + 1271) = 2;
			Module1.DlgOnAnswer(n, 2u, 0);
			Assert.Equal(2, *((byte*)n + 120 + 1271));
		}
	}

	/// <summary>
	/// The image runs from the lowest data address to the highest, after the extended segment (type 2) and
	/// linear (type 4) bases, its gaps 0xFF.
	/// </summary>
	[Fact]
	public void TheImageFollowsSegmentAndLinearAddressesAndFillsItsGaps()
	{
		// Type 2 base 0x1000 times 16 is 0x10000, so AABB lands at 0x10000. Type 4 base 0x0001
		// shifted by 16 is also 0x10000, so CCDD at offset 4 lands at 0x10004. That gives start
		// 65536, length 6, and gaps at 0x10002 and 0x10003.
		string path = Write("image.hex", ":020000021000EC\n:02000000AABB99\n:020000040001F9\n:02000400CCDD51\n:00000001FF\n");
		byte* hex = stackalloc byte[20];
		*(_iobuf**)(hex + 4) = Module1.fopen((sbyte*)Marshal.StringToHGlobalAnsi(path), (sbyte*)Marshal.StringToHGlobalAnsi("r"));
		uint start;
		uint length;
		Module1.HexManagerGetImage((CHexManager*)hex, &start, &length);
		Module1.fclose(*(_iobuf**)(hex + 4));
		byte* image = stackalloc byte[] { 0xAA, 0xBB, 0xFF, 0xFF, 0xCC, 0xDD };
		Assert.Equal(65536u, start);
		Assert.Equal(6u, length);
		// It is compared with the CRC of the expected image, whose gaps are filled with 0xFF.
		Assert.Equal(Module1.CalculateCrc((sbyte*)image, 6u), *(ushort*)(hex + 16));
	}
}
