/*
 * Shows player standings as a table: one fixed header row plus a pool of row objects under a
 * single root rect anchored top-center. Refresh grows the pool to the list length, hides the spare
 * rows and passes each shown entry to Apply. Apply compares each value with the copy cached on the
 * row and writes to the UI only when it differs. Height and the root's size follow the shown row
 * count, so callers can read Height after each Refresh to lay out what sits below.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeTank
{
    // A Rank / Player / K / D table shared by the in-match overlays. Rows are built once and refreshed
    // in place: names, swatches, stats and highlights only change when their values do.
    internal sealed class HudStandingsTable
    {
        /// <summary>
        /// Row i sits at y = -(HeaderHeight + i * RowHeight). Each row is drawn 4 units shorter
        /// than RowHeight, which leaves a gap between rows.
        /// </summary>
        public const float HeaderHeight = 34f;
        public const float RowHeight = 52f;

        private const float RankX = 18f;
        private const float SwatchX = 72f;
        private const float SwatchSize = 30f;
        private const float NameX = 116f;
        private const float StatWidth = 64f;

        /// <summary>
        /// Background precedence in Apply is winner, then local player, then odd/even striping. The
        /// even stripe has zero alpha, so it is invisible.
        /// </summary>
        private static readonly Color s_WinnerRow = new Color(1f, 0.76f, 0.1f, 0.55f);
        private static readonly Color s_LocalRow = new Color(0.21f, 0.65f, 0.95f, 0.25f);
        private static readonly Color s_OddRow = new Color(0.92f, 0.85f, 0.75f, 0.55f);
        private static readonly Color s_EvenRow = new Color(1f, 1f, 1f, 0f);

        private sealed class Row
        {
            public RectTransform Rt;
            public Image Background;
            public TextMeshProUGUI Rank;
            public Image Swatch;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Kills;
            public TextMeshProUGUI Deaths;
            public string ShownName;
            public bool ShownLocal;
            public bool ShownBot;
            /// <summary>
            /// These sentinels match no real rank or color index, so the first Apply on a fresh row
            /// always writes them. The kill and death sentinels are int.MinValue for the same
            /// reason.
            /// </summary>
            public int ShownRank = -1;
            public int ShownColor = -1;
            public int ShownKills = int.MinValue;
            public int ShownDeaths = int.MinValue;
        }

        // Tag after the name, small: the local player's blue YOU tag and a bot's dim BOT tag.
        private const string YouSuffix = "  <size=70%><color=#1B67AE>(YOU)</color></size>";
        private const string BotSuffix = "  <size=70%><color=#9A9AA3>BOT</color></size>";

        private readonly RectTransform m_Root;
        private readonly float m_Width;
        private readonly List<Row> m_Rows = new List<Row>();

        /// <summary>
        /// Until the first Refresh the root is only header-tall, and Height equals HeaderHeight.
        /// </summary>
        public HudStandingsTable(Transform parent, float width)
        {
            m_Width = width;
            m_Root = UIKit.Rect("Standings", parent);
            UIKit.Place(m_Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(width, HeaderHeight));
            Height = HeaderHeight;

            Header("#", RankX, 50f, TextAlignmentOptions.Left);
            // The player column takes what the other columns leave. With width 600 that is 600 -
            // 116 - 128 - 30 = 326.
            Header("PLAYER", NameX, width - NameX - (2f * StatWidth) - 30f, TextAlignmentOptions.Left);
            Header("K", KillsX, StatWidth, TextAlignmentOptions.Center);
            Header("D", DeathsX, StatWidth, TextAlignmentOptions.Center);
        }

        public RectTransform Root
        {
            get { return m_Root; }
        }

        // The table's height after the last refresh: header + one RowHeight per row shown.
        public float Height { get; private set; }

        /// <summary>
        /// Both stat columns are measured from the right edge. With width 600, kills span 452 to
        /// 516 and deaths span 524 to 588.
        /// </summary>
        private float KillsX
        {
            get { return m_Width - (2f * StatWidth) - 20f; }
        }

        private float DeathsX
        {
            get { return m_Width - StatWidth - 12f; }
        }

        // Rows in the given order: sorted.Count rows are shown, the pool grows on first use and extras stay
        // deactivated.
        public void Refresh(List<PlayerEntry> sorted, int localActorId, int winnerId)
        {
            // A null list counts as empty: every pooled row is hidden and the table shrinks to
            // just the header.
            int count = sorted != null ? sorted.Count : 0;
            // The pool only grows. Rows beyond the current count are deactivated, not destroyed,
            // and are reused by a later, longer refresh.
            while (m_Rows.Count < count)
            {
                m_Rows.Add(CreateRow(m_Rows.Count));
            }

            for (int i = 0; i < m_Rows.Count; i++)
            {
                Row row = m_Rows[i];
                if (i >= count)
                {
                    HudStyle.SetActive(row.Rt.gameObject, false);
                    continue;
                }
                HudStyle.SetActive(row.Rt.gameObject, true);
                Apply(row, i, sorted[i], localActorId, winnerId);
            }

            // Example: three entries give 34 + 3 * 52 = 190.
            Height = HeaderHeight + (count * RowHeight);
            m_Root.sizeDelta = new Vector2(m_Width, Height);
        }

        private void Apply(Row row, int index, PlayerEntry p, int localActorId, int winnerId)
        {
            bool isLocal = p.ActorId == localActorId;
            // A negative winnerId means no winner, so no row gets the gold background.
            bool isWinner = winnerId >= 0 && p.ActorId == winnerId;

            // Shown values are compared first, so texts are only reassigned when they actually change.
            int rank = index + 1;
            // The rank comes from the list position, not from the entry itself, so the caller's
            // list must already be in standings order.
            if (rank != row.ShownRank)
            {
                row.ShownRank = rank;
                row.Rank.text = HudStyle.Rank(rank);
            }

            // The name text depends on three inputs, so a change to any of them rebuilds it. When
            // an entry is both local and a bot, only the YOU tag is shown.
            if (p.Name != row.ShownName || isLocal != row.ShownLocal || p.IsBot != row.ShownBot)
            {
                row.ShownName = p.Name;
                row.ShownLocal = isLocal;
                row.ShownBot = p.IsBot;
                // A null name is shown as an empty string. It is still cached as null, so a later
                // null compares equal and triggers no rewrite.
                string clean = p.Name ?? "";
                row.Name.text = isLocal ? clean + YouSuffix : p.IsBot ? clean + BotSuffix : clean;
            }

            if (p.ColorIndex != row.ShownColor)
            {
                row.ShownColor = p.ColorIndex;
                row.Swatch.color = Palette.Get(p.ColorIndex);
            }
            if (p.Kills != row.ShownKills)
            {
                row.ShownKills = p.Kills;
                row.Kills.text = HudStyle.Number(p.Kills);
            }
            if (p.Deaths != row.ShownDeaths)
            {
                row.ShownDeaths = p.Deaths;
                row.Deaths.text = HudStyle.Number(p.Deaths);
            }

            // Unlike the cached fields, the background is reassigned on every call. For example,
            // index 1 that is neither winner nor local gets the odd stripe.
            row.Background.color = isWinner
                ? s_WinnerRow
                : isLocal ? s_LocalRow : (index % 2 == 1 ? s_OddRow : s_EvenRow);
        }

        private void Header(string label, float x, float width, TextAlignmentOptions align)
        {
            TextMeshProUGUI h = UIKit.Text(m_Root, label, 20f, UIKit.GreyDark, align, "Header " + label);
            h.enableWordWrapping = false;
            UIKit.Place(h.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, 0f), new Vector2(width, HeaderHeight));
        }

        private Row CreateRow(int index)
        {
            Row row = new Row();
            row.Rt = UIKit.Rect("Row " + index, m_Root);
            // Each row is placed once at creation, from its pool index. Pooled rows therefore
            // never move: order changes are shown by rewriting row contents.
            UIKit.Place(row.Rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -(HeaderHeight + (index * RowHeight))), new Vector2(m_Width, HudStandingsTable.RowHeight - 4f));

            // The rounded background is stretched over the whole row rect, so it follows the row's
            // size.
            row.Background = HudStyle.Pill(row.Rt, s_EvenRow, 14, "Background");
            UIKit.Stretch(row.Background.rectTransform, 0f, 0f, 0f, 0f);

            row.Rank = UIKit.Title(row.Rt, "", 34f, UIKit.TextDark, TextAlignmentOptions.Left, 0f, "Rank");
            PlaceCell(row.Rank.rectTransform, RankX, 50f);

            row.Swatch = UIKit.Fill(row.Rt, Color.white, "Swatch");
            row.Swatch.sprite = UIKit.RoundedSprite(9);
            row.Swatch.type = Image.Type.Sliced;
            row.Swatch.raycastTarget = false;
            HudStyle.AddOutline(row.Swatch, UIKit.Ink, 2f);
            UIKit.Place(row.Swatch.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(SwatchX, 0f), new Vector2(SwatchSize, SwatchSize));

            row.Name = UIKit.Text(row.Rt, "", 28f, UIKit.TextDark, TextAlignmentOptions.Left, "Name");
            row.Name.enableWordWrapping = false;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            // The name cell ends 10 units before the kills column. Long names are cut with an
            // ellipsis instead of wrapping into the stats.
            PlaceCell(row.Name.rectTransform, NameX, KillsX - NameX - 10f);

            row.Kills = UIKit.Title(row.Rt, "0", 36f, UIKit.TextDark, TextAlignmentOptions.Center, 0f, "Kills");
            PlaceCell(row.Kills.rectTransform, KillsX, StatWidth);

            row.Deaths = UIKit.Title(row.Rt, "0", 36f, UIKit.GreyDark, TextAlignmentOptions.Center, 0f, "Deaths");
            PlaceCell(row.Deaths.rectTransform, DeathsX, StatWidth);

            return row;
        }

        private static void PlaceCell(RectTransform rt, float x, float width)
        {
            // Cells are anchored to the row's left edge at vertical middle, so x is an offset from
            // the row's left side.
            UIKit.Place(rt, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(width, HudStandingsTable.RowHeight - 4f));
        }
    }
}
