// Stand-in for the shared constants of the scanning service, which are not here.
namespace Mddso.Common.Constants;

public static class WorkflowConstants
{
    /// <summary>The built-in workflow, which is always active.</summary>
    public const string DefaultWorkflowId = "default";
}
