using System;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The top-level screen flow: main menu, connecting, in a session. Raises Changed on every change.
    /// </summary>
    public static class GameFlow
    {
        public static FlowState State { get; private set; } = FlowState.Boot;
        public static bool InSession => State == FlowState.InSession;
        public static event Action Changed;

        public static void Set(FlowState state)
        {
            if (state == State) return;
            Debug.Log($"[WeTank] Flow {State} -> {state}");
            State = state;
            Changed?.Invoke();
        }

        /// <summary>
        /// Whether a tank's input counts now: menu bots drive outside a session, match tanks only
        /// while their match is being played.
        /// </summary>
        public static bool ControlsEnabledFor(TankActor tank)
        {
            if (tank.Kind == TankKind.MenuBot) return !InSession;
            return InSession && MatchClient.Phase == MatchPhase.Playing;
        }
    }
}
