// Stand-in for the companion library: only the members that src/Program.cs calls.
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Quicker.Ai.Workspace.Catalog;
using YamlDotNet.Serialization;

namespace Quicker.Ai.Workspace.Catalog
{
    public class StepRunnerCatalog
    {
    }
}

namespace Quicker.Ai.Workspace.XAction.Project
{
    public static class ProgramDataJsonCodec
    {
        /// <summary>The source model as JSON: keys start lower-case, and defaults are left out.</summary>
        public static string FromNativeBody(JObject native, StepRunnerCatalog? catalog) =>
            Rename(native, key => key == "DefaultValue" ? null : char.ToLowerInvariant(key[0]) + key[1..]).ToString();

        /// <summary>The native body as JSON: keys start upper-case, and default is DefaultValue.</summary>
        public static string ToNativeBody(string source, bool indented) =>
            Rename(JToken.Parse(source), key => key == "default" ? "DefaultValue" : char.ToUpperInvariant(key[0]) + key[1..])
                .ToString(indented ? Formatting.Indented : Formatting.None);

        // Copies the tree with every key renamed; a key renamed to null is left out.
        private static JToken Rename(JToken token, Func<string, string?> rename) => token switch
        {
            JObject obj => new JObject(obj.Properties().Where(p => rename(p.Name) != null).Select(p => new JProperty(rename(p.Name)!, Rename(p.Value, rename)))),
            JArray array => new JArray(array.Select(item => Rename(item, rename))),
            _ => token.DeepClone(),
        };
    }
}

namespace Quicker.Ai.Workspace.XAction.Source
{
    public static class ProgramSourceYamlEmitter
    {
        public static string Emit(JObject source) => new SerializerBuilder().WithQuotingNecessaryStrings().Build()
            .Serialize(JsonConvert.DeserializeObject<ExpandoObject>(source.ToString(), new ExpandoObjectConverter()));
    }

    public static class ProgramSourceYamlParser
    {
        public static JToken Parse(string text) =>
            JToken.FromObject(new DeserializerBuilder().WithAttemptingUnquotedStringTypeDeserialization().Build().Deserialize<object>(text)!);
    }

    public static class ProgramSourceCodec
    {
        public static string Encode(JObject source) => ProgramSourceYamlEmitter.Emit(source);

        public static JObject Decode(string text) => (JObject)ProgramSourceYamlParser.Parse(text);
    }
}
