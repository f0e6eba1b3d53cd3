// Stand-in for the agent's common library, which can't be had: the endpoint's data contracts and
// the providers that read them from this machine. SystemInformation stands in for the device's
// firmware and reads its values from environment variables.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Torritix.TrustedDevice.Common.Interfaces;

namespace Torritix.TrustedDevice.Common.Interfaces
{
   public interface IEndpointDataInfo
   {
      DateTime LocalTimeStamp { get; }
      void CollectData();
   }

   public interface ISystemInformation
   {
      string ServiceTag { get; }
      string BiosVersion { get; }
      string ImageId { get; }
      string ModelId { get; }
   }

   public interface IRegistryInformation
   {
      string OperatingSystemVersion();
   }

   public interface IEndpointGeoLocation
   {
      string OperatingSystemGeoLocation();
   }
}

namespace Torritix.TrustedDevice.Common.DataObjects
{
   /// <summary>
   /// The device's identity, from ENDPOINT_SERVICE_TAG, ENDPOINT_BIOS_VERSION, ENDPOINT_IMAGE_ID and
   /// ENDPOINT_MODEL_ID (null where unset).
   /// </summary>
   public class SystemInformation : ISystemInformation
   {
      public string ServiceTag => Environment.GetEnvironmentVariable("ENDPOINT_SERVICE_TAG");
      public string BiosVersion => Environment.GetEnvironmentVariable("ENDPOINT_BIOS_VERSION");
      public string ImageId => Environment.GetEnvironmentVariable("ENDPOINT_IMAGE_ID");
      public string ModelId => Environment.GetEnvironmentVariable("ENDPOINT_MODEL_ID");
   }

   public class RegistryInformation : IRegistryInformation
   {
      public string OperatingSystemVersion() => RuntimeInformation.OSDescription;
   }

   public class EndpointGeoLocation : IEndpointGeoLocation
   {
      public string OperatingSystemGeoLocation() => RegionInfo.CurrentRegion.EnglishName;
   }
}
