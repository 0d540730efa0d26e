/*
 * Progress and result types for batch installs: InstallProgress is reported per package during a
 * batch, and one InstallOutcome is produced for each requested package. AlreadyInstalled is kept
 * distinct from a fresh install, and Cancelled marks a package a cancelled batch never reached.
 */
namespace LaraFree.Core;

/// <summary>Progress for a batch install. Current/Total are byte counts of the package being downloaded.</summary>
public class InstallProgress
{
    public string Key { get; set; }
    public int Index { get; set; }          // 1-based
    public int Count { get; set; }
    public string Phase { get; set; }       // "queued" | "download" | "extract" | "done" | "error"
    public long Current { get; set; }
    public long Total { get; set; }
}

public enum InstallOutcomeState { Installed, AlreadyInstalled, Failed, Cancelled }

public class InstallOutcome
{
    public string Key { get; set; }
    public string Tool { get; set; }
    public InstallOutcomeState State { get; set; }
    public string Message { get; set; }
    public string Version { get; set; }      // populated on success
    public string ExtractedTo { get; set; }  // populated on success
}
