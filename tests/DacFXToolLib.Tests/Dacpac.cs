/*
 * Writes minimal .dacpac zip files for tests. Block builds one SQLCMD variable element, and Write
 * places any such text in the Header of a model.xml entry.
 */
using System.IO.Compression;

namespace DacFXToolLib.Tests;

/// <summary>Writes a .dacpac that holds only a model.xml entry.</summary>
internal static class Dacpac
{
    public static string Block(string name, string value) =>
        $"""<CustomData Category="SqlCmdVariables" Type="SqlCmdVariable"><Metadata Name="Name" Value="{name}" /><Metadata Name="Value" Value="{value}" /></CustomData>""";

    public static void Write(string path, string header)
    {
        // The using declarations dispose the writer before the archive, so the entry text is
        // flushed before the zip is finished.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("model.xml").Open());
        writer.Write($"""<?xml version="1.0" encoding="utf-8"?><DataSchemaModel xmlns="http://schemas.microsoft.com/sqlserver/dac/Serialization/2012/02"><Header>{header}</Header><Model /></DataSchemaModel>""");
    }
}
