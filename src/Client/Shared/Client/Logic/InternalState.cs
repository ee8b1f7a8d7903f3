using Shared.Base.Types;

namespace Shared.Client.Logic;
//
//  ┌───────────────────────────────────────┐    ┌───────────────────────────────────────────┐         ┐
//  │                                       │    │                                           │         ┤
//  │               States                  │    │                    Actions                │         ┤
//  │                                       │    │     This action is the place where         │         ┤
//  │  - All possible states of the client  │    │     the logic functionality should         │         ┤
//  │                                       │    │     be done, all main responsibilities     │         ┤
//  │                                       │    │     of the client should be implemented    │         ┤
//  │                                       │    │     here. This process is called with      │         ┤
//  │  Will handle transitions between each │    │     a standard defined refresh rate and    ┤         ┤
//  │  different state in the client        │    │     is a place that can/should call        │         ┤
//  │  processor.                           │    │     transition.                            │         ┤
//  │                                       │    │                                            │         ┤
//  │                                       │    │                                            │         ┤
//  │                                       │    │                                            │  Internal State
//  └───────────────────────────────────────┘    └─────────────────┬─────────────────────────┘         ┤
//                                                                │                                   ┤
//                                                                │                                   ┤
//           *Before and After*                                   │                                   ┤
//  ────┬────────────────────────────┬─────┐                     │                                   ┤
//      │             ▲              │     │                     │                                   ┤
//      │   Source    │      Prepare │     │                     │                                   ┤
//      │  Internal   │      and     │     │                     ▼                                   ┤
//      │   State     │      Discard │     │     ┌───────────────────────────────────────────┐         ┤
//      │             │       Will   │     │     │                                           │         ┤
//      └──────────────────────────────┼     │     │                Transitions                │         ┤
//                    │              │     │     │     This is the only place the client      ┤         ┤
//                    │              │     │     │     transit between states. We will make   │         ┤
//                    │              │     │     │     sure only to transition from valid     │         ┤
//                    │         ┌────┴────┐│     │     states (set in the current state).     │         ┤
//       Transition   │         │ New Per-││     │     Before transiting to the new state     │         ┤
//      Has been      │         │ sistent ││     │     DiscardStateAsync will be called for   │         ┤
//      Done          │         │  State  ││◀────┤     the old state implementation, so that │         ┤
//           ▲        │         └─────────┘│     │     we can prepare the transition. When    │         ┤
//           │        └────────────────────┼         the transition has finished            │         ┤
//           └─────────┬─────────           │     │     PrepareStateAsync will be called for   │         ┤
//                     │                    │     │     the new state implementation.          │         ┤
//      ┌───────────────────────────────────┘     │                                           │         ┤
//      │             Source                      └───────────────────────────────────────────┘
//      │            Internal
//      │             State
//      └─────────────────────────────────────────────────────┘
//
//
public abstract class InternalState<T>(T logic) : IInternalState where T : IStateLogic
{
    /// <summary>
    /// Shared with the owning logic so states can call back into it, as SetupState and ProfileState
    /// do.
    /// </summary>
    protected readonly T Logic = logic;

    public abstract Task ProcessAsync(Time currentTime);
    /// <summary>
    /// Asked of the current state with the proposed next state, so each state lists the states it
    /// may leave for.
    /// </summary>
    protected abstract bool IsValidTransition(IInternalState newState);


    /// <summary>
    /// When the current state rejects the target, this returns false without calling Discard or
    /// Prepare, and the caller must keep its current state.
    /// </summary>
    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        if (IsValidTransition(newState) is false)
        {
            return false;
        }

        // Discard on the old state finishes before Prepare on the new one starts. For example,
        // sessions of removed profiles end before setup is prepared.
        await Logic.DiscardStateAsync(this).ConfigureAwait(false);
        await Logic.PrepareStateAsync(newState);
        // Returning true does not switch the state itself. The caller assigns the new state
        // afterward.
        return true;
    }
}
