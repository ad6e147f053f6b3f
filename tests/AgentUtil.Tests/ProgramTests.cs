using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AgentUtil.Tests
{
    /// <summary>
    /// Runs the program through its entry point with a fresh data folder per test. The tests share
    /// the console and the environment, so they stay in this one class, which xunit runs serially.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "agentutil-tests", Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", dataFolder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", null);
            if (Directory.Exists(dataFolder))
                Directory.Delete(dataFolder, true);
        }

        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("AgentUtil").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void NoOrUnknownCommandShowsUsage()
        {
            string none = Run();
            Assert.StartsWith("Use one of the following commands:", none);
            Assert.Contains("Error during utility startup: System.Exception: No command specified.", none);

            string unknown = Run("nosuchcommand");
            Assert.StartsWith("Use one of the following commands:", unknown);
            Assert.EndsWith("\tdisableverboselogging" + Environment.NewLine, unknown);
        }
    }
}
