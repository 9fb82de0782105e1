/*
 * Wraps a stream of devices in an observable collection and answers whether a device with a given
 * id is currently held. It compares ids with Equals against the collection's current value,
 * fetched again on each call.
 */
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using System;
using System.Collections.Generic;
using System.Linq;

using static System.Reactive.Linq.Observable;

namespace Fenlario.NET.Sdk.Core
{
    internal sealed class DeviceCollection : IDisposable
    {
        public DeviceCollection(IObservable<IDevice> source, ILogger logger = null)
        {
            DeviceObservables = new ObservableCollection<IDevice>(source, logger);
        }

        public IObservableCollection<IDevice> DeviceObservables {get;}
        private IEnumerable<IDevice> Devices => DeviceObservables.GetValue();

        public bool Contains(IDeviceId deviceId) =>
            Devices.Any(d => d.Id.Equals(deviceId));

        public void Dispose()
        {
            DeviceObservables.Dispose();
        }
    }
}
