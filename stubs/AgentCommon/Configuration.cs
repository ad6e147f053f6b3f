// Stand-in for the agent's shared library: the agent's local configuration.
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
}
