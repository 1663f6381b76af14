/*
 * Registers itself as a callback on the shell's tray notification COM object and turns each
 * callback into a TrayIconEvent with the raw icon record and owning-process details. StartAsync
 * and StopAsync toggle a running flag under a one-slot semaphore, and StartAsync also creates the
 * COM registration and a TaskBarCratedMonitor window. When the taskbar is recreated and the
 * monitor is running, initialization runs again so the registration carries on.
 */
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Win32API.Headers;
using Win32API.Modules;

namespace Gizmo.Shell;

public class TrayIconMonitor : IDisposable, INotificationCB
{
	/// <summary>
	/// One-slot lock shared by Start, Stop and the taskbar-created handler so initialization never
	/// overlaps itself.
	/// </summary>
	private readonly SemaphoreSlim _actionLock = new SemaphoreSlim(1, 1);

	private TaskBarCratedMonitor? _taskBarCratedMonitor;

	/// <summary>
	/// Cookie filled by RegisterCallback; 0 means there is nothing to unregister.
	/// </summary>
	private ulong _callbackId;
	private bool _isDisposed;
	private bool _isRunning;

	public TrayIconMonitor()
	{
	}

	~TrayIconMonitor()
	{
		Dispose(false);
	}

	public event EventHandler<TrayNotifyIconEventArgs>? TrayIconEvent;

	private ulong CallbackId => _callbackId;

	private ITrayNotifyWin8 Interface { get; set; }

	public bool IsDisposed { get; protected set; }

	public bool IsRunning => _isRunning;

	public async Task StartAsync()
	{
		await _actionLock.WaitAsync();

		try
		{
			_isRunning = true;
			InitializeWithLock();
		}
		catch
		{
			_isRunning = false;
			throw;
		}
		finally
		{
			_actionLock.Release();
		}
	}

	public async Task StopAsync()
	{
		await _actionLock.WaitAsync();

		try
		{
			// Only clears the flag, so Notify ignores later callbacks; the COM registration and
			// window remain until Dispose or the next start.
			_isRunning = false;
		}
		catch
		{
			throw;
		}
		finally
		{
			_actionLock.Release();
		}
	}

	private void InitializeWithLock()
	{
		// Drops any earlier registration and window first, so repeated starts and taskbar restarts
		// replace callbacks rather than stacking them.
		FreeResources();

		_taskBarCratedMonitor = new TaskBarCratedMonitor();
		_taskBarCratedMonitor.TaskBarCreated += OnTaskBarCreated;

		// A COMException here leaves Interface null and no callback registered while the monitor
		// still counts as running; the next taskbar-created message tries again.
		try
		{
			Interface = WindowsTrayHelper.Create();
			Interface.RegisterCallback(
				this,
				ref _callbackId);
		}
		catch (COMException)
		{
		}
	}

	public void Notify([In] ulong nEvent, [In] ref TrayNotifyIcon i)
	{
		if (!_isRunning)
			return;

		if (TrayIconEvent is not { } eventHandler)
			return;

		TrayNotifyIconInfo info = WindowsTrayHelper.CreateInfo(ref i);

		var eventArgs = new TrayNotifyIconEventArgs
		{
			EventType = (TrayNotifyIconEventType)nEvent,
			Info = info,
			Icon = i
		};

		// Only AggregateException from handlers is swallowed; any other exception propagates back
		// into the COM call.
		try
		{
			eventHandler?.Invoke(this, eventArgs);
		}
		catch (AggregateException)
		{
		}
	}

	private async void OnTaskBarCreated(object? sender, EventArgs e)
	{
		if (!await _actionLock.WaitAsync(TimeSpan.Zero))
		{
			//
			// sometimes this event can get triggered multiple times in a row, causing those
			// operations to possibly overlap. Use a semaphore to prevent this, and just
			// don't (re)start if we're already starting/stopping.
			// 

			return;
		}

		try
		{
			// Re-register only when started; after StopAsync a taskbar restart is ignored.
			if (!_isRunning)
				return;

			InitializeWithLock();
		}
		catch
		{
			//
			// Exceptions during re-initialization are silently ignored here.
			//
		}
		finally
		{
			_actionLock.Release();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool isDisposing)
	{
		if (_isDisposed)
		{
			return;
		}

		if (isDisposing)
		{
			_isDisposed = true;
		}

		FreeResources();
	}

	private void FreeResources()
	{
		ITrayNotifyWin8? localInterface = Interface;
		if (localInterface != null)
		{
			try
			{
				// Unregistering comes before releasing the wrapper, and a COMException from it is
				// ignored so cleanup still finishes.
				if (CallbackId != 0)
				{
					localInterface.UnregisterCallback(CallbackId);
				}
			}
			catch (COMException)
			{
			}

			Marshal.ReleaseComObject(localInterface);
			Interface = null!;
		}

		if (_taskBarCratedMonitor is not null)
		{
			_taskBarCratedMonitor.TaskBarCreated -= OnTaskBarCreated;
		}

		_taskBarCratedMonitor?.DestroyHandle();
		_taskBarCratedMonitor?.ReleaseHandle();
		_taskBarCratedMonitor = null;
	}
}
