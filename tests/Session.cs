using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using NativeInterop;
using Xunit;

/// <summary>
/// The program started as the README starts it, in this process: its standard input fed a line at a time, its
/// output read as it comes.
/// </summary>
internal sealed unsafe class Session : IDisposable
{
	private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
	private readonly StringWriter output = new StringWriter();
	private readonly TextWriter writer;
	private readonly TextReader oldIn = Console.In;
	private readonly TextWriter oldOut = Console.Out;
	private readonly Thread thread;
	private int exitCode = -1;
	private int read;

	private class Feed : TextReader
	{
		private readonly BlockingCollection<string> lines;

		public Feed(BlockingCollection<string> lines)
		{
			this.lines = lines;
		}

		public override string ReadLine()
		{
			return lines.TryTake(out string line, Timeout.Infinite) ? line : null;
		}
	}

	public Session()
	{
		Console.SetIn(new Feed(lines));
		writer = TextWriter.Synchronized(output);
		Console.SetOut(writer);
		thread = new Thread(() =>
		{
			try
			{
				exitCode = Module1.Main();
			}
			catch (Exception e)
			{
				writer.WriteLine(e);
			}
		});
		thread.Start();
		Started = WaitFor("1005 progress");
	}

	public string Started { get; }

	/// <summary>
	/// The main dialog, as the window system holds it.
	/// </summary>
	public AlberoBootloaderUBLDlg* Dialog
	{
		get
		{
			var modal = (List<Window>)typeof(User32).GetField("Modal", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			return (AlberoBootloaderUBLDlg*)modal[0].Object;
		}
	}

	/// <summary>
	/// Types a line and returns the output up to the end of the text expected.
	/// </summary>
	public string Send(string line, string expected)
	{
		lines.Add(line);
		return WaitFor(expected);
	}

	public string WaitFor(string expected)
	{
		var clock = Stopwatch.StartNew();
		while (true)
		{
			string text;
			// The synchronized writer locks itself while it writes.
			lock (writer)
			{
				text = output.ToString();
			}
			int at = text.IndexOf(expected, read, StringComparison.Ordinal);
			if (at >= 0)
			{
				string seen = text.Substring(read, at + expected.Length - read);
				read = at + expected.Length;
				return seen;
			}
			Assert.True(clock.ElapsedMilliseconds < 20000, "waited for " + expected + " in:\n" + text.Substring(read));
			Thread.Sleep(10);
		}
	}

	/// <summary>
	/// Ends the input and returns the program's exit code.
	/// </summary>
	public int End()
	{
		lines.CompleteAdding();
		thread.Join(20000);
		Console.SetIn(oldIn);
		Console.SetOut(oldOut);
		return exitCode;
	}

	public void Dispose()
	{
		if (!lines.IsAddingCompleted)
		{
			End();
		}
	}
}
