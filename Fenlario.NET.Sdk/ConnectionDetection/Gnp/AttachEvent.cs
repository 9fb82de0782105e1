/*
 * GNP packet payload announcing an attached device, serialized as two bytes: the device type, then
 * the address id, each cast to a byte. FromPc is a shared instance for the PC.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.GnProtocol;

namespace Fenlario.NET.Sdk.ConnectionDetection.Gnp
{
   internal class AttachEvent : PacketData
   {
      public AttachEvent(DeviceType deviceType, Address address)
      {
         DeviceType = deviceType;
         Address    = address;
      }

      public DeviceType DeviceType { get; }
      public Address    Address    { get; }

      protected override byte[] Serialize() => new[]{ (byte)DeviceType, (byte)Address.Id };

      public static readonly AttachEvent FromPc = new AttachEvent(DeviceType.Pc, Address.Pc);
   }
}
