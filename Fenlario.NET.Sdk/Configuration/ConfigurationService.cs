/*
 * Loads SDK settings from fenlario.config.json beside the assembly. It falls back to defaults when
 * the file is missing or when reading or parsing throws; such failures are logged and never
 * rethrown.
 */
using System;
using System.IO;
using System.Text.Json;
using Fenlario.NET.Sdk.Configuration.ConfigFile;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Configuration
{
   internal class ConfigurationService
   {
      private readonly ILogger            logger;
      private readonly IFileSystem        fileSystem;
      /// <summary>
      /// Property names match case-insensitively, and GnpAddressConverter turns address strings
      /// into Address values.
      /// </summary>
      private readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions
      {
         Converters = { new GnpAddressConverter() },
         PropertyNameCaseInsensitive = true
      };

      public ConfigurationService(ILogger logger, IFileSystem fileSystem)
      {
         this.logger     = logger;
         this.fileSystem = fileSystem;
      }

      public SdkConfiguration ReadConfiguration()
      {
         try
         {
            var configFilePath = fileSystem.GetPathRelativeToAssembly("fenlario.config.json");

            // The injected fileSystem only builds the path; the existence check and the read go
            // straight to System.IO.File.
            if (!File.Exists(configFilePath))
               return GetDefaultConfiguration();

            var configFileContent = File.ReadAllText(configFilePath);

            return ParseConfiguration(configFileContent);
         }
         catch (Exception e)
         {
            // Any exception, such as malformed JSON or bad hex digits in an address, is logged and
            // replaced by the default configuration.
            logger.WriteException(e);
            return GetDefaultConfiguration();
         }
      }

      internal SdkConfiguration ParseConfiguration(string content) =>
         JsonSerializer.Deserialize<SdkConfiguration>(content, serializerOptions);

      private static SdkConfiguration GetDefaultConfiguration() => new SdkConfiguration();
   }
}
