/*
 * Runs PipelineGenerator on options built around a placeholder Db.sqlproj and checks the output by
 * substring and regex. Each test gets its own temp root, which Dispose deletes. Options points
 * OutputRoot at that root, so every generated path can be made relative to it. Render returns
 * contents keyed by relative path, and Generate returns the full paths it wrote.
 */
using System.Text.RegularExpressions;
using DacFXToolLib.Pipelines;

namespace DacFXToolLib.Tests;

public sealed class PipelineGeneratorTests : IDisposable
{
    private const string Pipeline = "azure-pipelines.yml";
    private const string Steps = "pipelines/templates/sqlpackage-steps.yml";
    private const string Grant = "pipelines/setup/grant-pipeline-access.sql";
    private const string Guide = "pipelines/PIPELINE-SETUP.md";

    /// <summary>
    /// xUnit creates the class once per test, so each test starts with an empty directory.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("pipeline").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string ProjectFolder => Path.Combine(root, "Db");

    /// <summary>
    /// The project lives at root/Db/Db.sqlproj, so the project name is Db. Calling this with no
    /// names passes an empty environment list.
    /// </summary>
    private PipelineOptions Options(params string[] environments)
    {
        var project = Path.Combine(Directory.CreateDirectory(ProjectFolder).FullName, "Db.sqlproj");
        File.WriteAllText(project, "<Project />");
        return new PipelineOptions
        {
            ProjectFilePath = project,
            OutputRoot = root,
            ServiceConnectionName = "conn",
            UsePublishProfiles = true,
            Environments = environments.Select(PipelineEnvironment.Create).ToList(),
        };
    }

    // The rendered files by their path under the output root
    private Dictionary<string, string> Render(PipelineOptions options) =>
        new PipelineGenerator(options).Render().ToDictionary(f => Path.GetRelativePath(root, f.Path).Replace('\\', '/'), f => f.Content);

    [Fact]
    public void GenerateWritesEachFileOnceAndNeverReplacesAProfile()
    {
        var options = Options("dev", "prod");
        // Generate is expected to return paths in this order, one profile per environment last, so
        // paths[5] is dev's profile.
        string[] files = [Pipeline, "pipelines/templates/deploy-database.yml", Steps, Grant, Guide, "Db/Db.dev.publish.xml", "Db/Db.prod.publish.xml"];
        var paths = files.Select(f => Path.GetFullPath(Path.Combine(root, f))).ToList();

        Assert.Equal(paths, new PipelineGenerator(options).Generate());
        Assert.All(paths, p => Assert.DoesNotMatch(@"\{\{\w+\}\}", File.ReadAllText(p)));
        Assert.Contains("<TargetDatabaseName>Db</TargetDatabaseName>", File.ReadAllText(paths[5]));
        // Without Overwrite, a second run finds every file present, writes nothing and returns an
        // empty list.
        Assert.Empty(new PipelineGenerator(options).Generate());

        // "Db.dev", the longer name, takes Db.dev.publish.xml, so dev renders that file again
        File.WriteAllText(paths[5], "kept");
        options.Environments!.Add(PipelineEnvironment.Create("Db.dev"));
        options.Overwrite = true;
        // With Overwrite the five shared files are written again, but no profile is: both exist on
        // disk, and the one holding "kept" stays unchanged.
        Assert.Equal(paths[..5], new PipelineGenerator(options).Generate());
        Assert.Equal("kept", File.ReadAllText(paths[5]));
    }

    [Fact]
    public void EnvironmentsDeployInOrderAfterBuildOrValidate()
    {
        var options = Options("pre-prod 2", "2024");
        options.IncludeContainerValidation = true;
        var files = Render(options);
        // Stage names here become "pre-prod 2" to pre_prod_2 and "2024" to _2024. Validate depends
        // on Build, the first environment on Validate, and each later one on the previous Deploy_
        // stage. Environments match on stageName, which the template prefixes with Deploy_.
        Assert.Equal(["Validate<Build", "pre_prod_2<Validate", "_2024<Deploy_pre_prod_2"], Chain(files[Pipeline]));
        Assert.Contains("- stage: Deploy_${{ parameters.stageName }}", files["pipelines/templates/deploy-database.yml"]);

        options.IncludeContainerValidation = false;
        // A whitespace-only name leaves no environment, so the default dev and prod appear.
        // Without validation, the first deployment depends on Build.
        options.Environments = [PipelineEnvironment.Create(" ")];
        Assert.Equal(["dev<Build", "prod<Deploy_dev"], Chain(Render(options)[Pipeline]));

        // Both names map to qa_1, and that collision must fail with InvalidOperationException.
        options.Environments = [PipelineEnvironment.Create("qa-1"), PipelineEnvironment.Create("qa 1")];
        Assert.Throws<InvalidOperationException>(() => Render(options));
    }

