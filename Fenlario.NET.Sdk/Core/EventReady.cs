/*
 * Holds a version string and an installed flag, both settable only from within the SDK assembly.
 */
using System;
using Fenlario.NET.Sdk.DeviceConnection;

namespace Fenlario.NET.Sdk.Core
{
    public class EventReady
    {
        public string Version { get; internal set; }

        public bool FenlarioDirectInstalled { get; internal set; }
    }
}
