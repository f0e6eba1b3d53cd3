/*
 * Exposes the latest endpoint snapshot to the aggregator as a data source. The plugin passes a
 * snapshot to Process and then calls NotifyDataAvailable. GetData later returns that snapshot.
 * When filtering is applied, it is checked against a time cursor kept in filter.Location as a
 * JSON-serialized DateTime.
 */
using System;
using System.Globalization;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataAggregator;
using Torritix.TrustedDevice.Common.Interfaces;
using Newtonsoft.Json;

namespace Torritix.TrustedDevice.Agent.Plugin.EndpointData.DataModel
{
   public class EndpointDataSource : DataSource
   {
      /// <summary>
      /// Only the most recent snapshot is kept. It stays null until the first Process call.
      /// </summary>
      private IEndpointDataInfo _data;

      public EndpointDataSource(ILogHelper logHelper) : base("Endpoint", new Guid("042C9332-D58E-4AFA-9DFB-34D05356F0C1"), DataSourceType.DtpiVitals, logHelper)
      {
         AddDataType(new VelaDataType());
      }

      public override Object GetData(IDataFilter filter, bool applyDataFilter = true)
      {
         if (filter == null)
         {
            throw new ArgumentNullException(nameof (filter));
         }

         if (_data == null)
         {
            LogHelper.LogTrace("No Endpoint telemetry data is available");
            return null;
         }

         if (applyDataFilter)
         {
            // last updated timestamp
            var dataTimeStamp = _data.LocalTimeStamp.ToUniversalTime();

            // filter date
            var filterCutoff = DateTime.MinValue;
            // A Location that is null, empty, whitespace or unparsable leaves the cutoff at
            // MinValue, so the data is returned.
            if (filter.Location == null)
            {
               LogHelper.LogTrace("Collect all Endpoint telemetry data");
            }
            else if (!string.IsNullOrWhiteSpace(filter.Location))
            {
               try
               {
                  filterCutoff = JsonConvert.DeserializeObject<DateTime>(filter.Location);
                  LogHelper.LogTrace("Collecting Endpoint telemetry data after " + 
                     filterCutoff.ToString(CultureInfo.InvariantCulture));
               }
               catch (Exception)
               {
                  LogHelper.LogError("Failed to parse Endpoint telemetry data cutoff date (" +
                     filter.Location + ")");
               }
            }

            // The snapshot is skipped only when the cutoff is later than its UTC timestamp. An
            // equal cutoff still returns the data.
            if (filterCutoff > dataTimeStamp)
            {
               LogHelper.LogTrace("Skipping Endpoint telemetry data since the timestamp (" +
                  dataTimeStamp.ToString(CultureInfo.InvariantCulture) +
                  ")  is less than the filter cutoff (" +
                  filterCutoff.ToString(CultureInfo.InvariantCulture) + ")");
               return null;
            }
            // Writes this snapshot's UTC timestamp back into the caller's filter as JSON. Passing
            // the same filter again then uses it as the cutoff.
            filter.Location = JsonConvert.SerializeObject(dataTimeStamp);
            LogHelper.LogTrace("Transmitting Endpoint telemetry data from " + 
               dataTimeStamp.ToString(CultureInfo.InvariantCulture) +
               " to the consumed data source");
         }
         else
         {
            LogHelper.LogTrace("Transmitting Endpoint telemetry data to the consumed data source");
         }

         return _data;
      }

      public void NotifyDataAvailable()
      {
         NotifyDataAvailable("Endpoint telemetry data");
      }

      /// <summary>
      /// Keeps the reference it is given. The plugin passes the same object on each collection, so
      /// later CollectData calls change what GetData returns.
      /// </summary>
      public void Process(IEndpointDataInfo data)
      {
         _data = data;
      }
   }
}
