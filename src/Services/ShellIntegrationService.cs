using Microsoft.Win32;

namespace LookAtThis.Services;

/// <summary>
/// Puts LookAtThis in Explorer's "Open with" menu for every format it can open. Everything goes
/// under HKEY_CURRENT_USER\Software\Classes, so no administrator rights are needed and the user's
/// own default programs are left as they are.
/// </summary>
public static class ShellIntegrationService
{
    private const string Classes = @"Software\Classes";
    private const string ProgId = "LookAtThis.File";
    private const string ProgIdCommand = $@"{Classes}\{ProgId}\shell\open\command";
    private const string AppKey = $@"{Classes}\Applications\LookAtThis.exe";

    /// <summary>For example "C:\Tools\LookAtThis\LookAtThis.exe" "%1".</summary>
    private static string Command => $"\"{Environment.ProcessPath}\" \"%1\"";

    /// <summary>
    /// Writes the program's class with its open command, names that class under each extension's
    /// OpenWithProgids (for example HKCU\Software\Classes\.jpg\OpenWithProgids\LookAtThis.File),
    /// and lists the extensions under the application's SupportedTypes.
    /// </summary>
    public static void Register()
    {
        using (var command = Registry.CurrentUser.CreateSubKey(ProgIdCommand))
            command.SetValue("", Command);
        using (var command = Registry.CurrentUser.CreateSubKey($@"{AppKey}\shell\open\command"))
            command.SetValue("", Command);

        using var supported = Registry.CurrentUser.CreateSubKey($@"{AppKey}\SupportedTypes");
        foreach (string extension in ImageFormats.OpenableExtensions)
        {
            supported.SetValue(extension, "");
            using var openWith = Registry.CurrentUser.CreateSubKey($@"{Classes}\{extension}\OpenWithProgids");
            // An empty REG_NONE value is how the shell expects a class to be listed there.
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
    }

    /// <summary>
    /// Takes out what <see cref="Register"/> wrote. An extension's keys are deleted only when
    /// nothing else is left in them, since other programs list themselves there too.
    /// </summary>
    public static void Unregister()
    {
        Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{ProgId}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(AppKey, throwOnMissingSubKey: false);

        foreach (string extension in ImageFormats.OpenableExtensions)
        {
            using (var openWith = Registry.CurrentUser.OpenSubKey($@"{Classes}\{extension}\OpenWithProgids", writable: true))
                openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
            DeleteIfEmpty($@"{Classes}\{extension}\OpenWithProgids");
            DeleteIfEmpty($@"{Classes}\{extension}");
        }
    }

    /// <summary>
    /// Registers again when the recorded command starts another executable, for example after the
    /// program's folder was moved; otherwise leaves the registry alone.
    /// </summary>
    public static void RepairIfStale()
    {
        using var command = Registry.CurrentUser.OpenSubKey(ProgIdCommand);
        if (!string.Equals(command?.GetValue("") as string, Command, StringComparison.OrdinalIgnoreCase))
            Register();
    }

    private static void DeleteIfEmpty(string path)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(path))
            if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0)
                return;
        Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
    }
}
