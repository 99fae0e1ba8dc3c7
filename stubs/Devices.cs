// Stand-in for user32's device notifications, and the board's USB cable that the window system's unplug and plug pull and push.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	public static unsafe class Devices
	{
		static readonly Dictionary<int, nint> windows = new Dictionary<int, nint>();
		static int next = 0x6000;

		public static void* RegisterDeviceNotificationA(void* p0, void* p1, uint p2)
		{
			next += 4;
			windows[next] = (nint)p0;
			return (void*)next;
		}

		public static int UnregisterDeviceNotification(void* p0)
		{
			windows.Remove((int)p0);
			return 1;
		}

		/// <summary>
		/// The board's USB device is removed: its open handles are dead, their pending reads never end.
		/// </summary>
		public static void Unplug()
		{
			if (Board.Plugged)
			{
				Board.Plug(false);
				Tell(0x8004);	// DBT_DEVICEREMOVECOMPLETE
			}
		}

		/// <summary>
		/// The board's USB device is back, and the board has been reset into its bootloader.
		/// </summary>
		public static void Plug()
		{
			if (!Board.Plugged)
			{
				Board.Plug(true);
				Tell(0x8000);	// DBT_DEVICEARRIVAL
			}
		}

		/// <summary>
		/// Sends WM_DEVICECHANGE to each registered window with a DEV_BROADCAST_DEVICEINTERFACE_A: its size
		/// at 0, device type 5 (an interface) at 4, reserved at 8, the HID class GUID at 12, the path at 28.
		/// </summary>
		static void Tell(uint e)
		{
			int size = 28 + Board.Path.Length + 1;
			foreach (nint window in windows.Values.ToArray())
			{
				byte* b = (byte*)Marshal.AllocHGlobal(size);
				*(uint*)b = (uint)size;
				*(uint*)(b + 4) = 5;
				*(uint*)(b + 8) = 0;
				Marshal.Copy(new Guid("4d1e55b2-f16f-11cf-88cb-001111000030").ToByteArray(), 0, (IntPtr)(b + 12), 16);
				for (int i = 0; i < Board.Path.Length; i++)
				{
					b[28 + i] = (byte)Board.Path[i];
				}
				b[size - 1] = 0;
				User32.SendMessageA((HWND__*)window, 0x0219, e, (int)b);	// WM_DEVICECHANGE
				Marshal.FreeHGlobal((IntPtr)b);
			}
		}
	}
}
