// Generates the pipeline described by an options file, such as pipeline-options.json, and prints
// each written path. Usage: dotnet run --project examples/GeneratePipeline -- <options file>
using System.Text.Json;
using System.Text.Json.Serialization;
using DacFXToolLib.Pipelines;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GeneratePipeline <options file>");
    return 1;
}

var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
jsonOptions.Converters.Add(new JsonStringEnumConverter());
var options = JsonSerializer.Deserialize<PipelineOptions>(File.ReadAllText(args[0]), jsonOptions)
    ?? throw new InvalidDataException($"{args[0]} holds no options");

try
{
    foreach (var path in new PipelineGenerator(options).Generate())
    {
        Console.WriteLine(path);
    }
}
catch (Exception e) when (e is ArgumentException or InvalidOperationException)
{
    // A caller's mistake, such as no ProjectFilePath or two environments with one stage name
    Console.Error.WriteLine(e.Message);
    return 1;
}

return 0;