    /// <summary>
    /// Yields "stage&lt;dependency" from a "- stage:" line or a "stageName:" parameter, then an
    /// optional displayName line, then dependsOn inline or as a first list item. Lines must end in
    /// \n.
    /// </summary>
    private static IEnumerable<string> Chain(string pipeline) =>
        Regex.Matches(pipeline, @"(?:- stage: |stageName: )(\w+)\n(?:.*displayName: .*\n)?\s*dependsOn:\s*(?:- )?(\w+)")
            .Select(m => m.Groups[1].Value + "<" + m.Groups[2].Value);

    [Fact]
    public void ExistingProfilesAreReusedByTierLongerNamesFirst()
    {
        var options = Options("dev", "prod", "pre-prod");
        foreach (var name in new[] { "a_dev", "Db.dev", "pre-prod" })
        {
            File.WriteAllText(Path.Combine(ProjectFolder, name + ".publish.xml"), "existing");
        }

        var files = Render(options);
        // Db.dev wins over a_dev for dev. pre-prod.publish.xml goes to pre-prod, even though its
        // name also holds prod. prod has no match and gets Db.prod.publish.xml.
        Assert.Equal(["Db.dev.publish.xml", "Db.prod.publish.xml", "pre-prod.publish.xml"], PublishProfiles(files[Pipeline]));
        // Only the missing profile is rendered; reused ones are only referenced.
        Assert.Equal(["Db/Db.prod.publish.xml"], files.Keys.Where(k => k.EndsWith(".publish.xml")));

        options.UsePublishProfiles = false;
        files = Render(options);
        Assert.Equal(["", "", ""], PublishProfiles(files[Pipeline]));
        Assert.DoesNotContain(files.Keys, k => k.EndsWith(".publish.xml"));
    }

    private static IEnumerable<string> PublishProfiles(string pipeline) =>
        Regex.Matches(pipeline, "publishProfile: '(.*)'").Select(m => m.Groups[1].Value);

    [Fact]
    public void SqlCmdVariablesReachTheStepsValidationAndGuide()
    {
        var options = Options();
        options.IncludeContainerValidation = true;
        options.DacpacPath = Path.Combine(root, "Db.dacpac");
        // Env has an empty default, Mode the default fast, and bad-name holds a hyphen and must
        // appear in no file.
        Dacpac.Write(options.DacpacPath, Dacpac.Block("Env", "") + Dacpac.Block("Mode", "fast") + Dacpac.Block("bad-name", ""));

        var files = Render(options);
        // Each variable reaches sqlpackage through a SQLCMD_ environment variable mapped from the
        // pipeline variable of the same name. Validation supplies a value only for Env, which has
        // no default.
        Assert.Contains("$arguments += \"/Variables:Env=${env:SQLCMD_Env}\"", files[Steps]);
        Assert.Contains("      SQLCMD_Mode: $(Mode)\n", files[Steps]);
        Assert.Contains("\"/Variables:Env=validation\"", files[Pipeline]);
        Assert.DoesNotContain("Mode=validation", files[Pipeline]);
        Assert.Contains("'Mode=<value>'", files[Guide]);
        Assert.All(files.Values, f => Assert.DoesNotContain("bad-name", f));
    }

