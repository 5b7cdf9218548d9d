/*
 * Starts the app as a single instance: the first process registers the key "belretia-main" and
 * hosts the XAML application, and any later launch passes its activation to that process and exits
 * with 0. Failures are written to crash.log under local app data. Activations redirected later are
 * queued onto the UI dispatcher captured in Application.Start.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Xaml;

namespace BelreTia.App;

public static class Program
{
	[DllImport("Microsoft.ui.xaml.dll")]
	private static extern void XamlCheckProcessRequirements();

	private static DispatcherQueue MainQueue { get; set; }

	internal static void LogCrash(string where, Exception e)
	{
		// Any failure while writing the log is swallowed, so logging a crash never throws a new
		// exception.
		try
		{
			var dir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"belreTia"
			);
			Directory.CreateDirectory(dir);
			File.AppendAllText(
				Path.Combine(dir, "crash.log"),
				$"{DateTimeOffset.Now:O} {where}: {e}\n"
			);
		}
		catch (Exception) { }
	}

	[STAThread]
	public static int Main(string[] args)
	{
		// If the thrown object is not an Exception, null is passed on.
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
			LogCrash("domain", e.ExceptionObject as Exception);
		try
		{
			return Run();
		}
		catch (Exception e)
		{
			LogCrash("main", e);
			// The failure is rethrown after logging.
			throw;
		}
	}

	private static int Run()
	{
		XamlCheckProcessRequirements();
		WinRT.ComWrappersSupport.InitializeComWrappers();

		var main = AppInstance.FindOrRegisterForKey("belretia-main");
		if (!main.IsCurrent)
		{
			// Hand the details of this activation to the running copy, then
			// stop. Blocking on the main thread here risks deadlock; a task
			// on the thread pool can do the work either way.
			var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
			Task.Run(() => main.RedirectActivationToAsync(activation).AsTask()).Wait();
			return 0;
		}

		main.Activated += (_, e) =>
		{
			// An activation arriving before Application.Start has set MainQueue is dropped by this
			// null check.
			MainQueue?.TryEnqueue(() =>
			{
				_ = ((App)Application.Current).HandleActivationAsync(e);
			});
		};

		Application.Start(_ =>
		{
			MainQueue = DispatcherQueue.GetForCurrentThread();
			// Continuations after await in App then resume on the UI thread.
			SynchronizationContext.SetSynchronizationContext(
				new DispatcherQueueSynchronizationContext(MainQueue)
			);
			new App();
		});

		return 0;
	}
}
