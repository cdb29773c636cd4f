/*
 * Builds and repaints one row of the lobby list. Create lays out a fixed left-to-right set of
 * widgets and wires the skill and remove buttons to callbacks that receive the row itself. Show
 * fills the row from a PlayerEntry and records its ActorId. ShowOpen sets ActorId to -1 and dims
 * the row. m_ShownSkill and m_ShownStatus remember what the skill and status chips last displayed,
 * so repeated Show calls skip relabelling them when nothing changed; ShowOpen only hides those
 * chips and leaves the caches as they are.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    // One row of the lobby list: the player's swatch, name, bot skill, last-round score,
    // status chip and (host) remove button. Show refreshes a row from a PlayerEntry,
    // ShowOpen paints an unused row as an open slot.
    internal sealed class LobbyPlayerRow
    {
        /// <summary>
        /// Fixed row height, applied to the card in Create.
        /// </summary>
        public const float Height = 60f;

        /// <summary>
        /// Rich-text tags that render the local player's "(you)" marker smaller and greyed after
        /// the name.
        /// </summary>
        private const string YouSuffix = " <size=70%><color=#5E5E66>(you)</color></size>";
        private static readonly Color LocalRowColor = UIKit.Hex("FFF0C2");
        private static readonly Color OpenRowColor = new Color(1f, 1f, 1f, 0.4f);
        private static readonly Color OpenSwatchColor = new Color(0.6f, 0.6f, 0.64f, 0.3f);

        /// <summary>
        /// Indexed by a skill value that Show and SkillName first clamp to 0..2, so no out-of-range
        /// value reaches this array.
        /// </summary>
        private static readonly string[] s_SkillNames = { "EASY", "NORMAL", "HARD" };

        public RectTransform Root;

        private Image m_Background;
        private Outline m_Outline;
        private Image m_Swatch;
        private TMPro.TextMeshProUGUI m_Name;
        private Image m_SkillChip;
        private TMPro.TextMeshProUGUI m_SkillChipText;
        private Button m_SkillButton;
        // Kills/deaths from the last round. Blank while both are zero.
        private TMPro.TextMeshProUGUI m_Stats;
        private Image m_Status;
        private TMPro.TextMeshProUGUI m_StatusText;
        private GameObject m_RemoveSlot;
        private Button m_RemoveButton;

        // Last painted bot-skill bucket and status bucket, so Show only repaints what changed.
        public int ActorId = -1;
        /// <summary>
        /// Starts at -1, which never equals a clamped skill, so the first Show for a bot always
        /// paints the skill widgets.
        /// </summary>
        private int m_ShownSkill = -1;
        private int m_ShownStatus = -1;

        // `onSkill`/`onRemove` receive the ROW, so the caller resolves the bot by the
        // row's ActorId at click time - never captured indices.
        public static LobbyPlayerRow Create(RectTransform parent, int index,
                                            Action<LobbyPlayerRow> onSkill, Action<LobbyPlayerRow> onRemove)
        {
            var row = new LobbyPlayerRow();

            // The object name is 1-based: index 0 becomes "Row 1".
            var card = MenuWidgets.Card(parent, Color.white, 18, 3f, "Row " + (index + 1));
            row.m_Background = card;
            row.m_Outline = card.GetComponent<Outline>();
            row.Root = card.rectTransform;
            UIKit.Size(card, -1f, Height);

            UIKit.HBox(row.Root, 12f, new RectOffset(14, 12, 0, 0), TextAnchor.MiddleLeft);

            row.m_Swatch = UIKit.Swatch(row.Root, Color.white, 40f, "Colour");
            // Turning off raycasts keeps the swatch from catching pointer events.
            row.m_Swatch.raycastTarget = false;

            row.m_Name = UIKit.Text(row.Root, "", 30f, UIKit.TextDark,
                                    TextAlignmentOptions.Left, "Name");
            // No wrapping plus ellipsis keeps a long name on one line and truncates it with an
            // ellipsis.
            row.m_Name.enableWordWrapping = false;
            row.m_Name.overflowMode = TextOverflowModes.Ellipsis;
            UIKit.Size(row.m_Name, -1f, 44f, 1f);

            // Host-only difficulty control for bots; other viewers see the same tag
            // through SkillChip.
            var skill = UIKit.Rect("Skill", row.Root);
            UIKit.Size(skill, 124f, 48f);
            row.m_SkillChip = MenuWidgets.Chip(skill, "NORMAL", UIKit.Yellow, 116f, 40f, 24f,
                                               out row.m_SkillChipText, "Skill Tag");
            row.m_SkillButton = UIKit.Button(skill, "NORMAL", UIKit.Yellow, UIKit.YellowDark,
                () => onSkill?.Invoke(row), 124f, 48f, 26f, "Skill Button");

            // Last round's kills/deaths. Auto-fit shrinks from 20 to 14 rather than
            // ellipsizing a long score.
            row.m_Stats = UIKit.Text(row.Root, "", 20f, UIKit.GreyDark,
                                     TextAlignmentOptions.Right, "Last Round");
            row.m_Stats.enableWordWrapping = false;
            row.m_Stats.enableAutoSizing = true;
            row.m_Stats.fontSizeMin = 14f;
            row.m_Stats.fontSizeMax = 20f;
            UIKit.Size(row.m_Stats, 150f, 44f);

            var status = UIKit.Rect("Status", row.Root);
            UIKit.Size(status, 150f, 44f);
            row.m_Status = MenuWidgets.Chip(status, "READY", UIKit.Green, 150f, 42f, 26f,
                                            out row.m_StatusText, "Status Tag");

            // The remove slot is a separate object from the button. In the host view it stays
            // active and keeps its space while the button inside is hidden for humans and open
            // slots.
            var remove = UIKit.Rect("Remove", row.Root);
            UIKit.Size(remove, 46f, 48f);
            row.m_RemoveSlot = remove.gameObject;
            row.m_RemoveButton = UIKit.Button(remove, "X", UIKit.Red, UIKit.RedDark,
                () => onRemove?.Invoke(row), 46f, 48f, 28f, "Remove Bot");

            return row;
        }

        public void Show(PlayerEntry p, bool isLocal, bool hostControls)
        {
            ActorId = p.ActorId;

            // Background, outline and name style are reset on every call because ShowOpen may have
            // dimmed them.
            m_Background.color = isLocal ? LocalRowColor : Color.white;
            m_Outline.effectColor = UIKit.Ink;

            m_Swatch.color = Palette.Get(p.ColorIndex);

            m_Name.fontStyle = FontStyles.Normal;
            m_Name.color = UIKit.TextDark;
            MenuWidgets.SetText(m_Name, isLocal ? p.Name + YouSuffix : p.Name);

            if (p.IsBot)
            {
                // Out-of-range values are clamped: BotSkill 5 shows as HARD and -1 shows as EASY.
                int skill = Mathf.Clamp(p.BotSkill, 0, 2);
                // The host gets the clickable button and every other viewer gets the read-only
                // chip.
                MenuWidgets.SetActive(m_SkillButton, hostControls);
                MenuWidgets.SetActive(m_SkillChip, !hostControls);
                // Labels and colours are updated only when the clamped skill differs from the last
                // one painted.
                if (skill != m_ShownSkill)
                {
                    m_ShownSkill = skill;
                    SkillColors(skill, out var face, out var dark);
                    UIKit.SetButtonLabel(m_SkillButton, s_SkillNames[skill]);
                    UIKit.SetButtonColors(m_SkillButton, face, dark);
                    m_SkillChipText.text = s_SkillNames[skill];
                    m_SkillChip.color = face;
                }
            }
            else
            {
                MenuWidgets.SetActive(m_SkillButton, false);
                MenuWidgets.SetActive(m_SkillChip, false);
            }

            // Only show a score once the player has any kills or deaths.
            if (p.Kills != 0 || p.Deaths != 0)
            {
                MenuWidgets.SetText(m_Stats, "last round " + p.Kills + "/" + p.Deaths);
            }
            else
            {
                MenuWidgets.SetText(m_Stats, "");
            }

            // Status is chosen in priority order: host (0), then bot (1), then ready (2) or not
            // ready (3). A host that is also flagged as a bot still shows HOST.
            int status = p.IsHost ? 0 : p.IsBot ? 1 : (p.Ready ? 2 : 3);
            // Re-enabled on every call because ShowOpen hides it.
            MenuWidgets.SetActive(m_Status, true);
            if (status != m_ShownStatus)
            {
                m_ShownStatus = status;
                switch (status)
                {
                    case 0:  m_StatusText.text = "HOST";      m_Status.color = UIKit.Yellow; break;
                    case 1:  m_StatusText.text = "BOT";       m_Status.color = UIKit.Blue;   break;
                    case 2:  m_StatusText.text = "READY";     m_Status.color = UIKit.Green;  break;
                    default: m_StatusText.text = "NOT READY"; m_Status.color = UIKit.Grey;   break;
                }
            }

            // The remove slot follows the host view, while the button itself appears only on bot
            // rows.
            MenuWidgets.SetActive(m_RemoveSlot, hostControls);
            MenuWidgets.SetActive(m_RemoveButton, hostControls && p.IsBot);
        }

        public void ShowOpen(bool hostControls)
        {
            // Clicks on an open row resolve to no player.
            ActorId = -1;

            m_Background.color = OpenRowColor;
            m_Outline.effectColor = UIKit.WithAlpha(UIKit.Ink, 0.25f);

            m_Swatch.color = OpenSwatchColor;

            m_Name.fontStyle = FontStyles.Italic;
            m_Name.color = UIKit.WithAlpha(UIKit.GreyDark, 0.75f);
            MenuWidgets.SetText(m_Name, "Open slot");

            MenuWidgets.SetActive(m_SkillButton, false);
            MenuWidgets.SetActive(m_SkillChip, false);
            MenuWidgets.SetText(m_Stats, "");
            MenuWidgets.SetActive(m_Status, false);
            // The slot stays active in the host view, as it does on filled rows, while its button
            // stays hidden.
            MenuWidgets.SetActive(m_RemoveSlot, hostControls);
            MenuWidgets.SetActive(m_RemoveButton, false);
        }

        public void SetVisible(bool visible)
        {
            MenuWidgets.SetActive(Root, visible);
        }

        /// <summary>
        /// Clamps before the lookup: 3 gives HARD and -2 gives EASY.
        /// </summary>
        public static string SkillName(int skill)
        {
            return s_SkillNames[Mathf.Clamp(skill, 0, 2)];
        }

        /// <summary>
        /// Skill 0 maps to green, 2 to red, and every other value falls through to yellow, the
        /// NORMAL colours.
        /// </summary>
        private static void SkillColors(int skill, out Color face, out Color dark)
        {
            switch (skill)
            {
                case 0:
                    face = UIKit.Green;
                    dark = UIKit.GreenDark;
                    break;
                case 2:
                    face = UIKit.Red;
                    dark = UIKit.RedDark;
                    break;
                default:
                    face = UIKit.Yellow;
                    dark = UIKit.YellowDark;
                    break;
            }
        }
    }
}
