using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.TaskScheduler;
using ObsaTia.Core;
using ObsaTia.Core.Infra;

namespace ObsaTia.Services;

/// <summary>
/// Keeps the phone reachable: the app starts with Windows (into the tray) and the machine does not
/// fall asleep under it.
/// </summary>
internal static class KeepRunning
{
    /// <summary>
    /// Registers (or refreshes) the scheduled task that starts the app hidden at this user's
    /// logon. A logon trigger for the current user alone needs no administrator rights.
    /// </summary>
    public static bool EnsureTask()
    {
        try
        {
            using var ts = new TaskService();
            var td = ts.NewTask();
            td.RegistrationInfo.Description = Product.Title;
            td.Triggers.Add(new LogonTrigger { UserId = Environment.UserDomainName + "\\" + Environment.UserName });
            td.Actions.Add(new ExecAction(AppPaths.ExePath, "--tray", AppPaths.AppDir));
            // The defaults would stop the app after 72 hours and skip it on battery.
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            ts.RootFolder.RegisterTaskDefinition(Product.TaskName, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken);
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("keep running: " + e.Message);
            return false;
        }
    }

    public static void RemoveTask()
    {
        try
        {
            using var ts = new TaskService();
            ts.RootFolder.DeleteTask(Product.TaskName, false);
        }
        catch (Exception e) { Log.Warn("keep running: " + e.Message); }
    }

    /// <summary>
    /// The system stays awake while the app runs (the display may still turn off), so calls keep
    /// coming. Called on the UI thread, which lives as long as the app.
    /// </summary>
    public static void PreventSleep() => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);

    const uint ES_CONTINUOUS = 0x80000000;
    const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
}
