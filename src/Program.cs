/*
 * Turns a program's native JSON body, read from standard input, into YAML source and back, then
 * prints both as one compact JSON object. Main points assembly resolution at the directory given
 * as the first argument before calling Run. Run encodes the native JSON to YAML and parses that
 * YAML. Merge then copies variable defaults from the native object into the parsed tree, and the
 * tree is emitted and decoded again to rebuild the native body.
 */
using System.Runtime.Loader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quicker.Ai.Workspace.Catalog;
using Quicker.Ai.Workspace.XAction.Project;
using Quicker.Ai.Workspace.XAction.Source;

internal class Program
{
    private static void Main(string[] args)
    {
        var quickerDir = Path.GetFullPath(args[0]);
        Console.InputEncoding = new System.Text.UTF8Encoding(false);
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        // Assemblies the runtime cannot find on its own are looked up as simple name plus .dll in
        // that directory. Returning null leaves the load failed.
        AssemblyLoadContext.Default.Resolving += (_, name) =>
        {
            var path = Path.Combine(quickerDir, name.Name + ".dll");
            return File.Exists(path)
                ? AssemblyLoadContext.Default.LoadFromAssemblyPath(path)
                : null;
        };

        try
        {
            Run(Console.In.ReadToEnd());
        }
        catch (Exception exception)
        {
            // Only the innermost exception's message is printed, and exit code 1 marks the
            // failure.
            Console.Error.WriteLine(exception.GetBaseException().Message);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Keeping Run out of Main means its referenced types are only resolved when Run is compiled,
    /// after the resolver above is attached.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void Run(string input)
    {
        var roundTripNative = JObject.Parse(input);
        var sourceYaml = ProgramSourceCodec.Encode(JObject.Parse(ProgramDataJsonCodec.FromNativeBody(roundTripNative, (StepRunnerCatalog?)null)));
        var decoded = (JObject)ProgramSourceYamlParser.Parse(sourceYaml);
        // Merge mutates decoded in place, so the emitted YAML carries the native defaults.
        Merge(roundTripNative, decoded);
        sourceYaml = ProgramSourceYamlEmitter.Emit(decoded);
        var source = ProgramSourceCodec.Decode(sourceYaml).ToString();
        var roundTrip = ProgramDataJsonCodec.ToNativeBody(source, true);
        Console.Write(new JObject { ["source"] = sourceYaml, ["roundTrip"] = roundTrip }.ToString(Formatting.None));
    }

    internal static void Merge(JObject native, JObject source)
    {
        var sourceVariables = source["variables"] as JArray;
        foreach (var variable in (native["Variables"] as JArray ?? new JArray()).OfType<JObject>())
        {
            var mapped = sourceVariables?.OfType<JObject>().FirstOrDefault(v => (string?)v["key"] == (string?)variable["Key"]);
            // Variables pair by key, first match winning. A native variable without a DefaultValue
            // key leaves its mapped entry unchanged.
            if (mapped != null && variable.ContainsKey("DefaultValue")) mapped["default"] = variable["DefaultValue"]!.DeepClone();
        }
        foreach (var child in (native["SubPrograms"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // A sub-program is matched by id, or by name when no id matches, so one with a
            // changed id can still pair up by name. Matched pairs are merged recursively, which
            // carries defaults down through nested sub-programs.
            var subPrograms = (source["subPrograms"] as JArray)?.OfType<JObject>();
            var mapped = subPrograms?.FirstOrDefault(v => (string?)v["id"] == (string?)child["Id"]) ?? subPrograms?.FirstOrDefault(v => (string?)v["name"] == (string?)child["Name"]);
            if (mapped != null) Merge(child, mapped);
        }
    }
}
