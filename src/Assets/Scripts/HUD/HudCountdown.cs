using TMPro;
using UnityEngine;

namespace WeTank
{
    /// <summary>
    /// The big "3 / 2 / 1 / GO!" countdown at the start of a round.
    /// </summary>
    /// <remarks>
    /// It hangs off <see cref="MatchClient.PhaseChanged"/> and reads
    /// <see cref="MatchClient.PhaseSecondsLeft"/>, nothing else.
    /// </remarks>
    public sealed class HudCountdown : MonoBehaviour
    {
        /// <summary>How long a number springs in for, from 2.2x its size down to 1x.</summary>
        private const float NumberPopSeconds = 0.3f;

        /// <summary>How long "GO!" stays on screen before it begins to fade.</summary>
        private const float GoSeconds = 0.8f;

        /// <summary>How long "GO!" springs in for, from 2.5x its size down to 1x.</summary>
        private const float GoPopSeconds = 0.25f;

        /// <summary>How long "GO!" takes to fade away again.</summary>
        private const float GoFadeSeconds = 0.3f;

        private RectTransform m_NumberRoot;
        private RectTransform m_NumberRt;
        private TextMeshProUGUI m_Number;
        private CanvasGroup m_NumberGroup;
        private RectTransform m_GoRt;
        private CanvasGroup m_GoGroup;

        private bool m_Built;

        /// <summary>The digit on screen, or 0 when nothing is.</summary>
        private int m_ShownNumber;

        /// <summary><c>Time.unscaledTime</c> the current number arrived.</summary>
        private float m_NumberAt;

        /// <summary>When "GO!" appeared; pushed far ago until it does.</summary>
        private float m_GoAt = -100f;

        private bool m_GoShown;

        /// <summary>
        /// Builds the countdown in its own overlay <see cref="Canvas"/>, shared with
        /// nothing else, and hangs it on <see cref="MatchClient.PhaseChanged"/>.
        /// </summary>
        public static HudCountdown Create()
        {
            Canvas canvas = HudStyle.CreatePassiveCanvas("WeTank Countdown", 25);
            HudCountdown result = canvas.gameObject.AddComponent<HudCountdown>();
            result.Build(canvas);
            return result;
        }

        private void Build(Canvas canvas)
        {
            RectTransform area = UIKit.Stretch(UIKit.Rect("Countdown", canvas.transform));

            // --- The number, centred, on its own so it can spring independently of
            //     the layout it sits in -------------------------------------------
            m_NumberRoot = UIKit.Stretch(UIKit.Rect("Number Group", area));
            m_NumberGroup = m_NumberRoot.gameObject.AddComponent<CanvasGroup>();
            m_NumberGroup.blocksRaycasts = false;
            m_NumberGroup.interactable = false;

            // "GET READY!" and the digit share one group, so hiding the group hides
            // them together.
            UIKit.Place(
                UIKit.Title(m_NumberRoot, "GET READY!", 64f, Color.white, name: "Get Ready").rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 250f), new Vector2(1000f, 90f));

            m_Number = UIKit.Title(m_NumberRoot, "3", 300f, UIKit.Yellow, popDelay: 0.3f, name: "Number");
            m_NumberRt = m_Number.rectTransform;
            UIKit.Place(
                m_NumberRt,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 40f), new Vector2(700f, 380f));

            m_NumberRoot.gameObject.SetActive(false);

