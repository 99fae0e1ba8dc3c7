/*
 * Feeds byte streams straight into BootLoaderParseReceived on a zeroed block, then reads back
 * whether a frame completed and what payload it kept. Frame builds input the way the board sends
 * it, so each test changes one thing: escaped data, a bad CRC, a restarted frame, or a frame too
 * short to hold a payload.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ParseReceivedTests
{
	/// <summary>
	/// Frames the payload as the board sends it: CRC low byte first, 1, 4 and 16 escaped, between 1 and 4.
	/// </summary>
	internal static byte[] Frame(params byte[] payload)
	{
		ushort crc;
		fixed (byte* p = payload)
		{
			// The CRC covers the payload only, not the start, end or escape bytes.
			crc = Module1.CalculateCrc((sbyte*)p, (uint)payload.Length);
		}
		var frame = new List<byte> { 1 };
		// Example: Frame(1, 4, 16, 7) gives 1, then 16 1, 16 4, 16 16, 7, then the two CRC bytes,
		// each preceded by 16 if it is 1, 4 or 16, then 4.
		foreach (byte b in new List<byte>(payload) { (byte)crc, (byte)(crc >> 8) })
		{
			if (b == 1 || b == 4 || b == 16)
			{
				frame.Add(16);
			}
			frame.Add(b);
		}
		frame.Add(4);
		return frame.ToArray();
	}

	private static byte[] Parse(byte[] input, out bool complete)
	{
		byte* n = (byte*)Marshal.AllocHGlobal(2308);
		for (int i = 0; i < 2308; i++)
		{
			n[i] = 0;
		}
		// EscapePending is static, so an escape left over from an earlier parse would otherwise
		// carry into this input.
		Module1.EscapePending = false;
		fixed (byte* p = input)
		{
			Module1.BootLoaderParseReceived((CBootLoader*)n, p, (ushort)input.Length);
		}
		complete = n[1270] != 0;
		// The ushort at 1266 is the kept length, the data starts at 1010, and byte 1270 is
		// non-zero once a frame has been accepted.
		byte[] frame = new byte[*(ushort*)(n + 1266)];
		Marshal.Copy((System.IntPtr)(n + 1010), frame, 0, frame.Length);
		Marshal.FreeHGlobal((System.IntPtr)n);
		return frame;
	}

	[Fact]
	public void AcceptsAFrameWithItsCrcAndKeepsEscapedBytesAsData()
	{
		byte[] frame = Parse(Frame(1, 4, 16, 7), out bool complete);
		Assert.True(complete);
		Assert.Equal(new byte[] { 1, 4, 16, 7 }, new List<byte>(frame).GetRange(0, 4).ToArray());
	}

	[Fact]
	public void RefusesAWrongCrc()
	{
		byte[] input = Frame(1, 2, 3);
		// The second-last byte is the CRC's high byte, right before the closing 4, and any escape
		// comes before it. Flipping bit 0x40 makes the check fail.
		input[input.Length - 2] ^= 0x40;
		Parse(input, out bool complete);
		Assert.False(complete);
	}

	[Fact]
	public void AnUnescapedStartRestartsTheFrame()
	{
		// The leading 1 opens a frame that the next 1 restarts, so the three 9s are dropped.
		var input = new List<byte> { 1, 9, 9, 9 };
		input.AddRange(Frame(5, 6));
		byte[] frame = Parse(input.ToArray(), out bool complete);
		Assert.True(complete);
		Assert.Equal(new byte[] { 5, 6 }, new List<byte>(frame).GetRange(0, 2).ToArray());
	}

	[Fact]
	public void RefusesAFrameWithACrcAndNoPayload()
	{
		// Two zero bytes leave only a CRC, and that must not count as a frame.
		Parse(new byte[] { 1, 0, 0, 4 }, out bool complete);
		Assert.False(complete);
	}
}
