/*
 * Shows a full-screen card while the session is in the RoundOver phase. Update shows or hides the
 * root when visibility changes and plays the win sound each time the card appears. It rebuilds the
 * contents through Refresh whenever m_Dirty is set, which happens on showing and on each
 * MatchClient.LobbyChanged. Refresh reads the lobby snapshot for the winner title and the
 * standings, then sizes the panel to the table and moves the countdown and button below it. While
 * the card is visible, each frame also updates the seconds text when the whole-second value
 * changes, shows the button only on the server and springs the title in.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>
    /// The end-of-round card: who won, the standings, and (on the host) the button back
    /// to the lobby.
    /// </summary>
    public sealed class HudRoundOver : MonoBehaviour
    {
        private const float PanelWidth = 720f;

        /// <summary>Where the standings panel's top edge sits, under the title.</summary>
        private const float PanelTop = 196f;

        /// <summary>How far below the panel's top edge the table starts, under its heading.</summary>
        private const float TableTop = 72f;

        /// <summary>How long the title takes to spring in.</summary>
        private const float TitlePopSeconds = 0.45f;

        private RectTransform m_Root;
        private RectTransform m_TitleRt;
        private TextMeshProUGUI m_Title;
        private RectTransform m_Panel;
        private HudStandingsTable m_Table;
        private TextMeshProUGUI m_Countdown;
        private Button m_Button;
        private bool m_Built;
        private bool m_Visible;
        private float m_ShownAt;
        private bool m_Dirty = true;

        /// <summary>
        /// int.MinValue never matches a real value, so the first comparison always writes; a winner
        /// colour of -1 stands for no winner.
        /// </summary>
        private int m_ShownSeconds = int.MinValue;
        private int m_ShownWinnerId = int.MinValue;
        private int m_ShownWinnerColor = -1;
        private string m_ShownWinnerName;

        /// <summary>
        /// A scratch list reused by each Refresh and emptied after the table has read it.
        /// </summary>
        private readonly List<PlayerEntry> m_Sorted = new List<PlayerEntry>();

        /// <summary>
        /// Builds and returns the round-over card.
        /// </summary>
        public static HudRoundOver Create()
        {
            Canvas canvas = UIKit.CreateCanvas("WeTank Round Over", 25);
            HudRoundOver result = canvas.gameObject.AddComponent<HudRoundOver>();
            result.Build(canvas);
            return result;
        }

        private void Build(Canvas canvas)
        {
            m_Root = UIKit.Stretch(UIKit.Rect("Round Over", canvas.transform));

            UIKit.Stretch(UIKit.Fill(m_Root, UIKit.Dim, "Dim").rectTransform);

            m_Title = UIKit.Title(m_Root, "ROUND OVER", 130f, UIKit.Yellow, TextAlignmentOptions.Center, name: "Winner");
            m_TitleRt = m_Title.rectTransform;
            UIKit.Place(
                m_TitleRt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, 300f), new Vector2(1800f, 170f));

            Image panelImage = UIKit.Panel(m_Root, UIKit.Cream, 30, 5f, name: "Standings Panel");
            m_Panel = panelImage.rectTransform;
            // The pivot is the top edge, so the panel's top stays PanelTop above centre and
            // Refresh grows it downwards.
            UIKit.Place(
                m_Panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                new Vector2(0f, PanelTop), new Vector2(PanelWidth, 300f));

            UIKit.Place(UIKit.Title(m_Panel, "STANDINGS", 44f, UIKit.Blue, popDelay: 0.22f, name: "Heading").rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -12f), new Vector2(680f, 56f));

            m_Table = new HudStandingsTable(m_Panel, 660f);
            // The table sits TableTop below the panel's top, leaving room for the heading.
            m_Table.Root.anchoredPosition = new Vector2(0f, -TableTop);

            m_Countdown = UIKit.Title(m_Root, "", 38f, Color.white, TextAlignmentOptions.Center, popDelay: 0.22f, name: "Countdown");
            UIKit.Place(m_Countdown.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(1000f, 50f));

            m_Button = UIKit.Button(m_Root, "BACK TO LOBBY", UIKit.Blue, UIKit.BlueDark, OnBackToLobby,
                width: 420f, height: 88f, fontSize: 42f, name: "Back To Lobby");

            RectTransform button = (RectTransform)m_Button.transform;
            button.anchorMin = new Vector2(0.5f, 0.5f);
            button.anchorMax = new Vector2(0.5f, 0.5f);
            // Top-edge pivot, so the anchoredPosition set in Refresh places the button's top edge.
            button.pivot = new Vector2(0.5f, 1f);

            m_Root.gameObject.SetActive(false);
            m_Built = true;

            // The handler only marks the card dirty; the rebuild happens in the next visible
            // Update, so several changes in one frame cost one Refresh.
            MatchClient.LobbyChanged += OnLobbyChanged;
        }

        private void OnDestroy()
        {
            MatchClient.LobbyChanged -= OnLobbyChanged;
        }

        private void OnLobbyChanged()
        {
            m_Dirty = true;
        }

        private static void OnBackToLobby()
        {
            // The phase may have moved on while this card was up, so guard both halves.
            if (Session.IsServer && MatchClient.Phase == MatchPhase.RoundOver)
            {
                MatchServer.HostReturnToLobby();
            }
        }

        private void Update()
        {
            if (!m_Built)
            {
                return;
            }

            bool visible = GameFlow.InSession && MatchClient.Phase == MatchPhase.RoundOver;
            if (visible != m_Visible)
            {
                m_Visible = visible;
                m_Root.gameObject.SetActive(visible);
                if (visible)
                {
                    m_Dirty = true;
                    // Forces the countdown text to be rewritten on the first visible frame, even
                    // if the seconds value matches the last round's.
                    m_ShownSeconds = int.MinValue;
                    // The time base for the title's spring-in.
                    m_ShownAt = Time.unscaledTime;
                    Sfx.Play(SfxId.Win);
                }
            }

            if (!visible)
            {
                return;
            }

            if (m_Dirty)
            {
                m_Dirty = false;
                Refresh();
            }

            // Rounds up: 2.3 seconds left shows 3, and anything at or below 0 shows the trailing
            // "..." text.
            int seconds = Mathf.CeilToInt(MatchClient.PhaseSecondsLeft);
            if (seconds != m_ShownSeconds)
            {
                m_ShownSeconds = seconds;
                m_Countdown.text = seconds > 0
                    ? "Back to the lobby in " + HudStyle.Number(seconds)
                    : "Back to the lobby...";
            }

            // Re-checked every frame: only the host gets the button.
            HudStyle.SetActive(m_Button.gameObject, Session.IsServer);

            // t runs from 0 to 1 over TitlePopSeconds; LerpUnclamped lets an eased value outside
            // 0..1 carry through instead of being clipped.
            float t = (Time.unscaledTime - m_ShownAt) / TitlePopSeconds;
            HudStyle.SetScale(m_TitleRt, t >= 1f
                ? 1f
                : Mathf.LerpUnclamped(1.6f, 1f, HudStyle.EaseOutBack(t)));
        }

        /// <summary>
        /// Writes this card's own UI: the winner title, the standings and the layout
        /// below the panel.
        /// </summary>
        private void Refresh()
        {
            LobbySnapshot lobby = MatchClient.Lobby;
            int winnerId = lobby != null ? lobby.WinnerId : -1;
            PlayerEntry winner = lobby != null && winnerId >= 0 ? lobby.Find(winnerId) : null;
            int winnerColor = winner != null ? winner.ColorIndex : -1;
            string winnerName = winner != null ? winner.Name : null;

            // The block is skipped only when the same winner id is still shown with a name but
            // Find no longer resolves it, so the earlier title stays instead of reverting to ROUND
            // OVER.
            if (winner != null || winnerId < 0 || winnerId != m_ShownWinnerId
                || m_ShownWinnerName == null)
            {
                // The title is rewritten only when the id, colour or name actually differs.
                if (winnerId != m_ShownWinnerId || winnerColor != m_ShownWinnerColor
                    || !string.Equals(winnerName, m_ShownWinnerName))
                {
                    m_ShownWinnerId = winnerId;
                    m_ShownWinnerColor = winnerColor;
                    m_ShownWinnerName = winnerName;

                    // With no resolved winner the title falls back to yellow ROUND OVER.
                    Color shade = winner != null ? Palette.Get(winnerColor) : UIKit.Yellow;
                    m_Title.text = winner != null
                        ? (winnerName ?? "").ToUpperInvariant() + " WINS!"
                        : "ROUND OVER";
                    m_Title.color = shade;
                    m_Title.outlineColor = HudStyle.OutlineFor(shade);
                }
            }

            TankActor localTank = ActorRegistry.LocalPlayer;
            // When no local tank is registered, the id comes from MatchClient so the local row can
            // still be marked.
            int localActorId = localTank != null ? localTank.ActorId : MatchClient.LocalActorId;

            HudSort.Fill(m_Sorted, HudSort.Standings);
            m_Table.Refresh(m_Sorted, localActorId, winnerId);
            m_Sorted.Clear();

            // Example: a table height of 200 gives a panel 72 + 200 + 26 = 298 tall.
            float panelHeight = TableTop + m_Table.Height + 26f;
            m_Panel.sizeDelta = new Vector2(PanelWidth, panelHeight);

            // Countdown and button sit in a single column under the panel.
            float below = PanelTop - panelHeight - 22f;
            // Continuing the example, below = 196 - 298 - 22 = -124, so the countdown's top is at
            // -124 and the button's top at -190.
            m_Countdown.rectTransform.anchoredPosition = new Vector2(0f, below);
            ((RectTransform)m_Button.transform).anchoredPosition = new Vector2(0f, below - 66f);
        }
    }
}
