/*
 * Drives the AgentUtil program end to end: it loads the assembly, invokes its entry point with
 * command-line arguments and captures what it writes to the console. It then checks the files the
 * agent library leaves in the data folder, which are agentconfig.json, agentservice.state,
 * clientitems.json, the .jsonl request records and the log. The constructor points AGENT_DATA_DIR
 * at this test's folder, so every Run inside one test shares the same files, and state carries
 * from one command to the next. Server lays out a folder, reached by a file: address, that the
 * program uses as its management server, and Item builds the client items that folder offers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Arellia.Data.Contracts.Agent.ClientItems;
using Arellia.Data.Contracts.Agent.Constants;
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
        /// <summary>
        /// The folder isn't created here, because AgentEnvironment.Initialize creates it when the
        /// program starts, so a test that never runs the program leaves nothing behind; that is why
        /// Dispose checks Exists.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "agentutil-tests", Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            // Initialize reads this variable on every start of the program, so it has to be set
            // before the first Run; otherwise the program would use AgentData under the user's
            // local application data.
            Environment.SetEnvironmentVariable("AGENT_DATA_DIR", dataFolder);
        }

        public void Dispose()
        {
            // Setting the variable to null removes it, so nothing later in the process points at a
            // folder that is about to be deleted.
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
                // The arguments are wrapped in an object array because Invoke spreads that array
                // over Main's parameters; passing args itself would hand each string over as a
                // separate parameter. The target is null because the entry point is static.
                Assembly.Load("AgentUtil").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so that one failing invocation doesn't leave later tests
                // writing into this test's StringWriter.
                Console.SetOut(console);
            }
            // Normalizing line ends lets the expectations use "\n" whatever Environment.NewLine
            // the program used.
            return output.ToString().Replace(Environment.NewLine, "\n");
        }

        private string Read(string fileName)
        {
            return File.ReadAllText(Path.Combine(dataFolder, fileName));
        }

        private Dictionary<string, string> AgentConfig()
        {
            // Reread on every call, so a call made after a Run sees that run's writes; every value
            // is a string because FileConfiguration stores values through Convert.ToString.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(Read("agentconfig.json"));
        }

        private JsonElement[] Requests(string fileName)
        {
            // AgentEnvironment.Record writes one JSON object per line, and RemoveEmptyEntries
            // drops the empty piece after the final newline. A '\r' left by Windows line ends is
            // JSON whitespace, so Parse still accepts the line.
            return Read(fileName).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        }

        /// <summary>
        /// Lays out the management server's stand-in folder offering these items; returns its address.
        /// </summary>
        private string Server(params ClientItem[] items)
        {
            // The folder sits inside dataFolder, so Dispose removes it. CreateDirectory returns
            // the existing folder on a second call, so calling Server again rewrites the offer at
            // the same address that settmsserver already stored.
            string folder = Directory.CreateDirectory(Path.Combine(dataFolder, "tms")).FullName;
            File.WriteAllText(Path.Combine(folder, "clientitems.json"), JsonSerializer.Serialize(items));
            return new Uri(folder + "/").AbsoluteUri;
        }

        private static ClientItem Item(Guid typeId, string name)
        {
            // A null name leaves InnerContract null; the test at 562 expects such an item to be
            // reported under the name "unknown".
            var contract = name == null ? null : new ClientItemContract { Name = name };
            // Every item starts at Version 1. Raising it on the server copy is what makes
            // ClientItemManager.Update report a held item as Updated, since Update compares the
            // versions only for inequality.
            return new ClientItem { ItemId = Guid.NewGuid(), ItemTypeId = typeId, Version = 1, InnerContract = contract };
        }

        [Fact]
        public void NoOrUnknownCommandShowsUsage()
        {
            string none = Run();
            Assert.StartsWith("Use one of the following commands:", none);
            // With no arguments the usage text is printed and then followed by the startup error.
            Assert.Contains("Error during utility startup: System.Exception: No command specified.", none);

            string unknown = Run("nosuchcommand");
            Assert.StartsWith("Use one of the following commands:", unknown);
            // An unknown command gets the same usage text with no error, and the listing ends with
            // the tab-indented disableverboselogging line.
            Assert.EndsWith("\tdisableverboselogging\n", unknown);
        }

        [Fact]
        public void SetTmsServerStoresAddressAndInstallCode()
        {
            string line = "Setting tmsBaseUrl to \"https://tms.example.test/Tms/\".";
            Assert.Equal(line + "\n", Run("settmsserver", "-serverUri", "https://tms.example.test/Tms", "-installCode", "ABC12"));
            Assert.Equal("https://tms.example.test/Tms/", AgentConfig()["tmsBaseUrl"]);
            Assert.Equal("ABC12", AgentConfig()["installCode"]);
            // The log is named agentutil.log because Logger builds the name from the one the
            // program passes to AgentEnvironment.Initialize.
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
            // When both are given, -serverUri takes precedence over -serverName.
            Assert.Equal("https://tms.example.test/Tms/", AgentConfig()["tmsBaseUrl"]);
        }

        [Fact]
        public void SetTmsServerWithoutServerFailsAndChangesNothing()
        {
            string output = Run("settmsserver", "-installCode", "ABC12");
            Assert.StartsWith("Error processing command: \"settmsserver\": ", output);
            Assert.Contains("Must supply either -serverUri or -serverName", output);
            // No config file exists afterwards, so the parameters are checked before anything is
            // written.
            Assert.False(File.Exists(Path.Combine(dataFolder, "agentconfig.json")));
        }

        [Fact]
        public void StopStartRestartControlTheService()
        {
            // A fresh folder has no state file, which ServiceControl counts as running, so stop is
            // the first command to write a state.
            Assert.Equal("Stopping agent service...\nAgent service stopped.\n", Run("stop"));
            Assert.Equal("stopped", Read("agentservice.state"));
            Assert.EndsWith("Agent service started.\n", Run("start"));
            Assert.Equal("running", Read("agentservice.state"));
            Run("stop");
            // Restart from a stopped service still ends in the running state.
            Assert.EndsWith("Agent service restarted.\n", Run("restart"));
            Assert.Equal("running", Read("agentservice.state"));
        }

        [Fact]
        public void VerboseLoggingSetsTheMaskAndRestartsTheService()
        {
            // This mask is 1+2+4+8 = 15, and adding Verbose gives 31. Both are stored by name, for
            // example "Critical, Error, Warning, Information", which is why they are read back
            // with Enum.Parse.
            var mask = TraceEventType.Critical | TraceEventType.Error | TraceEventType.Warning | TraceEventType.Information;
            Assert.EndsWith("Agent service restarted.\n", Run("enableverboselogging"));
            Assert.Equal(mask | TraceEventType.Verbose, Enum.Parse<TraceEventType>(AgentConfig()["logIncludeTypeMask"]));

            Assert.EndsWith("Agent service restarted.\n", Run("disableverboselogging"));
            Assert.Equal(mask, Enum.Parse<TraceEventType>(AgentConfig()["logIncludeTypeMask"]));
        }

        [Fact]
        public void UpdateClientItemsAddsThenUpdatesTheServersItems()
        {
            ClientItem policy = Item(ClientItemTypes.AgentPolicyId, "Policy A");
            ClientItem command = Item(ClientItemTypes.ClientCommandId, "Command B");
            ClientItem filter = Item(ClientItemTypes.FileFilter, "Filter C");
            ClientItem unreadable = Item(ClientItemTypes.ApplicationAction, null);
            Run("settmsserver", "-serverUri", Server(policy, command, filter, unreadable));

            string progress = "Updating policy client items...\nUpdating unknown client items...\nUpdating client items...\n\n";
            Assert.Equal(progress + $"\nAdded client item \"Command B\" ({command.ItemId})\nAdded client item \"Filter C\" ({filter.ItemId})\n"
                + $"Added client item \"unknown\" ({unreadable.ItemId})\n\n\nAdded policy \"Policy A\" ({policy.ItemId})\n", Run("updateclientitems"));
            // A second run with nothing changed on the server reports no items, only the progress
            // lines and a blank line.
            Assert.Equal(progress + "\n", Run("updateclientitems"));

            policy.Version = 2;
            filter.Version = 2;
            Server(policy, command, filter, unreadable);
            // Only the policy and the filter changed version, so the command and the unnamed item
            // are not reported again.
            Assert.Equal(progress + $"\nUpdated client item \"Filter C\" ({filter.ItemId})\n\n\nUpdated policy \"Policy A\" ({policy.ItemId})\n", Run("updateclientitems"));
        }

        [Fact]
        public void UpdateClientItemsReportsStoppedServiceAndUnreachableServer()
        {
            Run("settmsserver", "-serverUri", Server(Item(ClientItemTypes.AgentPolicyId, "Policy A")));
            Run("stop");
            // A stopped service makes ServiceControl.EnsureRunning throw before the server is
            // read, and the program reports this with its own message instead of the exception
            // text.
            Assert.EndsWith("\nUnable to connect to update client items.\n", Run("updateclientitems"));

            Run("start");
            Run("settmsserver", "-serverUri", "https://tms.example.test/Tms/");
            // An https address is not a file: folder, so ServerFolder throws; the exception's
            // message is printed.
            Assert.EndsWith("\nError updating client items: The management server \"https://tms.example.test/Tms/\" can't be reached.\n", Run("updateclientitems"));
            // Both failures happen before anything is stored, so no local store is created.
            Assert.False(File.Exists(Path.Combine(dataFolder, "clientitems.json")));
        }

        [Fact]
        public void ClientItemSummaryCountsAndListsHeldItems()
        {
            // The {0} fills both the policy count and the filter count, because the second half of
            // the test holds exactly one of each.
            string counts = "0 agent commands\n{0} agent policies\n0 policy actions\n{0} policy filters\n0 provisioned resources\n";
            Assert.Equal(string.Format(counts, 0), Run("clientitemsummary"));

            ClientItem policy = Item(ClientItemTypes.AgentPolicyId, "Policy A");
            ClientItem filter = Item(ClientItemTypes.FileFilter, "Filter C");
            Run("settmsserver", "-serverUri", Server(policy, filter));
            Run("updateclientitems");
            // Only the types that have items are listed, each block preceded by a blank line and
            // laid out as label, id and name separated by tabs.
            Assert.Equal(string.Format(counts, 1) + $"\nAgent Policy\t{policy.ItemId}\tPolicy A\n\nFile Filter\t{filter.ItemId}\tFilter C\n", Run("clientitemsummary"));
        }

        [Fact]
        public void RegisterRecordsTheRequestWithServerAndInstallCode()
        {
            Run("settmsserver", "-serverUri", "https://tms.example.test/Tms/", "-installCode", "ABC12");
            Assert.Equal("Initiated registration.\n", Run("register"));
            // Single also asserts that exactly one request was recorded.
            JsonElement request = Requests("registrations.jsonl").Single();
            Assert.Equal("https://tms.example.test/Tms/", request.GetProperty("tmsBaseUrl").GetString());
            Assert.Equal("ABC12", request.GetProperty("installCode").GetString());
        }

        [Fact]
        public void RegisterFailsWithoutServerOrService()
        {
            // With no server set, AgentController throws before recording, and the program prints
            // the exception type together with its message.
            Assert.Contains("Error invoking agent registration: System.InvalidOperationException: No management server is set", Run("register"));
            Run("settmsserver", "-serverUri", "https://tms.example.test/Tms/");
            Run("stop");
            // The service check comes before the configuration lookup, so a stopped service fails
            // even though a server is now set.
            Assert.Contains("Error invoking agent registration: Thycotic.Agent.Common.ServiceModel.AgentServiceException", Run("register"));
            Assert.False(File.Exists(Path.Combine(dataFolder, "registrations.jsonl")));
        }

        [Fact]
        public void RunScheduleRecordsTheRequest()
        {
            Guid scheduleId = Guid.NewGuid();
            Assert.Equal($"Started to run task schedule {scheduleId}\n", Run("runschedule", "-scheduleId", scheduleId.ToString(), "-recordRun", "true"));
            Run("runschedule", "-scheduleId", scheduleId.ToString());
            JsonElement[] requests = Requests("schedules.jsonl");
            Assert.Equal(new[] { scheduleId, scheduleId }, requests.Select(r => r.GetProperty("scheduleId").GetGuid()));
            // Leaving out -recordRun records false, and the requests appear in the order the
            // commands ran.
            Assert.Equal(new[] { true, false }, requests.Select(r => r.GetProperty("recordRun").GetBoolean()));
        }

        [Fact]
        public void RunScheduleRejectsMissingOrUnparsableScheduleId()
        {
            string error = "Error processing command: \"runschedule\": System.Exception: ";
            Assert.StartsWith(error + "Unable to parse scheduleId 12 as a Guid", Run("runschedule", "-scheduleId", "12"));
            Assert.StartsWith(error + "Unable to find parameter -scheduleId", Run("runschedule"));
            // Neither rejected command reaches ScheduleProcessor, so nothing is recorded.
            Assert.False(File.Exists(Path.Combine(dataFolder, "schedules.jsonl")));
        }
    }
}
