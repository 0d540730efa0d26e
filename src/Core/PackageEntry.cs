/*
 * Catalog row pairing a package with its install state; StateText formats it, e.g. Active with
 * Version v gives 'Active v' and NotInstalled gives 'Not installed'.
 */
namespace LaraFree.Core;

public enum PackageInstallState { NotInstalled, Installed, Active }

public class PackageEntry
{
    public PackageInfo Package { get; set; }
    public PackageInstallState State { get; set; }
    public string Version { get; set; }   // populated for installed entries

    public string StateText => State == PackageInstallState.Active ? "Active " + Version
        : State == PackageInstallState.Installed ? "Installed " + Version
        : "Not installed";
}
