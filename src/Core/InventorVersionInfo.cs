/*
 * Exposes the host application's version; every member falls back when no application is set.
 */
namespace GalnoNia.Core;

public static class InventorVersionInfo
{
    public static int Major => AddInContext.App?.SoftwareVersion.Major ?? 0;

    /// <summary>
    /// Major 28 gives 2024; with no application, 1996.
    /// </summary>
    public static int Year => 1996 + Major;

    public static string DisplayVersion => AddInContext.App?.SoftwareVersion.DisplayVersion ?? string.Empty;

    public static bool IsAtLeast(int majorVersion)
    {
        return Major >= majorVersion;
    }
}
