/*
 * Keeps one desktop client running: a new launch signals a named shutdown event so the running
 * instance exits, then waits for a named mutex, killing processes by name and retrying if that
 * wait fails. Once it owns the mutex it runs the main form, and a thread-pool wait on the same
 * event lets a later launch close it.
 */
using System.Diagnostics;

namespace Ixvalio.LiveTiming.Desktop;

internal static class Program
{
    private const string InstanceMutexName = @"Global\QualaViaDesktop";
    private const string ShutdownEventName = @"Global\QualaViaDesktopShutdown";

    [STAThread]
    private static void Main()
    {
        using var shutdownEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShutdownEventName);
        using var mutex = new Mutex(false, InstanceMutexName);
        // Signalled before waiting so the current owner exits and frees the mutex within the 2500
        // ms wait.
        shutdownEvent.Set();
        var obtainedMutex = WaitForInstance(mutex, 2500);
        if (!obtainedMutex)
        {
            StopLegacyInstances();
            obtainedMutex = WaitForInstance(mutex, 2500);
        }
        if (!obtainedMutex)
        {
            MessageBox.Show(
                "The previous QualaVia client could not be stopped. Close it in Task Manager, then try again.",
                "QualaVia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The event is auto-reset, so an unconsumed signal would still be set and make this
            // instance's own registration close the new form at once.
            shutdownEvent.Reset();
            StopLegacyInstances();
            ApplicationConfiguration.Initialize();
            using var form = new MainForm();
            var shutdownRegistration = ThreadPool.RegisterWaitForSingleObject(
                shutdownEvent,
                (_, _) => {
                    if (!form.IsDisposed && form.IsHandleCreated)
                    {
                        // The callback runs on a pool thread, so the exit is marshalled to the UI
                        // thread; BeginInvoke needs a created handle.
                        form.BeginInvoke(form.ExitForReplacement);
                    }
                },
                null,
                Timeout.Infinite,
                false);
            try
            {
                Application.Run(form);
            }
            finally
            {
                shutdownRegistration.Unregister(null);
            }
        }
        finally
        {
            // Reached only after ownership was obtained, since the early return above skips this
            // block.
            mutex.ReleaseMutex();
        }
    }

    private static bool WaitForInstance(Mutex mutex, int timeoutMs)
    {
        try
        {
            return mutex.WaitOne(timeoutMs);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread.
            return true;
        }
    }

    private static void StopLegacyInstances()
    {
        var currentPid = Process.GetCurrentProcess().Id;
        foreach (var processName in new[] { "QualaVia", "QualaViaBridge" })
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    if (process.Id == currentPid)
                    {
                        continue;
                    }

                    // Kill errors are swallowed, and each wait is capped at 2000 ms.
                    try
                    {
                        process.Kill();
                        process.WaitForExit(2000);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
