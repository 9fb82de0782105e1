namespace Fenlario.NET.Sdk.Configuration.ConfigFile
{
   ///<summary>
   ///   Configuration for how the Device Connector process is started.
   ///</summary>
   internal class DeviceConnectorConfiguration
   {
      ///<summary>
      ///   Sets the path to the desired implementation of the Fenlario Device Connector process.
      ///   This overrides the default and will use the specified implementation.
      ///</summary>
      public string Path { get; set; }

      ///<summary>
      ///   Sets additional command line arguments used when starting the Device Connector process.
      ///   This overrides the default arguments.
      ///</summary>
      public string Arguments { get; set; }
   }
}
