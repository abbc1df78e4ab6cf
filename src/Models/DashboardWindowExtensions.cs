namespace Mddso.Core.Common.Models;

public static class DashboardWindowExtensions
{
    /// <summary>
    /// Returns the UTC start time for the window, or null for AllTime.
    /// </summary>
    public static DateTime? ToWindowStart(this DashboardWindow window)
    {
        // Read once so every case measures back from the same instant.
        var now = DateTime.UtcNow;
        return window switch
        {
            DashboardWindow.OneDay => now.AddDays(-1),
            DashboardWindow.SevenDays => now.AddDays(-7),
            DashboardWindow.ThirtyDays => now.AddDays(-30),
            DashboardWindow.NinetyDays => now.AddDays(-90),
            DashboardWindow.AllTime => null,
            _ => now.AddDays(-30) // Default to 30 days
        };
    }
}
