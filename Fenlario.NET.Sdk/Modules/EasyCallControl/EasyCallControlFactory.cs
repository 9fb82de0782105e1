/*
 * Creates single- and multi-call wrappers for a device. Each method awaits a low-level call
 * control for the device and builds one CallState shared by a new CallStateController and the
 * wrapper. It then applies the optional initial state before returning.
 */
using System.Reactive;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl;

public class EasyCallControlFactory : IEasyCallControlFactory
{
    private readonly CallControlFactory callControlFactory;
    private readonly ILogger logger;

    public EasyCallControlFactory(IApi coreApi)
    {
        callControlFactory = new CallControlFactory(coreApi);
        // The core API passed in must also implement IApiInternal; otherwise this cast throws
        // InvalidCastException.
        logger = ((IApiInternal)coreApi).Logger;
    }

    public virtual async Task<ISingleCallControl> CreateSingleCallControl(IDevice device, SingleInitialState initialState = null)
    {
        var callControl = await callControlFactory.CreateCallControl(device);

        var callState = new CallState();
        // The controller and the wrapper each get their own Share() of the device signal stream.
        var controller = new CallStateController(callControl, callControl.DeviceSignals.Share(), callState, logger);
        var singleCallControl = new SingleCallControl(
            callControl.Connection,
            callControl.OnDisconnect,
            callControl.DeviceSignals.Share(),
            controller,
            callState,
            logger);

        if (initialState != null)
        {
            // A CallActive of true becomes one call, false none. Hold is not part of the
            // single-call initial state.
            await singleCallControl.SetInitialState(initialState.CallActive ? 1u : 0u, initialState.IsMuted);
        }

        return singleCallControl;
    }

    public virtual async Task<IMultiCallControl> CreateMultiCallControl(IDevice device, MultiInitialState initialState = null)
    {
        var callControl = await callControlFactory.CreateCallControl(device);

        var callState = new CallState();
        var controller = new CallStateController(callControl, callControl.DeviceSignals.Share(), callState, logger);
        var multiCallControl = new MultiCallControl(
            callControl.Connection,
            callControl.OnDisconnect,
            callControl.DeviceSignals.Share(),
            controller,
            callState,
            logger);

        if (initialState != null)
        {
            // SetInitialState throws SdkUsageException when OngoingCalls is 0 while IsMuted or
            // IsOnHold is set, so creation fails for such a state.
            await multiCallControl.SetInitialState(initialState.OngoingCalls, initialState.IsMuted, initialState.IsOnHold);
        }

        return multiCallControl;
    }

    /// <summary>
    /// Support is decided entirely by the low-level factory's check for the same device.
    /// </summary>
    public virtual bool SupportsEasyCallControl(IDevice potentialDevice)
        => callControlFactory.SupportsCallControl(potentialDevice);
}
