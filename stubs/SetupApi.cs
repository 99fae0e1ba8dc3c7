// Stand-in for setupapi: the HID device interfaces plugged in now, the board's (while plugged) and a mouse's.
using System.Collections.Generic;

namespace NativeInterop
{
	public static unsafe class SetupApi
	{
		/// <summary>
		/// A HID device that is always there and never answers.
		/// </summary>
		internal const string Mouse = @"\\?\hid#vid_046d&pid_c077#7&2b3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

		static readonly Dictionary<int, string[]> sets = new Dictionary<int, string[]>();
		static int next = 0x4000;

		public static void* SetupDiGetClassDevsA(_GUID* p0, sbyte* p1, HWND__* p2, uint p3)
		{
			lock (sets)
			{
				next += 4;
				sets[next] = Board.Plugged ? new[] { Mouse, Board.Path } : new[] { Mouse };
				return (void*)next;
			}
		}

		/// <summary>
		/// The interface's class GUID at 4; its index in the set is kept in Reserved, at 24.
		/// </summary>
		public static int SetupDiEnumDeviceInterfaces(void* p0, _SP_DEVINFO_DATA* p1, _GUID* p2, uint p3, _SP_DEVICE_INTERFACE_DATA* p4)
		{
			string[] set;
			lock (sets)
			{
				if (!sets.TryGetValue((int)p0, out set) || p3 >= set.Length)
				{
					return 0;
				}
			}
			if (p2 != null)
			{
				*(_GUID*)((byte*)p4 + 4) = *p2;
			}
			*(uint*)((byte*)p4 + 24) = p3;
			return 1;
		}

		/// <summary>
		/// The detail: cbSize (4 bytes), then the path, null-terminated.
		/// </summary>
		public static int SetupDiGetDeviceInterfaceDetailA(void* p0, _SP_DEVICE_INTERFACE_DATA* p1, _SP_DEVICE_INTERFACE_DETAIL_DATA_A* p2, uint p3, uint* p4, _SP_DEVINFO_DATA* p5)
		{
			string[] set;
			lock (sets)
			{
				if (!sets.TryGetValue((int)p0, out set))
				{
					return 0;
				}
			}
			string path = set[*(uint*)((byte*)p1 + 24)];
			uint size = (uint)(4 + path.Length + 1);
			if (p4 != null)
			{
				*p4 = size;
			}
			if (p2 == null || p3 < size)
			{
				return 0;
			}
			for (int i = 0; i < path.Length; i++)
			{
				((byte*)p2)[4 + i] = (byte)path[i];
			}
			((byte*)p2)[4 + path.Length] = 0;
			return 1;
		}
	}
}
