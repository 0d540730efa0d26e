/*
 * Result and progress types for a single-package download, which the bridge builds from the batch
 * installer's outcome and progress reports.
 */
namespace LaraFree.Core;

public class DownloadResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
    public string ExtractedTo { get; set; }     // version folder name
}

public class DownloadProgress
{
    public string Phase { get; set; }   // "download" | "extract" | "done"
    public long Current { get; set; }
    public long Total { get; set; }
}
