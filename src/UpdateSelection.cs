/*
 * Allows an update when the selected version is newer than the installed plugin, or equal to it
 * but newer than the installed maintenance application.
 */
using System.Windows.Forms;

namespace QuavoTia.Setup;

internal static class UpdateSelection
{
    public static bool CanUpdate(string selected, string installedPlugin, string installedMaintenance) =>
        Versions.Parse(selected) > Versions.Parse(installedPlugin)
        || (Versions.Parse(selected) == Versions.Parse(installedPlugin) && Versions.Parse(selected) > Versions.Parse(installedMaintenance));
}
