/*
 * xUnit tests of the endpoint data plugin, its data source, its snapshot type and its policy, run
 * against the stub agent. A fake endpoint gives fixed identity values, so the published snapshot
 * can be compared field by field. Policies are written into new temp folders, which the
 * TrustedDeviceAgent's proxy reads. Tests that start the plugin poll the aggregator's Sent list
 * for up to 30 seconds instead of asserting at once.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Agent.Plugin.EndpointData.DataModel;
using Torritix.TrustedDevice.Agent.Plugin.EndpointData.Policy;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Xunit;

namespace Torritix.TrustedDevice.Agent.Plugin.EndpointData.Tests
{
   public class EndpointDataPluginTests
   {
      /// <summary>
      /// One object serves as all three providers that EndpointDataInfo takes, so NewInfo passes it
      /// three times. Its values are the ones the assertions expect.
      /// </summary>
      private class FakeEndpoint : ISystemInformation, IRegistryInformation, IEndpointGeoLocation
      {
         public string ServiceTag => "7XK2M93";
         public string BiosVersion => "1.4.2";
         public string ImageId => "IMG-7";
         public string ModelId => "MDL-3";
         public string OperatingSystemVersion() => "TestOS 11";
         public string OperatingSystemGeoLocation() => "Ireland";
      }

      /// <summary>
      /// An agent whose policy proxy and data collector are null, to show the plugin still
      /// publishes to the aggregator when there is no collector.
      /// </summary>
      private class AgentWithoutCollector : IAgent
      {
         public PolicyProxy PolicyProxy => null;
         public DataSourceAggregator DataAggregator { get; } = new DataSourceAggregator();
         public DataCollector DataCollector => null;
      }

      private static EndpointDataInfo NewInfo()
      {
         var fake = new FakeEndpoint();
         return new EndpointDataInfo(fake, fake, fake);
      }

      /// <summary>
      /// Creates a new temp folder and writes policyXml there under the name PolicyProxy looks for:
      /// the policy name plus ".xml". With null the folder stays empty, so GetPolicy returns null.
      /// </summary>
      private static string PolicyFolder(string policyXml)
      {
         var folder = Directory.CreateTempSubdirectory().FullName;
         if (policyXml != null)
         {
            File.WriteAllText(Path.Combine(folder, EndpointDataPolicy.PolicyName + ".xml"), policyXml);
         }

         return folder;
      }

      [Fact]
      public void StartToStop_PublishesTheSnapshotAndUnregisters()
      {
         // This policy sets the startup delay to 0 minutes; an empty policy gives 3.
         var agent = new TrustedDeviceAgent(PolicyFolder(
            "<EndpointDataPolicy><DelayedStartupInMinutes>0</DelayedStartupInMinutes></EndpointDataPolicy>"));
         var plugin = new EndpointDataPlugin(agent, NewInfo(), null);

         plugin.InitializePlugin();
         Assert.Equal(ManagerState.Initialized, plugin.CurrentManagerState);

         Assert.True(SpinWait.SpinUntil(() => agent.DataAggregator.Sent.Count > 0, TimeSpan.FromSeconds(30)));
         // The stub aggregator serializes what it sends with XmlSerializer, so the snapshot's
         // properties are read here as attributes of the root element.
         var sent = XDocument.Parse(agent.DataAggregator.Sent[0]).Root;
         Assert.Equal("7XK2M93", (string)sent.Attribute("ServiceTag"));
         Assert.Equal("1.4.2", (string)sent.Attribute("BiosVersion"));
         Assert.Equal("IMG-7", (string)sent.Attribute("ImageId"));
         Assert.Equal("MDL-3", (string)sent.Attribute("ModelId"));
         Assert.Equal("Ireland", (string)sent.Attribute("OperatingSystemGeoLocation"));
         Assert.Equal("TestOS 11", (string)sent.Attribute("OperatingSystemVersion"));

         // ReadTelemetry pages from index 0 until an empty page, so Single proves exactly one item
         // across all providers.
         var telemetry = Assert.Single(agent.DataCollector.ReadTelemetry(1));
         Assert.Equal("7XK2M93", ((EndpointDataInfo)telemetry).ServiceTag);

         plugin.StopPlugin();
         Assert.Equal(ManagerState.Stopped, plugin.CurrentManagerState);
         // After StopPlugin, the plugin must be gone from both the collector's providers and the
         // aggregator's sources.
         Assert.Empty(agent.DataCollector.Providers);
         Assert.Empty(agent.DataAggregator.Sources);
      }

      [Fact]
      public void DelayedStart_WithoutDataCollector_StillPublishesToTheAggregator()
      {
         var agent = new AgentWithoutCollector();
         var plugin = new EndpointDataPlugin(agent, NewInfo(), null);

         // Calls the delayed-startup callback directly, without InitializePlugin, because this
         // agent has no policy proxy.
         plugin.DelayedStartupNotification();

         Assert.True(SpinWait.SpinUntil(() => agent.DataAggregator.Sent.Count > 0, TimeSpan.FromSeconds(30)));
         plugin.StopPlugin();
      }

      [Theory]
      [InlineData(true)]
      [InlineData(false)]
      public void Initialize_WithoutPolicy_EndsInError(bool folderExists)
      {
         // GetPolicy finds no file in either case: true gives an existing empty folder, false
         // gives a random path that doesn't exist.
         var folder = folderExists ? PolicyFolder(null) : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
         var agent = new TrustedDeviceAgent(folder);
         var plugin = new EndpointDataPlugin(agent, NewInfo(), null);

         plugin.InitializePlugin();

         Assert.Equal(ManagerState.Error, plugin.CurrentManagerState);
         Assert.False(plugin.IsPluginInitialized);
      }

      [Fact]
      public void GetData_SendsOnlyDataNotOlderThanTheCutoff()
      {
         var source = new EndpointDataSource(new ConsoleLogHelper("T"));
         var filter = new DataFilter();
         // A null filter throws, and before any data has been processed GetData returns null.
         Assert.Throws<ArgumentNullException>(() => source.GetData(null));
         Assert.Null(source.GetData(filter));

         var info = NewInfo();
         info.CollectData();
         source.Process(info);
         var dataTime = info.LocalTimeStamp.ToUniversalTime();

         // Location holds a JSON-serialized UTC cutoff. One second after the data time gives null.
         // One second before returns the data and moves Location to the data's own time. A repeat
         // read at that cutoff still returns it, so data equal to the cutoff passes.
         filter.Location = JsonConvert.SerializeObject(dataTime.AddSeconds(1));
         Assert.Null(source.GetData(filter));

         filter.Location = JsonConvert.SerializeObject(dataTime.AddSeconds(-1));
         Assert.Same(info, source.GetData(filter));
         Assert.Equal(JsonConvert.SerializeObject(dataTime), filter.Location);
         Assert.Same(info, source.GetData(filter));

         // A Location that can't be parsed as a date doesn't hold the data back.
         filter.Location = "not a date";
         Assert.Same(info, source.GetData(filter));

         var later = JsonConvert.SerializeObject(dataTime.AddSeconds(1));
         filter.Location = later;
         // With applyDataFilter false, the data comes back despite a later cutoff, and Location
         // keeps its value.
         Assert.Same(info, source.GetData(filter, false));
         Assert.Equal(later, filter.Location);
      }

      [Fact]
      public void EndpointDataInfo_CollectsFromItsProvidersAndLeavesOutBlanks()
      {
         var info = NewInfo();
         info.CollectData();
         Assert.Equal(new[] { "7XK2M93", "1.4.2", "IMG-7", "MDL-3", "Ireland", "TestOS 11" },
            new[] { info.ServiceTag, info.BiosVersion, info.ImageId, info.ModelId, info.OperatingSystemGeoLocation, info.OperatingSystemVersion });
         // CollectData stamps LocalTimeStamp as well as reading the providers.
         Assert.NotEqual(DateTime.MinValue, info.LocalTimeStamp);

         // ToString joins only the set fields as Name=value with ", ". The whitespace-only
         // ServiceTag and the unset fields are left out.
         Assert.Equal("BiosVersion=A1, ModelId=M", new EndpointDataInfo { ServiceTag = " ", BiosVersion = "A1", ModelId = "M" }.ToString());
      }

      [Fact]
      public void Policy_DefaultsToThreeMinutesAndTakesTheGivenValue()
      {
         var serializer = new XmlSerializer(typeof(EndpointDataPolicy));
         // An empty policy element deserializes with 3 minutes; a given element overrides it.
         var empty = (EndpointDataPolicy)serializer.Deserialize(new StringReader("<EndpointDataPolicy />"));
         Assert.Equal(3, empty.DelayedStartupInMinutes);
         var set = (EndpointDataPolicy)serializer.Deserialize(new StringReader(
            "<EndpointDataPolicy><DelayedStartupInMinutes>7</DelayedStartupInMinutes></EndpointDataPolicy>"));
         Assert.Equal(7, set.DelayedStartupInMinutes);
         // LogPolicyValues rejects a null argument.
         Assert.Throws<ArgumentNullException>(() => set.LogPolicyValues(null));
      }

      [Fact]
      public void GetTelemetryData_BeforeCollection_PagesTheUnsetSnapshot()
      {
         // The plugin isn't initialized, so nothing is collected. The one item is the snapshot
         // with null fields and a MinValue timestamp, and a start index of 1 gives nothing.
         var plugin = new EndpointDataPlugin(new TrustedDeviceAgent(PolicyFolder(null)), NewInfo(), null);

         var item = (EndpointDataInfo)Assert.Single(plugin.GetTelemetryData(0, 1));
         Assert.Null(item.ServiceTag);
         Assert.Equal(DateTime.MinValue, item.LocalTimeStamp);
         Assert.Empty(plugin.GetTelemetryData(1));
      }
   }
}
