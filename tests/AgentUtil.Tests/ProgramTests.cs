using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Arellia.Diagnostics;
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

        private string Read(string fileName)
        {
            return File.ReadAllText(Path.Combine(dataFolder, fileName));
        }

        private Dictionary<string, string> AgentConfig()
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Read("agentconfig.json"));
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

        [Fact]
        public void SetTmsServerStoresAddressAndInstallCode()
        {
            string line = "Setting tmsBaseUrl to \"https://tms.example.test/Tms/\".";
            Assert.Equal(line + Environment.NewLine, Run("settmsserver", "-serverUri", "https://tms.example.test/Tms", "-installCode", "ABC12"));
            Assert.Equal("https://tms.example.test/Tms/", AgentConfig()["tmsBaseUrl"]);
            Assert.Equal("ABC12", AgentConfig()["installCode"]);
            Assert.Contains(line, Read("agentutil.log"));
        }

        [Fact]
        public void SetTmsServerChoosesAmongServerParameters()
        {
            Run("settmsserver", "-serverUrl", "https://legacy.example.test/Tms/", "-installCode", "ABC12");
            Assert.Equal("https://legacy.example.test/Tms/", AgentConfig()["tmsBaseUrl"]);

            Run("settmsserver", "-serverName", "host1");
            Assert.Equal("https://host1/TMS/", AgentConfig()["tmsBaseUrl"]);
            Assert.Equal("ABC12", AgentConfig()["installCode"]);

            Run("settmsserver", "-serverName", "host2", "-serverUri", "https://tms.example.test/Tms/");
            Assert.Equal("https://tms.example.test/Tms/", AgentConfig()["tmsBaseUrl"]);
        }

        [Fact]
        public void SetTmsServerWithoutServerFailsAndChangesNothing()
        {
            string output = Run("settmsserver", "-installCode", "ABC12");
            Assert.StartsWith("Error processing command: \"settmsserver\": ", output);
            Assert.Contains("Must supply either -serverUri or -serverName", output);
            Assert.False(File.Exists(Path.Combine(dataFolder, "agentconfig.json")));
        }

        [Fact]
        public void StopStartRestartControlTheService()
        {
            Assert.Equal("Stopping agent service...\nAgent service stopped.\n", Run("stop").Replace(Environment.NewLine, "\n"));
            Assert.Equal("stopped", Read("agentservice.state"));
            Assert.EndsWith("Agent service started." + Environment.NewLine, Run("start"));
            Assert.Equal("running", Read("agentservice.state"));
            Run("stop");
            Assert.EndsWith("Agent service restarted." + Environment.NewLine, Run("restart"));
            Assert.Equal("running", Read("agentservice.state"));
        }

        [Fact]
        public void VerboseLoggingSetsTheMaskAndRestartsTheService()
        {
            var mask = TraceEventType.Critical | TraceEventType.Error | TraceEventType.Warning | TraceEventType.Information;
            Run("stop");
            Assert.EndsWith("Agent service restarted." + Environment.NewLine, Run("enableverboselogging"));
            Assert.Equal(mask | TraceEventType.Verbose, Enum.Parse<TraceEventType>(AgentConfig()["logIncludeTypeMask"]));
            Assert.Equal("running", Read("agentservice.state"));

            Run("stop");
            Assert.EndsWith("Agent service restarted." + Environment.NewLine, Run("disableverboselogging"));
            Assert.Equal(mask, Enum.Parse<TraceEventType>(AgentConfig()["logIncludeTypeMask"]));
            Assert.Equal("running", Read("agentservice.state"));
        }
    }
}
