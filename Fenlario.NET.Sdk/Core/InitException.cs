using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// The initialization process of the SDK failed.
    /// </summary>
    /// <seealso cref="Fenlario.NET.Sdk.ToolsAndHelpers.FenlarioException" />
    [Serializable]
    public class InitException : FenlarioException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InitException"/> class.
        /// </summary>
        public InitException()
            : this(null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="InitException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public InitException(string? message)
            : this(message, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="InitException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception, or null if no inner exception is specified.</param>
        public InitException(string? message, Exception? innerException)
            : base(message, innerException, ErrorType.InitError)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="InitException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
        protected InitException(SerializationInfo info, StreamingContext context): base(info, context)
        {
        }
    }
}
