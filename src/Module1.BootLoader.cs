using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using NativeInterop;

/// <summary>
/// The bootloader's framing and its three transports.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Set by an unescaped 16 in BootLoaderParseReceived: the next byte is data.
	/// </summary>
	internal static bool EscapePending;

	/// <summary>
	/// The tick count after which BootLoaderProcessTransmit sends again.
	/// </summary>
	internal static uint RetryDeadline;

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

	/// <summary>
	/// The path of the USB device that UsbHidOpen opened, which UsbHidCheckDevice compares with a removed
	/// device's path.
	/// </summary>
	internal static unsafe readonly PathBuffer* UsbDevicePath = (PathBuffer*)Marshal.AllocHGlobal(sizeof(PathBuffer));

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateThread(_SECURITY_ATTRIBUTES* p0, uint p1, void* p2, void* p3, uint p4, uint* p5);

	/// <summary>
	/// Builds the packet for a command at offset 8 and its length at 1008: the command (2 erase, 5 start the
	/// application: nothing more), its payload and their CRC, low byte first, each 1, 4 and 16 escaped with a
	/// 16, between a 1 and a 4. Loading the retries last is what makes BootLoaderProcessTransmit send it.
	/// </summary>
	internal static unsafe void BootLoaderSendCommand(CBootLoader* n, byte cmd, ushort retries, ushort delay)
	{
		CHexManager* hex = (CHexManager*)((nint)n + 1284);
		byte* payload = stackalloc byte[300];
		int length = 0;
		payload[length++] = cmd;
		switch (cmd)
		{
		// The next record of the hex file; a new run (after another command, or after the last record) starts
		// from the first. None left: programming is done and nothing is sent.
		case 3:
			if (*(byte*)((nint)n + 1271) != 3 || *(int*)((nint)hex + 12) >= *(int*)((nint)hex + 8))
			{
				HexManagerRewind(hex);
			}
			int record = HexManagerGetNextRecord(hex, payload + 1);
			if (record == 0)
			{
				return;
			}
			length += record;
			break;
		// The start address and the length of the hex file's image, 32-bit little-endian.
		case 4:
			HexManagerGetImage(hex, (uint*)(payload + 1), (uint*)(payload + 5));
			length += 8;
			break;
		}
		ushort crc = CalculateCrc((sbyte*)payload, (uint)length);
		payload[length++] = (byte)crc;
		payload[length++] = (byte)(crc >> 8);
		byte* packet = (byte*)((nint)n + 8);
		int size = 0;
		packet[size++] = 1;
		for (int i = 0; i < length; i++)
		{
			if (payload[i] == 1 || payload[i] == 4 || payload[i] == 16)
			{
				packet[size++] = 16;
			}
			packet[size++] = payload[i];
		}
		packet[size++] = 4;
		*(ushort*)((nint)n + 1008) = (ushort)size;
		*(byte*)((nint)n + 1271) = cmd;
		*(ushort*)((nint)n + 1280) = retries;
		*(ushort*)((nint)n + 1282) = delay;
		*(byte*)((nint)n + 1272) = 0;
		*(int*)((nint)n + 1276) = 0;
		Thread.MemoryBarrier();
		*(ushort*)((nint)n + 1268) = retries;
	}

	/// <summary>
	/// The receive task of RxTxThread. A complete frame stops the retries, is posted to the owner window as
	/// message 1025 (WM_USER + 1) with its command, and the frame buffer is made ready for the next one. The
	/// no-response flag is cleared and reported.
	/// </summary>
	internal static unsafe void BootLoaderProcessReceive(CBootLoader* n)
	{
		sbyte* buffer = stackalloc sbyte[256];
		BootLoaderParseReceived(n, (byte*)buffer, BootLoaderReceive(n, buffer, 256));
		if (*(byte*)((nint)n + 1270) != 0)
		{
			BootLoaderResetTransmit(n);
			*(ushort*)((nint)n + 1266) = 0;
			*(byte*)((nint)n + 1270) = 0;
			PostMessageA(*(HWND__**)((nint)n + 4), 1025u, (uint)*(byte*)((nint)n + 1010), 0);
		}
		if (*(byte*)((nint)n + 1272) != 0)
		{
			*(byte*)((nint)n + 1272) = 0;
			BootLoaderNotifyProgress(n);
		}
	}

	/// <summary>
	/// Opens COM<comport> at the baud given. Reads return at once with what has arrived (a read interval of
	/// MAXDWORD, no total timeout). A port that does not open leaves no handle, so ComPortIsOpen answers false.
	/// </summary>
	internal static unsafe void ComPortOpen(CComPort* n, uint comport, uint baud)
	{
		// 3221225472 is GENERIC_READ | GENERIC_WRITE, 3 OPEN_EXISTING.
		void* port = CreateFileA(Ansi("\\\\.\\COM" + comport), 3221225472u, 0u, null, 3u, 0u, null);
		if (port == (void*)-1)
		{
			*(void**)((nint)n + 520) = null;
			return;
		}
		_DCB dcb = default(_DCB);
		*(uint*)&dcb = (uint)sizeof(_DCB);
		GetCommState(port, &dcb);
		*(uint*)((nint)(&dcb) + 4) = baud;
		SetCommState(port, &dcb);
		_COMMTIMEOUTS timeouts = default(_COMMTIMEOUTS);
		*(uint*)&timeouts = uint.MaxValue;
		SetCommTimeouts(port, &timeouts);
		*(void**)((nint)n + 520) = port;
	}

	internal static unsafe void ComPortSend(CComPort* n, sbyte* p, int t)
	{
		uint written = 0;
		WriteFile(*(void**)((nint)n + 520), p, (uint)t, &written, null);
	}

	/// <summary>
	/// Opens the HID device whose interface path names the VID and PID: a handle for writing at 36, one for
	/// overlapped reading at 40. It keeps the path for UsbHidCheckDevice, and registers the owner window for the
	/// device's notifications before it sets the open flag at 44.
	/// </summary>
	internal static unsafe void UsbHidOpen(CUsbHid* n, uint vid, uint pid, HWND__* hwnd)
	{
		// The HID interface class, {4D1E55B2-F16F-11CF-88CB-001111000030}.
		_GUID hid = default(_GUID);
		Marshal.Copy(new Guid("4D1E55B2-F16F-11CF-88CB-001111000030").ToByteArray(), 0, (IntPtr)(&hid), 16);
		string name = string.Format("vid_{0:x4}&pid_{1:x4}", vid, pid);
		// 18 is DIGCF_PRESENT | DIGCF_DEVICEINTERFACE.
		void* devices = SetupDiGetClassDevsA(&hid, null, null, 18u);
		_SP_DEVICE_INTERFACE_DATA data = default(_SP_DEVICE_INTERFACE_DATA);
		*(uint*)&data = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
		byte* detail = stackalloc byte[4 + sizeof(PathBuffer)];
		for (uint index = 0u; SetupDiEnumDeviceInterfaces(devices, null, &hid, index, &data) != 0; index++)
		{
			uint size = 0u;
			SetupDiGetDeviceInterfaceDetailA(devices, &data, null, 0u, &size, null);
			*(uint*)detail = 5u;
			if (size > 4 + sizeof(PathBuffer) || SetupDiGetDeviceInterfaceDetailA(devices, &data, (_SP_DEVICE_INTERFACE_DETAIL_DATA_A*)detail, size, &size, null) == 0 || !new string((sbyte*)detail + 4).ToLowerInvariant().Contains(name))
			{
				continue;
			}
			CopyPath(UsbDevicePath, (sbyte*)detail + 4);
			// 3 is FILE_SHARE_READ | FILE_SHARE_WRITE, 1073741824 FILE_FLAG_OVERLAPPED.
			*(void**)((nint)n + 36) = CreateFileA((sbyte*)detail + 4, 3221225472u, 3u, null, 3u, 0u, null);
			*(void**)((nint)n + 40) = CreateFileA((sbyte*)detail + 4, 3221225472u, 3u, null, 3u, 1073741824u, null);
			if (*(void**)((nint)n + 36) != (void*)-1 && *(void**)((nint)n + 40) != (void*)-1)
			{
				// The filter: its size, DBT_DEVTYP_DEVICEINTERFACE (5), the class at 12.
				_DEV_BROADCAST_DEVICEINTERFACE_A filter = default(_DEV_BROADCAST_DEVICEINTERFACE_A);
				*(int*)&filter = sizeof(_DEV_BROADCAST_DEVICEINTERFACE_A);
				*(int*)((nint)(&filter) + 4) = 5;
				*(_GUID*)((nint)(&filter) + 12) = hid;
				DeviceNotificationHandle = RegisterDeviceNotificationA(hwnd, &filter, 0u);
				*(int*)((nint)n + 44) = 1;
				return;
			}
		}
	}

	/// <summary>
	/// Sends the bytes as output reports of 65 bytes: the report id 0, then up to 64 bytes.
	/// </summary>
	internal static unsafe void UsbHidSend(CUsbHid* n, sbyte* p, int t)
	{
		byte* report = stackalloc byte[65];
		for (int sent = 0; sent < t; sent += 64)
		{
			memset(report, 0, 65u);
			memcpy(report + 1, p + sent, (uint)Math.Min(64, t - sent));
			uint written = 0u;
			WriteFile(*(void**)((nint)n + 36), report, 65u, &written, null);
		}
	}

	/// <summary>
	/// Reads one input report, waiting 10 ms for it; a read still pending then is cancelled. Returns the bytes
	/// after the report id.
	/// </summary>
	internal static unsafe ushort UsbHidReceive(CUsbHid* n, sbyte* p, int t)
	{
		byte* report = stackalloc byte[65];
		_OVERLAPPED overlapped = default(_OVERLAPPED);
		void* done = CreateEventA(null, 1, 0, null);
		*(void**)((nint)(&overlapped) + 16) = done;
		uint read = 0u;
		ushort received = 0;
		if (ReadFile(*(void**)((nint)n + 40), report, 65u, &read, &overlapped) != 0 || WaitForSingleObject(done, 10u) == 0u)
		{
			// The bytes transferred are at 4 (InternalHigh).
			received = (ushort)Math.Min(t, *(int*)((nint)(&overlapped) + 4) - 1);
			memcpy(p, report + 1, received);
		}
		else
		{
			CancelIo(*(void**)((nint)n + 40));
		}
		CloseHandle(done);
		return received;
	}

	/// <summary>
	/// 1 when the device is open and the path names it (Windows compares paths without case).
	/// </summary>
	internal static unsafe int UsbHidCheckDevice(CUsbHid* n, sbyte* devPath)
	{
		return UsbHidIsOpen(n) != 0 && string.Equals(new string(devPath), new string((sbyte*)UsbDevicePath), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
	}

	/// <summary>
	/// Starts a Winsock session (its data at 0), a UDP socket at 400 whose reads wait 10 ms, and the board's
	/// address at 404: the family, the port and the address given, both in network order.
	/// </summary>
	internal static unsafe void EthernetOpen(CEthernet* n, ushort skt, uint ip)
	{
		// 514 is version 2.2; 2 AF_INET, 2 SOCK_DGRAM, 17 IPPROTO_UDP.
		WSAStartup(514, (WSAData*)n);
		*(int*)((nint)n + 400) = (int)socket(2, 2, 17);
		int timeout = 10;
		// 65535 is SOL_SOCKET, 4102 SO_RCVTIMEO.
		setsockopt((uint)(*(int*)((nint)n + 400)), 65535, 4102, (sbyte*)&timeout, 4);
		memset((void*)((nint)n + 404), 0, 16u);
		*(short*)((nint)n + 404) = 2;
		*(ushort*)((nint)n + 406) = htons(skt);
		*(uint*)((nint)n + 408) = ip;
	}
}
