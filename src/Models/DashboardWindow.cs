using System.Text.Json.Serialization;

namespace Mddso.Core.Common.Models;

/// <summary>
/// Supported dashboard time windows. The string values map to the values the client sends.
/// </summary>
public enum DashboardWindow
{
    /// <summary>Last 24 hours.</summary>
    [JsonStringEnumMemberName("1d")] OneDay,

    /// <summary>Last 7 days.</summary>
    [JsonStringEnumMemberName("7d")] SevenDays,

    /// <summary>Last 30 days.</summary>
    [JsonStringEnumMemberName("30d")] ThirtyDays,

    /// <summary>Last 90 days.</summary>
    [JsonStringEnumMemberName("90d")] NinetyDays,

    /// <summary>No lower bound: everything ever recorded.</summary>
    [JsonStringEnumMemberName("all")] AllTime
}
