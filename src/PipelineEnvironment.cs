namespace DacFXToolLib.Pipelines;

/// <summary>A deployment target, with an Azure DevOps environment, variable group and publish profile of its own.</summary>
public sealed class PipelineEnvironment
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Runs a plan stage (script and deploy report) before the deployment.</summary>
    public bool PlanBeforeDeploy { get; set; }

    public static PipelineEnvironment Create(string name) => new() { Name = name };
}
