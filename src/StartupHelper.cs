using System;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace Client.Modern;

/// <summary>
/// Starts the app with --autostart: at the current user's sign-in through the Run key, or at system
/// start through a scheduled task run as SYSTEM, which reads the ProgramData copy of the settings.
/// The task needs elevation, so schtasks is started with a UAC prompt and answers later.
/// </summary>
public static class StartupHelper
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "SS Client Agent";

    private static string ExePath => Environment.ProcessPath ?? "Client.Modern.exe";

    public static bool IsRegistered()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(AppName) != null;
    }

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(AppName, $"\"{ExePath}\" --autostart");
    }

    public static void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        key?.DeleteValue(AppName, false);
    }

    public static bool IsBootTaskRegistered()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", $"/Query /TN \"{AppName}\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            if (p == null) return false;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    public static void RegisterBootTask() => RunElevated($"/Create /F /TN \"{AppName}\" /SC ONSTART /RU SYSTEM /RL HIGHEST /TR \"\\\"{ExePath}\\\" --autostart\"");

    public static void UnregisterBootTask() => RunElevated($"/Delete /F /TN \"{AppName}\"");

    private static void RunElevated(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo("schtasks.exe", arguments) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch (Win32Exception) { /* UAC prompt declined */ }
    }
}
