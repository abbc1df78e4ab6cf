// Stand-in for the shared scan composites of the data layer, which are not here.
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Data.Composites;

public class ScanCompositeBase
{
    public string Id { get; set; } = "";

    public DateTime StartTime { get; set; }

    /// <summary>The scanning connection the scan ran on.</summary>
    public string? StorageId { get; set; }

    public ScanningState ScanningState { get; set; }

    public ScanType ScanType { get; set; }

    public ScanExtProps? ScanExtProps { get; set; }

    public class ScanCompositeWithStatistics : ScanCompositeBase
    {
        public ScanStatistics Statistics { get; set; } = new();
    }
}

public class ScanExtProps
{
    public string? RepositoryId { get; set; }

    public string? RepositoryName { get; set; }

    public string? WorkflowId { get; set; }

    public string? ProtocolType { get; set; }

    public string? ServiceName { get; set; }

    public string? Connection { get; set; }
}

public class ScanStatistics
{
    public int RiskScore { get; set; }

    public int TotalVulnerabilities { get; set; }

    public int Critical { get; set; }

    public int High { get; set; }

    public int Medium { get; set; }

    public int Low { get; set; }

    public int Unknown { get; set; }

    public int? TotalPackages { get; set; }

    public int InfectedFiles { get; set; }

    public int FilesWithSecrets { get; set; }
}
