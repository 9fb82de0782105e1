using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// Something unexpected went wrong and caused an error in the device.
    /// </summary>
    /// <seealso cref="Fenlario.NET.Sdk.ToolsAndHelpers.FenlarioException" />
    [Serializable]
    public class DeviceException: FenlarioException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        public DeviceException()
            : this(null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException" /> class with a specified error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public DeviceException(string message)
            : this(message, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or null if no inner exception is specified.</param>
        public DeviceException(string message, Exception innerException)
            : base(message, innerException, ErrorType.DeviceError)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
        protected DeviceException(SerializationInfo info, StreamingContext context): base(info, context)
        {
        }
    }
}
