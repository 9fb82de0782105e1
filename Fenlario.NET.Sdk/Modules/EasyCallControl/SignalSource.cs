/*
 * Marks whether a signal or command came from the device or from the softphone, as one of two
 * fixed instances compared by their FromDevice flag.
 */
using System;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl
{
    internal sealed class SignalSource : IEquatable<SignalSource>
    {
        /// <summary>
        /// The constructor is private, so these two are the only instances.
        /// </summary>
        public static readonly SignalSource Device = new SignalSource(true);
        public static readonly SignalSource Softphone = new SignalSource(false);

        private SignalSource(bool fromDevice)
        {
            FromDevice = fromDevice;
        }

        public bool FromDevice { get; }

        public bool FromSoftphone => !FromDevice;

        public bool Equals(SignalSource other)
        {
            // Equality and hash use only FromDevice, so a null argument is never equal.
            return other != null && other.FromDevice == FromDevice;
        }

        public override bool Equals(object obj)
        {
            return obj is SignalSource other && Equals(other);
        }

        public override int GetHashCode()
        {
            return FromDevice.GetHashCode();
        }
    }
}
