/*
 * Plain data records for site, SSL, config-file and app-install work, with no logic of their own.
 * The option types describe a site-creation or app-install request, and the result types pair an
 * Ok flag with a message and the resulting domain.
 */
namespace LaraFree.Core;

public class VHost
{
    public string Name { get; set; }
    public string Domain { get; set; }

    public string SiteDir { get; set; }
    public bool SslEnabled { get; set; }
    public string ConfigPath { get; set; }
}

public class VHostCreateOptions
{
    public string Name { get; set; }
    public bool Ssl { get; set; }
}

public class VHostResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
    public string Domain { get; set; }
}

public class SslStatus
{
    public bool CertExists { get; set; }
    public string CertPath { get; set; }
    public string KeyPath { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

public class ConfigFileInfo
{
    public string Name { get; set; }
    public string FullPath { get; set; }
}

public class AppTemplate
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so a template that lists no required commands can
    /// be iterated without a null check.
    /// </summary>
    public string[] Requires { get; set; } = [];
}

public class DepCheck
{
    public string Command { get; set; }
    public bool Found { get; set; }
    public string Detail { get; set; }
}

public class InstallOptions
{
    public string Name { get; set; }
    public string TemplateId { get; set; }
    public bool Ssl { get; set; }
}

public class InstallResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
    public string Domain { get; set; }
}
