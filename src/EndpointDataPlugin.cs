using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.EndpointData.DataModel;
using Torritix.TrustedDevice.Agent.Plugin.EndpointData.Policy;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.EndpointData
{
   /// <summary>
   /// Plugin that gathers endpoint identity data once, after the policy's delayed start, and
   /// publishes it both to the data aggregator as a source and to the data collector as a telemetry
   /// provider.
   /// </summary>
   [PluginInfo(Name = PluginName, Version = PluginVersion, Id = PluginId)]
   public class EndpointDataPlugin : TrustedDevicePluginBase, ITelemetryDataProvider
   {
      private EndpointDataSource _dataSource;

      // List of Values used to describe the Plugin's info
      public const string PluginName = "Endpoint Data Plugin";
      public const string PluginVersion = "1.0";
      public const string PluginId = "{4B85556D-23AE-4F93-BA48-9EB59182040A}";
      public const string PluginLogId = "ED";

      // Internal
      private readonly Guid _pluginGuid = new Guid(PluginId);
      /// <summary>
      /// Replaced by the injected instance in the three-argument constructor, so that path may
      /// leave it null when null is passed in.
      /// </summary>
      private readonly IEndpointDataInfo _endpointDataInfo = new EndpointDataInfo();

      private VirtualizingCollection<object> _pagedTelemetryData;
      private EndpointDataPolicy _policy = new EndpointDataPolicy();

      /// <summary>
      /// Constructor taking an injected data model and log helper; unlike the single-argument one,
      /// it does not assign PluginGuid.
      /// </summary>
      public EndpointDataPlugin(IAgent agent, IEndpointDataInfo endpointDataInfo, ILogHelper log) :
         base(agent, new Guid(PluginId), log, PluginLogId, null)
      {
         string pluginVersion;
         try
         {
            // Try to locate the Plugin's version number
            //
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            // FileVersion is the assembly's file version, while PluginApiVersion below stays the
            // fixed PluginVersion constant.
            pluginVersion = FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion;
         }
         catch (Exception e)
         {
            LogHelper.LogException("Failed to initialize plugin", e);
            // Rethrown so the agent never holds a plugin whose PluginInfo was left unset.
            throw;
         }

         PluginInfo = new AgentPluginInfo()
         {
            PluginName = PluginName,
            PluginGuid = _pluginGuid,
            PluginVersion = pluginVersion,
            PluginApiVersion = PluginVersion,
            PluginDescription = Resources.PluginDescriptionEndpointData,
            PluginState = Resources.ManagerStateActive,
            PoliciesEnforced = true,
            PluginEnabled = true
         };

         _endpointDataInfo = endpointDataInfo;
      }

      /// <summary>
      /// Constructor used when no data model is injected; the field initializer's EndpointDataInfo
      /// stays in use.
      /// </summary>
      public EndpointDataPlugin(IAgent agent) : base(agent, new Guid(PluginId), null, PluginLogId, null)
      {
         string pluginVersion;
         try
         {
            // Try to locate the Plugin's version number
            //
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            pluginVersion = FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion;
         }
         catch (Exception e)
         {
            LogHelper.LogException("Failed to initialize plugin", e);
            throw;
         }

         PluginInfo = new AgentPluginInfo()
            {
               PluginName = PluginName,
               PluginGuid = _pluginGuid,
               PluginVersion = pluginVersion,
               PluginApiVersion = PluginVersion,
               PluginDescription = Resources.PluginDescriptionEndpointData,
               PluginState = Resources.ManagerStateActive,
               PoliciesEnforced = true,
               PluginEnabled = true
            };

         PluginGuid = _pluginGuid;
         LogHelper.LogDebug("Plugin Created.");
      }

      public override void InitializePlugin()
      {
         // Invoke in our own Security Context
         //
         InvokeFunction(delegate
         {
            // Let the world know we have started
            LogHelper.LogDebug("Endpoint Data Plugin - InitializePlugin called!");

            // Get the plugin policy.
            // Do this before anything else since DataAggregator will kick-in before delayed start up
            // This may lead to an unwanted delay before collecting data.
            // Either way, the policy will be there when we need it.
            if (!GetPolicy())
            {
               SetManagerState(ManagerState.Error);
               return;
            }

            // Without the aggregator the data source registered at delayed start-up would have
            // nowhere to go, so initialization stops in the error state.
            if (GetDataAggregator() == null)
            {
               LogHelper.LogError("Failed to locate the Data Aggregator plugin");
               SetManagerState(ManagerState.Error);
               return;
            }

            // Request to be notified after delayed start up
            SetDelayedStartNotification(TimeSpan.FromMinutes(_policy.DelayedStartupInMinutes));

            // Set the state to initialized
            SetManagerState(ManagerState.Initialized);
            IsPluginInitialized = true;
         });
      }

      public override void DelayedStartupNotification()
      {
         InvokeFunction(delegate
         {
            // Let the world know we have reached delayed start up
            LogHelper.LogDebug("Endpoint Data Plugin - DelayedStartupNotification called!");

            // Created only here, so every use of _dataSource before delayed start-up sees null;
            // StopPlugin checks for that.
            _dataSource = new EndpointDataSource(LogHelper);

            // Need to register as a data provider with the DataCollector
            // to receive GetTelemetryData being called by the DataCollector
            //
            GetDataCollector()?.AddProvider(this);

            // Register the data source
            //
            AddSource(_dataSource);

            // Kick-off Endpoint Data collection thread
            //
            StartThread(CollectEndpointData);
         });
      }

      public override void StopPlugin()
      {
         InvokeFunction(delegate
         {
            LogHelper.LogDebug($"{nameof(StopPlugin)} - (begin)");

            // Make sure the data source has been created before removing it.
            if (_dataSource != null)
            {
               // Remove the data source, need to make sure the Aggregator is not processing any collected data
               //
               RemoveSource(_dataSource);
            }

            // Need to unregister as a data provider with the DataCollector
            //
            GetDataCollector()?.RemoveProvider(this);


            // Stop the processing thread
            //
            LogHelper.LogDebug($"{nameof(StopPlugin)} - Stopping processing thread");
            StopThread();
            LogHelper.LogDebug($"{nameof(StopPlugin)} - Processing thread stopped");

            IsPluginStopped = true;

            LogHelper.LogDebug($"{nameof(StopPlugin)} - (end)");

         }, delegate
         {
            // Runs as the second delegate to InvokeFunction, so the stopped state is set after the
            // stop work above.
            SetManagerState(ManagerState.Stopped);
         });
      }

      /// <summary>
      /// Worker thread that performs a single endpoint data collection,
      /// unless the thread is being aborted.
      /// </summary>
      private void CollectEndpointData()
      {
         // Called when the Thread Starts
         LogHelper.LogTrace($"{nameof(CollectEndpointData)} - (begin)");

         //Give our thread a friendly name
         ThreadName = PluginLogId;

         // A thread already aborting skips collection; collection runs once per thread start, with
         // no loop.
         if (!ThreadAborting)
         {
            try
            {
               // Exceptions are caught and logged so a failed collection does not escape the
               // worker thread.
               PerformEndpointDataCollection();
            }
            catch (Exception e)
            {
               LogHelper.LogException($"{nameof(CollectEndpointData)} - Exception occurred", e);
            }
         }

         LogHelper.LogTrace($"{nameof(CollectEndpointData)} - (end)");
      }

      /// <summary>
      /// Refreshes the data model, hands it to the aggregator source, and refreshes the paged copy
      /// if a collector has already asked for it.
      /// </summary>
      public void PerformEndpointDataCollection()
      {
         InvokeFunction(delegate
         {
            LogHelper.LogTrace($"{nameof(PerformEndpointDataCollection)} - (begin)");

            _endpointDataInfo?.CollectData();
            LogHelper.LogTrace($"Endpoint Data: {_endpointDataInfo}");

            // Send notification to the Data Collector that our data is here...
            //
            LogHelper.LogInfo("Send notification that Endpoint telemetry data is available");
            // Process must come before NotifyDataAvailable so the aggregator reads the new data
            // when notified.
            _dataSource.Process(_endpointDataInfo);
            _dataSource.NotifyDataAvailable();

            // Null until GetTelemetryData has been called once; that call builds the pages itself.
            _pagedTelemetryData?.PopulatePages(new List<object> { _endpointDataInfo });

            LogHelper.LogTrace($"{nameof(PerformEndpointDataCollection)} - (end)");
         });
      }

      /// <summary>
      /// Get the Endpoint Data Plugin's policy
      /// </summary>
      public bool GetPolicy()
      {
         // Returns true only when a policy was read; on any failure _policy keeps its earlier
         // value or the defaults.
         return InvokeFunction(delegate
         {
            var policyManager = GetPolicyProxy();
            if (policyManager != null)
            {
               if (policyManager.PolicyAvailable)
               {
                  var policy = policyManager.GetPolicy<EndpointDataPolicy>(EndpointDataPolicy.PolicyName);
                  if (policy != null)
                  {
                     LogHelper.LogInfo("Successfully retrieved policy");
                     _policy = policy;
                     _policy.LogPolicyValues(LogHelper);
                     return true;
                  }

                  LogHelper.LogError("Failed to retrieve policy");
               }
               else
               {
                  LogHelper.LogInfo("Policy is not available");
               }
            }
            else
            {
               LogHelper.LogError("Failed to locate the Policy Proxy plugin");
            }

            return false;
         });
      }

      public IEnumerable<object> GetTelemetryData(int startIndex = 0, int numberOfItems = Int32.MaxValue)
      {
         return InvokeFunction(delegate
         {
            LogHelper.LogTrace($"Retrieving telemetry data - start index: {startIndex}, number of items: {numberOfItems}");

            // Virtualization requested
            if (_pagedTelemetryData == null)
            {
               // The page size is fixed by the first caller's numberOfItems; later calls with
               // another count reuse the same collection.
               _pagedTelemetryData = new VirtualizingCollection<object>(numberOfItems);
               // The single data object is paged even before the first collection, so early
               // callers get it with its properties still unset.
               _pagedTelemetryData.PopulatePages(new List<object> { _endpointDataInfo });
            }

            return _pagedTelemetryData.GetNextPagedItems(startIndex);
         });
      }
   }
}
