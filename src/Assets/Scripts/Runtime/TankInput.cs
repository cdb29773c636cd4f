using UnityEngine;
using UnityEngine.EventSystems;

namespace WeTank
{
    public sealed class HumanTankInput : ITankInput
    {
        private bool m_BombHeld;

        public TankCommand ReadCommand(TankActor tank)
        {
            // Bomb key is edge-detected: holding it is one drop, not a stream.
            bool wantBomb = !InputGate.GameplayBlocked && (Input.GetMouseButton(1) || Input.GetKey(KeyCode.E));
            // True only on the frame the button or key goes down.
            bool dropBomb = wantBomb && !m_BombHeld;
            // This is updated even while gameplay is blocked. Because wantBomb is false then, a
            // key still held when the block lifts counts as a new press.
            m_BombHeld = wantBomb;

            if (InputGate.GameplayBlocked) return default(TankCommand);

            // The "Tank Bullet" button may be missing from the input settings;
            // an unknown name throws, so SafeButton falls back to mouse and key.
            bool fire = SafeButton("Tank Bullet") || Input.GetKey(KeyCode.Space);
            // A left click over UI is not fire unless R or Space, which fire by key, is also held.
            if (fire && Input.GetMouseButton(0) && !Input.GetKey(KeyCode.R) && !Input.GetKey(KeyCode.Space)
                && PointerOverUI()) fire = false; // clicking a UI control is not firing

            return new TankCommand
            {
                Throttle = Mathf.Clamp(Input.GetAxisRaw("Vertical"), -1f, 1f),
                Turn     = Mathf.Clamp(Input.GetAxisRaw("Horizontal"), -1f, 1f),
                Fire     = fire,
                DropBomb = dropBomb,
            };
        }

        private static bool SafeButton(string axis)
        {
            try { return Input.GetButton(axis); }
            catch (System.ArgumentException) { return Input.GetMouseButton(0) || Input.GetKey(KeyCode.R); }
        }

        private static bool PointerOverUI()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }
    }
}
