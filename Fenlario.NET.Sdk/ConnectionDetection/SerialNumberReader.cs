using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.GnProtocol.DataTypes;

namespace Fenlario.NET.Sdk.ConnectionDetection
{
    internal class SerialNumberReader : ISerialNumberReader
    {
        /// <summary>
        /// Legacy serial numbers only specifies primary child addresses.
        /// Newer firmware versions uses absolute addresses that supports indirect connectivity.
        /// </summary>
        private static readonly IReadOnlyList<Address> ConnectableChildGnpAddresses = new[]
            { Address.Headset1, Address.Headset2 };

        /// <summary>
        /// Uses legacy and new methods to read serial numbers for all connected devices.
        /// 
        /// Will always return a list with at least one serial number.
        /// </summary>
        public async Task<IReadOnlyList<string>> ReadSerialNumbers(IGnpCommunicationChannel gnpChannel, Address address)
        {
            // Starting empty means a failure of the connectivity read falls through to the legacy
            // read below.
            IReadOnlyList<string> serialNumbers = Array.Empty<string>();

            try
            {
                serialNumbers = await ReadConnectableSerialNumbers(gnpChannel, address);
            }
            catch (NackException)
            {
                //The isHeadset2 packet is not implemented, will be the case on older headset firmware versions
            }
            catch (FeatureNotSupportedException)
            {
                //This exception originates from the injectable CommunicationChannel.
                //It is thrown when communicating with old headset firmware not supporting reading device connectivity.
            }

            // An empty list here comes either from a swallowed exception or from every address
            // answering IllegalParam; both fall back to the legacy single read, so the result
            // always holds at least one entry.
            if(serialNumbers.Count == 0)
            {
                serialNumbers = await ReadSingleSerialNumber(gnpChannel, address);
            }

            return serialNumbers;
        }

        /// <summary>
        /// Read by only using the legacy method of reading the serial number, which only supports legacy methods of indirect connectivity (child devices directly attached to PC)
        /// </summary>
        private static async Task<IReadOnlyList<string>> ReadSingleSerialNumber(IGnpCommunicationChannel gnpChannel, Address address)
        {
            var serialNumberData = await gnpChannel.Read(address, IdentSubcommand.SerialNumber);
            var serialNumberString = Utf8String.From(serialNumberData).Value;
            return new[] { serialNumberString };
        }

        /// <summary>
        /// Read by use of native connectivity packets, all connected devices are discoverable.
        /// </summary>
        private static async Task<IReadOnlyList<string>> ReadConnectableSerialNumbers(IGnpCommunicationChannel gnpChannel, Address primaryAddress)
        {
            // The primary address comes first so its serial number leads the list; Distinct drops
            // it from the fixed child list if it is already one of them.
            var childAddresses = new[] { primaryAddress }
                .Concat(ConnectableChildGnpAddresses);

            var serialNumbers = new List<string>();

            foreach (var childAddress in childAddresses.Distinct())
            {
                try
                {
                    // Every request goes to the primary address, with the child's id as a one-byte
                    // parameter naming which device's serial to return.
                    var serialNumberData = await gnpChannel.Read(primaryAddress, IdentSubcommand.ExtSn, new Raw(new[]{(byte)childAddress.Id}));
                    var serialNumberString = Utf8String.From(serialNumberData).Value;
                    serialNumbers.Add(serialNumberString);
                }
                catch (NackException e) when (e.Nack == NackSubcommand.IllegalParam)
                {
                    // Configure addressed device is not available, ignore and read next address
                }
            }

            return serialNumbers;
        }
    }
}
