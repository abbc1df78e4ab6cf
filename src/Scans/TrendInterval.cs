namespace Mddso.Core.Common.Scans;

/// <summary>Time-bucket interval for the dashboard trend chart.</summary>
public enum TrendInterval
{
    /// <summary>
    /// The bucket width each trend-chart period covers, from a single day up to a year.
    /// </summary>
    Daily,
    Weekly,
    Monthly,
    ThreeMonths,
    SixMonths,
    Yearly,
}
