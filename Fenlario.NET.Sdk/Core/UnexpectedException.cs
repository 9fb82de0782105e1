using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// Something unexpected went wrong. Contact your integrator.
    /// </summary>
    /// <seealso cref="Fenlario.NET.Sdk.ToolsAndHelpers.FenlarioException" />
    [Serializable]
    public class UnexpectedException : FenlarioException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnexpectedException"/> class.
        /// </summary>
        public UnexpectedException() : this(null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="UnexpectedException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public UnexpectedException(string? message) : this(message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnexpectedException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or <see langword="null" /> if no inner exception is specified.</param>
        public UnexpectedException(string? message, Exception? innerException)
            : base(message, innerException, ErrorType.UnexpectedError)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnexpectedException" /> class with serialized data.
        /// </summary>
        /// <param name="serializationInfo">The object that holds the serialized object data.</param>
        /// <param name="streamingContext">The contextual information about the source or destination.</param>
        protected UnexpectedException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
