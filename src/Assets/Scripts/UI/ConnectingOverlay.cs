/*
 * Builds, on its own canvas, a dimmed full-screen layer with a card holding a title, a spinning
 * arc, a status line and a cancel button, and shows it while the flow state is Connecting. Create
 * adds the component, builds the widgets and marks the overlay built. Update polls the flow state
 * every frame and toggles the root when it changes. Status text arrives through
 * Session.StatusChanged while enabled, and Cancel leaves the session.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    // "CONNECTING ... CANCEL" - a card with a blue arc spinning around a circular track.
    // Shown while GameFlow.State == Connecting; Cancel leaves the session.
    public sealed class ConnectingOverlay : MonoBehaviour
    {
        // Shown when the session has no status text yet.
        private const string DefaultStatus = "Connecting...";

        private GameObject m_Root;
        private RectTransform m_Card;
        private Image m_Arc;
        private TMPro.TextMeshProUGUI m_Status;
        private Button m_Cancel;

        /// <summary>
        /// Last visibility applied to m_Root, so the root is toggled only when the flow state
        /// actually changes.
        /// </summary>
        private bool m_Visible;
        /// <summary>
        /// Pop-in progress from 0 to 1; reset to 0 each time the overlay appears.
        /// </summary>
        private float m_PopIn;
        /// <summary>
        /// AddComponent runs OnEnable, and so subscribes to StatusChanged, before Build has filled
        /// the fields; Update and OnStatusChanged do nothing until this is set.
        /// </summary>
        private bool m_Built;

        internal static ConnectingOverlay Create()
        {
            var canvas = UIKit.CreateCanvas("WeTank Connecting", 30);
            try
            {
                var overlay = canvas.gameObject.AddComponent<ConnectingOverlay>();
                overlay.Build(canvas);
                overlay.m_Built = true;
                return overlay;
            }
            catch (System.Exception)
            {
                // A failed build would otherwise leave an empty canvas in the scene; the exception
                // is still rethrown to the caller.
                Destroy(canvas.gameObject);
                throw;
            }
        }

        private void Build(Canvas canvas)
        {
            var root = UIKit.Stretch(UIKit.Rect("Root", canvas.transform), 0f, 0f, 0f, 0f);
            m_Root = root.gameObject;

            var dim = UIKit.Fill(root, UIKit.Dim, "Dim");
            UIKit.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);
            dim.raycastTarget = true;               // catches stray clicks into the world

            var card = UIKit.Panel(root, UIKit.Cream, 36, outline: 6f, shadow: true, name: "Card");
            m_Card = card.rectTransform;
            // Fixed-size card, centered on screen.
            UIKit.Place(m_Card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        new Vector2(0f, 0f), new Vector2(640f, 450f));

            UIKit.VBox(m_Card, 16f, new RectOffset(40, 40, 30, 34), TextAnchor.UpperCenter);

            var title = UIKit.Title(m_Card, "CONNECTING", 60f, UIKit.Yellow,
                                    TextAlignmentOptions.Center, 0.24f, "Title");
            UIKit.Size(title, 560f, 68f);

            var spinner = UIKit.Rect("Spinner", m_Card);
            UIKit.Size(spinner, 120f, 120f);
            // One rounded sprite serves both track and arc; the arc is a radial fill from the top,
            // so its fillAmount is the fraction of the ring drawn.
            var ring = UIKit.RoundedSprite(56, 14);
            var track = UIKit.Fill(spinner, UIKit.CreamDark, "Track");
            track.sprite = ring;
            track.type = Image.Type.Simple;
            track.raycastTarget = false;
            UIKit.Stretch(track.rectTransform, 0f, 0f, 0f, 0f);
            m_Arc = UIKit.Fill(spinner, UIKit.Blue, "Arc");
            m_Arc.sprite = ring;
            m_Arc.type = Image.Type.Filled;
            m_Arc.fillMethod = Image.FillMethod.Radial360;
            m_Arc.fillOrigin = (int)Image.Origin360.Top;
            m_Arc.fillClockwise = true;
            m_Arc.fillAmount = 0.3f;
            m_Arc.raycastTarget = false;
            UIKit.Stretch(m_Arc.rectTransform, 0f, 0f, 0f, 0f);
            m_Arc.gameObject.AddComponent<Spinner>().DegreesPerSecond = -330f;

            m_Status = UIKit.Text(m_Card, DefaultStatus, 32f, UIKit.TextDark,
                                  TextAlignmentOptions.Center, "Status");
            UIKit.Size(m_Status, 560f, 80f);

            m_Cancel = UIKit.Button(m_Card, "CANCEL", UIKit.Red, UIKit.RedDark,
                                    OnCancel, 300f, 84f, 44f);

            // Off by default - the overlay appears with the Connecting flow state.
            m_Root.SetActive(false);
            // Starts hidden with m_Visible false, so the first Update that sees Connecting takes
            // the show path.
            m_Visible = false;
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled overlay receives no status updates.
            Session.StatusChanged += OnStatusChanged;
        }

        private void OnDisable()
        {
            Session.StatusChanged -= OnStatusChanged;
        }

        private void Update()
        {
            if (!m_Built) return;

            bool visible = GameFlow.State == FlowState.Connecting;
            if (visible != m_Visible)
            {
                m_Visible = visible;
                m_Root.SetActive(visible);
                if (visible)
                {
                    m_PopIn = 0f;       // restart the pop-in animation for this attempt
                    SetStatus(Session.Status);
                    // Cancel disables itself on click; each new showing re-enables it.
                    m_Cancel.interactable = true;
                }
            }
            // Visible frames swing the arc's fill between 0.16 and 0.68 of the ring, one cycle
            // about every 2.4 seconds.
            if (!visible) return;

            // Unscaled, so the overlay keeps animating while the game is paused.
            float dt = Time.unscaledDeltaTime;
            if (m_PopIn < 1f)
            {
                // At 7 per second the pop-in takes about 0.14 s; halfway, e = 1 - 0.5 * 0.5 =
                // 0.75, giving a scale of 0.975.
                m_PopIn = Mathf.MoveTowards(m_PopIn, 1f, dt * 7f);
                // Ease-out pop-in from 90% to full size.
                float e = 1f - (1f - m_PopIn) * (1f - m_PopIn);
                float scale = 0.9f + 0.1f * e;
                m_Card.localScale = new Vector3(scale, scale, 1f);
            }
            // Breathing arc: the Spinner owns the rotation, this only flexes the fill.
            m_Arc.fillAmount = 0.42f + 0.26f * Mathf.Sin(Time.unscaledTime * 2.6f);
        }

        private void OnStatusChanged(string status)
        {
            if (!m_Built) return;
            // Only follow the status while the overlay is shown or about to be.
            if (!m_Visible && GameFlow.State != FlowState.Connecting) return;
            // The event can fire before Update has flipped m_Visible in the same frame, so the
            // flow state is checked too.
            SetStatus(status);
        }

        private void SetStatus(string status)
        {
            // Null or empty status falls back to the default text.
            MenuWidgets.SetText(m_Status, string.IsNullOrEmpty(status) ? DefaultStatus : status);
        }

        private void OnCancel()
        {
            UIKit.ClearSelection();
            // Stops repeated clicks from calling Session.Leave again while the overlay is still
            // up.
            m_Cancel.interactable = false;
            Debug.Log("[WeTank] Connection cancelled by the player.");
            Session.Leave();
        }
    }
}
