/*
 * Command-line utility that reads a command name from the first argument, matches it
 * case-insensitively and runs the matching handler; options are read as "-name value" pairs by
 * GetParameter. The agent environment is initialized before any command runs and shut down in a
 * finally block, so shutdown happens even when a command fails. Handlers get their services from
 * ServiceLocation. The configuration commands write values into the "agentconfig" configuration,
 * and the logging toggles then restart the agent service through ControlService. Failures are
 * written to the console rather than thrown out of Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Arellia;
using Arellia.Data.Contracts.Agent.Constants;
using Thycotic.Agent.Common.Agents;
using Thycotic.Agent.Common.ClientItems;
using Thycotic.Agent.Common.Configuration;
using Thycotic.Agent.Common.Runtime;
using Thycotic.Agent.Common.Service;
using Thycotic.Agent.Common.ServiceModel;
using Thycotic.Agent.Common.TaskScheduler;

namespace AgentUtil
{
    class Program
    {
        /// <summary>
        /// Restart is carried out as Stop followed by Start in ControlService.
        /// </summary>
        enum ServiceOperation { Start, Stop, Restart }

        static void Main(string[] args)
        {
            // The outer catch covers failures in Initialize, in GetCommand and in Shutdown itself.
            // A missing command therefore shows the usage text and is then reported here as a
            // startup error.
            try
            {
                try
                {
                    // Must come before any handler calls ServiceLocation.Resolve.
                    AgentEnvironment.Initialize(true, "agentutil");

                    // Throws when no command is given; the throw happens outside the command try
                    // block, so the outer catch handles it.
                    string command = GetCommand(args);
                    try
                    {
                        // Lowercased so that "RunSchedule" and "runschedule" both match; any
                        // unmatched command only prints the usage text.
                        switch (command.ToLowerInvariant())
                        {
                            case "runschedule":
                                RunSchedule(args);
                                break;
                            case "updateclientitems":
                                UpdateClientItems();
                                break;
                            case "clientitemsummary":
                                ClientItemSummary();
                                break;
                            case "register":
                                Register();
                                break;
                            case "settmsserver":
                                SetTMSServer(args);
                                break;
                            case "stop":
                                ControlService(ServiceOperation.Stop);
                                break;
                            case "start":
                                ControlService(ServiceOperation.Start);
                                break;
                            case "restart":
                                ControlService(ServiceOperation.Restart);
                                break;
                            case "enableverboselogging":
                                EnableVerboseLogging();
                                break;
                            case "disableverboselogging":
                                DisableVerboseLogging();
                                break;
                            default:
                                ShowUsage();
                                break;

                        }
                    }
                    catch (Exception ex)
                    {
                        // The whole exception, not just its message, is printed, and Shutdown
                        // still runs afterwards.
                        Console.WriteLine("Error processing command: \"{0}\": {1}", command, ex);
                    }
                }
                finally
                {
                    AgentEnvironment.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during utility startup: {0}", ex);
            }
        }

        /// <summary>
        /// Stop and Start are called one after the other for Restart; if Stop throws, Start is
        /// never attempted and the exception goes to the caller.
        /// </summary>
        private static void ControlService(ServiceOperation operation)
        {
            IServiceControl serviceControl = ServiceLocation.Resolve<IServiceControl>();

            switch (operation)
            {
                case ServiceOperation.Start:
                    Console.WriteLine("Starting agent service...");
                    serviceControl.Start();
                    Console.WriteLine("Agent service started.");
                    break;
                case ServiceOperation.Stop:
                    Console.WriteLine("Stopping agent service...");
                    serviceControl.Stop();
                    Console.WriteLine("Agent service stopped.");
                    break;
                case ServiceOperation.Restart:
                    Console.WriteLine("Stopping agent service...");
                    serviceControl.Stop();
                    Console.WriteLine("Starting agent service...");
                    serviceControl.Start();
                    Console.WriteLine("Agent service restarted.");
                    break;
                default:
                    // Reached only for values cast into the enum that are not Start, Stop or
                    // Restart.
                    throw new ArgumentException("Unknown service control operation", nameof(operation));
            }
        }

        private static void SetTMSServer(string[] args)
        {
            string serverUri = GetParameter("serverUri", args, false);

            // Check for legacy -serverUrl
            if (string.IsNullOrWhiteSpace(serverUri))
                serverUri = GetParameter("serverUrl", args, false);

            string server = GetParameter("serverName", args, false);
            string installCode = GetParameter("installCode", args, false);

            if (!string.IsNullOrWhiteSpace(serverUri))
            {
                SetTMSServer(serverUri, installCode);
            }
            else if (!string.IsNullOrWhiteSpace(server))
            {
                // Default URI
                serverUri = $@"https://{server}/TMS/";
                SetTMSServer(serverUri, installCode);
            }
            else
            {
                // Reached when none of the three options has a non-blank value; Main's command
                // handler prints it.
                throw new ArgumentException("Must supply either -serverUri or -serverName", nameof(args));
            }
        }

        private static void SetTMSServer(string serverUri, string installCode)
        {
            if (!serverUri.EndsWith("/", StringComparison.Ordinal))
                serverUri += "/";

            Console.WriteLine("Setting tmsBaseUrl to \"{0}\".", serverUri);
            Arellia.Diagnostics.Logger.Info("Setting tmsBaseUrl to \"{0}\".", serverUri);
            ILocalConfigurationManager configManager = ServiceLocation.Resolve<ILocalConfigurationManager>();
            IConfiguration agentConfig = configManager.GetConfiguration("agentconfig");
            agentConfig.SetValue("tmsBaseUrl", serverUri);

            if (!string.IsNullOrEmpty(installCode))
            {
                agentConfig.SetValue("installCode", installCode);
            }
        }

        private static void EnableVerboseLogging()
        {
            ILocalConfigurationManager configManager = ServiceLocation.Resolve<ILocalConfigurationManager>();
            IConfiguration agentConfig = configManager.GetConfiguration("agentconfig");
            // Same flags as DisableVerboseLogging plus Verbose; that one flag is the only
            // difference between the two masks.
            var verboseMask = Arellia.Diagnostics.TraceEventType.Critical | Arellia.Diagnostics.TraceEventType.Error | Arellia.Diagnostics.TraceEventType.Warning | Arellia.Diagnostics.TraceEventType.Information | Arellia.Diagnostics.TraceEventType.Verbose;
            agentConfig.SetValue("logIncludeTypeMask", verboseMask);
            Console.WriteLine("Enabled verbose logging in the agent config. Restarting agent...");
            // The mask is already saved before the restart, so a restart failure leaves the new
            // setting in place and propagates to Main.
            ControlService(ServiceOperation.Restart);
        }

        private static void DisableVerboseLogging()
        {
            ILocalConfigurationManager configManager = ServiceLocation.Resolve<ILocalConfigurationManager>();
            IConfiguration agentConfig = configManager.GetConfiguration("agentconfig");
            var nonVerboseMask = Arellia.Diagnostics.TraceEventType.Critical | Arellia.Diagnostics.TraceEventType.Error | Arellia.Diagnostics.TraceEventType.Warning | Arellia.Diagnostics.TraceEventType.Information;
            agentConfig.SetValue("logIncludeTypeMask", nonVerboseMask);
            Console.WriteLine("Disabled verbose logging in the agent config. Restarting agent...");
            // As with enabling, the config write happens before the restart and is not undone if
            // the restart throws.
            ControlService(ServiceOperation.Restart);
        }


        /// <summary>
        /// Handles its own exceptions, so Main's error message never appears for this command. The
        /// success line is printed once Register returns.
        /// </summary>
        private static void Register()
        {
            try
            {
                IAgentController agentController = ServiceLocation.Resolve<IAgentController>();
                agentController.Register();
                Console.WriteLine("Initiated registration.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error invoking agent registration: {0}", ex);
            }
        }

        /// <summary>
        /// Updates run in a fixed order: policies, then unknown items, then client items. Results
        /// from the unknown-item and client-item updates are reported together; policy results are
        /// reported separately. An AgentServiceException prints a fixed connection message, while
        /// any other exception prints only its message.
        /// </summary>
        private static void UpdateClientItems()
        {
            try
            {
                IClientItemManager manager = ServiceLocation.Resolve<IClientItemManager>();

                // Check for item updates
                Console.WriteLine("Updating policy client items...");
                var updatedPolicyItems = manager.UpdateApplicablePolicies();

                Console.WriteLine("Updating unknown client items...");
                var updatedUnknownItems = manager.UpdateUnknownClientItems();

                Console.WriteLine("Updating client items...");
                var updatedClientItems = manager.UpdateClientItems();

                Console.WriteLine(string.Empty);
                // Both result collections are combined into one sequence, so an item appearing in
                // both is listed twice.
                var updateResult = updatedUnknownItems.Values.Concat(updatedClientItems.Values);
                // Only Added and Updated results are printed; results of any other type are
                // dropped.
                var addedItems = OfType(updateResult, ClientItemUpdateResultType.Added);
                var updatedItems = OfType(updateResult, ClientItemUpdateResultType.Updated);
                WriteConsole("Added client item \"{0}\" ({1})", addedItems);
                WriteConsole("Updated client item \"{0}\" ({1})", updatedItems);

                addedItems = OfType(updatedPolicyItems.Values, ClientItemUpdateResultType.Added);
                updatedItems = OfType(updatedPolicyItems.Values, ClientItemUpdateResultType.Updated);
                Console.WriteLine(string.Empty);
                WriteConsole("Added policy \"{0}\" ({1})", addedItems);
                WriteConsole("Updated policy \"{0}\" ({1})", updatedItems);
            }
            catch (AgentServiceException)
            {
                Console.WriteLine("Unable to connect to update client items.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating client items: " + ex.Message);
            }
        }

        private static void ClientItemSummary()
        {
            try
            {
                IClientItemManager manager = ServiceLocation.Resolve<IClientItemManager>();

                // Each type is fetched separately. The counts are printed first, followed by one
                // listing per type.
                var agentCommands = manager.GetItemsByType(ClientItemTypes.ClientCommandId);
                var agentPolicies = manager.GetItemsByType(ClientItemTypes.AgentPolicyId);
                var policyActions = manager.GetItemsByType(ClientItemTypes.ApplicationAction);
                var fileFilters = manager.GetItemsByType(ClientItemTypes.FileFilter);
                var provisionedResources = manager.GetItemsByType(ClientItemTypes.WindowsSecurityProvisionedResourceId);

                Console.WriteLine("{0} agent commands", agentCommands.Count());
                Console.WriteLine("{0} agent policies", agentPolicies.Count());
                Console.WriteLine("{0} policy actions", policyActions.Count());
                Console.WriteLine("{0} policy filters", fileFilters.Count());
                Console.WriteLine("{0} provisioned resources", provisionedResources.Count());


                // These formats place the ItemId ({1}) before the name ({0}), giving tab-separated
                // "type, id, name" lines.
                WriteConsole("Agent Command\t{1}\t{0}", agentCommands.Values);
                WriteConsole("Agent Policy\t{1}\t{0}", agentPolicies.Values);
                WriteConsole("Policy Action\t{1}\t{0}", policyActions.Values);
                WriteConsole("File Filter\t{1}\t{0}", fileFilters.Values);
                WriteConsole("Provisioned Resource\t{1}\t{0}", provisionedResources.Values);
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error displaying client item summary: {0}", ex);
            }

        }

        /// <summary>
        /// A blank separator line is printed only when there is at least one item, so empty groups
        /// produce no output. In the format string, {0} is the item name and {1} is its ItemId.
        /// </summary>
        private static void WriteConsole(string format, IEnumerable<Arellia.Data.Contracts.Agent.ClientItems.ClientItem> items)
        {
            if (items.Any())
            {
                Console.WriteLine(string.Empty);
                foreach (var item in items)
                    Console.WriteLine(format, GetItemName(item), item.ItemId);
            }
        }

        /// <summary>
        /// Keeps results whose ResultType equals the given type and returns their ClientItem; the
        /// filter is lazy and runs again each time the result is enumerated.
        /// </summary>
        private static IEnumerable<Arellia.Data.Contracts.Agent.ClientItems.ClientItem> OfType(IEnumerable<ClientItemUpdateResult> updateResult, ClientItemUpdateResultType type)
        {
            return updateResult.Where(ur => ur.ResultType == type).Select(ur => ur.ClientItem);
        }

        /// <summary>
        /// Any exception while reading InnerContract.Name, such as a missing inner contract, leaves
        /// the name as "unknown".
        /// </summary>
        private static string GetItemName(Arellia.Data.Contracts.Agent.ClientItems.ClientItem clientItem)
        {
            string result = "unknown";
            try
            {
                result = clientItem.InnerContract.Name;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Lists the commands accepted by the switch in Main, with their options.
        /// </summary>
        private static void ShowUsage()
        {
            Console.WriteLine("Use one of the following commands:");
            Console.WriteLine("\trunschedule -scheduleId {id}");
            Console.WriteLine("\tupdateclientitems");
            Console.WriteLine("\tclientitemsummary");
            Console.WriteLine("\tregister");
            Console.WriteLine("\tsettmsserver -serverUri https://servername.com/Tms/ [-installCode XXXX]");
            Console.WriteLine("\tsettmsserver -serverName servername [-installCode XXXX]");
            Console.WriteLine("\tstop");
            Console.WriteLine("\tstart");
            Console.WriteLine("\trestart");
            Console.WriteLine("\tenableverboselogging");
            Console.WriteLine("\tdisableverboselogging");
        }


        /// <summary>
        /// -scheduleId is required and must parse as a Guid; otherwise an exception reaches Main's
        /// command handler.
        /// </summary>
        private static void RunSchedule(string[] args)
        {
            string scheduleIdString = GetParameter("scheduleId", args, true);
            Guid scheduleId;
            if (!Guid.TryParse(scheduleIdString, out scheduleId))
                throw new Exception($@"Unable to parse scheduleId {scheduleIdString} as a Guid");

            // Optional; defaults to false
            string recordRunString = GetParameter("recordRun", args, false);
            // bool.TryParse accepts "true" or "false" in any case. A missing value (null) or
            // anything else, such as "yes", leaves recordRun false.
            bool recordRun;
            if (!bool.TryParse(recordRunString, out recordRun))
                recordRun = false;

            IScheduleProcessor scheduleProcessor = ServiceLocation.Resolve<IScheduleProcessor>();

            scheduleProcessor.ProcessScheduleDue(scheduleId, recordRun);

            // Printed after ProcessScheduleDue returns.
            Console.WriteLine($@"Started to run task schedule {scheduleId}");
        }


        /// <summary>
        /// Scans every argument, including the command, and strips all leading '-' and '/'
        /// characters before a case-insensitive compare. "-scheduleId", "/scheduleId",
        /// "--scheduleId" and a bare "scheduleId" therefore all match. The first match wins and its
        /// value is the next argument, taken as is. For example,
        /// ["runschedule","-scheduleId","abc"] returns "abc".
        /// </summary>
        private static string GetParameter(string name, string[] args, bool throwIfNotFound = true)
        {
            string value = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Compare(args[i].TrimStart('-', '/'), name,
                                   StringComparison.OrdinalIgnoreCase) == 0)
                {
                    i++;
                    if (i < args.Length)
                    {
                        value = args[i];
                        break;
                    }
                    // The name was the last argument, so no value follows and value stays null.
                    break;
                }
            }

            // With throwIfNotFound false, a missing parameter or value returns null, and callers
            // must test for it.
            if (value == null && throwIfNotFound)
                throw new Exception($@"Unable to find parameter -{name}");

            return value;
        }

        /// <summary>
        /// An empty argument list or a blank first argument prints the usage text before throwing.
        /// </summary>
        private static string GetCommand(string[] args)
        {
            if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            {
                ShowUsage();
                throw new Exception("No command specified.");
            }

            return args[0];
        }
    }
}
