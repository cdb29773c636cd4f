// Stand-in for UnityEngine.Input (Unity engine's old input manager): key and mouse state set by the player
// program or a test; down/up edges per frame; axes from the keys and the mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps key and mouse state that the player program or a test feeds in through SetKey and
    /// SetMouseButton, because this stub reads no device. Sync turns the presses gathered between
    /// frames into the down edges that the queries report for one frame.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_pressed = new(), s_downNow = new();
        static readonly bool[] s_mouse = new bool[3], s_mousePressed = new bool[3], s_mouseReleased = new bool[3],
            s_mouseDownNow = new bool[3], s_mouseUpNow = new bool[3];
        static Vector3 s_mousePosition, s_lastMouse;
        static Vector2 s_scroll, s_pendingScroll, s_mouseDelta;
        static int s_frame = -1;

        // ---- the device's part (the player program or a test) ----
        public static void SetKey(KeyCode key, bool down)
        {
            if (!down)
            {
                s_held.Remove(key);
            }
            else if (s_held.Add(key))
            {
                s_pressed.Add(key);
            }
        }
        public static void SetMouseButton(int button, bool down)
        {
            if (s_mouse[button] != down)
            {
                (down ? s_mousePressed : s_mouseReleased)[button] = true;
            }
            s_mouse[button] = down;
        }

        /// <summary>Takes this frame's edges (PlayerLoop.Frame calls it first), so a press between frames counts once.</summary>
        internal static void Sync()
        {
            if (s_frame == Time.frameCount)
            {
                return;
            }
            s_frame = Time.frameCount;
            s_downNow.Clear();
            s_downNow.UnionWith(s_pressed);
            s_pressed.Clear();
            for (int i = 0; i < s_mouse.Length; i++)
            {
                s_mouseDownNow[i] = s_mousePressed[i];
                s_mouseUpNow[i] = s_mouseReleased[i];
                s_mousePressed[i] = s_mouseReleased[i] = false;
            }
            s_scroll = s_pendingScroll;
            s_pendingScroll = Vector2.zero;
            s_mouseDelta = new Vector2(s_mousePosition.x - s_lastMouse.x, s_mousePosition.y - s_lastMouse.y);
            s_lastMouse = s_mousePosition;
        }

        // ---- queries (a press and release between two frames still reads as held for one frame) ----
        public static bool GetKey(KeyCode key)
        {
            Sync();
            return s_held.Contains(key) || s_downNow.Contains(key);
        }
        public static bool GetKeyDown(KeyCode key)
        {
            Sync();
            return s_downNow.Contains(key);
        }
        public static bool GetMouseButton(int button)
        {
            Sync();
            return s_mouse[button] || s_mouseDownNow[button];
        }
        public static bool GetMouseButtonDown(int button)
        {
            Sync();
            return s_mouseDownNow[button];
        }
        public static bool GetMouseButtonUp(int button)
        {
            Sync();
            return s_mouseUpNow[button];
        }
        public static Vector3 mousePosition
        {
            get => s_mousePosition;
            // This stub lets callers set the position, unlike Unity, where Input.mousePosition is
            // read-only and comes from the device.
            set => s_mousePosition = value;
        }
        public static Vector2 mouseScrollDelta
        {
            get
            {
                Sync();
                return s_scroll;
            }
        }

        /// <summary>
        /// This stub applies no smoothing, so keyboard axes jump straight to -1, 0 or 1, unlike
        /// Unity, whose GetAxis eases toward the target value.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            Sync();
            switch (axisName)
            {
                case "Horizontal": return Pair(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return s_mouseDelta.x * 0.1f;
                case "Mouse Y": return s_mouseDelta.y * 0.1f;
                default: throw new ArgumentException($"Input Axis {axisName} is not setup.");
            }
        }
        static float Pair(KeyCode pos, KeyCode pos2, KeyCode neg, KeyCode neg2)
            => (GetKey(pos) || GetKey(pos2) ? 1f : 0f) - (GetKey(neg) || GetKey(neg2) ? 1f : 0f);

        public static bool GetButton(string buttonName) => buttonName == "Jump" ? GetKey(KeyCode.Space) : throw NotSetUp(buttonName);
        public static bool GetButtonDown(string buttonName) => buttonName == "Jump" ? GetKeyDown(KeyCode.Space) : throw NotSetUp(buttonName);
        static ArgumentException NotSetUp(string name) => new ArgumentException($"Input Button {name} is not setup.");

        /// <summary>Releases every key and button (tests).</summary>
        internal static void Reset()
        {
            foreach (var set in new[] { s_held, s_pressed, s_downNow })
            {
                set.Clear();
            }
            foreach (var arr in new[] { s_mouse, s_mousePressed, s_mouseReleased, s_mouseDownNow, s_mouseUpNow })
            {
                Array.Clear(arr);
            }
            s_mousePosition = s_lastMouse = Vector3.zero;
            s_scroll = s_pendingScroll = s_mouseDelta = Vector2.zero;
            s_frame = -1;
        }
    }
}
