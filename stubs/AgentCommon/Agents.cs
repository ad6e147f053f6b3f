// Stand-in for the agent's shared library: requests handed to the agent service, a host program that isn't here.
using System;

namespace Thycotic.Agent.Common.Agents
{
    public interface IAgentController
    {
        void Register();
    }
}

namespace Thycotic.Agent.Common.TaskScheduler
{
    public interface IScheduleProcessor
    {
        void ProcessScheduleDue(Guid scheduleId, bool recordRun);
    }
}
