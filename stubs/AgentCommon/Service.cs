// Stand-in for the agent's shared library: control of the agent service, a host program that isn't here.
using System;

namespace Thycotic.Agent.Common.Service
{
    public interface IServiceControl
    {
        void Start();
        void Stop();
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
