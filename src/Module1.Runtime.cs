using System;
using System.Runtime.InteropServices;
using System.Threading;
using NativeInterop;

/// <summary>
/// The C++ runtime's part of the module: its startup state, the lock and the two exit lists that
/// Initialize, DomainUnload and NativeExitCallback work with.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// uint.MaxValue: no DllMain and no vcclrit entry has set a reason, so startup is allowed.
	/// </summary>
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	/// <summary>
	/// The per-process initialization ran.
	/// </summary>
	internal static bool PerProcessInitialized;

	/// <summary>
	/// The native initialization ran.
	/// </summary>
	internal static bool NativeInitialized;

	/// <summary>
	/// The C runtime was started by this module, so it is torn down here too.
	/// </summary>
	internal static bool OwnsNativeRuntime;

	/// <summary>
	/// The number of app domains that loaded the module.
	/// </summary>
	internal static int AppDomainCount;

	/// <summary>
	/// The native exit list, begin and end, each stored encoded. Like the app-domain list it is typed void*:
	/// Mono 6.8 aborts on any pointer to a function pointer type.
	/// </summary>
	internal static unsafe void* InitAtExitPointer;

	internal static unsafe void* InitAtExitCurrent;

	internal static uint InitAtExitSize;

	/// <summary>
	/// The module's native initializers, run once in the default app domain.
	/// </summary>
	internal static unsafe readonly void*[] NativeInitializers = { (delegate*<void>)&InitializeApp };

	[STAThread]
	internal static int Main()
	{
		return (int)_WinMainCRTStartup();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasPerProcessInitialization()
	{
		return NativeInitializers.Length != 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNativeInitialization()
	{
		return IsStartupReasonValid();
	}

	/// <summary>
	/// Runs the native initializers in order.
	/// </summary>
	internal static unsafe void RunNativeInitializers()
	{
		foreach (void* initializer in NativeInitializers)
		{
			((delegate*<void>)initializer)();
		}
	}

	/// <summary>
	/// The body of Initialize: the exit lists, the native initialization where it has not run yet, and the
	/// unload events that undo it.
	/// </summary>
	internal static unsafe void InitializeCore(b.LanguageSupport* n)
	{
		IsReady = AppDomain.CurrentDomain.IsDefaultAppDomain();
		_initatexit_m();
		_initatexit_app_domain();
		if (IsReady && ShouldRunNativeInitialization())
		{
			ProgressStateMain = b.Progress.State.Started;
			__native_startup_state = __enative_startup_state.__initializing;
			InitializeDefaultAppDomain(n);
			__native_startup_state = __enative_startup_state.__initialized;
			PerProcessInitialized = true;
			NativeInitialized = true;
			OwnsNativeRuntime = true;
			ProgressStateMain = b.Progress.State.Finished;
		}
		RegisterUnloadEvents(n);
		ExitHandlerEnabled = 1;
	}

	/// <summary>
	/// The teardown of the default domain, once the last app domain has unloaded.
	/// </summary>
	internal static unsafe void UninitializeDefaultDomain()
	{
		NativeExitCallback(null);
	}

	internal static unsafe void SetLockObject(object lockObject)
	{
		ManagedHandle = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToPointer();
	}

	internal static object GetLockObject()
	{
		ValueType handle = GetLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal static unsafe void FreeLockHandle()
	{
		if (ManagedHandle != null)
		{
			GCHandle.FromIntPtr(new IntPtr(ManagedHandle)).Free();
			ManagedHandle = null;
		}
	}

	/// <summary>
	/// Runs the entries of an exit list from the last one added to the first, then frees the list.
	/// </summary>
	internal static unsafe void RunExitList(ref void* begin, ref void* end)
	{
		if (begin == null || !EnterLock())
		{
			return;
		}
		void** first = (void**)_decode_pointer(begin);
		void** last = (void**)_decode_pointer(end);
		begin = null;
		end = null;
		ExitLock();
		while (--last >= first)
		{
			((delegate*<void>)_decode_pointer(*last))();
		}
		Marshal.FreeHGlobal(new IntPtr(first));
		ReleaseLock();
	}

	internal static unsafe void _exit_callback()
	{
		RunExitList(ref InitAtExitPointer, ref InitAtExitCurrent);
	}

	internal static unsafe void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}
}
