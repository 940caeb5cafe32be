/*
 * Generates an Azure DevOps pipeline for a SQL database project: a main YAML file, two YAML
 * templates, a permission script, a setup guide and, per environment, publish profiles in the
 * project folder. Render builds every file's content in memory from embedded templates whose
 * {{Key}} placeholders Fill replaces, and Generate writes that list to disk, skipping files that
 * exist unless overwriting is allowed. SQLCMD variables read from model.xml inside the .dacpac
 * feed the deploy steps, the container validation stage and the guide. GetEnvironments runs once
 * per Render, turning the configured environments into stage names, variable groups and publish
 * profile names that the pipeline, the profiles and the guide all share. The options passed to the
 * constructor drive the authentication, firewall, agent pool and feature choices in every render
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DacFXToolLib.Pipelines;

public sealed partial class PipelineGenerator
{
    /// <summary>
    /// Fill substitutes this for {{DocsUrl}} in every template, and rendered guidance lines append
    /// section anchors to it.
    /// </summary>
    public const string DocsUrl = "https://docs.example/azure-devops-pipelines.md";

    /// <summary>
    /// One suffix serves three uses: finding existing profiles in the project folder, cutting
    /// profile names out of file names in GetProfileName, and building new profile names and the
    /// artifact pattern.
    /// </summary>
    private const string PublishProfileSuffix = ".publish.xml";

    /// <summary>
    /// Every derived property and render method reads these options at the moment it is called.
    /// </summary>
    private readonly PipelineOptions options;

    public PipelineGenerator(PipelineOptions options)
    {
        // ProjectName, ProjectDirectory and the relative project path all come from
        // ProjectFilePath, so a missing path is rejected here rather than failing later during
        // rendering.
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrEmpty(options.ProjectFilePath))
        {
            throw new ArgumentException("ProjectFilePath is required", nameof(options));
        }

        this.options = options;
    }

    /// <summary>
    /// Reads the name and value of each SQLCMD variable declared in the model of a .dacpac.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> ReadSqlCmdVariables(string? dacpacPath)
    {
        // Returns an empty list, not null, when there is no .dacpac, so callers treat "no file"
        // the same as "no variables".
        var variables = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(dacpacPath) || !File.Exists(dacpacPath))
        {
            return variables;
        }

        // A .dacpac is a zip archive, and model.xml is streamed straight from its entry without
        // extracting it; a file that is not a valid zip makes OpenRead throw, and that exception
        // reaches Render.
        using var archive = ZipFile.OpenRead(dacpacPath);
        var modelEntry = archive.GetEntry("model.xml");
        if (modelEntry is null)
        {
            return variables;
        }

        using var stream = modelEntry.Open();
        // With DTD processing prohibited and no resolver, a DOCTYPE in model.xml makes Read throw
        // instead of expanding or fetching entities.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

        // A small state machine: inVariables is true between the start and end of a
        // SqlCmdVariables CustomData element, and variablesDepth records that element's depth so
        // only its own end tag closes it; name and value collect its Metadata.
        var inVariables = false;
        var variablesDepth = -1;
        string? name = null;
        var value = string.Empty;
        while (reader.Read())
        {
            // Text, whitespace and comments are skipped, because only element boundaries change
            // the state.
            if (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
            {
                continue;
            }

            // The model element is the last thing in model.xml, nothing left to find.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Model")
            {
                break;
            }

            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "CustomData" && reader.GetAttribute("Category") == "SqlCmdVariables")
            {
                // A self-closing CustomData element produces no EndElement, so inVariables stays
                // false and it adds nothing.
                inVariables = !reader.IsEmptyElement;
                // Name and value are reset for each block, which then yields one entry at its end
                // tag, built from the last Name and Value metadata seen inside it.
                variablesDepth = reader.Depth;
                name = null;
                value = string.Empty;
            }
            else if (inVariables && reader.NodeType == XmlNodeType.EndElement && reader.Depth == variablesDepth)
            {
                // A block without a Name metadata is dropped, while a missing Value keeps the
                // empty string; for example, Name="Name" Value="Env" alone yields ("Env", "").
                if (!string.IsNullOrEmpty(name))
                {
                    variables.Add(new KeyValuePair<string, string>(name, value));
                }

                // Clearing the flag makes later Metadata elements outside any SqlCmdVariables
                // block ignored.
                inVariables = false;
            }
            else if (inVariables && reader.NodeType == XmlNodeType.Element && reader.LocalName == "Metadata")
            {
                var metadataName = reader.GetAttribute("Name");
                if (metadataName == "Name")
                {
                    // GetAttribute returns null when Value is absent, which leaves name empty and
                    // drops the entry at the end tag.
                    name = reader.GetAttribute("Value");
                }
                else if (metadataName == "Value")
                {
                    value = reader.GetAttribute("Value") ?? string.Empty;
                }
            }
        }

        // Entries keep the order they appear in the file, and duplicate names are not merged.
        return variables;
    }

    /// <summary>Writes the pipeline files, existing files are kept unless Overwrite is set.</summary>
    /// <returns>Paths of the written files.</returns>
    public IReadOnlyList<string> Generate()
    {
        // Only files actually written are collected, so skipped files are not reported to the
        // caller.
        var written = new List<string>();
        foreach (var file in Render())
        {
            // A file that exists is skipped when it is marked not overwritable (publish profiles)
            // or when Overwrite is off. For example, with Overwrite on, an existing
            // azure-pipelines.yml is rewritten but an existing profile is kept; a file that does
            // not exist is written in either case.
            if (File.Exists(file.Path) && (!file.CanOverwrite || !options.Overwrite))
            {
                continue;
            }

            // Creates folders such as pipelines/templates under the output root when needed;
            // CreateDirectory does nothing if the folder exists.
            var directory = Path.GetDirectoryName(file.Path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // UTF-8 without a byte order mark, and the content keeps the LF line endings the
            // templates were normalized to.
            File.WriteAllText(file.Path, file.Content, new UTF8Encoding(false));
            written.Add(file.Path);
        }

        return written;
    }

    /// <summary>
    /// Builds every file's path and content without touching the disk; Generate decides what is
    /// written.
    /// </summary>
    public IReadOnlyList<PipelineFile> Render()
    {
        // Only safe variable names are valid Azure DevOps macro names
        var sqlCmdVariables = ReadSqlCmdVariables(options.DacpacPath)
            .Where(v => SafeVariableNameRegex().IsMatch(v.Key))
            .ToList();
        // Environments are computed once and passed to the pipeline, the guide and the profile
        // loop so stage names, variable groups and profile names agree; a duplicate stage name
        // throws here, before any file is rendered.
        var environments = GetEnvironments();

        // Combine roots each path at OutputRoot; the deploy-database template gets an empty
        // dictionary because only {{DocsUrl}} varies in it.
        var files = new List<PipelineFile>
        {
            new(
                Combine("azure-pipelines.yml"),
                RenderPipeline(environments, sqlCmdVariables)),
            new(
                Combine("pipelines/templates/deploy-database.yml"),
                Fill(LoadTemplate("deploy-database.yml"), new Dictionary<string, string>())),
            new(
                Combine("pipelines/templates/sqlpackage-steps.yml"),
                RenderSqlPackageSteps(sqlCmdVariables)),
            new(
                Combine("pipelines/setup/grant-pipeline-access.sql"),
                RenderGrantScript()),
            new(
                Combine("pipelines/PIPELINE-SETUP.md"),
                RenderSetupGuide(environments, sqlCmdVariables)),
        };

        // Publish profiles live in the project folder (never overwritten)
        foreach (var environment in environments.Where(e => e.CreateProfile))
        {
            // Only environments with no existing profile get one, and only when publish profiles
            // are enabled; the file goes into the project folder, not OutputRoot, and is
            // XML-escaped because the values land in an XML template.
            if (options.UsePublishProfiles)
            {
                files.Add(new PipelineFile(
                    Path.Combine(ProjectDirectory, environment.PublishProfile),
                    Fill(LoadTemplate("publish-profile.xml"), new Dictionary<string, string>
                    {
                        ["EnvironmentName"] = XmlEscape(environment.Name),
                        ["DatabaseName"] = XmlEscape(DacpacName),
                    }),
                    CanOverwrite: false));
            }
        }

        return files;
    }

    private static string LoadTemplate(string name)
    {
        // Resource names are the namespace, the Templates folder and the file name joined by dots;
        // a missing resource throws instead of producing an empty file.
        var resourceName = "DacFXToolLib.Pipelines.Templates." + name;
        using var stream = typeof(PipelineGenerator).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Template '{resourceName}' not found");
        using var reader = new StreamReader(stream);

        // Templates are formatted with LF line endings
        return reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private static string Fill(string template, IDictionary<string, string> values)
    {
        // DocsUrl is replaced first in every template, so callers never pass it; a placeholder
        // with no entry in values stays in the output as literal {{Key}} text.
        var result = template.Replace("{{DocsUrl}}", DocsUrl, StringComparison.Ordinal);
        foreach (var value in values)
        {
            result = result.Replace("{{" + value.Key + "}}", value.Value, StringComparison.Ordinal);
        }

        return result;
    }

    private static string Indent(int spaces, params string[] lines)
    {
        var indent = new string(' ', spaces);
        // Prefixes each non-empty line and leaves empty ones empty, so no trailing spaces appear,
        // then joins with LF and no trailing newline; Indent(2, "a", "", "b") gives "  a\n\n  b".
        // Callers append "\n" where they need one.
        return string.Join("\n", lines.Select(l => string.IsNullOrEmpty(l) ? string.Empty : indent + l));
    }

    private static string XmlEscape(string value)
    {
        // SecurityElement.Escape replaces &, <, >, " and '; the coalesce guards against a null
        // result.
        return SecurityElement.Escape(value) ?? string.Empty;
    }

    private static string YamlQuote(string value)
    {
        // YAML single-quoted scalar: quotes are doubled, so O'Brien becomes 'O''Brien'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    private static string ToStageName(string name)
    {
        // Each character outside ASCII letters, digits and underscore becomes an underscore, so
        // "QA-East 2" becomes "QA_East_2". Replacement keeps the length, so an empty result means
        // an empty name.
        var safe = UnsafeStageCharactersRegex().Replace(name, "_");
        if (safe.Length == 0)
        {
            return "env";
        }

        // A leading digit gets an underscore prefix, so "2nd" becomes "_2nd" and the name still
        // starts with a letter or underscore.
        return char.IsLetter(safe[0]) || safe[0] == '_' ? safe : "_" + safe;
    }

    /// <summary>
    /// Identifier-style names only; Render drops names such as "My Var" or "1x", so they appear in
    /// no pipeline, template or guide.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex SafeVariableNameRegex();

    /// <summary>
    /// Matches any single character that is not an ASCII letter, digit or underscore.
    /// </summary>
    [GeneratedRegex("[^A-Za-z0-9_]")]
    private static partial Regex UnsafeStageCharactersRegex();

    /// <summary>
    /// Fixed relative paths are written with forward slashes and converted to the platform
    /// separator here.
    /// </summary>
    private string Combine(string relativePath) =>
        Path.Combine(OutputRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));

    private string ProjectName => Path.GetFileNameWithoutExtension(options.ProjectFilePath);

    /// <summary>
    /// Taking the full path first gives a bare file name such as "Shop.sqlproj" the current
    /// directory as its folder.
    /// </summary>
    private string ProjectDirectory => Path.GetDirectoryName(Path.GetFullPath(options.ProjectFilePath))!;

    /// <summary>
    /// Without an explicit output root, the pipeline files go next to the project file.
    /// </summary>
    private string OutputRoot => !string.IsNullOrEmpty(options.OutputRoot)
        ? Path.GetFullPath(options.OutputRoot)
        : ProjectDirectory;

    /// <summary>
    /// Used as the .dacpac artifact file name and as the default DatabaseName; it falls back to the
    /// project file name.
    /// </summary>
    private string DacpacName => !string.IsNullOrEmpty(options.DacpacName)
        ? options.DacpacName
        : ProjectName;

    /// <summary>The build agent has no stable IP address when the target is Azure SQL</summary>
    private bool UsesTemporaryFirewallRule => options.TargetPlatform == PipelineTargetPlatform.AzureSqlDatabase
        && options.FirewallStrategy == PipelineFirewallStrategy.TemporaryRule;

    /// <summary>
    /// Both token authentication and the temporary firewall rule run az under a service connection.
    /// So SqlPassword with Azure SQL and TemporaryRule still needs one for the firewall steps.
    /// </summary>
    private bool UsesServiceConnection => options.Authentication == PipelineAuthentication.AccessToken
        || UsesTemporaryFirewallRule;

    /// <summary>
    /// Three passes: filter and validate the environments, claim existing profiles, then build the
    /// records in the configured order.
    /// </summary>
    private List<EnvironmentInfo> GetEnvironments()
    {
        // A null list, null entries and blank names are dropped; if nothing remains, two
        // environments named dev and prod are used.
        var environments = (options.Environments ?? [])
            .Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Name))
            .ToList();
        if (environments.Count == 0)
        {
            environments = [PipelineEnvironment.Create("dev"), PipelineEnvironment.Create("prod")];
        }

        // Existing publish profiles are located by suffix, so idempotent runs link the
        // variable group to the profile already in the project folder instead of creating
        // a new one named after the project.
        var profileFiles = Directory.Exists(ProjectDirectory)
            ? Directory.GetFiles(ProjectDirectory, "*" + PublishProfileSuffix)
                .Select(Path.GetFileName)
                .OfType<string>()
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];

        // Deterministic assignment order, independent of the order the environments are given
        var assignOrder = new List<(string Name, string StageName, bool PlanBeforeDeploy)>();
        // Case-insensitive because the variable group is the lowercased stage name; "Prod" and
        // "prod" collide, as do "qa-1" and "qa_1" after ToStageName, and either pair throws rather
        // than emitting duplicate stages.
        var usedStageNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var environment in environments)
        {
            // The trimmed name is used for display, YAML parameters and profile matching.
            var name = environment.Name.Trim();
            var stageName = ToStageName(name);
            if (!usedStageNames.Add(stageName))
            {
                throw new InvalidOperationException($"Environment '{name}' maps to the duplicate stage name '{stageName}'. Rename it before generating the pipeline.");
            }

            assignOrder.Add((name, stageName, environment.PlanBeforeDeploy));
        }

        // Holds profiles not yet claimed; removing a match stops two environments from linking to
        // the same file.
        var awaitingProfiles = new HashSet<string>(profileFiles, StringComparer.OrdinalIgnoreCase);
        var profiles = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Longest names claim first. With environments "test" and "int-test" and a file
        // App.int-test.publish.xml, "int-test" takes it by exact match before "test" could take it
        // through the "-test" suffix rule.
        foreach (var (name, stageName, _) in assignOrder.OrderByDescending(e => e.Name.Length).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            var match = FindExistingProfile(awaitingProfiles, name);
            if (match is not null)
            {
                awaitingProfiles.Remove(match);
            }

            // Null is recorded when nothing matches; stage names are unique by now, so no entry is
            // overwritten.
            profiles[stageName] = match;
        }

        // Records follow the configured order, because the deployment stages chain in this order.
        var result = new List<EnvironmentInfo>();
        foreach (var (name, stageName, planBeforeDeploy) in assignOrder)
        {
            var existing = profiles[stageName];
            // For stage "QA_East" in project Shop, this gives group "sql-qa_east" and, without an
            // existing file, profile "Shop.QA_East.publish.xml"; CreateProfile is true only when
            // no existing file was claimed.
            result.Add(new EnvironmentInfo(
                Name: name,
                StageName: stageName,
                VariableGroup: "sql-" + stageName.ToLowerInvariant(),
                PublishProfile: existing ?? ProjectName + "." + stageName + PublishProfileSuffix,
                CreateProfile: existing is null,
                PlanBeforeDeploy: planBeforeDeploy));
        }

        return result;
    }

    /// <summary>
    /// Three tiers, tried in order: "&lt;Project&gt;.&lt;env&gt;", then "&lt;env&gt;", then any
    /// name ending in ".&lt;env&gt;", "_&lt;env&gt;" or "-&lt;env&gt;". For project Shop and env
    /// prod, Shop.prod.publish.xml beats prod.publish.xml, which beats Azure-prod.publish.xml.
    /// </summary>
    private string? FindExistingProfile(IEnumerable<string> profileFileNames, string environmentName)
    {
        var projectProfileName = ProjectName + "." + environmentName;
        // The HashSet passed in has no defined order, so sorting here makes the first match within
        // a tier the alphabetically first one.
        var candidates = profileFileNames.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        return candidates.FirstOrDefault(p => GetProfileName(p).Equals(projectProfileName, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault(p => GetProfileName(p).Equals(environmentName, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault(p =>
            {
                var name = GetProfileName(p);
                return name.EndsWith("." + environmentName, StringComparison.OrdinalIgnoreCase)
                       || name.EndsWith("_" + environmentName, StringComparison.OrdinalIgnoreCase)
                       || name.EndsWith("-" + environmentName, StringComparison.OrdinalIgnoreCase);
            });
    }

    private static string GetProfileName(string profileFileName)
    {
        // Cuts the suffix's length off the end, so "Shop.prod.publish.xml" becomes "Shop.prod";
        // inputs come from the suffix-filtered file search.
        return profileFileName[..^PublishProfileSuffix.Length];
    }

    private static string ShellQuote(string value)
    {
        // POSIX shell quoting: each quote closes the string, adds a double-quoted quote and
        // reopens it, so it's becomes 'it'"'"'s'.
        return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// A Microsoft-hosted pool picks the Windows or Ubuntu image from the flag; any other pool is
    /// referenced by name, quoted, with a placeholder when no name is set.
    /// </summary>
    private string[] PoolLines(bool windows) => options.AgentPool switch
    {
        PipelineAgentPool.Microsoft => ["vmImage: " + (windows ? "windows-latest" : "ubuntu-latest")],
        _ => ["name: " + YamlQuote(string.IsNullOrWhiteSpace(options.AgentPoolName) ? "<agent-pool-name>" : options.AgentPoolName.Trim())],
    };

    private string RenderPipeline(List<EnvironmentInfo> environments, List<KeyValuePair<string, string>> sqlCmdVariables)
    {
        // The project path is made relative to OutputRoot and given forward slashes for YAML; a
        // project at the output root has no folder and gets ".".
        var projectPath = Path.GetRelativePath(OutputRoot, Path.GetFullPath(options.ProjectFilePath)).Replace('\\', '/');
        var projectFolder = Path.GetDirectoryName(projectPath)?.Replace('\\', '/');
        if (string.IsNullOrEmpty(projectFolder))
        {
            projectFolder = ".";
        }

        // A path filter is added only when the project is in a subfolder; at the root, any change
        // in the repository triggers the pipeline.
        var triggerPaths = projectFolder == "."
            ? string.Empty
            : Indent(2,
                  "paths:",
                  "  include:",
                  "    - " + YamlQuote(projectFolder),
                  "    - azure-pipelines.yml",
                  "    - pipelines") + "\n";

        // The build runs on Windows only for Classic projects, which need Visual Studio;
        // deployments run on Windows only for ManagedIdentity, which uses Windows authentication.
        var buildPool = Indent(10, PoolLines(options.ProjectStyle == PipelineProjectStyle.Classic));
        var deployPool = PoolLines(options.Authentication == PipelineAuthentication.ManagedIdentity);

        var deployments = new StringBuilder();
        // Each deployment depends on the one before it. With validation on and environments dev
        // and prod, dev depends on Validate and prod on Deploy_dev.
        var previousStage = options.IncludeContainerValidation ? "Validate" : "Build";
        foreach (var environment in environments)
        {
            deployments.AppendLine();
            // The stage name goes in unquoted because ToStageName leaves only identifier
            // characters; publishProfile and serviceConnection become empty strings when their
            // features are off.
            deployments.AppendLine(Indent(2,
                "# " + environment.Name + ": " + (environment.PlanBeforeDeploy
                    ? "plan (script + deploy report) -> approval on the Environment -> deploy"
                    : "deploys directly, no plan stage"),
                "- template: pipelines/templates/deploy-database.yml",
                "  parameters:",
                "    environment: " + YamlQuote(environment.Name),
                "    stageName: " + environment.StageName,
                "    dependsOn:",
                "      - " + previousStage,
                "    variableGroup: " + YamlQuote(environment.VariableGroup),
                "    publishProfile: " + YamlQuote(options.UsePublishProfiles ? environment.PublishProfile : string.Empty),
                "    planBeforeDeploy: " + (environment.PlanBeforeDeploy ? "true" : "false"),
                "    serviceConnection: " + YamlQuote(UsesServiceConnection ? (options.ServiceConnectionName ?? string.Empty) : string.Empty),
                "    dacpacName: " + YamlQuote(DacpacName),
                "    pool:"));
            // The pool lines go two levels deeper than the "pool:" key above them.
            deployments.AppendLine(Indent(8, deployPool));
            // Becomes the dependency of the next environment's stage.
            previousStage = "Deploy_" + environment.StageName;
        }

        // ProjectPath and ProjectFolder get their single quotes doubled but no surrounding quotes.
        // Stage text built with AppendLine uses Environment.NewLine, so it is trimmed and
        // converted to LF to match the templates.
        return Fill(LoadTemplate("azure-pipelines.yml"), new Dictionary<string, string>
        {
            ["ProjectName"] = ProjectName,
            ["OptionsFile"] = "pipeline-options.json",
            ["DefaultBranch"] = YamlQuote(string.IsNullOrWhiteSpace(options.DefaultBranch) ? "main" : options.DefaultBranch.Trim()),
            ["TriggerPaths"] = triggerPaths,
            ["ProjectPath"] = projectPath.Replace("'", "''", StringComparison.Ordinal),
            ["ProjectFolder"] = projectFolder.Replace("'", "''", StringComparison.Ordinal),
            ["CodeAnalysisComment"] = options.IncludeCodeAnalysis ? " (with code analysis)" : string.Empty,
            ["ValidateComment"] = options.IncludeContainerValidation
                ? "#   Validate - deploy twice to a throwaway SQL Server container to test the\n" +
                  "#              .dacpac and that post-deployment scripts can run repeatedly\n"
                : string.Empty,
            ["BuildPool"] = buildPool,
            ["BuildSteps"] = RenderBuildSteps(),
            ["ValidateStage"] = options.IncludeContainerValidation ? RenderValidateStage(sqlCmdVariables) : string.Empty,
            ["PublishProfilePattern"] = options.UsePublishProfiles ? "**/*" + PublishProfileSuffix : string.Empty,
            ["EnvironmentStages"] = deployments.ToString().TrimEnd('\r', '\n').Replace("\r\n", "\n", StringComparison.Ordinal),
        });
    }

    /// <summary>
    /// Classic projects build with MSBuild through VSBuild, and SDK-style projects with dotnet
    /// build. The bool renders as True or False. When code analysis is off, its comment line is
    /// empty and the "\n\n" replacement removes the blank line.
    /// </summary>
    private string RenderBuildSteps()
    {
        var codeAnalysis = options.IncludeCodeAnalysis;

        return options.ProjectStyle == PipelineProjectStyle.Classic
            ? Indent(10,
                  "# Classic .sqlproj: requires a Windows agent with Visual Studio (SSDT) and MSBuild",
                  codeAnalysis ? "# Code analysis runs as part of the build, manage the rules with 'Manage Code Analysis Rules...'" : string.Empty,
                  "- task: VSBuild@1",
                  "  displayName: Build " + ProjectName,
                  "  inputs:",
                  "    solution: '$(projectFile)'",
                  "    configuration: '$(buildConfiguration)'",
                  $"    msbuildArgs: '/p:RunSqlCodeAnalysis={codeAnalysis}'")
                  .Replace("\n\n", "\n", StringComparison.Ordinal)
            : Indent(10,
                  "# SDK-style project: builds with the .NET SDK on Linux, macOS or Windows agents",
                  "# The .NET SDK on the agent is used - add a UseDotNet@2 task or global.json to pin a version",
                  codeAnalysis ? "# Code analysis runs as part of the build, manage the rules with 'Manage Code Analysis Rules...'" : string.Empty,
                  "- script: dotnet build \"$(projectFile)\" --configuration $(buildConfiguration) -p:RunSqlCodeAnalysis=" + codeAnalysis,
                  "  displayName: Build " + ProjectName)
                  .Replace("\n\n", "\n", StringComparison.Ordinal);
    }

    private string RenderValidateStage(List<KeyValuePair<string, string>> sqlCmdVariables)
    {
        // Only SQLCMD variables without a default get the value "validation", so the container
        // publish has a value for each; variables with defaults keep them. Env="" and
        // Region="west" add only " \"/Variables:Env=validation\"".
        var sqlCmdVariableArgs = string.Concat(sqlCmdVariables
            .Where(v => string.IsNullOrEmpty(v.Value))
            .Select(v => " \"/Variables:" + v.Key + "=validation\""));

        // The leading empty line separates this stage from the build stage. The job uses a hosted
        // Ubuntu image whatever the configured pool, because it runs a Docker container. The sa
        // password is random per run, masked as a secret and passed through env. Readiness is
        // polled up to 60 times, 2 seconds apart. DacpacName has its quotes doubled for the
        // PowerShell single-quoted path.
        string[] lines =
        [
            string.Empty,
            "# Deploy to a throwaway SQL Server container before touching real environments.",
            "# Deploying twice proves that post-deployment scripts can run repeatedly.",
            "# Guide: " + DocsUrl + "#validate-in-a-throwaway-sql-server-container",
            "- stage: Validate",
            "  displayName: Validate in SQL Server container",
            "  dependsOn: Build",
            "  jobs:",
            "    - job: Validate",
            "      pool:",
            "        vmImage: ubuntu-latest",
            "      steps:",
            "        - checkout: none",
            "        - download: current",
            "          artifact: dacpac",
            string.Empty,
            "        - pwsh: |",
            "            $toolPath = Join-Path $env:AGENT_TEMPDIRECTORY 'sqlpackage'",
            "            dotnet tool install microsoft.sqlpackage --tool-path $toolPath",
            "            if ($LASTEXITCODE -ne 0) { throw 'Unable to install SqlPackage' }",
            "            Write-Host \"##vso[task.prependpath]$toolPath\"",
            "            dotnet tool list --tool-path $toolPath",
            "          displayName: Install latest SqlPackage",
            string.Empty,
            "        - bash: |",
            "            set -e",
            "            # Random password for this run only",
            "            pw=\"V$(openssl rand -hex 16)!a\"",
            "            echo \"##vso[task.setvariable variable=ValidationSaPassword;issecret=true]$pw\"",
            "            docker run -d --name sqlvalidation -e ACCEPT_EULA=Y -e \"MSSQL_SA_PASSWORD=$pw\" -p 1433:1433 mcr.microsoft.com/mssql/server:2025-latest",
            "            for i in $(seq 1 60); do",
            "              if docker exec sqlvalidation /opt/mssql-tools18/bin/sqlcmd -C -S localhost -U sa -P \"$pw\" -Q \"SELECT 1\" > /dev/null 2>&1; then exit 0; fi",
            "              sleep 2",
            "            done",
            "            echo \"SQL Server container did not start\"",
            "            exit 1",
            "          displayName: Start SQL Server container",
            string.Empty,
            "        - pwsh: |",
            "            $dacpac = Join-Path $env:PIPELINE_WORKSPACE 'dacpac/" + DacpacName.Replace("'", "''", StringComparison.Ordinal) + ".dacpac'",
            "            foreach ($attempt in 1..2) {",
            "              Write-Host \"Deployment $attempt of 2\"",
            "              sqlpackage /Action:Publish \"/SourceFile:$dacpac\" /TargetServerName:localhost /TargetDatabaseName:Validation /TargetUser:sa \"/TargetPassword:$env:SA_PASSWORD\" /TargetTrustServerCertificate:True /p:AllowIncompatiblePlatform=True" + sqlCmdVariableArgs,
            "              if ($LASTEXITCODE -ne 0) { throw \"Validation deployment $attempt failed\" }",
            "            }",
            "          displayName: Deploy twice to the container",
            "          env:",
            "            SA_PASSWORD: $(ValidationSaPassword)",
        ];

        // The two-space indent places the whole stage one level in, matching the other stage
        // blocks.
        return Indent(2, lines);
    }

    /// <summary>
    /// Three lists feed the template: requiredVariables for the header comment, envMappings for the
    /// step's env block, and authArguments as PowerShell lines that append to a $arguments array.
    /// </summary>
    private string RenderSqlPackageSteps(List<KeyValuePair<string, string>> sqlCmdVariables)
    {
        var requiredVariables = new List<string>();
        var envMappings = new List<string>();
        var authArguments = new List<string>();

        if (UsesTemporaryFirewallRule)
        {
            requiredVariables.Add("SqlResourceGroupName - resource group of the logical server (firewall rule)");
        }

        // Token auth fetches a token with az and masks it with setsecret before it is used.
        // SqlPassword passes credentials through env mappings, so they never appear in the script
        // text. ManagedIdentity adds only a comment, and any other value adds nothing.
        switch (options.Authentication)
        {
            case PipelineAuthentication.AccessToken:
                authArguments.Add("# Passwordless: a Microsoft Entra token for the service connection identity");
                authArguments.Add("# Guide: " + DocsUrl + "#passwordless-access-to-azure-sql");
                authArguments.Add("$token = az account get-access-token --resource https://database.windows.net/ --query accessToken --output tsv");
                authArguments.Add("if ($LASTEXITCODE -ne 0 -or -not $token) { throw 'Unable to get an access token for Azure SQL' }");
                authArguments.Add("Write-Host \"##vso[task.setsecret]$token\"");
                authArguments.Add("$arguments += \"/AccessToken:$token\"");
                break;
            case PipelineAuthentication.SqlPassword:
                requiredVariables.Add("SqlUserName     - SQL authentication user");
                requiredVariables.Add("SqlPassword     - SQL authentication password (mark as secret!)");
                envMappings.Add("SQL_USER: $(SqlUserName)");
                envMappings.Add("SQL_PASSWORD: $(SqlPassword)");
                authArguments.Add("# SQL authentication - consider passwordless access with workload identity federation");
                authArguments.Add("$arguments += \"/TargetUser:$env:SQL_USER\"");
                authArguments.Add("$arguments += \"/TargetPassword:$env:SQL_PASSWORD\"");
                break;
            case PipelineAuthentication.ManagedIdentity:
                authArguments.Add("# Windows authentication: the agent service account must have access to the database");
                break;
        }

        // The certificate trust argument is added for on-premises targets whatever the
        // authentication.
        if (options.TargetPlatform == PipelineTargetPlatform.SqlServerOnPrem)
        {
            authArguments.Add("# Remove when the SQL Server uses a certificate trusted by the agent");
            authArguments.Add("$arguments += '/TargetTrustServerCertificate:True'");
        }

        var sqlCmdArguments = new List<string>();
        if (sqlCmdVariables.Count > 0)
        {
            sqlCmdArguments.Add("# SQLCMD variables - values come from the environment variable group");
        }

        // For a variable Env, this adds "SQLCMD_Env: $(Env)" to env and $arguments +=
        // "/Variables:Env=${env:SQLCMD_Env}"; the doubled braces in the C# string produce the
        // single PowerShell braces.
        foreach (var v in sqlCmdVariables)
        {
            requiredVariables.Add(v.Key + " - SQLCMD variable");

            // Only real environment variables can be referenced from a PowerShell script,
            // variable group macros are passed to the script as environment variables.
            envMappings.Add($"SQLCMD_{v.Key}: $({v.Key})");
            sqlCmdArguments.Add($"$arguments += \"/Variables:{v.Key}=${{env:SQLCMD_{v.Key}}}\"");
        }

        // Calls to az must run with the service connection identity
        var runStepHeader = options.Authentication == PipelineAuthentication.AccessToken
            ? Indent(2,
                "- task: AzureCLI@2",
                "  inputs:",
                "    azureSubscription: ${{ parameters.serviceConnection }}",
                "    scriptType: pscore",
                "    scriptLocation: inlineScript",
                "    inlineScript: |")
            : Indent(2, "- pwsh: |");

        // Each block gets a trailing "\n" only when it has content, so absent sections leave no
        // blank lines; the 8- and 6-space depths put script lines inside the script body and
        // mappings under env.
        return Fill(LoadTemplate("sqlpackage-steps.yml"), new Dictionary<string, string>
        {
            ["RequiredVariablesComment"] = string.Concat(requiredVariables.Select(v => "#   " + v + "\n")),
            ["FirewallOpen"] = RenderFirewallOpen(),
            ["FirewallClose"] = RenderFirewallClose(),
            ["RunStepHeader"] = runStepHeader,
            ["AuthArguments"] = authArguments.Count > 0 ? Indent(8, authArguments.ToArray()) + "\n" : string.Empty,
            ["SqlCmdArguments"] = sqlCmdArguments.Count > 0 ? Indent(8, sqlCmdArguments.ToArray()) + "\n" : string.Empty,
            ["EnvMappings"] = envMappings.Count > 0 ? Indent(6, envMappings.ToArray()) + "\n" : string.Empty,
        });
    }

    /// <summary>
    /// With the temporary rule, an az step adds a firewall rule for the agent's public IP, named
    /// from the build and job IDs. The server's short name is the first label of SqlServerName.
    /// PrivateNetwork emits comments only, and other strategies emit nothing.
    /// </summary>
    private string RenderFirewallOpen()
    {
        if (UsesTemporaryFirewallRule)
        {
            string[] lines =
            [
                "# Microsoft-hosted agents get a new IP address on every run: open a temporary",
                "# firewall rule for this agent only, and ALWAYS remove it again (last step).",
                "# Requires public network access on the server and permission for the service",
                "# connection identity to change firewall rules (for example SQL Server Contributor).",
                "# Guide: " + DocsUrl + "#firewall-issues-on-microsoft-hosted-agents",
                "- task: AzureCLI@2",
                "  displayName: Open temporary firewall rule for the agent IP",
                "  inputs:",
                "    azureSubscription: ${{ parameters.serviceConnection }}",
                "    scriptType: pscore",
                "    scriptLocation: inlineScript",
                "    inlineScript: |",
                "      $ErrorActionPreference = 'Stop'",
                "      $ip = Invoke-RestMethod -Uri 'https://api.ipify.org'",
                "      $server = $env:SQL_SERVER.Split('.')[0]",
                "      $rule = \"azdo-$env:BUILD_BUILDID-$env:SYSTEM_JOBID\"",
                "      Write-Host \"Adding firewall rule $rule for $ip on server $server\"",
                "      az sql server firewall-rule create --resource-group $env:SQL_RESOURCE_GROUP --server $server --name $rule --start-ip-address $ip --end-ip-address $ip --output none",
                "      if ($LASTEXITCODE -ne 0) { throw 'Unable to create the firewall rule' }",
                "  env:",
                "    SQL_SERVER: $(SqlServerName)",
                "    SQL_RESOURCE_GROUP: $(SqlResourceGroupName)",
            ];

            // Leading and trailing newlines frame the block so it sits on its own lines inside the
            // template.
            return "\n" + Indent(2, lines) + "\n";
        }

        if (options.FirewallStrategy == PipelineFirewallStrategy.PrivateNetwork)
        {
            string[] lines =
            [
                "# Private network: the agent (Managed DevOps Pool or self-hosted agent in a VNet)",
                "# reaches the database through a private endpoint, no firewall rule is needed.",
                "# Guide: " + DocsUrl + "#firewall-issues-on-microsoft-hosted-agents",
            ];

            return "\n" + Indent(2, lines) + "\n";
        }

        return string.Empty;
    }

    /// <summary>
    /// The rule name is built with the same formula as in RenderFirewallOpen, so the delete targets
    /// exactly the rule this job created; always() makes it run after a failure too.
    /// </summary>
    private string RenderFirewallClose()
    {
        if (!UsesTemporaryFirewallRule)
        {
            return string.Empty;
        }

        string[] lines =
        [
            "# Runs even when the deployment fails or is cancelled",
            "- task: AzureCLI@2",
            "  displayName: Remove temporary firewall rule",
            "  condition: always()",
            "  inputs:",
            "    azureSubscription: ${{ parameters.serviceConnection }}",
            "    scriptType: pscore",
            "    scriptLocation: inlineScript",
            "    inlineScript: |",
            "      $server = $env:SQL_SERVER.Split('.')[0]",
            "      $rule = \"azdo-$env:BUILD_BUILDID-$env:SYSTEM_JOBID\"",
            "      az sql server firewall-rule delete --resource-group $env:SQL_RESOURCE_GROUP --server $server --name $rule --output none",
            "  env:",
            "    SQL_SERVER: $(SqlServerName)",
            "    SQL_RESOURCE_GROUP: $(SqlResourceGroupName)",
        ];

        return "\n" + Indent(2, lines) + "\n";
    }

    private string RenderGrantScript()
    {
        // The identity depends on the authentication: the deployment identity's display name or a
        // placeholder for tokens, an agent account placeholder for Windows authentication, and a
        // fixed SQL user name otherwise.
        string identity;
        switch (options.Authentication)
        {
            case PipelineAuthentication.AccessToken:
                identity = string.IsNullOrWhiteSpace(options.DeploymentIdentityName)
                    ? "<deployment-identity-name>"
                    : options.DeploymentIdentityName.Trim();
                break;
            case PipelineAuthentication.ManagedIdentity:
                identity = "<DOMAIN\\agent-service-account>";
                break;
            default:
                identity = "pipeline_deployer";
                break;
        }

        // Inside a bracket-delimited T-SQL identifier, "]" is doubled, so "app]x" becomes
        // "app]]x"; SQL comments use the raw identity, and statements use this escaped form.
        var escaped = identity.Replace("]", "]]", StringComparison.Ordinal);

        string connectAs;
        string createUser;
        // Tokens create the user from Microsoft Entra, with a commented SID alternative. Windows
        // authentication creates a login in master and then a user. Password authentication
        // creates a login and user on-premises, or a contained user on other platforms.
        switch (options.Authentication)
        {
            case PipelineAuthentication.AccessToken:
                connectAs = "-- Connect as a Microsoft Entra admin of the server.\n" +
                    $"-- '{identity}' is the display name of the app registration or managed identity\n" +
                    $"-- used by the Azure DevOps service connection '{options.ServiceConnectionName}'.";
                createUser = $"CREATE USER [{escaped}] FROM EXTERNAL PROVIDER;\nGO\n\n" +
                             "-- Alternative for Azure SQL Database and SQL database in Microsoft Fabric:\n" +
                             "-- use this when the admin cannot query Microsoft Entra ID (for example when the\n" +
                             "-- identity lacks Microsoft Graph permission), which makes FROM EXTERNAL PROVIDER fail.\n" +
                             $"-- Supply the application (client) ID of '{identity}' as a binary(16) SID. Get it with:\n" +
                             "--   SELECT CONVERT(varbinary(16), CAST('<application-client-id>' AS uniqueidentifier));\n" +
                             "-- TYPE = E for a user, service principal or managed identity; TYPE = X for a group.\n" +
                             $"-- CREATE USER [{escaped}] WITH SID = 0x..., TYPE = E;\n-- GO";
                break;
            case PipelineAuthentication.ManagedIdentity:
                connectAs = "-- Connect as a sysadmin. Replace the account with the agent service account.";
                createUser = $"USE [master];\nGO\nCREATE LOGIN [{escaped}] FROM WINDOWS;\nGO\n" +
                             $"USE [<target-database-name>];\nGO\nCREATE USER [{escaped}] FOR LOGIN [{escaped}];\nGO";
                break;
            default:
                connectAs = "-- Connect as an admin. Store the password as the secret variable 'SqlPassword'\n-- in the variable group - never in source control.";
                createUser = options.TargetPlatform == PipelineTargetPlatform.SqlServerOnPrem
                    ? $"USE [master];\nGO\nCREATE LOGIN [{escaped}] WITH PASSWORD = '<strong-password>';\nGO\n" +
                      $"USE [<target-database-name>];\nGO\nCREATE USER [{escaped}] FOR LOGIN [{escaped}];\nGO"
                    : "-- Contained database user\n" +
                      "CREATE USER [" + escaped + "] WITH PASSWORD = '<strong-password>';\nGO";
                break;
        }

        // UserName receives the escaped form because the template can place it inside brackets.
        return Fill(LoadTemplate("grant-pipeline-access.sql"), new Dictionary<string, string>
        {
            ["ProjectName"] = ProjectName,
            ["ConnectAs"] = connectAs,
            ["CreateUser"] = createUser,
            ["UserName"] = escaped,
        });
    }

    private string RenderSetupGuide(List<EnvironmentInfo> environments, List<KeyValuePair<string, string>> sqlCmdVariables)
    {
        // Only profiles this run creates are listed, and only when publish profiles are enabled;
        // environmentRows covers every environment.
        var profileRows = string.Concat(environments
            .Where(e => options.UsePublishProfiles && e.CreateProfile)
            .Select(e => $"| `{e.PublishProfile}` | Publish profile for {e.Name} (in the project folder) |\n"));

        var environmentRows = string.Concat(environments.Select(e =>
            $"| {e.Name} | `{e.VariableGroup}` | {(options.UsePublishProfiles ? "`" + e.PublishProfile + "`" : "-")} | {(e.PlanBeforeDeploy ? "Yes" : "No")} |\n"));

        // Server and database are needed by every configuration; the firewall, password and SQLCMD
        // entries are appended below as they apply.
        var requiredValues = new List<string>
        {
            "`SqlServerName` - for example `myserver.database.windows.net`",
            "`DatabaseName` - the target user database",
        };

        if (UsesTemporaryFirewallRule)
        {
            requiredValues.Add("`SqlResourceGroupName` - resource group of the logical server");
        }

        if (options.Authentication == PipelineAuthentication.SqlPassword)
        {
            requiredValues.Add("`SqlUserName` - SQL authentication user");
            requiredValues.Add("`SqlPassword` - SQL authentication password, **mark it as secret** (or link the group to Azure Key Vault)");
        }

        foreach (var v in sqlCmdVariables)
        {
            requiredValues.Add("`" + v.Key + "` - SQLCMD variable");
        }

        var authenticationSteps = new List<string>();
        // The commands run in order: set CLI defaults, grant firewall permissions when needed,
        // create one variable group per environment, then create the pipeline.
        var azCommands = new List<string>
        {
            "az devops configure --defaults " + ShellQuote("organization=https://dev.azure.com/<organization>") + " " + ShellQuote("project=<project>"),
        };

        if (UsesServiceConnection)
        {
            authenticationSteps.Add("- [ ] **Create the Azure Resource Manager service connection** `" + options.ServiceConnectionName + "` (Project settings > Service connections > New > Azure Resource Manager) using **workload identity federation** - there is no secret to rotate.");
        }

        if (options.Authentication == PipelineAuthentication.AccessToken)
        {
            authenticationSteps.Add("- [ ] **Make sure the logical server has a Microsoft Entra admin**, then run `pipelines/setup/grant-pipeline-access.sql` once in each target database to create a database user for the service connection identity. This is the step most people miss.");
        }
        else
        {
            authenticationSteps.Add("- [ ] **Run `pipelines/setup/grant-pipeline-access.sql`** once in each target database to give the deployment account minimal permissions.");
        }

        var firewallSteps = new List<string>();
        if (UsesTemporaryFirewallRule)
        {
            firewallSteps.Add("- [ ] **Allow the service connection identity to manage firewall rules**, for example the *SQL Server Contributor* role on the logical server. Public network access must be enabled on the server. Do not use *Allow Azure services and resources to access this server*.");
            azCommands.Add(string.Empty);
            azCommands.Add("# Allow the service connection identity to add and remove firewall rules");
            azCommands.Add($"az role assignment create --assignee {ShellQuote("<service-connection-app-id>")} --role {ShellQuote("SQL Server Contributor")} --scope {ShellQuote("/subscriptions/<subscription-id>/resourceGroups/<resource-group>/providers/Microsoft.Sql/servers/<server>")}");
        }
        else if (options.FirewallStrategy == PipelineFirewallStrategy.PrivateNetwork)
        {
            firewallSteps.Add("- [ ] **Make sure the agent pool `" + options.AgentPoolName + "` can reach the private endpoint** of the database server, and disable public network access on the server.");
        }

        azCommands.Add(string.Empty);
        azCommands.Add("# One variable group per environment");
        foreach (var environment in environments)
        {
            // Each group gets server and database placeholders, with DatabaseName defaulting to
            // DacpacName; the password is created separately below as a secret rather than in the
            // plain variable list.
            var values = new List<KeyValuePair<string, string>>
            {
                new("SqlServerName", "<server>.database.windows.net"),
                new("DatabaseName", DacpacName),
            };

            if (UsesTemporaryFirewallRule)
            {
                values.Add(new KeyValuePair<string, string>("SqlResourceGroupName", "<resource-group>"));
            }

            if (options.Authentication == PipelineAuthentication.SqlPassword)
            {
                values.Add(new KeyValuePair<string, string>("SqlUserName", "pipeline_deployer"));
            }

            values.AddRange(sqlCmdVariables.Select(v => new KeyValuePair<string, string>(v.Key, "<value>")));

            // Each key=value pair is shell-quoted as one argument, for example
            // 'DatabaseName=Shop'.
            var variables = string.Join(" ", values.Select(v => ShellQuote(v.Key + "=" + v.Value)));
            azCommands.Add("az pipelines variable-group create --name " + ShellQuote(environment.VariableGroup) + " --variables " + variables);

            if (options.Authentication == PipelineAuthentication.SqlPassword)
            {
                azCommands.Add($"az pipelines variable-group variable create --group-id {ShellQuote("<" + environment.VariableGroup + "-id>")} --name {ShellQuote("SqlPassword")} --secret true");
            }
        }

        azCommands.Add(string.Empty);
        azCommands.Add("# Create the pipeline from the YAML file");
        // The branch uses the same default, main, as the pipeline's DefaultBranch placeholder, so
        // both files name the same branch.
        azCommands.Add($"az pipelines create --name {ShellQuote(ProjectName + " database")} --yml-path {ShellQuote("azure-pipelines.yml")} --repository {ShellQuote("<repository>")} --repository-type tfsgit --branch {ShellQuote(string.IsNullOrWhiteSpace(options.DefaultBranch) ? "main" : options.DefaultBranch.Trim())} --skip-first-run true");

        return Fill(LoadTemplate("PIPELINE-SETUP.md"), new Dictionary<string, string>
        {
            ["ProjectName"] = ProjectName,
            ["ValidateRow"] = options.IncludeContainerValidation ? "container validation, " : string.Empty,
            ["ProfileRows"] = profileRows,
            ["EnvironmentRows"] = environmentRows,
            ["EnvironmentList"] = string.Join(", ", environments.Select(e => "`" + e.Name + "`"))
                + " (they are also created automatically on the first run, if you have permission)",
            ["AuthenticationSteps"] = string.Join("\n", authenticationSteps),
            ["VariableList"] = string.Join("\n", requiredValues.Select(v => "  - " + v)),
            ["FirewallSteps"] = string.Join("\n", firewallSteps),
            ["ServiceConnectionAuthorize"] = UsesServiceConnection ? " and the service connection" : string.Empty,
            ["AzCommands"] = string.Join("\n", azCommands),
        });
    }

    /// <summary>
    /// Per-environment values computed once in GetEnvironments and shared by the pipeline stages,
    /// the profile files and the guide; CreateProfile is true when no existing profile file was
    /// claimed.
    /// </summary>
    private sealed record EnvironmentInfo(
        string Name,
        string StageName,
        string VariableGroup,
        string PublishProfile,
        bool CreateProfile,
        bool PlanBeforeDeploy);
}
