// Stand-in for the agent framework, which can't be had: the agent that loads the plugin, its policy
// proxy (reading policies from a folder in place of the policy server) and its data collector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;

namespace Torritix.Client.Framework.Agent
{
   /// <summary>
   /// Names a plugin class for the agent.
   /// </summary>
   [AttributeUsage(AttributeTargets.Class)]
   public class PluginInfoAttribute : Attribute
   {
      public string Name { get; set; }
      public string Version { get; set; }
      public string Id { get; set; }
   }

   /// <summary>
   /// The agent as a plugin sees it.
   /// </summary>
   public interface IAgent
   {
      PolicyProxy PolicyProxy { get; }
      DataSourceAggregator DataAggregator { get; }
      DataCollector DataCollector { get; }
   }

   /// <summary>
   /// The agent: creates its policy proxy, data aggregator and data collector.
   /// </summary>
   public class TrustedDeviceAgent : IAgent
   {
      public TrustedDeviceAgent(string policyFolder)
      {
         PolicyProxy = new PolicyProxy(policyFolder);
      }

      public PolicyProxy PolicyProxy { get; }
      public DataSourceAggregator DataAggregator { get; } = new DataSourceAggregator();
      public DataCollector DataCollector { get; } = new DataCollector();
   }

   /// <summary>
   /// Reads each policy from &lt;folder&gt;/&lt;name&gt;.xml.
   /// </summary>
   public class PolicyProxy
   {
      private readonly string _folder;

      public PolicyProxy(string folder)
      {
         _folder = folder;
      }

      public bool PolicyAvailable => Directory.Exists(_folder);

      /// <summary>
      /// Returns the deserialized policy, or null where its file is missing.
      /// </summary>
      public T GetPolicy<T>(string name) where T : class
      {
         var path = Path.Combine(_folder, name + ".xml");
         if (!File.Exists(path))
         {
            return null;
         }

         using (var stream = File.OpenRead(path))
         {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
         }
      }
   }

   /// <summary>
   /// Holds the telemetry providers and reads them page by page.
   /// </summary>
   public class DataCollector
   {
      private readonly List<ITelemetryDataProvider> _providers = new List<ITelemetryDataProvider>();

      public IReadOnlyList<ITelemetryDataProvider> Providers
      {
         get { lock (_providers) { return _providers.ToArray(); } }
      }

      public void AddProvider(ITelemetryDataProvider provider)
      {
         lock (_providers) { _providers.Add(provider); }
      }

      public void RemoveProvider(ITelemetryDataProvider provider)
      {
         lock (_providers) { _providers.Remove(provider); }
      }

      /// <summary>
      /// Pages through each provider's telemetry until a page comes back empty.
      /// </summary>
      public List<object> ReadTelemetry(int pageSize)
      {
         var items = new List<object>();
         foreach (var provider in Providers)
         {
            var start = 0;
            for (var page = provider.GetTelemetryData(start, pageSize).ToList(); page.Count > 0;
               page = provider.GetTelemetryData(start, pageSize).ToList())
            {
               items.AddRange(page);
               start += page.Count;
            }
         }

         return items;
      }
   }
}
