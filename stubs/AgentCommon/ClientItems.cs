// Stand-in for the agent's shared library: client items, the policies, commands and other items the agent holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Arellia.Data.Contracts.Agent.ClientItems;
using Arellia.Data.Contracts.Agent.Constants;
using Thycotic.Agent.Common.Configuration;
using Thycotic.Agent.Common.Runtime;
using Thycotic.Agent.Common.Service;

namespace Arellia.Data.Contracts.Agent.ClientItems
{
    public class ClientItem
    {
        public Guid ItemId { get; set; }
        public Guid ItemTypeId { get; set; }
        public int Version { get; set; }
        public ClientItemContract InnerContract { get; set; }
    }

    public class ClientItemContract
    {
        public string Name { get; set; }
    }
}

namespace Arellia.Data.Contracts.Agent.Constants
{
    public static class ClientItemTypes
    {
        public static readonly Guid ClientCommandId = new Guid("5b0e7c2a-3f61-4d8e-9a47-c1d2e3f40001");
        public static readonly Guid AgentPolicyId = new Guid("5b0e7c2a-3f61-4d8e-9a47-c1d2e3f40002");
        public static readonly Guid ApplicationAction = new Guid("5b0e7c2a-3f61-4d8e-9a47-c1d2e3f40003");
        public static readonly Guid FileFilter = new Guid("5b0e7c2a-3f61-4d8e-9a47-c1d2e3f40004");
        public static readonly Guid WindowsSecurityProvisionedResourceId = new Guid("5b0e7c2a-3f61-4d8e-9a47-c1d2e3f40005");
    }
}

namespace Thycotic.Agent.Common.ClientItems
{
    public enum ClientItemUpdateResultType
    {
        Added,
        Updated
    }

    public class ClientItemUpdateResult
    {
        public ClientItemUpdateResultType ResultType { get; set; }
        public ClientItem ClientItem { get; set; }
    }

    public interface IClientItemManager
    {
        IDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies();
        IDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems();
        IDictionary<Guid, ClientItemUpdateResult> UpdateClientItems();
        IDictionary<Guid, ClientItem> GetItemsByType(Guid typeId);
    }

    /// <summary>
    /// Works on the agent's local store of client items, "clientitems.json" in the data folder. The
    /// management server (TMS) is not rebuilt: its stand-in is the folder that agentconfig's
    /// tmsBaseUrl names as a file: address, offering its items in a "clientitems.json" of the same form.
    /// </summary>
    internal class ClientItemManager : IClientItemManager
    {
        private const string StoreFileName = "clientitems.json";

        public IDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies()
        {
            return Update(true, true, true);
        }

        public IDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems()
        {
            return Update(false, true, false);
        }

        public IDictionary<Guid, ClientItemUpdateResult> UpdateClientItems()
        {
            return Update(false, false, true);
        }

        public IDictionary<Guid, ClientItem> GetItemsByType(Guid typeId)
        {
            return Load(AgentEnvironment.PathOf(StoreFileName)).Where(i => i.ItemTypeId == typeId).ToDictionary(i => i.ItemId);
        }

        /// <summary>
        /// Stores the server's policies, or its other items, that the agent doesn't hold when add is
        /// set, and those it holds at another version when update is set; returns only those.
        /// </summary>
        private static IDictionary<Guid, ClientItemUpdateResult> Update(bool policies, bool add, bool update)
        {
            ServiceControl.EnsureRunning();
            List<ClientItem> offered = Load(Path.Combine(ServerFolder(), StoreFileName));
            Dictionary<Guid, ClientItem> held = Load(AgentEnvironment.PathOf(StoreFileName)).ToDictionary(i => i.ItemId);
            var results = new Dictionary<Guid, ClientItemUpdateResult>();
            foreach (ClientItem item in offered.Where(i => (i.ItemTypeId == ClientItemTypes.AgentPolicyId) == policies))
            {
                bool isHeld = held.TryGetValue(item.ItemId, out ClientItem heldItem);
                if (isHeld ? update && heldItem.Version != item.Version : add)
                {
                    held[item.ItemId] = item;
                    results[item.ItemId] = new ClientItemUpdateResult
                    {
                        ResultType = isHeld ? ClientItemUpdateResultType.Updated : ClientItemUpdateResultType.Added,
                        ClientItem = item
                    };
                }
            }
            if (results.Count > 0)
                File.WriteAllText(AgentEnvironment.PathOf(StoreFileName), JsonSerializer.Serialize(held.Values));
            return results;
        }

        private static string ServerFolder()
        {
            string tmsBaseUrl = new FileConfiguration("agentconfig").GetValue("tmsBaseUrl");
            if (!Uri.TryCreate(tmsBaseUrl, UriKind.Absolute, out Uri uri) || !uri.IsFile || !Directory.Exists(uri.LocalPath))
                throw new InvalidOperationException($"The management server \"{tmsBaseUrl}\" can't be reached.");
            return uri.LocalPath;
        }

        private static List<ClientItem> Load(string path)
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<ClientItem>>(File.ReadAllText(path))
                : new List<ClientItem>();
        }
    }
}
