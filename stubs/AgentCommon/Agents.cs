// Stand-in for the agent's shared library: requests handed to the agent service, a host program that
// isn't here. Each is recorded as one JSON line in a file in the data folder.
using System;
using Thycotic.Agent.Common.Configuration;
using Thycotic.Agent.Common.Runtime;
using Thycotic.Agent.Common.Service;

namespace Thycotic.Agent.Common.Agents
{
    public interface IAgentController
    {
        void Register();
    }

    internal class AgentController : IAgentController
    {
        public void Register()
        {
            ServiceControl.EnsureRunning();
            var agentConfig = new FileConfiguration("agentconfig");
            string tmsBaseUrl = agentConfig.GetValue("tmsBaseUrl")
                ?? throw new InvalidOperationException("No management server is set; use settmsserver first.");
            AgentEnvironment.Record("registrations.jsonl", new { tmsBaseUrl, installCode = agentConfig.GetValue("installCode"), time = DateTime.Now });
        }
    }
}

namespace Thycotic.Agent.Common.TaskScheduler
{
    public interface IScheduleProcessor
    {
        void ProcessScheduleDue(Guid scheduleId, bool recordRun);
    }

    internal class ScheduleProcessor : IScheduleProcessor
    {
        public void ProcessScheduleDue(Guid scheduleId, bool recordRun)
        {
            ServiceControl.EnsureRunning();
            AgentEnvironment.Record("schedules.jsonl", new { scheduleId, recordRun, time = DateTime.Now });
        }
    }
}
