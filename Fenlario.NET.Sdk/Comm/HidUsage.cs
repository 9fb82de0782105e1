/*
 * An immutable description of one HID usage: its page and id, report type, value type and report
 * size. The numeric constructor resolves a Usage through Hid.Usage.Get, and Deserialize maps a
 * protocol DTO through that constructor.
 */
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.Comm
{
   public class HidUsage
   {
      public HidUsage(Usage usage, ReportType reportType, HidValueType hidValueType, int reportSize)
      {
         ItemUsage = usage;
         // Page and id are copied out of the Usage as plain numbers; HidDescriptor reads these to
         // build its lookup keys.
         UsagePage = usage.UsagePage.Id;
         Usage = usage.Id;
         ReportType = reportType;
         HidValueType = hidValueType;
         ReportSize = reportSize;
      }

      public HidUsage(int usagePage, int usage, ReportType reportType, HidValueType hidValueType, int reportSize) : this(Hid.Usage.Get(usagePage, usage), reportType, hidValueType, reportSize)
      {
      }
      
      public Usage ItemUsage { get; }
      public int UsagePage { get; }
      public int Usage { get; }
      public ReportType ReportType { get; }
      public HidValueType HidValueType { get; }
      public int ReportSize { get; }
      
      public override string ToString()
      {
         return $"UsagePage: {UsagePage}, Usage: {Usage}, ReportType: {ReportType}, HidValueType: {HidValueType}, ReportSize: {ReportSize}";
      }
      
      public static HidUsage Deserialize(Fenlario.NET.Sdk.DeviceConnector.Protocol.Events.HidUsage dto)
      {
         return new HidUsage(dto.UsagePage, dto.Usage, dto.ReportType, dto.HidValueType, dto.ReportSize);
      }
   }
}
