// Stand-in for the C runtime (its files and memory over libc) and the C++/CLI runtime's startup and exit helpers.
using System;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	public static unsafe class Crt
	{
		/// <summary>
		/// The secret that pointers are encoded with, as the C runtime's per-process cookie.
		/// </summary>
		private static readonly uint Cookie = (uint)new Random().Next(1, int.MaxValue);

		public static void* _encode_pointer(void* p0)
		{
			return (void*)((uint)p0 ^ Cookie);
		}

		public static void* _decode_pointer(void* p0)
		{
			return (void*)((uint)p0 ^ Cookie);
		}

		public static void _cexit()
		{
			Console.Out.Flush();
		}

		/// <summary>
		/// The handler runs when the app domain unloads or the process exits.
		/// </summary>
		public static void RegisterModuleUninitializer(EventHandler p0)
		{
			AppDomain.CurrentDomain.DomainUnload += p0;
			AppDomain.CurrentDomain.ProcessExit += p0;
		}

		public static void* memset(void* p0, int p1, uint p2)
		{
			for (uint i = 0; i < p2; i++)
			{
				((byte*)p0)[i] = (byte)p1;
			}
			return p0;
		}

		public static void* memcpy(void* p0, void* p1, uint p2)
		{
			Buffer.MemoryCopy(p1, p0, p2, p2);
			return p0;
		}

		/// <summary>
		/// Copies with the terminator into p1 bytes at most; a source too long leaves an empty string and
		/// gives ERANGE (34).
		/// </summary>
		public static int strcpy_s(sbyte* p0, uint p1, sbyte* p2)
		{
			for (uint i = 0; i < p1; i++)
			{
				if ((p0[i] = p2[i]) == 0)
				{
					return 0;
				}
			}
			*p0 = 0;
			return 34;
		}

		[DllImport("libc")]
		public static extern _iobuf* fopen(sbyte* p0, sbyte* p1);

		[DllImport("libc")]
		public static extern sbyte* fgets(sbyte* p0, int p1, _iobuf* p2);

		[DllImport("libc")]
		public static extern int fseek(_iobuf* p0, int p1, int p2);

		[DllImport("libc")]
		public static extern int fclose(_iobuf* p0);

		[DllImport("libc")]
		public static extern void* malloc(uint p0);

		[DllImport("libc", EntryPoint = "free")]
		public static extern void ReleaseMemory(void* p0);
	}
}
