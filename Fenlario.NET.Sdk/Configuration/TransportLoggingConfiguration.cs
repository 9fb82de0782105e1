using System;

namespace Fenlario.NET.Sdk.Configuration
{
   /// <summary>
   /// Configuration for enabling and customizing the transport layer logging.
   /// 
   /// If enabled, the log file contains information about the communication between the SDK and the Fenlario Device Connector application.
   /// The log levels, calls made to the Device Connector and all events emitted by the Device Connector is written it the log specified by <see cref="LogPath"/>.
   /// 
   /// Note: The logging only applies to the Windows version of the SDK.
   /// </summary>
   public sealed class TransportLoggingConfiguration
   {
      /// <summary>
      /// When true, the Device Connector will enable transport layer logging and emit the log to the log placed at <see cref="LogPath"/>.
      /// </summary>
      public bool Enabled { get; set; }

      private const string DefaultLogPath = "transport.log";
      
      /// <summary>
      /// Expansion happens at construction as well as in the setter, so the getter always returns
      /// an expanded path.
      /// </summary>
      private string logPath = Environment.ExpandEnvironmentVariables(DefaultLogPath);
      
      /// <summary>
      /// The path to use for the log when logging is enabled. When logging is not enabled, this property is ignored.
      /// 
      /// The path supports Windows environment variables even if this is not supported on operating systems.
      /// </summary>
      /// <value>Path to the log file. The default value is transport.log, meaning it will create the log in the current work directory.</value>
      public string LogPath
      {
         get => logPath ;
         // Environment.ExpandEnvironmentVariables throws on null, so assigning null fails here;
         // unknown variables stay unexpanded in the text.
         set => logPath = Environment.ExpandEnvironmentVariables(value); 
      }
   }
}
