// Stand-in for the agent's shared library: the agent's local configuration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Thycotic.Agent.Common.Runtime;

namespace Thycotic.Agent.Common.Configuration
{
    public interface ILocalConfigurationManager
    {
        IConfiguration GetConfiguration(string name);
    }

    public interface IConfiguration
    {
        void SetValue(string key, object value);
    }

    internal class LocalConfigurationManager : ILocalConfigurationManager
    {
        public IConfiguration GetConfiguration(string name)
        {
            return new FileConfiguration(name);
        }
    }

    /// <summary>
    /// A named configuration, kept as a JSON object of strings in "{name}.json" in the data folder. An
    /// enum value is stored by its names, so a flags mask reads back with Enum.Parse.
    /// </summary>
    internal class FileConfiguration : IConfiguration
    {
        private readonly string path;

        internal FileConfiguration(string name)
        {
            path = AgentEnvironment.PathOf(name + ".json");
        }

        public void SetValue(string key, object value)
        {
            Dictionary<string, string> values = Read();
            values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }

        internal string GetValue(string key)
        {
            return Read().GetValueOrDefault(key);
        }

        private Dictionary<string, string> Read()
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                : new Dictionary<string, string>();
        }
    }
}
