/*
 * Picks the EventBase subclass by the "event" key through SwitchConverter, and returns
 * EventUnknown for tags not listed. The table uses each class's EventKey constant, so the key
 * matched here and the tag that class's constructor writes into Event are the same string.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;

namespace Fenlario.NET.Sdk.DeviceConnector.Protocol.Serializer;

internal class JsonEventConverter : SwitchConverter<EventBase>
{
    public JsonEventConverter() : base("event", EventMakers)
    {
    }

    /// <summary>
    /// Each maker builds an instance only so SwitchConverter can learn its runtime type; the
    /// message is then deserialized into a fresh object of that type, whose constructor sets Event.
    /// A new event class needs an entry here or it arrives as EventUnknown.
    /// </summary>
    private static readonly Dictionary<string, Func<EventBase>> EventMakers =
        new()
        {
            {EventReady.EventKey, () => new EventReady()},
            {EventAttach.EventKey, () => new EventAttach()},
            {EventDetach.EventKey, () => new EventDetach()},
            {EventHidInput.EventKey, () => new EventHidInput()},
            {EventResponseCallLock.EventKey, () => new EventResponseCallLock()},
            {EventCallLockReleased.EventKey, () => new EventCallLockReleased()},
            {EventResponseGnpLock.EventKey, () => new EventResponseGnpLock()},
            {EventResponseHidFeature.EventKey, () => new EventResponseHidFeature()},
            {EventSoftphoneInFocus.EventKey, () => new EventSoftphoneInFocus()},
            {EventLog.EventKey, () => new EventLog()},
            {EventPowerModeChange.EventKey, () => new EventPowerModeChange()},
            {EventGnpInput.EventKey, () => new EventGnpInput()},
            {EventDeviceScanComplete.EventKey, () => new EventDeviceScanComplete()}
        };

    protected override EventBase MakeDefault(string key, string jsonString)
    {
        return new EventUnknown(key, jsonString);
    }
}
