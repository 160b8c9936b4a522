/*
 * The checks are substrings of the captured text. Multi-line JSON fragments are compared after
 * carriage returns are dropped, and only the registry sample's exit code is asserted.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Talvadex.Tests
{
    /// <summary>
    /// Runs each sample program's own entry point and reads what it prints.
    /// </summary>
    public class ProgramTests
    {
        private static (object ExitCode, string Output) Run(string assemblyName)
        {
            MethodInfo main = Assembly.Load(assemblyName).EntryPoint;
            // Console.Out is process-wide, which is why Graphs.cs turns off parallel test runs.
            TextWriter previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // An entry point that takes arguments gets an empty array; a void one yields a
                // null exit code.
                object exitCode = main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
                return (exitCode, output.ToString());
            }
            finally
            {
                // Restored in finally so a Main that throws doesn't leave later output going into
                // this writer.
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void Part001ResolvesBothNodesAndSavesAndLoadsTheGraph()
        {
            string output = Run("001_part").Output;
            Assert.Contains("Addition result: NumberValue 8.0", output);
            Assert.Contains("Concatenation result: TextValue \"Hello World\"", output);
            // Dropping carriage returns lets the expected newlines match on any platform; the
            // indentation is part of the expected text.
            Assert.Contains("\"Type\": \"CustomNode \\\"concatText\\\"\",\n            \"X\": 200.0,\n            \"Y\": 400.0", output.Replace("\r", ""));
            Assert.Contains("\"Type\": \"AddNumbers\",\n            \"X\": 200.0,\n            \"Y\": 100.0,\n            \"Width\": 100.0", output.Replace("\r", ""));
            Assert.Contains("\"Value\": \" World\"", output);
            Assert.Contains("Deserialized graph node count: 2", output);
        }

        [Fact]
        public void Part002RunsBothSampleNodesThroughTheEngine()
        {
            string output = Run("002_part").Output;
            Assert.Contains("Addition result: NumberValue 12.0", output);
            Assert.Contains("Concatenation result: TextValue \"Hello, World!\"", output);
        }

        [Fact]
        public void SampleRegistryGreetsResolvesBothNodesAndSavesAndLoadsTheGraph()
        {
            var (exitCode, output) = Run("003_SampleRegistry");
            // The exit code comes back boxed as an int.
            Assert.Equal(0, exitCode);
            Assert.StartsWith("Hello from F#", output);
            Assert.Contains("Addition result: NumberValue 8.0", output);
            Assert.Contains("Concatenation result: TextValue \"Hello World\"", output);
            Assert.Contains("\"Type\": \"CustomNode \\\"concatText\\\"\"", output);
            Assert.Contains("Deserialized graph node count: 2", output);
        }
    }
}
