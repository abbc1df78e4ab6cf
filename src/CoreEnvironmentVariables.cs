/*
 * Reads a boolean switch from the process environment, falling back to true when the variable is
 * missing, blank or not parseable as a boolean.
 */
namespace Mddso.Core.Common;

/// <summary>
/// Central place for Core Service environment variables.
/// </summary>
public static class CoreEnvironmentVariables
{
    private const string IncludeDirectScansInViewsEnvName = "MDSSC_INCLUDE_DIRECT_SCANS_IN_VIEWS";
    private const bool DefaultIncludeDirectScansInViews = true;

    /// <summary>
    /// Resolved on each access rather than cached, so later changes to the variable are picked up.
    /// </summary>
    public static bool IncludeDirectScansInViews => ResolveIncludeDirectScansInViews();

    private static bool ResolveIncludeDirectScansInViews()
    {
        var raw = Environment.GetEnvironmentVariable(IncludeDirectScansInViewsEnvName);

        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultIncludeDirectScansInViews;
        }

        return bool.TryParse(raw, out var parsed) ? parsed : DefaultIncludeDirectScansInViews;
    }
}
