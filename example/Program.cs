/*
 * Runs the endpoint data plugin against the stub agent. Policies come from the folder named by the
 * first argument, or from "stubs" when there is none. It prints the plugin's info, initializes it,
 * and waits up to 30 seconds for the aggregator to record a send. It then prints the telemetry,
 * stops the plugin and returns 0, or returns 1 when initialization ends in Error.
 */
using System;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.EndpointData;

namespace EndpointDataExample
{
   /// <summary>
   /// Does the agent's part: loads the plugin, starts it, reads what it publishes and stops it.
   /// </summary>
   public static class Program
   {
      public static int Main(string[] args)
      {
         var agent = new TrustedDeviceAgent(args.FirstOrDefault() ?? "stubs");
         var plugin = new EndpointDataPlugin(agent);
         var info = plugin.PluginInfo;
         Console.WriteLine($"{info.PluginName} {info.PluginVersion} (API {info.PluginApiVersion}): {info.PluginDescription} State: {info.PluginState}");

         plugin.InitializePlugin();
         if (plugin.CurrentManagerState == ManagerState.Error)
         {
            Console.WriteLine("The plugin is in the Error state: no policy.");
            return 1;
         }

         // A timeout only prints a message; the run still reads telemetry and stops the plugin.
         if (!SpinWait.SpinUntil(() => agent.DataAggregator.Sent.Count > 0, TimeSpan.FromSeconds(30)))
         {
            Console.WriteLine("The aggregator was sent no endpoint data within 30 s.");
         }

         // With a page size of 1, each registered provider is asked for one item at a time until a
         // page comes back empty.
         foreach (var item in agent.DataCollector.ReadTelemetry(1))
         {
            Console.WriteLine($"Telemetry: {item}");
         }

         plugin.StopPlugin();
         Console.WriteLine($"State: {plugin.CurrentManagerState}");
         return 0;
      }
   }
}
