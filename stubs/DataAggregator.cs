// Stand-in for the agent's data aggregator, which can't be had: it reads each source on its notice
// and "sends" the data by writing it to the console as XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Torritix.TrustedDevice.Common.DataAggregator
{
   public enum DataSourceType
   {
      DtpiVitals
   }

   public class VelaDataType
   {
   }

   public interface IDataFilter
   {
      string Location { get; set; }
   }

   public class DataFilter : IDataFilter
   {
      public string Location { get; set; }
   }

   /// <summary>
   /// A source of data for the aggregator that holds it.
   /// </summary>
   public abstract class DataSource
   {
      private readonly List<VelaDataType> _dataTypes = new List<VelaDataType>();

      protected DataSource(string name, Guid id, DataSourceType type, ILogHelper logHelper)
      {
         Name = name;
         LogHelper = logHelper;
      }

      public string Name { get; }
      public ILogHelper LogHelper { get; }
      internal DataSourceAggregator Aggregator { get; set; }

      public void AddDataType(VelaDataType dataType)
      {
         _dataTypes.Add(dataType);
      }

      public abstract Object GetData(IDataFilter filter, bool applyDataFilter = true);

      /// <summary>
      /// Tells the aggregator that holds this source that it has new data.
      /// </summary>
      public void NotifyDataAvailable(string description)
      {
         LogHelper.LogDebug($"{Name}: {description} available");
         Aggregator?.OnDataAvailable(this);
      }
   }

   /// <summary>
   /// Keeps one filter a source, so the cutoff carries from read to read, and keeps what it sent.
   /// </summary>
   public class DataSourceAggregator
   {
      private readonly Dictionary<DataSource, IDataFilter> _sources = new Dictionary<DataSource, IDataFilter>();
      private readonly List<string> _sent = new List<string>();

      public IReadOnlyList<DataSource> Sources
      {
         get { lock (_sources) { return _sources.Keys.ToArray(); } }
      }

      /// <summary>
      /// The XML of each piece of data sent, oldest first.
      /// </summary>
      public IReadOnlyList<string> Sent
      {
         get { lock (_sources) { return _sent.ToArray(); } }
      }

      public void AddSource(DataSource source)
      {
         lock (_sources)
         {
            _sources[source] = new DataFilter();
            source.Aggregator = this;
         }
      }

      public void RemoveSource(DataSource source)
      {
         lock (_sources)
         {
            _sources.Remove(source);
            source.Aggregator = null;
         }
      }

      internal void OnDataAvailable(DataSource source)
      {
         lock (_sources)
         {
            if (!_sources.TryGetValue(source, out var filter))
            {
               return;
            }

            var data = source.GetData(filter);
            if (data == null)
            {
               return;
            }

            using (var writer = new StringWriter())
            {
               new XmlSerializer(data.GetType()).Serialize(writer, data);
               _sent.Add(writer.ToString());
               Console.WriteLine($"Sent from {source.Name}:{Environment.NewLine}{writer}");
            }
         }
      }
   }
}
