/*
 * Provides the operations shared by the call-control wrappers, each sent to the call state
 * controller tagged as a softphone request. The constructor ties a device disconnect to teardown.
 * It also starts a SignalRouter that connects device signals to the same controller and call
 * state. Teardown ends all calls, waits for the controller's teardown and then disposes the
 * controller. SetInitialState drives the controller through ordinary commands to reach a requested
 * starting state.
 */
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl;

internal abstract class EasyCallControlBase : IEasyCallControlBase
{
    private readonly ICallStateController callStateController;
    private readonly ILogger logger;

    internal SignalRouter SignalRouter { get; private set; }

    protected EasyCallControlBase(
        IConnection connection,
        IObservable<Unit> onDisconnect,
        IObservable<ICallControlSignal> deviceSignals,
        ICallStateController callStateController,
        ICallState callState,
        ILogger logger)
    {
        this.logger = logger;

        Connection = connection;
        OnDisconnect = onDisconnect;
        MuteState = callState.MuteState;
        RingState = callState.RingState;

        this.callStateController = callStateController;

        // Only the first disconnect triggers Teardown, with false for tryReleaseCallLock, and
        // nothing runs if the controller has already signalled teardown.
        OnDisconnect
            .Take(1)
            .TakeUntil(this.callStateController.OnTeardown)
            .Subscribe(async t =>
            {
                await Teardown(false);
            });

        SignalRouter = new SignalRouter(callState, callStateController, deviceSignals, logger);
        SignalRouter.SetupSignalListeners();
    }

    public IConnection Connection { get; }
    public IObservable<Unit> OnDisconnect { get; }
    public IObservable<MuteState> MuteState { get; }
    public IObservable<bool> RingState { get; }

    public abstract Task StartCall();
    public Task EndCall()
        => callStateController.EndCall(SignalSource.Softphone);

    public Task Mute()
        => callStateController.SetMute(Types.MuteState.Muted, SignalSource.Softphone);

    public Task Unmute()
        => callStateController.SetMute(Types.MuteState.Unmuted, SignalSource.Softphone);

    public Task RejectIncomingCall()
        => callStateController.RejectIncomingCall();

    public Task<bool> SignalIncomingCall(int ringTimeout = 15000)
        => callStateController.SignalIncomingCall(ringTimeout);

    public async Task Teardown(bool tryReleaseCallLock = true)
    {
        // The end-all request is not awaited; the method waits only on the teardown before
        // disposing the controller.
        callStateController.EndAllCalls(SignalSource.Softphone);
        await callStateController.Teardown(tryReleaseCallLock);
        callStateController.Dispose();
    }

    public async Task SetInitialState(uint ongoingCalls, bool muted = false, bool onHold = false)
    {
        // Mute or hold need a call to apply to, so either one with zero calls is logged and
        // refused with SdkUsageException.
        if (ongoingCalls == 0 && (muted || onHold))
        {
            var msg = "Unable to set initial state: IsMuted or IsOnHold cannot be true unless a call is started.\n" +
                "Set CallActive to true for SingleCallControl, or OngoingCalls to 1 or more for MultiCallControl.";
            logger.Write(msg, LogLevel.Error, StackLayer.NetLib);
            throw new SdkUsageException(msg);
        }

        if (ongoingCalls == 0)
        {
            // For zero calls, one call is started and EndCall repeats until OngoingCalls reads 0
            // or an EndCall throws, which stops the loop without rethrowing.
            await callStateController.StartCall(SignalSource.Softphone);

            do
            {
                try
                {
                    await callStateController.EndCall(SignalSource.Softphone);
                }
                catch (Exception)
                {
                    break;
                }
            } while (callStateController.CurrentState.OngoingCalls > 0);

            return;
        }

        // For example, ongoingCalls 2 issues two StartCall requests and then sets mute and hold
        // explicitly, so both are sent even when false.
        for (int i = 0; i < ongoingCalls; i++)
        {
            await callStateController.StartCall(SignalSource.Softphone);
        }

        var muteState = muted ? Types.MuteState.Muted : Types.MuteState.Unmuted;
        await callStateController.SetMute(muteState, SignalSource.Softphone);

        var holdState = onHold ? HoldState.OnHold : HoldState.NotOnHold;
        await callStateController.SetHold(holdState, SignalSource.Softphone);
    }
}
