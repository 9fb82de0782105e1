using Fenlario.NET.Sdk.DeviceConnection;

namespace Fenlario.NET.Sdk.Configuration
{
   /// <summary>
   /// The configuration used in the DeviceDiscovery class which handles the enumeration of
   /// Fenlario Devices like Headsets and Speakers.
   /// </summary>
   public sealed class DeviceDiscoveryConfiguration
   {
      /// <summary>
      /// If true, Fenlario devices that support using two transports, will enable using the
      /// bluetooth classic transport in addition the native usb transport.
      /// If false, devices with multiple transport options will only be available via the native usb interface.
      /// Conflicts with <see cref="DeviceConnector"/>. If <see cref="DeviceConnector"/> is set, <see cref="EnableBluetoothClassic"/> will be ignored.
      /// </summary>
      public bool EnableBluetoothClassic { get; set; }

      /// <summary>
      /// An instantiated object responsible for starting the Fenlario Device Connector process.
      /// Conflicts with <see cref="DeviceConnectorPath"/>. If <see cref="DeviceConnector"/> is set, <see cref="DeviceConnectorPath"/> is ignored.
      /// Conflicts with <see cref="DeviceConnectorArguments"/>. If <see cref="DeviceConnector"/> is set, <see cref="DeviceConnectorArguments"/> is ignored.
      /// Conflicts with <see cref="EnableBluetoothClassic"/>. If <see cref="DeviceConnector"/> is set, <see cref="EnableBluetoothClassic"/> is ignored.
      /// </summary>
      public IDeviceConnector DeviceConnector { get; set; }

      /// <summary>
      /// Sets the path to the desired implementation of the Fenlario Device Connector process.
      /// This overrides the default and will use the specified implementation.
      /// 
      /// This setting is ignored if <see cref="DeviceConnector"/> is set as it overrides the use of the default device connector implementation.
      /// </summary>
      public string DeviceConnectorPath { get; set; }

      /// <summary>
      /// Sets additional command line arguments used when starting the Device Connector process.
      /// This overrides the default arguments.
      /// 
      /// This setting is ignored if <see cref="DeviceConnector"/> is set as it overrides the use of the default device connector implementation.
      /// </summary>
      public string DeviceConnectorArguments { get; set; }
   }
}
