using System;
using NativeInterop;

/// <summary>
/// The bootloader's framing and its three transports.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Set by an unescaped 16 in BootLoaderParseReceived: the next byte is data.
	/// </summary>
	internal static bool tl;

	/// <summary>
	/// The tick count after which BootLoaderProcessTransmit sends again.
	/// </summary>
	internal static uint tk;

	/// <summary>
	/// The enabled state of the eight controls that DlgSaveOrRestoreButtons saves, a bit each.
	/// </summary>
	internal static uint qw;

	internal static unsafe void* DeviceNotificationHandle;

	/// <summary>
	/// CRC-16 with the polynomial 0x1021 and an initial value of 0, most significant bit first.
	/// </summary>
	internal static unsafe ushort CalculateCrc(sbyte* data, uint len)
	{
		ushort crc = 0;
		while (len-- != 0)
		{
			crc ^= (ushort)(*(byte*)data++ << 8);
			for (int bit = 0; bit < 8; bit++)
			{
				crc = (crc & 32768) != 0 ? (ushort)(crc << 1 ^ 4129) : (ushort)(crc << 1);
			}
		}
		return crc;
	}

	internal static unsafe void aab(CBootLoader* n, byte cmd, ushort retries, ushort delay)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void zv(CBootLoader* n)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void aal(CComPort* n, uint comport, uint baud)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void aan(CComPort* n, sbyte* p, int t)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void abd(CUsbHid* n, uint vid, uint pid, HWND__* hwnd)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void abe(CUsbHid* n, sbyte* p, int t)
	{
		throw new NotImplementedException();
	}

	internal static unsafe ushort abf(CUsbHid* n, sbyte* p, int t)
	{
		throw new NotImplementedException();
	}

	internal static unsafe int abi(CUsbHid* n, sbyte* devPath)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void aaq(CEthernet* n, ushort skt, uint ip)
	{
		throw new NotImplementedException();
	}

	internal static unsafe void xk(AlberoBootloaderUBLDlg* n)
	{
		throw new NotImplementedException();
	}

	internal static unsafe bool aav(CHexManager* n)
	{
		throw new NotImplementedException();
	}
}
