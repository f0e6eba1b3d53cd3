/*
 * Holds one snapshot of endpoint details, written out as XML attributes. CollectData fills it from
 * three sources and stamps the local time. Until CollectData runs, the strings stay null and the
 * timestamp stays DateTime.MinValue. ToString lists only the values that are set, as
 * comma-separated name=value pairs.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.EndpointData.DataModel
{
   [Serializable]
   [XmlRoot("EndpointDataInfo")]
   public class EndpointDataInfo : IEndpointDataInfo
   {
      /// <summary>
      /// These are the sources CollectData reads. The parameterless constructor creates default
      /// implementations, and the other constructor takes them as given.
      /// </summary>
      private readonly ISystemInformation _systemInformation;
      private readonly IRegistryInformation _registryInformation;
      private readonly IEndpointGeoLocation _endpointGeoLocation;
      

      [XmlAttribute]
      public DateTime LocalTimeStamp { get; set; }

      [XmlAttribute]
      public string ServiceTag { get; set; }

      [XmlAttribute]
      public string BiosVersion { get; set; }

      [XmlAttribute]
      public string ImageId { get; set; }

      [XmlAttribute]
      public string ModelId { get; set; }

      [XmlAttribute]
      public string OperatingSystemGeoLocation { get; set; }

      [XmlAttribute]
      public string OperatingSystemVersion { get; set; }

      /// <summary>
      /// XmlSerializer needs a public parameterless constructor, so this one builds its own
      /// sources.
      /// </summary>
      public EndpointDataInfo()
      {
         _systemInformation = new SystemInformation();
         _registryInformation = new RegistryInformation();
         _endpointGeoLocation = new EndpointGeoLocation();
      }

      public EndpointDataInfo(ISystemInformation systemInformation, IRegistryInformation registryInformation, IEndpointGeoLocation endpointGeoLocation)
      {
         _systemInformation = systemInformation;
         _registryInformation = registryInformation;
         _endpointGeoLocation = endpointGeoLocation;
      }

      public void CollectData()
      {
         // A null system source leaves these four fields null, and ToString then leaves them out.
         ServiceTag = _systemInformation?.ServiceTag;
         BiosVersion = _systemInformation?.BiosVersion;
         ImageId = _systemInformation?.ImageId;
         ModelId = _systemInformation?.ModelId;
         OperatingSystemGeoLocation = _endpointGeoLocation.OperatingSystemGeoLocation();
         OperatingSystemVersion = _registryInformation.OperatingSystemVersion();
         // This is local time. EndpointDataSource converts it to UTC before comparing it with its
         // filter cutoff.
         LocalTimeStamp = DateTime.Now;
      }

      public override string ToString()
      {
         // Each part after ServiceTag is added with a leading ", ", so a blank field leaves no
         // gap.
         var results = string.Empty;
         results = string.IsNullOrWhiteSpace(ServiceTag) ? results : results + "ServiceTag=" + ServiceTag;
         results = string.IsNullOrWhiteSpace(BiosVersion ) ? results : results + ", BiosVersion=" + BiosVersion;
         results = string.IsNullOrWhiteSpace(ImageId) ? results : results + ", ImageId=" + ImageId;
         results = string.IsNullOrWhiteSpace(ModelId) ? results : results + ", ModelId=" + ModelId;
         results = string.IsNullOrWhiteSpace(OperatingSystemGeoLocation) ? results : results + ", OperatingSystemGeoLocation=" + OperatingSystemGeoLocation;
         results = string.IsNullOrWhiteSpace(OperatingSystemVersion) ? results : results + ", OperatingSystemVersion=" + OperatingSystemVersion;
         // DateTime.MinValue means CollectData has not run, so no timestamp is printed. The
         // invariant culture keeps the format the same on every machine locale.
         results = LocalTimeStamp == DateTime.MinValue ? results : results + ", TimeStamp=" + 
            LocalTimeStamp.ToString(CultureInfo.InvariantCulture);
         // A blank ServiceTag leaves a leading ", ". For example, if only BiosVersion A1 is set,
         // ", BiosVersion=A1" becomes "BiosVersion=A1". If every field is blank, the result is an
         // empty string.
         results = results.StartsWith(",", StringComparison.InvariantCulture) ? results.Substring(2) : results;
         return results;
      }
   }
}
