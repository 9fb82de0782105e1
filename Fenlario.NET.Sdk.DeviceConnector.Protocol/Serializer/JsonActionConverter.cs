/*
 * Turns incoming JSON into the matching ActionBase subclass by the value of its "action" key,
 * using SwitchConverter's dispatch; tags not in the table become ActionUnknown.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer
{
    internal class JsonActionConverter : SwitchConverter<ActionBase>
    {
        public JsonActionConverter() : base("action", ActionMakers)
        {
        }

        /// <summary>
        /// Keys must match the incoming "action" strings exactly, case included; a new action type
        /// needs an entry here or it arrives as ActionUnknown.
        /// </summary>
        private static readonly Dictionary<string, Func<ActionBase>> ActionMakers = new()
        {
            { "hid-output", () => new ActionHidOutput() },
            { "release-gnp-lock", () => new ActionReleaseGnpLock() },
            { "release-call-lock", () => new ActionReleaseCallLock() },
            { "request-call-lock", () => new ActionRequestCallLock() },
            { "request-gnp-lock", () => new ActionRequestGnpLock() },
            { "request-hid-feature", () => new ActionRequestHidFeature() },
            { "set-hid-feature", () => new ActionSetHidFeature() },
            { "set-softphone-info", () => new ActionSetSoftphoneInfo() },
            { "use-gnp", () => new ActionUseGnp() },
            { "gnp-output", () => new ActionGnpOutput() }
        };

        /// <summary>
        /// Receives the unmatched tag and the message re-serialized as JSON.
        /// </summary>
        protected override ActionBase MakeDefault(string key, string jsonString)
        {
            return new ActionUnknown(key, jsonString);
        }
    }
}
