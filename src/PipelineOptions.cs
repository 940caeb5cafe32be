using System.Collections.Generic;

namespace DacFXToolLib.Pipelines;

/// <summary>What <see cref="PipelineGenerator"/> generates, filled by a caller or read from a JSON file.</summary>
public sealed class PipelineOptions
{
    /// <summary>The .sqlproj file. Required.</summary>
    public string ProjectFilePath { get; set; } = string.Empty;

    /// <summary>The built .dacpac whose SQLCMD variables the pipeline passes on, if any.</summary>
    public string? DacpacPath { get; set; }

    /// <summary>The .dacpac file name without extension, the project name when empty.</summary>
    public string? DacpacName { get; set; }

    /// <summary>The repository root the pipeline files are written under, the project folder when empty.</summary>
    public string? OutputRoot { get; set; }

    public string? DeploymentIdentityName { get; set; }

    public string? ServiceConnectionName { get; set; }

    /// <summary>The pool used when <see cref="AgentPool"/> is not Microsoft-hosted.</summary>
    public string? AgentPoolName { get; set; }

    public string? DefaultBranch { get; set; }

    public bool Overwrite { get; set; }

    public bool UsePublishProfiles { get; set; }

    public bool IncludeContainerValidation { get; set; }

    public bool IncludeCodeAnalysis { get; set; }

    /// <summary>The environments in deployment order, dev and prod when none is given.</summary>
    public List<PipelineEnvironment>? Environments { get; set; }

    public PipelineTargetPlatform TargetPlatform { get; set; }

    public PipelineFirewallStrategy FirewallStrategy { get; set; }

    public PipelineAuthentication Authentication { get; set; }

    public PipelineAgentPool AgentPool { get; set; }

    public PipelineProjectStyle ProjectStyle { get; set; }
}

public enum PipelineTargetPlatform
{
    AzureSqlDatabase,
    SqlServerOnPrem,
}

public enum PipelineFirewallStrategy
{
    /// <summary>A firewall rule for the agent's IP address, opened before and removed after the deployment.</summary>
    TemporaryRule,

    /// <summary>The agent reaches the database through a private endpoint.</summary>
    PrivateNetwork,
}

public enum PipelineAuthentication
{
    /// <summary>A Microsoft Entra token of the service connection identity.</summary>
    AccessToken,

    SqlPassword,

    /// <summary>Windows authentication as the agent's service account.</summary>
    ManagedIdentity,
}

public enum PipelineAgentPool
{
    Microsoft,

    /// <summary>A self-hosted pool or a Managed DevOps Pool, named by AgentPoolName.</summary>
    SelfHosted,
}

public enum PipelineProjectStyle
{
    /// <summary>An SDK-style project, built with the .NET SDK.</summary>
    SdkStyle,

    /// <summary>A classic .sqlproj, built with MSBuild on a Windows agent.</summary>
    Classic,
}
