using Microsoft.Win32;
using System.Diagnostics;

namespace StockTracker;

public static class FirstRunManager
{
    static string AppKeyName = @"HKEY_CURRENT_USER\SOFTWARE\StockTracker";
    static string VeryFirstRunValueName = "VeryFirstRun";

    /// <summary>
    /// Returns true when the value is absent, zero or unreadable. A stored value that is not an int
    /// makes the cast throw, which is caught and also counts as a first run.
    /// </summary>
    public static bool IsVeryFirstRun()
    {
        int veryFirstRun = 0;

        try
        {
            object keyValue = Registry.GetValue(AppKeyName, VeryFirstRunValueName, null);
            if (keyValue != null)
            {
                veryFirstRun = (int)keyValue;
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine("Exception reading veryFirstRun value from registry: msg='" + e.Message + "'");
        }

        // If value is zero then we know we haven't run before
        if (veryFirstRun == 0)
        {
            return true;
        }

        // any other value besides zero means the app is not a new install
        return false;
    }

    /// <summary>
    /// Writes DWORD 1, creating the key if needed. Unlike the read, registry errors here are not
    /// caught.
    /// </summary>
    public static void SetVeryFirstRunHasOccurred()
    {
        Registry.SetValue(AppKeyName, VeryFirstRunValueName, 1);
    }
}
