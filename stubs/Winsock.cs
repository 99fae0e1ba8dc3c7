// Stand-in for Winsock: UDP sockets over System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	public static unsafe class Winsock
	{
		static readonly Dictionary<uint, Socket> sockets = new Dictionary<uint, Socket>();
		static uint next;

		public static int WSAStartup(ushort p0, WSAData* p1)
		{
			// The board is on UDP from the program's first use of Winsock on.
			RuntimeHelpers.RunClassConstructor(typeof(Board).TypeHandle);
			return 0;
		}

		public static int WSACleanup()
		{
			return 0;
		}

		/// <summary>
		/// AF_INET (2), SOCK_DGRAM (2), IPPROTO_UDP (17); anything else is INVALID_SOCKET.
		/// </summary>
		public static uint socket(int p0, int p1, int p2)
		{
			if (p0 != 2 || p1 != 2 || p2 != 17 && p2 != 0)
			{
				return 0xFFFFFFFF;
			}
			lock (sockets)
			{
				sockets[++next] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				return next;
			}
		}

		/// <summary>
		/// Only SOL_SOCKET (0xFFFF) SO_RCVTIMEO (0x1006), a DWORD of milliseconds, is used.
		/// </summary>
		public static int setsockopt(uint p0, int p1, int p2, sbyte* p3, int p4)
		{
			Socket s = Find(p0);
			if (s != null && p1 == 0xFFFF && p2 == 0x1006)
			{
				s.ReceiveTimeout = *(int*)p3;
			}
			return 0;
		}

		/// <summary>
		/// sockaddr_in: family at 0, port at 2 and the address at 4, both in network order. Only
		/// this machine is reachable here: what goes elsewhere is dropped as if sent.
		/// </summary>
		public static int sendto(uint p0, sbyte* p1, int p2, int p3, sockaddr* p4, int p5)
		{
			Socket s = Find(p0);
			byte* a = (byte*)p4;
			if (s == null || a == null)
			{
				return -1;
			}
			if (a[4] != 127)
			{
				return p2;
			}
			var data = new byte[p2];
			Marshal.Copy((IntPtr)p1, data, 0, p2);
			try
			{
				return s.SendTo(data, new IPEndPoint(new IPAddress(*(uint*)(a + 4)), a[2] << 8 | a[3]));
			}
			catch (SocketException)
			{
				return -1;
			}
		}

		/// <summary>
		/// -1 (SOCKET_ERROR) on a timeout, on an error or before anything was sent from the socket.
		/// </summary>
		public static int recvfrom(uint p0, sbyte* p1, int p2, int p3, sockaddr* p4, int* p5)
		{
			Socket s = Find(p0);
			if (s == null || !s.IsBound)
			{
				return -1;
			}
			var data = new byte[p2];
			EndPoint from = new IPEndPoint(IPAddress.Any, 0);
			int n;
			try
			{
				n = s.ReceiveFrom(data, ref from);
			}
			catch (Exception)
			{
				return -1;
			}
			Marshal.Copy(data, 0, (IntPtr)p1, n);
			if (p4 != null)
			{
				var sender = (IPEndPoint)from;
				*(short*)p4 = 2;
				*(ushort*)((byte*)p4 + 2) = htons((ushort)sender.Port);
				Marshal.Copy(sender.Address.GetAddressBytes(), 0, (IntPtr)((byte*)p4 + 4), 4);
			}
			if (p5 != null)
			{
				*p5 = 16;
			}
			return n;
		}

		public static int closesocket(uint p0)
		{
			Socket s = Find(p0);
			lock (sockets)
			{
				sockets.Remove(p0);
			}
			s?.Close();
			return 0;
		}

		public static ushort htons(ushort p0)
		{
			return (ushort)(p0 >> 8 | p0 << 8);
		}

		/// <summary>
		/// "a.b.c.d" with a in the lowest byte, as it is stored at sockaddr_in offset 4.
		/// </summary>
		public static uint inet_addr(sbyte* p0)
		{
			string[] parts = new string(p0).Split('.');
			uint address = 0;
			for (int i = 0; i < 4; i++)
			{
				if (parts.Length != 4 || !byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out byte b))
				{
					return 0xFFFFFFFF;
				}
				address |= (uint)b << 8 * i;
			}
			return address;
		}

		static Socket Find(uint s)
		{
			lock (sockets)
			{
				return sockets.TryGetValue(s, out Socket found) ? found : null;
			}
		}
	}
}
