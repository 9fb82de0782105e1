/*
 * A thread-safe set of named feature flags: a name counts as enabled only after Enable has stored
 * true for it, and unknown names read as disabled.
 */
using System.Collections.Concurrent;

namespace Fenlario.NET.Sdk.Comm
{
   internal class DeviceConnectorFeatureSwitchBoard : IDeviceConnectorFeatureSwitchBoard
   {
      private readonly ConcurrentDictionary<string, bool> features = new ConcurrentDictionary<string, bool>();

      public void Enable(string featureName)
      {
         features.AddOrUpdate(featureName, true, (_, _) => true);
      }

      public bool IsEnabled(string featureName)
      {
         return features.TryGetValue(featureName, out var isEnabled) && isEnabled;
      }
   }
}
