// Stand-in for the agent's shared library: client items, the policies, commands and other items the agent holds.
using System;
using System.Collections.Generic;
using Arellia.Data.Contracts.Agent.ClientItems;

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
}
