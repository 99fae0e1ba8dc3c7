// Stand-in for user32 and the screen: the text window system that the README describes. Dialogs are built
// from the program's resource script (.rc); each window prints as a line of text; commands come one a line
// on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace NativeInterop
{
	/// <summary>
	/// A dialog or one of its controls.
	/// </summary>
	public class Window
	{
		public int Id;
		public string Kind;
		public string Text = "";
		public bool Enabled = true;
		public bool Checked;
		public bool Iconic;
		public List<string> Items = new List<string>();
		public int Selection = -1;
		public int Position;
		public int Lower;
		public int Upper = 100;
		public IntPtr Handle;
		public IntPtr Object;
		public Window Parent;
		public List<Window> Children = new List<Window>();
		public List<KeyValuePair<uint, string>> SystemMenu = new List<KeyValuePair<uint, string>> { new KeyValuePair<uint, string>(61536, "Close") };
		public int Result = -1;
		public string Shown;
	}

	public static unsafe class User32
	{
		private static readonly Dictionary<IntPtr, Window> Windows = new Dictionary<IntPtr, Window>();
		private static readonly List<Window> Modal = new List<Window>();
		private static readonly Stack<Tuple<Window, uint, uint, int>> Current = new Stack<Tuple<Window, uint, uint, int>>();
		private static readonly object Gate = new object();
		private static readonly Queue<Tuple<IntPtr, uint, uint, int>> Posted = new Queue<Tuple<IntPtr, uint, uint, int>>();
		private static readonly List<uint[]> Timers = new List<uint[]>();
		private static Queue<string> Lines = new Queue<string>();
		private static bool InputEnded;
		private static int NextHandle = 65536;
		private static Dictionary<int, string> resources;

		/// <summary>
		/// The resource script beside the program (and this assembly), split into its dialogs (id: lines), strings and icons.
		/// </summary>
		private static Dictionary<int, string> Resources
		{
			get
			{
				if (resources == null)
				{
					resources = new Dictionary<int, string>();
					string rc = Directory.GetFiles(Path.GetDirectoryName(typeof(User32).Assembly.Location), "*.rc")[0];
					string block = null;
					int id = 0;
					foreach (string raw in File.ReadAllLines(rc))
					{
						string line = raw.Trim();
						Match m = Regex.Match(line, @"^(\d+)\s+(DIALOGEX|ICON)\b");
						if (m.Success && m.Groups[2].Value == "ICON")
						{
							resources[int.Parse(m.Groups[1].Value)] = "ICON";
						}
						else if (m.Success)
						{
							id = int.Parse(m.Groups[1].Value);
							block = "";
						}
						else if (line == "STRINGTABLE")
						{
							id = 0;
							block = null;
						}
						else if (line == "END")
						{
							if (block != null)
							{
								resources[id] = block;
							}
							block = null;
						}
						else if (block != null && line != "BEGIN")
						{
							block += line + "\n";
						}
						else if ((m = Regex.Match(line, "^(\\d+)\\s+\"(.*)\"$")).Success)
						{
							resources[-int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
						}
					}
				}
				return resources;
			}
		}

		/// <summary>
		/// A string of the string table, or null.
		/// </summary>
		public static string LoadString(uint id)
		{
			string text;
			return Resources.TryGetValue(-(int)id, out text) ? text : null;
		}

		public static bool HasIcon(int id)
		{
			return Resources.ContainsKey(id) && Resources[id] == "ICON";
		}

		public static Window FromHandle(void* hwnd)
		{
			Window w;
			lock (Windows)
			{
				return Windows.TryGetValue((IntPtr)hwnd, out w) ? w : null;
			}
		}

		public static Window FromObject(CWnd* wnd)
		{
			return FromHandle(*(void**)((byte*)wnd + 32));
		}

		private static Window Add(Window w)
		{
			lock (Windows)
			{
				w.Handle = (IntPtr)(NextHandle += 16);
				Windows[w.Handle] = w;
			}
			return w;
		}

		private static List<string> Arguments(string text)
		{
			return Regex.Matches(text, "\"[^\"]*\"|[^,]+").Cast<Match>().Select(a => a.Value.Trim().Trim('"')).ToList();
		}

		/// <summary>
		/// Builds a dialog from its template in the resource script: a window for the dialog and one for each
		/// control line (LTEXT, GROUPBOX, ICON, PUSHBUTTON, DEFPUSHBUTTON, EDITTEXT, COMBOBOX, CONTROL).
		/// </summary>
		private static Window Create(int template, IntPtr dialog)
		{
			Window d = Add(new Window { Id = template, Kind = "dialog", Object = dialog });
			foreach (string line in Resources[template].Split('\n').Where(l => l.Length != 0))
			{
				string keyword = line.Split(' ')[0];
				List<string> a = Arguments(line.Substring(keyword.Length).Trim());
				if (keyword == "CAPTION")
				{
					d.Text = a[0];
					continue;
				}
				if (keyword == "STYLE")
				{
					// A minimize box gives the system menu its Restore and Minimize items.
					if (line.Contains("WS_MINIMIZEBOX"))
					{
						d.SystemMenu.InsertRange(0, new[] { new KeyValuePair<uint, string>(61728, "Restore"), new KeyValuePair<uint, string>(61472, "Minimize") });
					}
					continue;
				}
				var c = new Window { Parent = d, Kind = keyword == "EDITTEXT" ? "edit" : keyword == "COMBOBOX" ? "combo" : keyword.EndsWith("PUSHBUTTON") ? "button" : keyword == "GROUPBOX" ? "group" : keyword == "ICON" ? "icon" : "label" };
				if (keyword == "EDITTEXT" || keyword == "COMBOBOX")
				{
					a.Insert(0, "");
				}
				c.Text = a[0];
				c.Id = a[1] == "IDC_STATIC" ? -1 : a[1] == "IDOK" ? 1 : a[1] == "IDCANCEL" ? 2 : int.Parse(a[1]);
				if (keyword == "CONTROL")
				{
					c.Kind = a[2] == "msctls_progress32" ? "progress" : a[2] == "SysIPAddress32" ? "ip address" : a[3].Contains("BS_AUTORADIOBUTTON") ? "radio" : a[3].Contains("BS_AUTOCHECKBOX") ? "check" : "label";
				}
				if (line.Contains("ES_MULTILINE"))
				{
					c.Kind = "multi-line edit";
				}
				c.Enabled = !line.Contains("WS_DISABLED");
				d.Children.Add(Add(c));
			}
			return d;
		}

		private static string Describe(Window w)
		{
			if (w.Kind == "dialog")
			{
				return "dialog " + w.Id + " \"" + w.Text + "\"" + (w.Iconic ? " minimized" : "");
			}
			string line = "  " + w.Id + " " + w.Kind + (w.Kind == "multi-line edit" || w.Kind == "progress" ? "" : " \"" + w.Text + "\"");
			if (w.Kind == "combo")
			{
				line += " (item " + w.Selection + " of " + string.Join(" ", w.Items) + ")";
			}
			if (w.Kind == "progress")
			{
				line += " " + w.Position + " in " + w.Lower + ".." + w.Upper;
			}
			return line + (w.Checked ? " checked" : "") + (w.Enabled ? "" : " disabled");
		}

		/// <summary>
		/// Prints a dialog whole: its title, its system menu and each control a line.
		/// </summary>
		private static void Print(Window d)
		{
			Console.WriteLine(d.Shown = Describe(d));
			Console.WriteLine("  system menu: " + string.Join(", ", d.SystemMenu.Select(i => i.Key + " \"" + i.Value + "\"")));
			foreach (Window c in d.Children)
			{
				Console.WriteLine(c.Shown = Describe(c));
				if (c.Kind == "multi-line edit")
				{
					Print(c, c.Text);
					c.Items = new List<string> { c.Text };
				}
			}
		}

		private static void Print(Window edit, string text)
		{
			foreach (string line in text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				Console.WriteLine("  " + edit.Id + " | " + line);
			}
		}

		/// <summary>
		/// Prints each window of the open dialogs whose text, state or value changed; of a multi-line edit box,
		/// only the text added.
		/// </summary>
		private static void PrintChanges()
		{
			foreach (Window d in Modal.ToList())
			{
				foreach (Window w in new[] { d }.Concat(d.Children))
				{
					string line = Describe(w);
					if (line != w.Shown)
					{
						Console.WriteLine(w.Shown = line);
					}
					if (w.Kind == "multi-line edit" && w.Text != w.Items.FirstOrDefault())
					{
						string before = w.Items.FirstOrDefault() ?? "";
						Print(w, w.Text.StartsWith(before) ? w.Text.Substring(before.Length) : w.Text);
						w.Items = new List<string> { w.Text };
					}
				}
			}
		}

		private static int Call(Window w, int slot)
		{
			void** vtable = *(void***)w.Object;
			return ((delegate*<IntPtr, int>)vtable[slot])(w.Object);
		}

		/// <summary>
		/// Routes a message through the message maps of the window's object, then to the default processing.
		/// </summary>
		private static int Dispatch(Window w, uint msg, uint wParam, int lParam)
		{
			if (w.Kind != "dialog")
			{
				return Control(w, msg, wParam, lParam);
			}
			Current.Push(Tuple.Create(w, msg, wParam, lParam));
			try
			{
				uint code = msg == 273 ? wParam >> 16 : msg == 78 ? *(uint*)(lParam + 8) : 0;
				uint id = msg == 273 ? wParam & 65535 : msg == 78 ? *(uint*)(lParam + 4) : 0;
				for (AFX_MSGMAP* map = (AFX_MSGMAP*)Call(w, Mfc.SlotGetMessageMap); map != null; map = *(AFX_MSGMAP**)map)
				{
					for (uint* e = *(uint**)((byte*)map + 4); e[0] != 0; e += 6)
					{
						if (e[0] == msg && e[1] == code && id >= e[2] && id <= e[3])
						{
							void* f = (void*)e[5];
							switch (e[4])
							{
							case Mfc.AfxSig_vv:
								((delegate*<IntPtr, void>)f)(w.Object);
								return 0;
							case Mfc.AfxSig_lwl:
								return ((delegate*<IntPtr, uint, int, int>)f)(w.Object, wParam, lParam);
							case Mfc.AfxSig_vwl:
								((delegate*<IntPtr, uint, int, void>)f)(w.Object, wParam, lParam);
								return 0;
							case Mfc.AfxSig_vw:
								((delegate*<IntPtr, uint, void>)f)(w.Object, wParam);
								return 0;
							case Mfc.AfxSig_hv:
								return ((delegate*<IntPtr, int>)f)(w.Object);
							case Mfc.AfxSig_vNMHDRpl:
								int result = 0;
								((delegate*<IntPtr, int, int*, void>)f)(w.Object, lParam, &result);
								return result;
							}
						}
					}
				}
				return Default(w);
			}
			finally
			{
				Current.Pop();
			}
		}

		/// <summary>
		/// The default processing of the message that the window is handling: OK and Cancel end the dialog,
		/// the system menu's Close closes it, its Minimize makes it iconic and paints it (WM_PAINT), its
		/// Restore shows it again.
		/// </summary>
		public static int Default(Window w)
		{
			Tuple<Window, uint, uint, int> m = Current.First(c => c.Item1 == w);
			switch (m.Item2)
			{
			case 273:
				if ((m.Item3 & 65535) == 1 || (m.Item3 & 65535) == 2)
				{
					w.Result = (int)(m.Item3 & 65535);
				}
				break;
			// WM_SYSCOMMAND SC_CLOSE, then WM_CLOSE, which a dialog turns into IDCANCEL.
			case 274:
				if ((m.Item3 & 65520) == 61536)
				{
					Dispatch(w, 16, 0, 0);
				}
				else if ((m.Item3 & 65520) == 61472 && !w.Iconic)
				{
					w.Iconic = true;
					Console.WriteLine(w.Shown = Describe(w));
					Dispatch(w, 15, 0, 0);
				}
				else if ((m.Item3 & 65520) == 61728 && w.Iconic)
				{
					w.Iconic = false;
					Print(w);
				}
				break;
			case 16:
				Dispatch(w, 273, 2, 0);
				break;
			}
			return 0;
		}

		/// <summary>
		/// The messages that the controls take: combo boxes, progress bars, edit selection and the icon.
		/// </summary>
		private static int Control(Window w, uint msg, uint wParam, int lParam)
		{
			switch (msg)
			{
			case 330:
				w.Items.Insert((int)wParam == -1 ? w.Items.Count : (int)wParam, Marshal.PtrToStringAnsi((IntPtr)lParam));
				return (int)wParam;
			case 334:
				w.Selection = (int)wParam < w.Items.Count ? (int)wParam : -1;
				w.Text = w.Selection < 0 ? "" : w.Items[w.Selection];
				return w.Selection;
			case 327:
				return w.Selection;
			case 1025:
				w.Lower = (short)lParam;
				w.Upper = (short)(lParam >> 16);
				return 0;
			case 1026:
				int old = w.Position;
				w.Position = (int)wParam;
				return old;
			}
			return 0;
		}

		public static int IsIconic(HWND__* p0)
		{
			return FromHandle(p0).Iconic ? 1 : 0;
		}

		/// <summary>
		/// SM_CXICON (11) and SM_CYICON (12): icons are 32 by 32.
		/// </summary>
		public static int GetSystemMetrics(int p0)
		{
			return p0 == 11 || p0 == 12 ? 32 : 0;
		}

		/// <summary>
		/// The client area that the program asks for, an iconic window's: 48 by 48.
		/// </summary>
		public static int GetClientRect(HWND__* p0, tagRECT* p1)
		{
			int* rect = (int*)p1;
			rect[0] = rect[1] = 0;
			rect[2] = rect[3] = FromHandle(p0).Iconic ? 48 : 0;
			return 1;
		}

		/// <summary>
		/// The device context is the window's handle; the icon handle is 65536 plus its resource id.
		/// </summary>
		public static int DrawIcon(HDC__* p0, int p1, int p2, HICON__* p3)
		{
			Console.WriteLine("  dialog " + FromHandle(p0).Id + " draws icon " + ((int)p3 - 65536) + " at " + p1 + ", " + p2);
			return 1;
		}

		public static int SendMessageA(HWND__* p0, uint p1, uint p2, int p3)
		{
			Window w = FromHandle(p0);
			return w == null ? 0 : Dispatch(w, p1, p2, p3);
		}

		public static int PostMessageA(HWND__* p0, uint p1, uint p2, int p3)
		{
			lock (Gate)
			{
				Posted.Enqueue(Tuple.Create((IntPtr)p0, p1, p2, p3));
				Monitor.PulseAll(Gate);
			}
			return 1;
		}

		public static HMENU__* GetSystemMenu(HWND__* p0, int p1)
		{
			return (HMENU__*)p0;
		}

		public static int AppendMenuA(HMENU__* p0, uint p1, uint p2, sbyte* p3)
		{
			// MF_SEPARATOR (2048) adds a line, no item.
			if ((p1 & 2048) == 0)
			{
				FromHandle(p0).SystemMenu.Add(new KeyValuePair<uint, string>(p2, new string(p3)));
			}
			return 1;
		}

		public static void InitCommonControls()
		{
		}

		/// <summary>
		/// Runs a dialog: builds it, calls its OnInitDialog, prints it, then handles posted messages, timers and
		/// the commands typed until the dialog ends. The end of input closes it.
		/// </summary>
		public static int Run(CDialog* dialog, int template)
		{
			Window d = Create(template, (IntPtr)dialog);
			*(IntPtr*)((byte*)dialog + 32) = d.Handle;
			if (Modal.Count == 0)
			{
				StartInput();
			}
			Modal.Add(d);
			Call(d, Mfc.SlotOnInitDialog);
			Print(d);
			while (d.Result < 0)
			{
				string line = Next();
				if (line != null)
				{
					Command(line);
				}
				PrintChanges();
			}
			Modal.Remove(d);
			lock (Windows)
			{
				foreach (Window w in d.Children.Concat(new[] { d }))
				{
					Windows.Remove(w.Handle);
					if (w.Object != IntPtr.Zero)
					{
						*(IntPtr*)((byte*)w.Object + 32) = IntPtr.Zero;
					}
				}
			}
			Console.WriteLine("dialog " + d.Id + " closed");
			return d.Result;
		}

		private static void StartInput()
		{
			TextReader input = Console.In;
			var lines = new Queue<string>();
			lock (Gate)
			{
				Lines = lines;
				InputEnded = false;
				Posted.Clear();
				Timers.Clear();
			}
			new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
				{
					lock (Gate)
					{
						lines.Enqueue(line);
						Monitor.PulseAll(Gate);
					}
				}
				lock (Gate)
				{
					InputEnded |= Lines == lines;
					Monitor.PulseAll(Gate);
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// What the end of input reads as: it closes the dialog on top. A line typed is never this string itself.
		/// </summary>
		private const string EndOfInput = "close";

		/// <summary>
		/// The next line typed, while messages and timers are handled; null at the end of input.
		/// </summary>
		public static string ReadLine()
		{
			string line;
			while ((line = Next()) == null)
			{
				PrintChanges();
			}
			return ReferenceEquals(line, EndOfInput) ? null : line;
		}

		/// <summary>
		/// Handles posted messages and timers until a line of input comes, and returns it (null after a message
		/// or a timer).
		/// </summary>
		public static string Next()
		{
			Tuple<IntPtr, uint, uint, int> message = null;
			uint[] timer = null;
			lock (Gate)
			{
				while (message == null && timer == null)
				{
					int now = Environment.TickCount;
					timer = Timers.FirstOrDefault(t => now - (int)t[3] >= 0);
					if (Posted.Count != 0)
					{
						message = Posted.Dequeue();
					}
					else if (timer == null && Lines.Count != 0)
					{
						return Lines.Dequeue();
					}
					else if (timer == null && InputEnded)
					{
						return EndOfInput;
					}
					else if (timer == null)
					{
						Monitor.Wait(Gate, Timers.Count == 0 ? Timeout.Infinite : Math.Max(1, Timers.Min(t => (int)t[3] - now)));
					}
				}
				if (timer != null)
				{
					timer[3] = (uint)(Environment.TickCount + (int)timer[2]);
				}
			}
			Window w = FromHandle(message != null ? (void*)message.Item1 : (void*)timer[0]);
			if (w != null)
			{
				Dispatch(w, message != null ? message.Item2 : 275, message != null ? message.Item3 : timer[1], message != null ? message.Item4 : 0);
			}
			return null;
		}

		public static uint SetTimer(HWND__* p0, uint p1, uint p2, void* p3)
		{
			lock (Gate)
			{
				Timers.RemoveAll(t => t[0] == (uint)p0 && t[1] == p1);
				Timers.Add(new[] { (uint)p0, p1, p2, (uint)(Environment.TickCount + (int)p2) });
				Monitor.PulseAll(Gate);
			}
			return p1;
		}

		/// <summary>
		/// One command typed on standard input, given to the dialog on top.
		/// </summary>
		private static void Command(string line)
		{
			Window d = Modal[Modal.Count - 1];
			string[] words = line.Trim().Split(new[] { ' ' }, 3);
			int id;
			Window c = words.Length > 1 && int.TryParse(words[1], out id) ? d.Children.FirstOrDefault(w => w.Id == id) : null;
			switch (words[0])
			{
			case "show":
				Print(d);
				return;
			case "close":
				Dispatch(d, 274, 61536, 0);
				return;
			case "unplug":
				Devices.Unplug();
				return;
			case "plug":
				Devices.Plug();
				return;
			case "sysmenu":
				if (d.SystemMenu.Any(i => i.Key.ToString() == words[1]))
				{
					Dispatch(d, 274, uint.Parse(words[1]), 0);
					return;
				}
				break;
			case "click":
			case "type":
			case "select":
				if (c == null)
				{
					break;
				}
				if (!c.Enabled)
				{
					Console.WriteLine(c.Id + " is disabled");
					return;
				}
				Input(d, c, words);
				return;
			}
			Console.WriteLine("not understood: " + line + " (show, click ID, type ID TEXT, select ID N, sysmenu ID, unplug, plug, close)");
		}

		private static void Input(Window d, Window c, string[] words)
		{
			uint id = (uint)c.Id & 65535;
			if (words[0] == "click" && (c.Kind == "button" || c.Kind == "radio" || c.Kind == "check"))
			{
				if (c.Kind == "radio")
				{
					d.Children.Where(r => r.Kind == "radio").ToList().ForEach(r => r.Checked = r == c);
				}
				c.Checked = c.Kind == "check" ? !c.Checked : c.Checked;
				// WM_COMMAND with BN_CLICKED (0).
				Dispatch(d, 273, id, (int)c.Handle);
			}
			else if (words[0] == "type" && c.Kind == "ip address" && words.Length == 3)
			{
				if (words[2].Split('.').Length != 4 || !words[2].Split('.').All(f => byte.TryParse(f, out byte b)))
				{
					Console.WriteLine("not an IP address: " + words[2]);
					return;
				}
				c.Text = words[2];
				// WM_NOTIFY with IPN_FIELDCHANGED (-860): hwndFrom, idFrom, code.
				int* header = stackalloc int[3] { (int)c.Handle, c.Id, -860 };
				Dispatch(d, 78, id, (int)header);
			}
			else if (words[0] == "type" && c.Kind.EndsWith("edit"))
			{
				c.Text = words.Length == 3 ? words[2] : "";
				// WM_COMMAND with EN_CHANGE (0x300).
				Dispatch(d, 273, 768u << 16 | id, (int)c.Handle);
			}
			else if (words[0] == "select" && c.Kind == "combo" && words.Length == 3 && int.TryParse(words[2], out int item) && item >= 0 && item < c.Items.Count)
			{
				Control(c, 334, (uint)item, 0);
				// WM_COMMAND with CBN_SELCHANGE (1).
				Dispatch(d, 273, 1u << 16 | id, (int)c.Handle);
			}
			else
			{
				Console.WriteLine("a " + c.Kind + " does not take that");
			}
		}
	}
}
