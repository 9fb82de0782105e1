/*
 * Exception raised when a device refuses an operation because of its state, classed as an SDK
 * usage error; the constructors chain to the message-and-inner one, and a protected one supports
 * serialization.
 */
using System;
using System.Runtime.Serialization;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Maintenance;

[Serializable]
public class DeviceStateException : FenlarioException
{
    public DeviceStateException() : this(null)
    {
    }

    public DeviceStateException(string message) : this(message, null)
    {
    }

    public DeviceStateException(string message, Exception innerException) : base(message, innerException,
        ErrorType.SdkUsageError)
    {
    }

    protected DeviceStateException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

}
