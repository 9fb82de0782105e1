/*
 * Holds one HID input report: the transport it came from, the usage it carries and its raw bytes.
 * Deserialize builds it from an input event through Usage.Get, so known page and usage pairs get
 * their named instance and others get one named by hex.
 */
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Comm.Hid
{
    public class Report : IReport
    {
        public Report(TransportId transportId,
                      Usage usage,
                      byte[] data)
        {
            TransportId = transportId;
            Usage = usage;
            Data = data;
        }

        internal static Report Deserialize(EventHidInput inputEvt)
            => new Report(new TransportId(inputEvt.Id),
                          Usage.Get(inputEvt.UsagePage,
                                    inputEvt.Usage),
                          inputEvt.Value);

        public TransportId TransportId { get; }

        public Usage Usage { get; }

        public byte[] Data { get; }


        public override string ToString()
            => $"HID Report for {TransportId}: {Usage} = {Data.ToHex()}";
    }
}
