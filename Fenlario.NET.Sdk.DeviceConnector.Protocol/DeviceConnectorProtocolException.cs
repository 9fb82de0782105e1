/*
 * Defines the protocol's exception family: DeviceConnectorProtocolException is the common base, so
 * one catch covers every protocol failure raised here. SwitchConverter throws
 * MissingMessageTagException when a message lacks its tag key, ProtocolSerializer wraps JSON parse
 * errors in InvalidMessageException, and StreamProtocolPort raises OtherEndClosedStreamException
 * when the peer's stream ends. Each subclass that adds properties writes them in GetObjectData and
 * reads them back in its protected serialization constructor under the same keys.
 */
using System;
using System.Runtime.Serialization;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol
{
    [Serializable]
    public class DeviceConnectorProtocolException : Exception
    {
        public DeviceConnectorProtocolException(string message) : base(message)
        {
        }

        public DeviceConnectorProtocolException(string message, Exception innerException) : base(message,
            innerException)
        {
        }

        protected DeviceConnectorProtocolException(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
        {
        }


        public DeviceConnectorProtocolException()
        {
        }
    }

    [Serializable]
    public class MissingMessageTagException : DeviceConnectorProtocolException
    {
        /// <summary>
        /// Name of the tag key that was absent, such as "event" or "action".
        /// </summary>
        public string ExpectedMessageTag { get; }
        /// <summary>
        /// Compact JSON of the object that lacked the tag, kept for diagnostics.
        /// </summary>
        public string JsonString { get; }

        public MissingMessageTagException(string message, string tag, string jsonString) : base(message)
        {
            ExpectedMessageTag = tag;
            JsonString = jsonString;
        }

        public MissingMessageTagException(string message, string tag, string jsonString, Exception innerException) : base(message, innerException)
        {
            ExpectedMessageTag = tag;
            JsonString = jsonString;
        }

        protected MissingMessageTagException(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
        {
            // The keys "tag" and "json" must match those written in GetObjectData, or reading them
            // here throws.
            ExpectedMessageTag = info.GetString("tag");
            JsonString = info.GetString("json");
        }

        /// <summary>
        /// Leaves ExpectedMessageTag and JsonString null.
        /// </summary>
        public MissingMessageTagException()
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            base.GetObjectData(info, ctx);
            info.AddValue("tag", ExpectedMessageTag);
            info.AddValue("json", JsonString);
        }
    }

    [Serializable]
    public class InvalidMessageException : DeviceConnectorProtocolException
    {
        /// <summary>
        /// The raw text that failed to parse; it is also embedded in Message.
        /// </summary>
        public string ProtocolMessage { get; }
        public System.Text.Json.JsonException JsonException { get; }

        /// <summary>
        /// The JsonException is kept only in the JsonException property and is not passed to the
        /// base, so InnerException stays null.
        /// </summary>
        public InvalidMessageException(string protocolMessage, System.Text.Json.JsonException jsonException) :
            base($"The input is not a valid Device Connector Protocol message: '{protocolMessage}'")
        {
            ProtocolMessage = protocolMessage;
            JsonException = jsonException;
        }

        protected InvalidMessageException(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
        {
            // Keys here mirror GetObjectData; the ! only silences nullable warnings and checks
            // nothing.
            JsonException = (System.Text.Json.JsonException)info.GetValue("JsonException", typeof(System.Text.Json.JsonException))!;
            ProtocolMessage = (string)info.GetValue("ProtocolMessage", typeof(string))!;
        }
        
        public override void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            base.GetObjectData(info, ctx);
            
            info.AddValue("JsonException", JsonException);
            info.AddValue("ProtocolMessage", ProtocolMessage);
        }
    }

    [Serializable]
    public class OtherEndClosedStreamException : DeviceConnectorProtocolException
    {
        public OtherEndClosedStreamException(string message) : base(message)
        {
        }

        public OtherEndClosedStreamException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected OtherEndClosedStreamException(SerializationInfo info, StreamingContext ctx) : base(info, ctx)
        {
        }


        public OtherEndClosedStreamException()
        {
        }
    }
}
