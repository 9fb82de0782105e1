/*
 * Indexes the HID usages a device reports by usage page, usage and report type, so each lookup is
 * one dictionary hit. From builds the index from an attach event's descriptor list by
 * deserializing each entry. Find returns null for an absent combination, and Contains and
 * SupportsGnp are built on Find. Enumeration yields each stored usage.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.Comm
{
   internal class HidDescriptor : IHidDescriptor
   {
      private readonly IReadOnlyDictionary<long, HidUsage> supportedUsages;

      public HidDescriptor(IEnumerable<HidUsage> usages)
      {
         var supportedUsagesMap = new Dictionary<long, HidUsage>();
         foreach (var usage in usages)
         {
            var key = GetKey(usage.UsagePage, usage.Usage, usage.ReportType);
            // Indexer assignment means a later usage with the same key replaces an earlier one
            // instead of throwing.
            supportedUsagesMap[key] = usage;
         }
         
         this.supportedUsages = supportedUsagesMap;
      }

      public static HidDescriptor From(EventAttach attach)
      {
         var supportedUsages = attach
             .Descriptor
             .Select(HidUsage.Deserialize);
         
          return new HidDescriptor(supportedUsages);
      }

      private static long GetKey(int usagePage, int usage, ReportType type)
      {
         // The page sits from bit 16 up, the usage in the low bits and the report type from bit 48
         // up; e.g. page 1 and usage 2 give 0x10002 before the type is ORed in.
         return ((long)usagePage << 16) | usage | ((long)type << 48);
      }

      public int Count => supportedUsages.Count;

      public HidUsage Find(int usagePage, int usage, ReportType type) =>
          supportedUsages.TryGetValue(GetKey(usagePage, usage, type), out var result)
             ? result
             : null;

      public HidUsage Find(Usage usage, ReportType type) =>
         Find(usage.UsagePage.Id, usage.Id, type);

      public bool Contains(Usage usage, ReportType type) => Find(usage, type) != null;

      public bool SupportsGnp() => Find(Usage.GnProtocol.GnData, ReportType.Output)!=null;

      public IEnumerator<HidUsage> GetEnumerator()
      {
         return supportedUsages.Values.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }
}
