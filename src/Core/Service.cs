/*
 * Enumerations for a service's lifecycle, a package's install status and the result of each
 * package install.
 */
namespace LaraFree.Core;

public enum ServiceState { Stopped, Starting, Running, Stopping, Error }

public enum PackageInstallState { NotInstalled, Installed, Active }

public enum InstallOutcomeState { Installed, Failed, Cancelled }
