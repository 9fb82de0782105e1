/*
 * Decodes a count-prefixed byte list, where the first byte says how many following bytes become
 * softphone values.
 */
using System.Linq;
using Fenlario.NET.Sdk.GNP.Types;

namespace Fenlario.NET.Sdk.Modules.CallControl.DeviceInit.Gnp
{
    internal static class SoftphoneCollection
    {
        public static DevicePreferredSoftphone[] Parse(byte[] data) => data
            .Skip(1)
            .Take(data[0])
            .Select(b => (DevicePreferredSoftphone)b)
            .ToArray();
    }
}
