/*
 * Turns launch at sign-in on or off by writing or deleting a value under the current user's Run
 * registry key.
 */
using Microsoft.Win32;

namespace ScreenShotPro.Services;

/// <summary>Inicio con Windows: entrada en la clave Run del usuario actual.</summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScreenShot PRO";

    public static void SetEnabled(bool enabled)
    {
        // Opens the key for writing and creates it if it is missing.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
