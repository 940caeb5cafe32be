/*
 * Checks ReadSqlCmdVariables against .dacpac files written by Dacpac: it keeps order, skips
 * unusable blocks and fills in missing values. Each test has its own temp folder.
 */
using DacFXToolLib.Pipelines;

namespace DacFXToolLib.Tests;

public sealed class SqlCmdVariableTests : IDisposable
{
    private readonly string dacpac = Path.Combine(Directory.CreateTempSubdirectory("dacpac").FullName, "Db.dacpac");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(dacpac)!, true);

    [Fact]
    public void ReadsEachVariableInOrder()
    {
        Dacpac.Write(dacpac, Dacpac.Block("Env", "") + Dacpac.Block("Mode", "fast"));

        Assert.Equal([new("Env", ""), new("Mode", "fast")], PipelineGenerator.ReadSqlCmdVariables(dacpac));
    }

    [Fact]
    public void DropsNamelessAndEmptyBlocksAndDefaultsTheValue()
    {
        // No file has been written yet, so a missing .dacpac must give an empty list.
        Assert.Empty(PipelineGenerator.ReadSqlCmdVariables(dacpac));

        Dacpac.Write(dacpac,
            """<CustomData Category="SqlCmdVariables"><Metadata Name="Value" Value="leaked" /></CustomData>""" +
            """<CustomData Category="SqlCmdVariables"><Metadata Name="Name" Value="NoValue" /></CustomData>""" +
            """<CustomData Category="SqlCmdVariables"><Metadata Name="Name" Value="BareValue" /><Metadata Name="Value" /></CustomData>""" +
            """<CustomData Category="SqlCmdVariables" />""" +
            """<CustomData Category="Other"><Metadata Name="Name" Value="Swallowed" /></CustomData>""" +
            Dacpac.Block("Last", "1"));

        // A block without a Name, an empty block and one from another category are dropped. A
        // missing or valueless Value becomes an empty string.
        Assert.Equal([new("NoValue", ""), new("BareValue", ""), new("Last", "1")], PipelineGenerator.ReadSqlCmdVariables(dacpac));
    }
}