    [Theory]
    [InlineData(PipelineAuthentication.AccessToken, "- task: AzureCLI@2\n    inputs:", "/AccessToken:$token", "CREATE USER [team]]app] FROM EXTERNAL PROVIDER", "has a Microsoft Entra admin", "ubuntu")]
    [InlineData(PipelineAuthentication.SqlPassword, "- pwsh: |\n        $artifact", "SQL_PASSWORD: $(SqlPassword)", "CREATE USER [pipeline_deployer] WITH PASSWORD", "--name 'SqlPassword' --secret true", "ubuntu")]
    [InlineData(PipelineAuthentication.ManagedIdentity, "- pwsh: |\n        $artifact", "# Windows authentication", "CREATE LOGIN [<DOMAIN\\agent-service-account>] FROM WINDOWS", "to give the deployment account minimal permissions", "windows")]
    public void EachAuthenticationHasItsOwnStepGrantAndGuide(PipelineAuthentication authentication, string runStep, string credentials, string createUser, string guideStep, string deployImage)
    {
        var options = Options();
        options.Authentication = authentication;
        // The bracket checks quoting: the AccessToken grant doubles "]", giving [team]]app]. The
        // other grants use pipeline_deployer or a Windows login placeholder.
        options.DeploymentIdentityName = "team]app";

        var files = Render(options);
        Assert.Contains(runStep, files[Steps]);
        Assert.Contains(credentials, files[Steps]);
        Assert.Contains(createUser, files[Grant]);
        Assert.Contains(guideStep, files[Guide]);
        Assert.Contains($"      pool:\n        vmImage: {deployImage}-latest\n", files[Pipeline]);
    }

    [Fact]
    public void FirewallStepsFollowTheTargetAndNetwork()
    {
        var options = Options();
        var steps = Render(options)[Steps];
        // IndexOf gives -1 for missing text, so open > 0 also proves the rule step exists. The
        // rule must open before sqlpackage, with a condition: always() step after it.
        var (open, run, close) = (steps.IndexOf("Open temporary firewall rule"), steps.IndexOf("sqlpackage \"/Action"), steps.IndexOf("condition: always()"));
        Assert.True(open > 0 && open < run && run < close);
        Assert.DoesNotContain("TrustServerCertificate", steps);

        options.FirewallStrategy = PipelineFirewallStrategy.PrivateNetwork;
        options.AgentPoolName = "vnet";
        var files = Render(options);
        Assert.Contains("# Private network", files[Steps]);
        Assert.DoesNotContain("firewall-rule", files[Steps]);
        Assert.Contains("agent pool `vnet` can reach the private endpoint", files[Guide]);

        options.FirewallStrategy = PipelineFirewallStrategy.TemporaryRule;
        // On-premises SQL Server gets no firewall rule even with TemporaryRule, and the server
        // certificate is trusted, which the Azure SQL case leaves out.
        options.TargetPlatform = PipelineTargetPlatform.SqlServerOnPrem;
        steps = Render(options)[Steps];
        Assert.Contains("$arguments += '/TargetTrustServerCertificate:True'", steps);
        Assert.DoesNotContain("firewall-rule", steps);
    }

    [Fact]
    public void BuildFollowsTheProjectStyleAndPool()
    {
        var options = Options();
        options.ProjectStyle = PipelineProjectStyle.Classic;
        options.IncludeCodeAnalysis = true;
        var pipeline = Render(options)[Pipeline];
        Assert.Contains("        pool:\n          vmImage: windows-latest\n", pipeline);
        Assert.Contains("- task: VSBuild@1", pipeline);
        Assert.Contains("msbuildArgs: '/p:RunSqlCodeAnalysis=True'", pipeline);

        options.ProjectStyle = PipelineProjectStyle.SdkStyle;
        options.IncludeCodeAnalysis = false;
        options.AgentPool = PipelineAgentPool.SelfHosted;
        // The pool name is trimmed and single-quoted. An SDK-style build runs dotnet build with
        // RunSqlCodeAnalysis=False when analysis is off.
        options.AgentPoolName = " Pool A ";
        pipeline = Render(options)[Pipeline];
        Assert.Contains("        pool:\n          name: 'Pool A'\n", pipeline);
        Assert.Contains("- script: dotnet build \"$(projectFile)\" --configuration $(buildConfiguration) -p:RunSqlCodeAnalysis=False", pipeline);
    }
}
