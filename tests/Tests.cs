/*
 * Runs the built program as a child `dotnet` process, writes native JSON to its standard input,
 * and checks the exit code, standard output and standard error. The round-trip test reads the
 * output as a JSON object with `source` and `roundTrip` strings. The merge test calls
 * `Program.Merge` directly on two in-memory trees.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

public class Tests
{
    private static (int Code, string Output, string Error) Start(string input)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add(AppContext.BaseDirectory);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Standard output is read asynchronously while standard error is read to its end, so both
        // pipes drain at once and the child cannot stall on a full pipe.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void ConvertsNativeBodyToSourceWithDefaultsAndBack()
    {
        // The string `"5"` and the number 5 as defaults check that the source keeps their types
        // apart, and the deep-equality check requires the round trip to give the input back
        // exactly.
        var native = JObject.Parse("""
            {"Id":"p","Name":"Main","Steps":[{"StepRunnerKey":"sys:notify","Disabled":false}],
             "Variables":[{"Key":"text","DefaultValue":"5"},{"Key":"count","Type":12}],
             "SubPrograms":[{"Id":"s","Name":"Sub","Variables":[{"Key":"n","DefaultValue":5}]}]}
            """);
        var (code, output, _) = Start(native.ToString());
        Assert.Equal(0, code);
        var result = JObject.Parse(output);
        Assert.Contains("default: \"5\"", (string)result["source"]!);
        Assert.Contains("default: 5", (string)result["source"]!);
        Assert.True(JToken.DeepEquals(native, JToken.Parse((string)result["roundTrip"]!)));
    }

    [Fact]
    public void BrokenInputEndsWithInnermostMessageAndExitCode1()
    {
        var (code, output, error) = Start("{broken");
        Assert.Equal(1, code);
        Assert.Empty(output);
        Assert.StartsWith("Unexpected end while parsing", error);
    }

    [Fact]
    public void MergeCopiesDefaultsByKeyAndSubProgramsByIdOrName()
    {
        var native = JObject.Parse("""
            {"Variables":[{"Key":"a","DefaultValue":1},{"Key":"a","DefaultValue":2},{"Key":"b"}],
             "SubPrograms":[{"Id":"new","Name":"Sub","SubPrograms":[{"Id":"d","Variables":[{"Key":"c","DefaultValue":3}]}]}]}
            """);
        var source = JObject.Parse("""
            {"variables":[{"key":"a"},{"key":"a"},{"key":"b","default":0}],
             "subPrograms":[{"id":"old","name":"Sub","subPrograms":[{"id":"x"},{"id":"d","variables":[{"key":"c"}]}]}]}
            """);
        Program.Merge(native, source);
        // The expected `[2,null,0,3]` gives the first `a` the value 2 and leaves the duplicate `a`
        // with no default. `b` keeps its own 0 because native `b` has none. `c` gets 3 through a
        // match on name `Sub` despite different ids, then on id `d`.
        Assert.Equal("[2,null,0,3]", new JArray(source.SelectTokens("$..variables[*]").Select(v => v["default"])).ToString(Newtonsoft.Json.Formatting.None));
    }
}
