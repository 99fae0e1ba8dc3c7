// Stand-in for user32: the message functions of the text window system (DESIGN.md).
using System;

namespace NativeInterop
{
	public static unsafe class User32
	{
		public static int SendMessageA(HWND__* p0, uint p1, uint p2, int p3)
		{
			throw new NotImplementedException();
		}

		public static int PostMessageA(HWND__* p0, uint p1, uint p2, int p3)
		{
			throw new NotImplementedException();
		}
	}
}
