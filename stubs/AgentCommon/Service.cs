// Stand-in for the agent's shared library: control of the agent service, a host program that isn't here.
using System;
using System.IO;
using Thycotic.Agent.Common.Runtime;
using Thycotic.Agent.Common.ServiceModel;

namespace Thycotic.Agent.Common.Service
{
    public interface IServiceControl
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// Records the service's state in "agentservice.state" in the data folder. With no record the
    /// service counts as running, as an installed agent service does.
    /// </summary>
    internal class ServiceControl : IServiceControl
    {
        private static string StatePath => AgentEnvironment.PathOf("agentservice.state");

        public void Start()
        {
            File.WriteAllText(StatePath, "running");
        }

        public void Stop()
        {
            File.WriteAllText(StatePath, "stopped");
        }

        internal static void EnsureRunning()
        {
            if (File.Exists(StatePath) && File.ReadAllText(StatePath) == "stopped")
                throw new AgentServiceException("The agent service can't be reached: it is stopped.");
        }
    }
}

namespace Thycotic.Agent.Common.ServiceModel
{
    public class AgentServiceException : Exception
    {
        internal AgentServiceException(string message) : base(message)
        {
        }
    }
}
