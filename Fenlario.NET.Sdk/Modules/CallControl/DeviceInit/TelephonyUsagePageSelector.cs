/*
 * Tries to switch a device into the GN telephony working state and reports whether that worked.
 * When the device exposes the proprietary feature report, it is set and read back. Otherwise the
 * state is changed over GNP by changing the preferred softphone. That path reads the current
 * softphone and looks up its state in the table. Only when that state differs does it read the
 * available softphones and write the first one whose state matches.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm.Hid;
using Fenlario.NET.Sdk.GNP;
using Fenlario.NET.Sdk.GNP.Types;
using Fenlario.NET.Sdk.GnProtocol;
using Fenlario.NET.Sdk.Modules.CallControl.DeviceInit.Gnp;
using System.Linq;
using ReportType = Fenlario.NET.Sdk.Comm.ReportType;

namespace Fenlario.NET.Sdk.Modules.CallControl.DeviceInit
{
    internal static class TelephonyUsagePageSelector
    {
        /// <summary>
        /// Maps each softphone to the HID working state it selects. A softphone missing from this
        /// table makes the indexer lookups below throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<DevicePreferredSoftphone, HidWorkingState> HidStateBySoftphone =
            new Dictionary<DevicePreferredSoftphone, HidWorkingState>
            {
                {DevicePreferredSoftphone.Skype, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Cisco, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Avaya, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Siemens, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Ibm, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Aastra, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Fenlario, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Nec, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.Shoretel, HidWorkingState.GnTelephony},
                {DevicePreferredSoftphone.MsOc, HidWorkingState.StdTelephony},
                {DevicePreferredSoftphone.Alcatel, HidWorkingState.StdTelephony},
                {DevicePreferredSoftphone.Other, HidWorkingState.StdTelephony},
                {DevicePreferredSoftphone.Nortel, HidWorkingState.Unknown},
                {DevicePreferredSoftphone.Generic, HidWorkingState.Unknown},
            };

        public static async Task<bool> SetDefaultTelephonyFeature(IHidIOChannel hidChannel, IDefaultGnpChannel gnpChannel)
        {
            if (hidChannel.ContainsUsage(Usage.GnTelephony.ProprietaryTelephonyControl, ReportType.Feature))
            {
                // Writes 1 and reads the report back. Success means the device echoed 1, so a
                // device that ignored the write yields false.
                hidChannel.SetFeatureReport(Usage.GnTelephony.ProprietaryTelephonyControl, 1);
                var data = await hidChannel
                    .GetFeatureReport(Usage.GnTelephony.ProprietaryTelephonyControl);

                return data == 1;
            }
            // Without that feature usage, the state is changed through GNP instead.
            return await SetHidWorkingStateViaGnp(gnpChannel, HidWorkingState.GnTelephony);
        }

        static async Task<bool> SetHidWorkingStateViaGnp(IDefaultGnpChannel gnpChannel, HidWorkingState desiredState)
        {
            var currentSoftphone = await gnpChannel
                .Read(SoftphoneCommand.PreferredSoftphone())
                .Deserialize(PreferredSoftphone.Parse);

            // This read and lookup sit outside the try, so their failures reach the caller rather
            // than returning false.
            if (HidStateBySoftphone[currentSoftphone.Value] == desiredState)
            {
                return true;
            }

            try
            {
                // If no available softphone has the desired state, nothing is written.
                var softphone = await FindAvailableSoftphoneWithDesiredState(gnpChannel, desiredState);
                if (softphone == null)
                {
                    return false;
                }
                await gnpChannel.Write(SoftphoneCommand.PreferredSoftphone(), new PreferredSoftphone(softphone.Value));

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        static async Task<DevicePreferredSoftphone?> FindAvailableSoftphoneWithDesiredState(
            IDefaultGnpChannel gnpChannel, 
            HidWorkingState desiredState)
        {
            var softphones = await gnpChannel.Read(IdentSubcommand.AvailableSoftphones)
                .Deserialize(SoftphoneCollection.Parse);

            // Casting to nullable lets FirstOrDefault return null when nothing matches, instead of
            // the enum default, which could be a real softphone.
            return softphones
                .Cast<DevicePreferredSoftphone?>()
                .FirstOrDefault(x => HidStateBySoftphone[x.Value] == desiredState);
        }
    }
}
