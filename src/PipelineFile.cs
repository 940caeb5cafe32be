namespace DacFXToolLib.Pipelines;

/// <summary>A generated file. One that cannot be overwritten is kept when it exists, even with Overwrite set.</summary>
public sealed record PipelineFile(string Path, string Content, bool CanOverwrite = true);
