/*
 * Immutable event payload holding a data flow, a role and a device identifier string, each fixed
 * at construction.
 */
using System;
using NAudio.CoreAudioApi;

namespace AudioBridge.Core.Services;

public sealed class DefaultDeviceChangedEventArgs : EventArgs
{
    public DefaultDeviceChangedEventArgs(DataFlow flow, Role role, string deviceId)
    {
        Flow = flow;
        Role = role;
        DeviceId = deviceId;
    }

    public DataFlow Flow { get; }
    public Role Role { get; }
    public string DeviceId { get; }
}
