/*
 * Holds the plugin's policy settings, read from XML under the root EndpointDataPolicy. The plugin
 * uses DelayedStartupInMinutes to schedule its delayed start.
 */
using System;
using System.Xml.Serialization;
using Torritix.TrustedDevice.Common;

namespace Torritix.TrustedDevice.Agent.Plugin.EndpointData.Policy
{
   [Serializable]
   [XmlRoot(PolicyName)]
   public class EndpointDataPolicy
   {
      public const string PolicyName = "EndpointDataPolicy";
      public const int DefaultDelayedStartup = 3;

      [XmlElement("DelayedStartupInMinutes")]
      public int DelayedStartupInMinutes { get; set; } = DefaultDelayedStartup;

      public void LogPolicyValues(ILogHelper logHelper)
      {
         if (logHelper == null)
         {
            throw new ArgumentNullException(nameof(logHelper));
         }

         logHelper.LogInfo($"DelayedStartupInMinutes: {DelayedStartupInMinutes}");
      }
   }
}