            // --- "GO!" ------------------------------------------------------
            TextMeshProUGUI go = UIKit.Title(area, "GO!", 300f, UIKit.Green, popDelay: 0.3f, name: "Go");
            m_GoRt = go.rectTransform;
            UIKit.Place(
                m_GoRt,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 40f), new Vector2(1000f, 380f));
            m_GoGroup = go.gameObject.AddComponent<CanvasGroup>();
            m_GoGroup.blocksRaycasts = false;
            m_GoGroup.interactable = false;
            go.gameObject.SetActive(false);

            m_Built = true;
            MatchClient.PhaseChanged += OnPhaseChanged;
        }

        private void OnDestroy()
        {
            // PhaseChanged is static, so it would keep calling this destroyed instance without
            // this.
            MatchClient.PhaseChanged -= OnPhaseChanged;
        }

        /// <summary>
        /// Times the "GO!" off the round actually starting: the edge from
        /// <see cref="MatchPhase.Countdown"/> to <see cref="MatchPhase.Playing"/>.
        /// The "Go!" sound rides the same edge.
        /// </summary>
        private void OnPhaseChanged(MatchPhase previous, MatchPhase current)
        {
            if (previous != MatchPhase.Countdown || current != MatchPhase.Playing)
            {
                return;
            }

            // Unscaled time, so a changed time scale neither stretches nor freezes the "GO!"
            // timing.
            m_GoAt = Time.unscaledTime;

            // m_GoAt is already set, so a failing sound only logs a warning. It still shows "GO!"
            // and does not throw out of the event.
            try
            {
                Sfx.Play(SfxId.CountdownGo);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[WeTank] Countdown GO sound failed: " + e.Message);
            }
        }

        private void Update()
        {
            // Update does nothing until Build has filled in every reference.
            if (!m_Built)
            {
                return;
            }

            float now = Time.unscaledTime;
            bool inSession = GameFlow.InSession;
            MatchPhase phase = MatchClient.Phase;

            // Rounds up, so 2.4 s left shows 3 and 0.3 s shows 1. Zero or less, or any other phase
            // or no session, gives 0, which hides the number.
            int number = inSession && phase == MatchPhase.Countdown
                ? Mathf.CeilToInt(MatchClient.PhaseSecondsLeft)
                : 0;

            // Only a change restarts the spring and plays a tick, so each digit ticks once.
            // m_ShownNumber starts at 0, matching the hidden group, so the first digit counts as a
            // change.
            if (number != m_ShownNumber)
            {
                m_ShownNumber = number;
                HudStyle.SetActive(m_NumberRoot.gameObject, number > 0);

                if (number > 0)
                {
                    m_Number.text = HudStyle.Number(number);
                    m_NumberAt = now;
                    Sfx.Play(SfxId.CountdownTick);
                }
            }

            if (number > 0)
            {
                // t runs from 0 to 1 over 0.3 s. LerpUnclamped keeps any easing value past 1
                // instead of clamping it, and from t = 1 the scale snaps to exactly 1.
                float t = (now - m_NumberAt) / NumberPopSeconds;
                HudStyle.SetScale(m_NumberRt, t >= 1f
                    ? 1f
                    : Mathf.LerpUnclamped(2.2f, 1f, HudStyle.EaseOutBack(t)));
                // Fades in over 0.1 s: half opaque 0.05 s after the digit arrives.
                HudStyle.SetAlpha(m_NumberGroup, Mathf.Clamp01((now - m_NumberAt) / 0.1f));
            }

            // --- GO! --------------------------------------------------------
            float sinceGo = now - m_GoAt;
            // m_GoAt starts at -100, so "GO!" stays hidden until the first Countdown-to-Playing
            // edge. Leaving the session or the Playing phase hides it at once.
            bool goVisible = sinceGo >= 0f && sinceGo < GoSeconds && inSession && phase == MatchPhase.Playing;
            if (goVisible != m_GoShown)
            {
                m_GoShown = goVisible;
                HudStyle.SetActive(m_GoRt.gameObject, goVisible);
            }

            if (goVisible)
            {
                // Springs from 2.5x to 1x over the first 0.25 s, then keeps growing by 0.3 per
                // second. At 0.8 s that is 1 + 0.55 * 0.3 = 1.165.
                float scale = sinceGo < GoPopSeconds
                    ? Mathf.LerpUnclamped(2.5f, 1f, HudStyle.EaseOutBack(sinceGo / GoPopSeconds))
                    : 1f + (sinceGo - GoPopSeconds) * 0.3f;
                HudStyle.SetScale(m_GoRt, scale);
                // Alpha is (0.8 - sinceGo) / 0.3, clamped: fully opaque until 0.5 s, 0.5 at 0.65 s
                // and 0 at 0.8 s. So the fade happens inside GoSeconds, not after it.
                HudStyle.SetAlpha(m_GoGroup, Mathf.Clamp01((GoSeconds - sinceGo) / GoFadeSeconds));
            }
        }
    }
}
