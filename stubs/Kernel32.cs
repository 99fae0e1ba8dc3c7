// Stand-in for kernel32: the board's serial port and HID device as files, events, waits, sleeps and threads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace NativeInterop
{
	public static unsafe class Kernel32
	{
		enum Kind { Port, Hid, OtherHid, Event, Thread }

		sealed class Handle
		{
			public Kind Kind;
			public uint Baud = 9600;
			public uint[] Timeouts;
			/// <summary>Board.Plugs when a HID handle was opened: it dies with an unplug.</summary>
			public int Plug;
			public readonly Queue<byte[]> Reports = new Queue<byte[]>();
			public byte* Buffer;
			public uint Size;
			public _OVERLAPPED* Pending;
			public bool Manual, Signalled;
			public Thread Thread;
		}

		/// <summary>
		/// Locks the handles, the serial port's input and the pending reads; pulsed at each change.
		/// </summary>
		static readonly object gate = new object();
		static readonly Dictionary<int, Handle> handles = new Dictionary<int, Handle>();
		static int next = 0x100;
		static Handle port;
		static readonly Queue<byte> input = new Queue<byte>();

		public static void* CreateFileA(sbyte* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6)
		{
			string path = new string(p0);
			lock (gate)
			{
				if ((path.StartsWith(@"\\.\") ? path.Substring(4) : path).Equals("COM" + Board.Com, StringComparison.OrdinalIgnoreCase) && port == null)
				{
					input.Clear();
					return New(port = new Handle { Kind = Kind.Port });
				}
				if (path.Equals(Board.Path, StringComparison.OrdinalIgnoreCase) && Board.Plugged)
				{
					return New(new Handle { Kind = Kind.Hid, Plug = Board.Plugs });
				}
				if (path.Equals(SetupApi.Mouse, StringComparison.OrdinalIgnoreCase))
				{
					return New(new Handle { Kind = Kind.OtherHid });
				}
				return (void*)-1;
			}
		}

		public static int CloseHandle(void* p0)
		{
			lock (gate)
			{
				Handle h = Get(p0);
				if (h == null)
				{
					return 0;
				}
				handles.Remove((int)p0);
				if (h == port)
				{
					port = null;
				}
				return 1;
			}
		}

		/// <summary>
		/// DCBlength at 0, BaudRate at 4.
		/// </summary>
		public static int GetCommState(void* p0, _DCB* p1)
		{
			Handle h = Get(p0);
			if (h == null || h != port)
			{
				return 0;
			}
			*(uint*)p1 = 28;
			*(uint*)((byte*)p1 + 4) = h.Baud;
			return 1;
		}

		public static int SetCommState(void* p0, _DCB* p1)
		{
			Handle h = Get(p0);
			if (h == null || h != port)
			{
				return 0;
			}
			h.Baud = *(uint*)((byte*)p1 + 4);
			return 1;
		}

		/// <summary>
		/// ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, then the two write ones.
		/// </summary>
		public static int SetCommTimeouts(void* p0, _COMMTIMEOUTS* p1)
		{
			Handle h = Get(p0);
			if (h == null || h != port)
			{
				return 0;
			}
			h.Timeouts = new uint[5];
			for (int i = 0; i < 5; i++)
			{
				h.Timeouts[i] = ((uint*)p1)[i];
			}
			return 1;
		}

		/// <summary>
		/// The serial port: with no timeouts set, until a byte is there; with ReadIntervalTimeout
		/// 0xFFFFFFFF, until a byte is there or the total time is up (so at once with no total);
		/// otherwise until the total time is up or, bytes having come, the interval passes without more.
		/// A HID device: an input report of 65 bytes; with an OVERLAPPED, a read that waits for one
		/// stays pending and returns 0.
		/// </summary>
		public static int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4)
		{
			lock (gate)
			{
				Handle h = Get(p0);
				if (h == null || h.Kind > Kind.OtherHid)
				{
					return 0;
				}
				uint n;
				if (h == port)
				{
					uint[] t = h.Timeouts;
					long total = t == null ? 0 : t[2] + (long)t[1] * p2, last = 0;
					var clock = Stopwatch.StartNew();
					int had = 0;
					while (input.Count < p2)
					{
						long now = clock.ElapsedMilliseconds;
						if (input.Count != had)
						{
							had = input.Count;
							last = now;
						}
						if (t == null ? had > 0 : t[0] == 0xFFFFFFFF ? had > 0 || now >= total : total > 0 && now >= total || had > 0 && t[0] != 0 && now - last >= t[0])
						{
							break;
						}
						Monitor.Wait(gate, 5);
					}
					n = Math.Min((uint)input.Count, p2);
					for (int i = 0; i < n; i++)
					{
						((byte*)p1)[i] = input.Dequeue();
					}
				}
				else
				{
					*(uint*)p4 = 0x103;	// STATUS_PENDING
					Handle e = Get(*(void**)((byte*)p4 + 16));
					if (e != null)
					{
						e.Signalled = false;
					}
					if (!Alive(h))
					{
						return 0;
					}
					h.Buffer = (byte*)p1;
					h.Size = p2;
					h.Pending = p4;
					if (h.Reports.Count == 0)
					{
						return 0;
					}
					n = Complete(h, h.Reports.Dequeue());
				}
				if (p3 != null)
				{
					*p3 = n;
				}
				return 1;
			}
		}

		/// <summary>
		/// To a HID device p1 is an output report: its byte 0 is the report id, the rest goes to the board.
		/// </summary>
		public static int WriteFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4)
		{
			Handle h = Get(p0);
			if (h == null || h.Kind > Kind.OtherHid)
			{
				return 0;
			}
			int skip = h == port ? 0 : 1;
			var data = new byte[p2 - skip];
			Marshal.Copy((IntPtr)((byte*)p1 + skip), data, 0, data.Length);
			if (h == port)
			{
				// At another baud the board hears only noise.
				if (h.Baud == Board.Baud)
				{
					Board.Serial(data);
				}
			}
			else if (Alive(h))
			{
				Board.Usb(data);
			}
			else if (h.Kind == Kind.Hid)
			{
				return 0;
			}
			if (p3 != null)
			{
				*p3 = p2;
			}
			return 1;
		}

		public static void* CreateEventA(_SECURITY_ATTRIBUTES* p0, int p1, int p2, sbyte* p3)
		{
			return New(new Handle { Kind = Kind.Event, Manual = p1 != 0, Signalled = p2 != 0 });
		}

		public static uint WaitForSingleObject(void* p0, uint p1)
		{
			lock (gate)
			{
				Handle h = Get(p0);
				if (h == null || h.Kind != Kind.Event)
				{
					return 0xFFFFFFFF;	// WAIT_FAILED
				}
				var clock = Stopwatch.StartNew();
				while (!h.Signalled)
				{
					long left = p1 == 0xFFFFFFFF ? int.MaxValue : p1 - clock.ElapsedMilliseconds;
					if (left <= 0)
					{
						return 258;	// WAIT_TIMEOUT
					}
					Monitor.Wait(gate, (int)Math.Min(left, int.MaxValue));
				}
				if (!h.Manual)
				{
					h.Signalled = false;
				}
				return 0;
			}
		}

		public static int CancelIo(void* p0)
		{
			lock (gate)
			{
				Handle h = Get(p0);
				if (h != null)
				{
					h.Pending = null;
				}
				return 1;
			}
		}

		public static void Sleep(uint p0)
		{
			Thread.Sleep((int)p0);
		}

		public static uint GetTickCount()
		{
			return (uint)Environment.TickCount;
		}

		/// <summary>
		/// p2 is a delegate*&lt;void*, uint&gt;; kept as a number until the thread calls it.
		/// </summary>
		public static void* CreateThread(_SECURITY_ATTRIBUTES* p0, uint p1, void* p2, void* p3, uint p4, uint* p5)
		{
			nint start = (nint)p2, parameter = (nint)p3;
			var t = new Thread(() => ((delegate*<void*, uint>)start)((void*)parameter)) { IsBackground = true };
			t.Start();
			if (p5 != null)
			{
				*p5 = (uint)t.ManagedThreadId;
			}
			return New(new Handle { Kind = Kind.Thread, Thread = t });
		}

		public static int TerminateThread(void* p0, uint p1)
		{
			Get(p0)?.Thread?.Abort();
			return 1;
		}

		/// <summary>
		/// Answer bytes of the board on its serial port, kept while the port is open.
		/// </summary>
		internal static void SerialArrived(byte[] data)
		{
			lock (gate)
			{
				if (port != null)
				{
					foreach (byte b in data)
					{
						input.Enqueue(b);
					}
					Monitor.PulseAll(gate);
				}
			}
		}

		/// <summary>
		/// An input report of the board: each live handle of the board's device gets it, completing its
		/// pending read or queued for its next one.
		/// </summary>
		internal static void ReportArrived(byte[] report)
		{
			lock (gate)
			{
				foreach (Handle h in handles.Values)
				{
					if (!Alive(h))
					{
						continue;
					}
					if (h.Pending != null)
					{
						Complete(h, report);
					}
					else
					{
						h.Reports.Enqueue(report);
					}
				}
				Monitor.PulseAll(gate);
			}
		}

		static bool Alive(Handle h)
		{
			return h.Kind == Kind.Hid && Board.Plugged && h.Plug == Board.Plugs;
		}

		static void* New(Handle h)
		{
			lock (gate)
			{
				next += 4;
				handles[next] = h;
				return (void*)next;
			}
		}

		static Handle Get(void* p)
		{
			lock (gate)
			{
				return handles.TryGetValue((int)p, out Handle h) ? h : null;
			}
		}

		/// <summary>
		/// Copies a report into the buffer of the handle's read, and completes it if it is overlapped.
		/// </summary>
		static uint Complete(Handle h, byte[] report)
		{
			uint n = Math.Min((uint)report.Length, h.Size);
			Marshal.Copy(report, 0, (IntPtr)h.Buffer, (int)n);
			if (h.Pending != null)
			{
				Done(h.Pending, n);
				h.Pending = null;
			}
			return n;
		}

		/// <summary>
		/// Internal (0) 0 for success, InternalHigh (4) the byte count, then the event at 16 is set.
		/// </summary>
		static void Done(_OVERLAPPED* ov, uint n)
		{
			*(uint*)ov = 0;
			*(uint*)((byte*)ov + 4) = n;
			Handle e = Get(*(void**)((byte*)ov + 16));
			if (e != null)
			{
				e.Signalled = true;
			}
			Monitor.PulseAll(gate);
		}
	}
}
