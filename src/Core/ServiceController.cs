/*
 * Plain status and result types for service and app operations; each result pairs an Ok flag with
 * a message for display.
 */
namespace LaraFree.Core;

public class ServiceStatus
{
    public string Name { get; set; }
    public ServiceState State { get; set; }
    public int Pid { get; set; }
    public string Error { get; set; }
    public bool ManagedByApache { get; set; }
}

public class ServiceResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
}

public class AppResult
{
    public bool Ok { get; set; }
    public string Message { get; set; }
}
