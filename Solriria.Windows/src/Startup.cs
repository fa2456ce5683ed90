using Microsoft.Win32;

namespace Solriria.Windows;

/// <summary>
/// Start with Windows: a value under HKCU's Run key that starts this exe at sign-in. Errors reach
/// the caller.
/// </summary>
internal static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "Solriria";

    static string Command => "\"" + Environment.ProcessPath + "\"";

    /// <summary>On when the Run key starts this very exe.</summary>
    public static bool IsOn
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(k?.GetValue(Name) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) k.SetValue(Name, Command);
        else k.DeleteValue(Name, false);
        Log.Write("start with Windows: " + (on ? "on" : "off"));
    }
}
