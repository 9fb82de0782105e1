/*
 * Exception for failures talking to the device connector. Every public constructor chains to the
 * three-argument one, so the base always gets ErrorType.UnexpectedError; the protected constructor
 * supports serialization.
 */
using System;
using System.Runtime.Serialization;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Comm
{
   [Serializable]
   public class DeviceConnectorException : FenlarioException
   {
      public DeviceConnectorException() : this(null)
      {
      }

      public DeviceConnectorException(string message) : this(message, null)
      {
      }

      public DeviceConnectorException(string message, Exception innerException) : base(message, innerException, ErrorType.UnexpectedError)
      {
      }

      protected DeviceConnectorException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
      }
   }
}
