// Stand-in for MFC: the module state, CWinApp, CWnd, CDialog, dialog data exchange, CString and CMenu, over the
// text window system in User32.cs. Objects are the program's sized blocks: the vtable at 0, m_hWnd at 32.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NativeInterop
{
	public static unsafe class Mfc
	{
		/// <summary>
		/// The vtable slots that this stand-in calls: CObject's Serialize, AssertValid and Dump come first
		/// (0 to 2), then CCmdTarget's GetMessageMap, then CWnd's DoDataExchange and CDialog's OnInitDialog; a
		/// CWinApp has InitInstance where a CWnd has DoDataExchange.
		/// </summary>
		public const int SlotGetMessageMap = 3;
		public const int SlotDoDataExchange = 4;
		public const int SlotInitInstance = 4;
		public const int SlotOnInitDialog = 5;

		/// <summary>
		/// How a message map entry's handler is called: v void, l int, w uint, h a handle.
		/// </summary>
		public const uint AfxSig_vv = 1;
		public const uint AfxSig_lwl = 2;
		public const uint AfxSig_vwl = 3;
		public const uint AfxSig_vw = 4;
		public const uint AfxSig_hv = 5;
		public const uint AfxSig_vNMHDRpl = 6;

		private static readonly AFX_MODULE_STATE* ModuleState = (AFX_MODULE_STATE*)Marshal.AllocHGlobal(8);
		private static readonly Dictionary<IntPtr, IntPtr> Menus = new Dictionary<IntPtr, IntPtr>();

		/// <summary>
		/// The thrown failure of a data exchange; UpdateData returns 0 for it.
		/// </summary>
		private class DataExchangeFailure : Exception
		{
		}

		public static AFX_MODULE_STATE* AfxGetModuleState()
		{
			return ModuleState;
		}

		public static CWinApp* WinAppConstruct(CWinApp* p0, sbyte* p1)
		{
			*(CWinApp**)((byte*)ModuleState + 4) = p0;
			return p0;
		}

		public static void WinAppDestruct(CWinApp* p0)
		{
			if (*(CWinApp**)((byte*)ModuleState + 4) == p0)
			{
				*(CWinApp**)((byte*)ModuleState + 4) = null;
			}
		}

		public static int AppInitInstance(CWinApp* p0)
		{
			return 1;
		}

		public static void AppSetRegistryKey(CWinApp* p0, sbyte* p1)
		{
		}

		public static void AfxEnableControlContainer(COccManager* p0)
		{
		}

		/// <summary>
		/// The program's entry: the current app's InitInstance. It returns 0, the app's exit code when
		/// InitInstance ends the program.
		/// </summary>
		public static uint _WinMainCRTStartup()
		{
			void* app = *(void**)((byte*)ModuleState + 4);
			((delegate*<void*, int>)(*(void***)app)[SlotInitInstance])(app);
			return 0;
		}

		public static HINSTANCE__* AfxFindResourceHandle(sbyte* p0, sbyte* p1)
		{
			return (HINSTANCE__*)4194304;
		}

		/// <summary>
		/// An icon of the resource script, by the id passed as the name.
		/// </summary>
		public static HICON__* LoadIconA(HINSTANCE__* p0, sbyte* p1)
		{
			return User32.HasIcon((int)p1) ? (HICON__*)(65536 + (int)p1) : null;
		}

		public static CWnd* WindowConstruct(CWnd* p0)
		{
			*(void**)((byte*)p0 + 32) = null;
			return p0;
		}

		public static void WindowDestruct(CWnd* p0)
		{
			Window w = User32.FromObject(p0);
			if (w != null)
			{
				w.Object = IntPtr.Zero;
			}
			*(void**)((byte*)p0 + 32) = null;
		}

		public static void ButtonDestruct(CButton* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		public static void EditDestruct(CEdit* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		public static void ComboBoxDestruct(CComboBox* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		public static void ProgressCtrlDestruct(CProgressCtrl* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		public static void IPAddressCtrlDestruct(CIPAddressCtrl* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		/// <summary>
		/// The template id at 84, the parent at 100.
		/// </summary>
		public static CDialog* DialogConstruct(CDialog* p0, uint p1, CWnd* p2)
		{
			WindowConstruct((CWnd*)p0);
			*(uint*)((byte*)p0 + 84) = p1;
			*(CWnd**)((byte*)p0 + 100) = p2;
			return p0;
		}

		public static void DialogDestruct(CDialog* p0)
		{
			WindowDestruct((CWnd*)p0);
		}

		public static int DialogDoModal(CDialog* p0)
		{
			return User32.Run(p0, *(int*)((byte*)p0 + 84));
		}

		/// <summary>
		/// The filter, then the path chosen: a CString at 116.
		/// </summary>
		public static CFileDialog* FileDialogConstruct(CFileDialog* p0, int p1, sbyte* p2, sbyte* p3, uint p4, sbyte* p5, CWnd* p6, uint p7, int p8)
		{
			DialogConstruct((CDialog*)p0, 0u, p6);
			StringConstruct((NativeHandle*)((byte*)p0 + 116), p5);
			return p0;
		}

		/// <summary>
		/// The next line typed is the path; an empty line, or the end of input, cancels (IDCANCEL, 2).
		/// </summary>
		public static int FileDialogDoModal(CFileDialog* p0)
		{
			NativeHandle* text = (NativeHandle*)((byte*)p0 + 116);
			Console.WriteLine("file dialog \"" + new string(*(sbyte**)text) + "\": type the path, or an empty line to cancel");
			string path = User32.ReadLine();
			if (string.IsNullOrEmpty(path))
			{
				return 2;
			}
			Assign(text, path);
			return 1;
		}

		public static NativeHandle* FileDialogGetPathName(CFileDialog* p0, NativeHandle* p1)
		{
			return StringConstruct(p1, *(sbyte**)((byte*)p0 + 116));
		}

		public static void FileDialogDestruct(CFileDialog* p0)
		{
			StringDestruct((NativeHandle*)((byte*)p0 + 116));
			DialogDestruct((CDialog*)p0);
		}

		public static int DialogOnInitDialog(CDialog* p0)
		{
			WindowUpdateData((CWnd*)p0, 0);
			return 1;
		}

		/// <summary>
		/// Calls the object's DoDataExchange with a CDataExchange: the save flag, then the dialog.
		/// </summary>
		public static int WindowUpdateData(CWnd* p0, int p1)
		{
			int* dx = stackalloc int[2] { p1, (int)p0 };
			try
			{
				((delegate*<CWnd*, CDataExchange*, void>)(*(void***)p0)[SlotDoDataExchange])(p0, (CDataExchange*)dx);
				return 1;
			}
			catch (DataExchangeFailure)
			{
				return 0;
			}
		}

		private static Window Control(CDataExchange* p0, int p1)
		{
			return User32.FromObject(*(CWnd**)((byte*)p0 + 4)).Children.Find(c => c.Id == p1);
		}

		public static void DDX_Control(CDataExchange* p0, int p1, CWnd* p2)
		{
			if (*(void**)((byte*)p2 + 32) == null)
			{
				Window c = Control(p0, p1);
				c.Object = (IntPtr)p2;
				*(IntPtr*)((byte*)p2 + 32) = c.Handle;
			}
		}

		public static void DDX_Text(CDataExchange* p0, int p1, NativeHandle* p2)
		{
			Window c = Control(p0, p1);
			if (*(int*)p0 != 0)
			{
				Assign(p2, c.Text);
			}
			else
			{
				c.Text = Marshal.PtrToStringAnsi(*(IntPtr*)p2);
			}
		}

		public static void DDX_Text(CDataExchange* p0, int p1, uint* p2)
		{
			Window c = Control(p0, p1);
			if (*(int*)p0 == 0)
			{
				c.Text = (*p2).ToString();
			}
			else if (!uint.TryParse(c.Text.Trim(), out uint value))
			{
				Console.WriteLine("message box \"\": Please enter an unsigned integer.");
				throw new DataExchangeFailure();
			}
			else
			{
				*p2 = value;
			}
		}

		public static void DDX_Check(CDataExchange* p0, int p1, int* p2)
		{
			Window c = Control(p0, p1);
			if (*(int*)p0 != 0)
			{
				*p2 = c.Checked ? 1 : 0;
			}
			else
			{
				c.Checked = *p2 == 1;
			}
		}

		/// <summary>
		/// The address as one value, its first field in the high byte.
		/// </summary>
		public static void DDX_IPAddress(CDataExchange* p0, int p1, uint* p2)
		{
			Window c = Control(p0, p1);
			if (*(int*)p0 != 0)
			{
				*p2 = 0;
				foreach (string field in c.Text.Split('.'))
				{
					*p2 = *p2 << 8 | byte.Parse(field);
				}
			}
			else
			{
				c.Text = (*p2 >> 24) + "." + (*p2 >> 16 & 255) + "." + (*p2 >> 8 & 255) + "." + (*p2 & 255);
			}
		}

		/// <summary>
		/// Returns nonzero when the window was disabled before.
		/// </summary>
		public static int WindowEnable(CWnd* p0, int p1)
		{
			Window w = User32.FromObject(p0);
			bool was = w.Enabled;
			w.Enabled = p1 != 0;
			return was ? 0 : 1;
		}

		public static int WindowIsEnabled(CWnd* p0)
		{
			return User32.FromObject(p0).Enabled ? 1 : 0;
		}

		public static void WindowSetText(CWnd* p0, sbyte* p1)
		{
			User32.FromObject(p0).Text = new string(p1);
		}

		/// <summary>
		/// A paint DC: its DC handle (at 4) is the window's handle, which the window system draws on.
		/// </summary>
		public static CPaintDC* PaintDCConstruct(CPaintDC* p0, CWnd* p1)
		{
			*(void**)((byte*)p0 + 4) = *(void**)((byte*)p1 + 32);
			return p0;
		}

		public static void PaintDCDestruct(CPaintDC* p0)
		{
			*(void**)((byte*)p0 + 4) = null;
		}

		public static int WindowDefault(CWnd* p0)
		{
			return User32.Default(User32.FromObject(p0));
		}

		/// <summary>
		/// A temporary CMenu for a menu handle: its handle at 4.
		/// </summary>
		public static CMenu* MenuFromHandle(HMENU__* p0)
		{
			lock (Menus)
			{
				if (!Menus.ContainsKey((IntPtr)p0))
				{
					IntPtr menu = Marshal.AllocHGlobal(8);
					*(HMENU__**)((byte*)menu + 4) = p0;
					Menus[(IntPtr)p0] = menu;
				}
				return (CMenu*)Menus[(IntPtr)p0];
			}
		}

		/// <summary>
		/// A CString is one pointer to its text, allocated here; the empty string too.
		/// </summary>
		private static NativeHandle* Assign(NativeHandle* p0, string text)
		{
			IntPtr old = *(IntPtr*)p0;
			*(IntPtr*)p0 = Marshal.StringToHGlobalAnsi(text);
			Marshal.FreeHGlobal(old);
			return p0;
		}

		public static NativeHandle* StringConstruct(NativeHandle* p0)
		{
			*(IntPtr*)p0 = IntPtr.Zero;
			return Assign(p0, "");
		}

		public static NativeHandle* StringConstruct(NativeHandle* p0, sbyte* p1)
		{
			*(IntPtr*)p0 = IntPtr.Zero;
			return Assign(p0, new string(p1));
		}

		public static void StringDestruct(NativeHandle* p0)
		{
			Marshal.FreeHGlobal(*(IntPtr*)p0);
			*(IntPtr*)p0 = IntPtr.Zero;
		}

		public static NativeHandle* StringAssign(NativeHandle* p0, sbyte* p1)
		{
			return Assign(p0, new string(p1));
		}

		public static int StringLoad(NativeHandle* p0, uint p1)
		{
			string text = User32.LoadString(p1);
			Assign(p0, text ?? "");
			return text == null ? 0 : 1;
		}

		public static sbyte* StringViewGetString(StringView* p0)
		{
			return *(sbyte**)p0;
		}

		public static bool StringViewIsEmpty(StringView* p0)
		{
			return **(sbyte**)p0 == 0;
		}
	}
}
