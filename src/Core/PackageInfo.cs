/*
 * Descriptions of downloadable packages, which the bridge finds by Key ignoring case, and
 * name/enabled pairs for PHP extensions.
 */
namespace LaraFree.Core;

public class PackageInfo
{
    public string Key { get; set; }
    public string Tool { get; set; }
    public string Url { get; set; }
    public bool Recommended { get; set; }
    public string Section { get; set; }   // group label, e.g. "MariaDB 11.8"
}

public class PhpExtensionInfo
{
    public string Name { get; set; }
    public bool Enabled { get; set; }
}
