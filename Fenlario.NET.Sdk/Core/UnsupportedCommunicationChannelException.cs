using System;
using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// Your device connection does not support the feature you are trying to use
    /// </summary>
    /// <seealso cref="System.Exception" />
    [Serializable]
    public class UnsupportedCommunicationChannelException : SdkUsageException, ISerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnsupportedCommunicationChannelException"/> class.
        /// </summary>
        public UnsupportedCommunicationChannelException()
            : this((string?)null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UnsupportedCommunicationChannelException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public UnsupportedCommunicationChannelException(string? message)
            : this(message, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UnsupportedCommunicationChannelException"/> class.
        /// </summary>
        /// <param name="channelType">Type of the channel.</param>
        public UnsupportedCommunicationChannelException(Type channelType)
            : this($"Unsupported communication channel type. This connection does not support {channelType.Name}", null)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnsupportedCommunicationChannelException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The inner exception.</param>
        public UnsupportedCommunicationChannelException(string? message, Exception? innerException)
            : base(message, innerException)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UnsupportedCommunicationChannelException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext" /> that contains contextual information about the source or destination.</param>
        protected UnsupportedCommunicationChannelException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
