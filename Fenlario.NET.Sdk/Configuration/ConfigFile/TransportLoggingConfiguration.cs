using System;

namespace Fenlario.NET.Sdk.Configuration.ConfigFile
{
   ///<summary>
   ///   Configuration for enabling and customizing the transport layer logging.
   ///   If enabled, the log file contains information about the
   ///   communication between the SDK and the Fenlario Device Connector application.
   ///   The log levels, calls made to the Device Connector and all events emitted by the Device Connector is written it the
   ///   log specified by <see cref="LogPath" />.
   ///   Note: The logging only applies to the Windows version of the SDK.
   ///</summary>
   internal class TransportLoggingConfiguration
   {
      ///<summary>
      ///   When true, the Device Connector will enable transport layer logging and emit the log to the log placed at
      ///   <see cref="LogPath" />.
      ///</summary>
      public bool Enabled { get; set; }

      public const string DefaultLogPath = "transport.log";

      /// <summary>
      /// Expanded once at construction; a relative default resolves against the current working
      /// directory when the file is opened.
      /// </summary>
      private string logPath = Environment.ExpandEnvironmentVariables(DefaultLogPath);

      ///<summary>
      ///   The path to use for the log when logging is enabled. When logging is not enabled, this property is ignored.
      ///   The path supports Windows environment variables even if this is not supported on operating systems.
      ///</summary>
      ///<value> Path to the log file. The default value is transport.log, meaning it will create the log in the current work directory. </value>
      public string LogPath
      {
         get => logPath;
         // Setter runs during JSON deserialization, so paths read from the config file are
         // expanded too; a null value throws and the whole config falls back to defaults.
         set => logPath = Environment.ExpandEnvironmentVariables(value);
      }
   }
}
