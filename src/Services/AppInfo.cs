namespace LookAtThis.Services;

/// <summary>Facts about the running program that are not settings.</summary>
public static class AppInfo
{
    /// <summary>
    /// True when the program runs from a build output folder, such as
    /// "C:\src\LookAtThis\src\bin\Debug\net10.0-windows10.0.19041.0\", rather than from where it
    /// was installed. Either separator is accepted.
    /// </summary>
    public static bool IsDevelopmentBuild
    {
        get
        {
            string folder = AppContext.BaseDirectory.Replace('/', '\\');
            return folder.Contains(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase)
                || folder.Contains(@"\bin\Release\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
