/*
 * Adds the multi-call operations to the shared base: starting calls, accepting an incoming call,
 * holding, resuming and ending all calls, each forwarded to the call state controller as a
 * softphone request.
 */
using System.Reactive;
using System.Reactive.Linq;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl;

internal partial class MultiCallControl : EasyCallControlBase, IMultiCallControl
{
    private readonly CallStateController callStateController;

    public IObservable<int> OngoingCalls { get; }
    public IObservable<HoldState> HoldState { get; }
    public IObservable<Unit> SwapRequest { get; }

    public override Task StartCall()
        => callStateController.StartCall(SignalSource.Softphone);

    /// <summary>
    /// Defaults to AcceptIncomingCallBehavior.EndCurrent when no behavior is given.
    /// </summary>
    public Task AcceptIncomingCall(AcceptIncomingCallBehavior behavior = AcceptIncomingCallBehavior.EndCurrent)
        => callStateController.AcceptIncomingCall(behavior, SignalSource.Softphone);

    /// <summary>
    /// Hold and Resume set an explicit hold state rather than toggling it.
    /// </summary>
    public Task Hold()
        => callStateController.SetHold(Types.HoldState.OnHold, SignalSource.Softphone);

    public Task Resume()
        => callStateController.SetHold(Types.HoldState.NotOnHold, SignalSource.Softphone);

    public Task EndAll()
        => callStateController.EndAllCalls(SignalSource.Softphone);
}
