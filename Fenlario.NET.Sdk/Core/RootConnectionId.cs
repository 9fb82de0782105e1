using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections.Generic;

namespace Fenlario.NET.Sdk.Core
{
    /// <summary>
    /// A unique identifier for a connection. Connections are created when the transport layer detects a new device.
    /// This is a root connection, which means it is not a child of another connection. <see cref="RootConnectionDetector"/>
    /// </summary>
    internal class RootConnectionId : IConnectionId, IEquatable<IConnectionId>, IEquatable<RootConnectionId>
    {
        /// <summary>
        /// Fixed seed keeps hash values stable between runs.
        /// </summary>
        private static readonly HashCodeGenerator HashCodeGenerator = new HashCodeGenerator(-638337484);

        /// <summary>
        /// Root connections are never children; the flag is still folded into the hash so root and
        /// child ids with equal transport ids tend to hash apart.
        /// </summary>
        public bool IsChild => false;
        public string TransportId { get; }

        public RootConnectionId(string transportId)
        {
            this.TransportId = transportId;
        }

        #region Equality 
        public bool Equals(RootConnectionId? other)
        {
            // Transport ids compare ordinally and case-sensitively, unlike device ids.
            return other != null && this.TransportId == other.TransportId;
        }

        public bool Equals(IConnectionId? other)
        {
            return this.Equals(other as RootConnectionId);
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as RootConnectionId);
        }

        public override int GetHashCode()
        {
            // Combines the child flag with the transport id hash; must stay in step with Equals,
            // which uses TransportId only.
            return HashCodeGenerator.CombineHashCodes(
                this.IsChild.GetHashCode(),
                EqualityComparer<string>.Default.GetHashCode(this.TransportId));
        }
        #endregion

        public override string ToString() => TransportId;
    }
}
