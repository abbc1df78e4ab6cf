// Stand-in for the shared infrastructure enums of the scanning service, which are not here.
namespace opswat.mdss.core.infrastructure;

public enum ScanningState
{
    InProgress,
    Finished,
}

public enum ScanType
{
    Manual,
    Scheduled,
    RealTime,
}

public enum Severity
{
    Unknown,
    Low,
    Medium,
    High,
    Critical,
}
