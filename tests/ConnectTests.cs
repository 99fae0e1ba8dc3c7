/*
 * Drives the running program through a Session for the serial, USB and Ethernet transports,
 * checking the status lines of control 1006 and the state of the buttons. It also calls Module1
 * directly on raw memory blocks to test the Ethernet receive length, the resend timing and a full
 * escaped frame to the board and back. Those blocks are sized and read at fixed byte offsets, so
 * each offset must match the layout the Module1 functions use.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ConnectTests
{
	[Fact]
	public void SerialConnectShowsTheVersionAndConnectAgainDisconnects()
	{
		using (var session = new Session())
		{
			// The first click tries the default COM1, which fails. Selecting item 2 of combo 1007
			// picks COM3, and the same button 1012 then connects.
			session.Send("click 1012", "1006 | Could not open COM1 at 115200");
			session.Send("select 1007 2", "1007 combo \"COM3\"");
			session.Send("click 1012", "1006 | Connected to COM3 at 115200");
			// WaitFor resumes where Send stopped, so the version line must follow the connect
			// message, and the text it returns includes the board's own log line.
			string answer = session.WaitFor("1006 | Bootloader version 1.2");
			Assert.Contains("board: version 1.2", answer);
			Assert.Contains("1000 button \"Erase\"", answer);
			// Button 1012 toggles. A further click disconnects, after which Erase (1000) takes no
			// clicks.
			session.Send("click 1012", "1006 | Disconnected");
			session.Send("click 1000", "1000 is disabled");
		}
	}

	[Fact]
	public void UsbConnectsByVidAndPidAndReportsItsRemoval()
	{
		using (var session = new Session())
		{
			// Radio 1023 selects USB. Its output ends at the empty edit 1021.
			session.Send("click 1023", "1021 edit \"\"");
			session.Send("type 1020 0001", "1020 edit \"0001\"");
			// With product 0001 the open fails; only 04D8:003C connects.
			session.Send("click 1012", "1006 | Could not open USB 04D8:0001");
			session.Send("type 1020 003C", "1020 edit \"003C\"");
			session.Send("click 1012", "1006 | Connected to USB 04D8:003C");
			session.WaitFor("1006 | Bootloader version 1.2");
			session.Send("unplug", "1006 | The USB device was removed");
			session.WaitFor("1006 | Disconnected");
			// An empty expected string matches at the current read position at once, so plug is
			// only queued, which puts the device back for later tests.
			session.Send("plug", "");
		}
	}

	[Fact]
	public void EthernetAsksTheBoardBySnmpThenReadsTheVersionAgain()
	{
		using (var session = new Session())
		{
			// Radio 1026 selects Ethernet and shows port 6234 in edit 1027.
			session.Send("click 1026", "1027 edit \"6234\"");
			string connect = session.Send("click 1012", "1006 | Bootloader version 1.2");
			Assert.Contains("board: SNMP request for 127.0.0.1 (gateway 0): enter bootloader", connect);
			// The SNMP request must come before the version read in the same stretch of output.
			Assert.True(connect.IndexOf("board: SNMP") < connect.IndexOf("board: version"));
			string again = session.Send("click 1002", "1006 | Bootloader version 1.2");
			// While the read is running, 1002 is shown disabled.
			Assert.Contains("1002 button \"Read version\" disabled", again);
		}
	}

	/// <summary>
	/// A datagram shorter than the buffer gives its own length, so no stale bytes are parsed after it.
	/// </summary>
	[Fact]
	public void EthernetReceiveGivesTheLengthOfTheDatagram()
	{
		using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
		{
			// 420 bytes for the CEthernet object and 256 for the data, both on the stack and used
			// only through Module1 calls.
			byte* ethernet = stackalloc byte[420];
			byte* data = stackalloc byte[256];
			Module1.EthernetConstruct((CEthernet*)ethernet);
			Module1.EthernetOpen((CEthernet*)ethernet, (ushort)((IPEndPoint)peer.Client.LocalEndPoint).Port, 0x0100007Fu);
			// The one-byte send binds the program's socket, since recvfrom fails on an unbound
			// one. It also tells the peer which port to answer.
			Module1.EthernetSend((CEthernet*)ethernet, data, 1);
			IPEndPoint from = null;
			peer.Receive(ref from);
			peer.Send(new byte[] { 1, 2, 3 }, 3, from);
			// A three-byte reply read into a 256-byte buffer must come back as 3.
			Assert.Equal(3, Module1.EthernetReceive((CEthernet*)ethernet, data, 256));
			Module1.EthernetClose((CEthernet*)ethernet);
		}
	}

	[Fact]
	public void NoAnswerIsReportedAfterTheRetriesAndTheButtonsComeBack()
	{
		using (var session = new Session())
		{
			session.Send("click 1026", "1027 edit \"6234\"");
			// With port 6299 in place of 6234, the button still turns to Disconnect while the
			// board is being asked.
			session.Send("type 1027 6299", "1027 edit \"6299\"");
			session.Send("click 1012", "1012 button \"Disconnect\"");
			// WaitFor gives up after 20 seconds, so the retries must run out before that.
			string waited = session.WaitFor("1006 | No response from the board");
			Assert.DoesNotContain("board: version", waited);
			session.Send("click 1012", "1006 | Disconnected");
		}
	}

	[Fact]
	public void CloseWhileConnectedStopsTheThreadAndExitsWithZero()
	{
		// There is no using here: End is called directly to get the exit code, and it also
		// restores the console.
		var session = new Session();
		session.Send("select 1007 2", "1007 combo \"COM3\"");
		session.Send("click 1012", "1006 | Bootloader version 1.2");
		session.Send("close", "dialog 102 closed");
		Assert.Equal(0, session.End());
		// The helper gives 1 only if port 3 opens again after the program has exited.
		Assert.Equal(1, CloseAndReopen());
	}

	/// <summary>
	/// The serial port is free again once the program has closed it.
	/// </summary>
	private static int CloseAndReopen()
	{
		byte* port = stackalloc byte[528];
		Module1.ComPortOpen((CComPort*)port, 3u, 115200u);
		bool open = Module1.ComPortIsOpen((CComPort*)port);
		Module1.ComPortClose((CComPort*)port);
		return open ? 1 : 0;
	}

	private static byte* NewBootLoader()
	{
		// 2308 bytes, zeroed with memset, with the int at offset 1304 set to 1 before any Module1
		// call sees the block. The caller frees the block with FreeHGlobal.
		byte* n = (byte*)Marshal.AllocHGlobal(2308);
		Module1.memset(n, 0, 2308u);
		*(int*)(n + 1304) = 1;
		return n;
	}

	/// <summary>
	/// One send when retries are loaded, a resend only once the delay has passed, then the failure flag when
	/// the retries have run out.
	/// </summary>
	[Fact]
	public void TransmitSendsResendsAfterTheDelayAndFailsWhenTheRetriesRunOut()
	{
		byte* n = NewBootLoader();
		Module1.BootLoaderSendCommand((CBootLoader*)n, 1, 2, 60000);
		Module1.BootLoaderProcessTransmit((CBootLoader*)n);
		Assert.Equal(1, *(ushort*)(n + 1268));
		Assert.Equal(1, *(int*)(n + 1276));
		// Called again at once, before the retry deadline, it changes nothing.
		Module1.BootLoaderProcessTransmit((CBootLoader*)n);
		Assert.Equal(1, *(ushort*)(n + 1268));
		// Putting RetryDeadline one tick in the past lets the next call resend without waiting.
		Module1.RetryDeadline = Module1.GetTickCount() - 1;
		Module1.BootLoaderProcessTransmit((CBootLoader*)n);
		Assert.Equal(0, *(ushort*)(n + 1268));
		Assert.Equal(0, n[1272]);
		// With the retries spent, this call sets the failure flag at 1272 and clears the int at
		// 1276.
		Module1.BootLoaderProcessTransmit((CBootLoader*)n);
		Assert.Equal(1, n[1272]);
		Assert.Equal(0, *(int*)(n + 1276));
		Marshal.FreeHGlobal((System.IntPtr)n);
	}

	/// <summary>
	/// Command 1 is itself a byte to escape; the board's answer (1, 1, 2 and its CRC) has escaped bytes too.
	/// </summary>
	[Fact]
	public void AFrameWithEscapedBytesGoesFromSendCommandToTheBoardAndBack()
	{
		byte* n = NewBootLoader();
		Module1.BootLoaderSendCommand((CBootLoader*)n, 1, 1, 1000);
		// The frame opens with 1, and the command byte 1 is preceded by the escape 16.
		Assert.Equal(new byte[] { 1, 16, 1 }, new[] { n[8], n[9], n[10] });
		// The port at offset 1312 is opened on port 3 so that ProcessTransmit has somewhere to
		// send.
		Module1.ComPortOpen((CComPort*)(n + 1312), 3u, 115200u);
		Module1.BootLoaderProcessTransmit((CBootLoader*)n);
		// Polls every 10 ms for at most 100 rounds, about a second, until byte 1270 marks a
		// complete frame. Each round parses whatever the receive returned.
		for (int i = 0; i < 100 && n[1270] == 0; i++)
		{
			Module1.Sleep(10);
			byte* buffer = stackalloc byte[256];
			Module1.BootLoaderParseReceived((CBootLoader*)n, buffer, Module1.BootLoaderReceive((CBootLoader*)n, (sbyte*)buffer, 256));
		}
		Module1.ComPortClose((CComPort*)(n + 1312));
		Assert.Equal(1, n[1270]);
		// The unescaped payload is kept from offset 1010.
		Assert.Equal(new byte[] { 1, 1, 2 }, new[] { n[1010], n[1011], n[1012] });
		Marshal.FreeHGlobal((System.IntPtr)n);
	}
}
