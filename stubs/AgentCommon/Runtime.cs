// Stand-in for the agent's shared library: the agent's environment and its service registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Thycotic.Agent.Common.Agents;
using Thycotic.Agent.Common.ClientItems;
using Thycotic.Agent.Common.Configuration;
using Thycotic.Agent.Common.Service;
using Thycotic.Agent.Common.TaskScheduler;

namespace Thycotic.Agent.Common.Runtime
{
    public static class AgentEnvironment
    {
        internal static string DataFolder { get; private set; }
        internal static string Name { get; private set; }

        /// <summary>
        /// The data folder is AGENT_DATA_DIR, else AgentData under the user's local application data.
        /// </summary>
        public static void Initialize(bool isUtility, string name)
        {
            DataFolder = Environment.GetEnvironmentVariable("AGENT_DATA_DIR");
            if (string.IsNullOrEmpty(DataFolder))
                DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentData");
            Directory.CreateDirectory(DataFolder);
            Name = name;
            ServiceLocation.Register<ILocalConfigurationManager>(new LocalConfigurationManager());
            ServiceLocation.Register<IServiceControl>(new ServiceControl());
            ServiceLocation.Register<IClientItemManager>(new ClientItemManager());
            ServiceLocation.Register<IAgentController>(new AgentController());
            ServiceLocation.Register<IScheduleProcessor>(new ScheduleProcessor());
        }

        public static void Shutdown()
        {
            ServiceLocation.Clear();
            DataFolder = null;
            Name = null;
        }

        internal static string PathOf(string fileName)
        {
            return Path.Combine(DataFolder, fileName);
        }

        /// <summary>
        /// Appends the request as one JSON line to the file, for requests meant for the agent service.
        /// </summary>
        internal static void Record(string fileName, object request)
        {
            File.AppendAllText(PathOf(fileName), JsonSerializer.Serialize(request) + Environment.NewLine);
        }
    }

    public static class ServiceLocation
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static T Resolve<T>()
        {
            if (!services.TryGetValue(typeof(T), out object service))
                throw new InvalidOperationException($"No service is registered for {typeof(T).FullName}.");
            return (T)service;
        }

        internal static void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        internal static void Clear()
        {
            services.Clear();
        }
    }
}
