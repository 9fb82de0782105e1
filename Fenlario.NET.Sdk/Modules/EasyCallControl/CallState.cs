/*
 * Holds the call-control state as an immutable record and publishes each new version through a
 * subject, from which one stream per aspect is derived. State changes only through TransitionTo or
 * ClearIgnoredSignals. Both go through SetState, which updates CurrentState before pushing the
 * record out. The derived streams end once UnsubscribeState fires. Ignore rules combine a fixed
 * list of signal types with type-and-value pairs held in the current state.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using Fenlario.NET.Sdk.Modules.CallControl.Signals;
using Fenlario.NET.Sdk.Modules.EasyCallControl.Types;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Modules.EasyCallControl;

internal sealed record InternalState
{
    public int OngoingCalls { get; init; }
    public MuteState MuteState { get; init; }
    public HoldState HoldState { get; init; }
    public IncomingCallState IncomingCall { get; init; }
    public (SignalType type, bool value)[] IgnoreSignals { get; init; }
    public int SwapToggle { get; init; }

    public InternalState()
    {
        OngoingCalls = 0;
        MuteState = MuteState.NoOngoingCalls;
        HoldState = HoldState.NoOngoingCalls;
        IncomingCall = IncomingCallState.NoIncoming;
        IgnoreSignals = [];
        SwapToggle = 0;
    }
}

internal sealed class CallState : ICallState, IDisposable
{
    private bool disposed;

    /// <summary>
    /// A BehaviorSubject replays its latest record to each new subscriber, so a stream subscribed
    /// late still starts from the current state.
    /// </summary>
    private readonly BehaviorSubject<InternalState> internalState = new(new InternalState());
    private readonly List<SignalType> alwaysIgnoredSignals = [];
    private readonly Subject<Unit> onUnsubscribe = new();

    public InternalState CurrentState { get; private set; } = new InternalState();

    internal CallState()
    {
        InternalState = internalState.AsObservable();
        var untilUnsubscribed = InternalState.TakeUntil(onUnsubscribe);

        OngoingCalls = untilUnsubscribed.Select(s => s.OngoingCalls).DistinctUntilChanged();
        CallActive = untilUnsubscribed.Select(s => s.OngoingCalls != 0).DistinctUntilChanged();
        MuteState = untilUnsubscribed.Select(s => s.MuteState).DistinctUntilChanged();
        RingState = untilUnsubscribed.Select(s => s.IncomingCall is IncomingCallState.AwaitingResponse or IncomingCallState.ResolvingResponse).DistinctUntilChanged();
        HoldState = untilUnsubscribed.Select(s => s.HoldState).DistinctUntilChanged();

        // Skip(1) drops the first SwapToggle value a subscriber receives, the current one, so only
        // a later change of the toggle yields a swap event.
        SwapEvents = untilUnsubscribed
            .Select(s => s.SwapToggle)
            .DistinctUntilChanged()
            .Noop()
            .Skip(1);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        onUnsubscribe.Dispose();
        internalState.Dispose();
    }

    public IObservable<InternalState> InternalState { get; }
    public IObservable<int> OngoingCalls { get; }
    public IObservable<bool> CallActive { get; }
    public IObservable<bool> RingState { get; }
    public IObservable<MuteState> MuteState { get; }
    public IObservable<HoldState> HoldState { get; }
    public IObservable<Unit> SwapEvents { get; }

    /// <summary>
    /// Completing the unsubscribe trigger ends every derived stream through TakeUntil, and then the
    /// raw state stream completes as well; SetState still updates CurrentState afterwards.
    /// </summary>
    public void UnsubscribeState()
    {
        onUnsubscribe.OnNext(Unit.Default);
        onUnsubscribe.OnCompleted();
        internalState.OnCompleted();
    }

    public void TransitionTo(Func<InternalState, InternalState> stateChange)
        => SetState(stateChange(CurrentState));

    private void SetState(InternalState newState)
    {
        // After Dispose the subjects are gone, so the change is dropped and CurrentState keeps its
        // last value.
        if (disposed) return;
        CurrentState = newState;
        internalState.OnNext(newState);
    }

    public void ClearIgnoredSignals()
        => SetState(CurrentState with { IgnoreSignals = [] });

    /// <summary>
    /// A type added through AlwaysIgnore is skipped whatever its value, while an IgnoreSignals
    /// entry must match both type and value, so (T, true) skips T reporting true but not T
    /// reporting false.
    /// </summary>
    public bool ShouldIgnore(ICallControlSignal signal)
        => alwaysIgnoredSignals.Contains(signal.Type)
        || CurrentState.IgnoreSignals.Any(ignoredSignal => ignoredSignal.type == signal.Type && ignoredSignal.value == signal.Value);

    public void AlwaysIgnore(SignalType[] signalTypes) => alwaysIgnoredSignals.AddRange(signalTypes);
}
