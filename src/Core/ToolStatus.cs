/*
 * Status snapshot for one tool; Installed is derived from Versions, so an empty version list means
 * not installed.
 */
namespace LaraFree.Core;

/// <summary>Installed versions of one tool and the active one among them.</summary>
public class ToolStatus
{
    public string Tool { get; set; }
    public string Active { get; set; }
    public List<string> Versions { get; set; } = new List<string>();
    public string ExePath { get; set; }
    public bool Installed => Versions.Count > 0;
}
