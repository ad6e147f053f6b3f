// Stand-in for the agent's shared library: logging.
using System;
using System.IO;
using Thycotic.Agent.Common.Runtime;

namespace Arellia.Diagnostics
{
    [Flags]
    public enum TraceEventType
    {
        Critical = 1,
        Error = 2,
        Warning = 4,
        Information = 8,
        Verbose = 16
    }

    public static class Logger
    {
        /// <summary>
        /// Appends a timestamped line to the log named after the program given to AgentEnvironment.Initialize.
        /// </summary>
        public static void Info(string format, params object[] args)
        {
            File.AppendAllText(AgentEnvironment.PathOf(AgentEnvironment.Name + ".log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {string.Format(format, args)}{Environment.NewLine}");
        }
    }
}
