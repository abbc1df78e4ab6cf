// Stand-in for the shared data-layer projections (workflows, packages, storages), which are not here.
using opswat.mdss.core.infrastructure;

namespace Mddso.Common.Data.Projections;

public class Workflow
{
    public string Id { get; set; } = "";

    public bool IsDeleted { get; set; }
}

public class Package
{
    public string Name { get; set; } = "";

    public string Version { get; set; } = "";

    public List<PackageRepository>? Repositories { get; set; }

    public List<PackageVulnerability>? Vulnerabilities { get; set; }
}

/// <summary>A repository a package was found in, with the scans that found it.</summary>
public class PackageRepository
{
    public List<string> ScanIds { get; set; } = [];
}

public class PackageVulnerability
{
    public Severity Severity { get; set; }
}

/// <summary>A scanning connection.</summary>
public class ScanningStorage
{
    public string Id { get; set; } = "";

    public string? Name { get; set; }
}
