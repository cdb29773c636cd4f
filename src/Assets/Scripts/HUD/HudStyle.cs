using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    // The ingame HUD's visual language, on top of UIKit: the same cream/blue/green promos and rounded
    // cards, with everything anchored to the edges so nothing fights the tank in the middle of the screen.
    internal static class HudStyle
    {
        public const float FeedLifetime = 5f;

        private static readonly string[] s_Numbers = new string[256];
        private static readonly string[] s_Ranks = new string[32];
        private static readonly string[] s_RespawnTenths = new string[101];

        // Standings/scoreboard numbers don't need per-refresh formatting either.
        public static string Number(int n)
        {
            // Values 0..255 are formatted once and cached. Others, including negatives, are
            // formatted on every call.
            if (n < 0 || n >= s_Numbers.Length)
            {
                return n.ToString(CultureInfo.InvariantCulture);
            }

            return s_Numbers[n] ?? (s_Numbers[n] = n.ToString(CultureInfo.InvariantCulture));
        }

        public static string Rank(int rank)
        {
            if (rank < 0 || rank >= s_Ranks.Length)
            {
                // For example, 3 becomes "3.".
                return rank.ToString(CultureInfo.InvariantCulture) + ".";
            }

            return s_Ranks[rank] ?? (s_Ranks[rank] = rank.ToString(CultureInfo.InvariantCulture) + ".");
        }

        // The respawn countdown line, in tenths of a second. Negative is the pre-spawn sentinel, 0 is
        // "respawning this frame"; everything else is shown to one decimal, cached up to ten seconds.
        public static string RespawnText(int tenths)
        {
            if (tenths < 0)
            {
                return "Respawning soon...";
            }
            if (tenths == 0)
            {
                return "Respawning...";
            }
            if (tenths >= s_RespawnTenths.Length)
            {
                return "Respawning in " + (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture);
            }

            // Slots 1..100 are built on first use, e.g. 37 becomes "Respawning in 3.7" and 100
            // becomes "Respawning in 10.0".
            return s_RespawnTenths[tenths] ?? (s_RespawnTenths[tenths] =
                "Respawning in " + (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture));
        }

        public static float Luminance(Color c)
        {
            // BT.601 luma weights, so pure green (0.587) counts as far brighter than pure blue
            // (0.114).
            return (0.299f * c.r) + (0.587f * c.g) + (0.114f * c.b);
        }

        // A player's color as it should read against the cream promos: a dark color would vanish, so
        // dark colors are lifted halfway toward white for the standings and the kill feed.
        public static Color Readable(int colorIndex)
        {
            Color c = Palette.Get(colorIndex);
            // For example, black (0, 0, 0) has luminance 0 and becomes mid-grey (0.5, 0.5, 0.5).
            // Anything at 0.3 or above is left as is.
            return Luminance(c) < 0.3f ? Color.Lerp(c, Color.white, 0.5f) : c;
        }

        // The same Readable() lift as a hex string, cached per palette index so kill notices don't
        // rebuild these strings every frame they're on screen.
        private static string[] s_PaletteHex;
        private static string[] s_ReadableHex;

        public static string ReadableHex(int colorIndex)
        {
            EnsureHex();
            return s_ReadableHex[Palette.Clamp(colorIndex)];
        }

        // The outline that keeps a color chip visible: ink on light colors, white on dark ones.
        public static Color OutlineFor(Color fill)
        {
            return Luminance(fill) < 0.3f ? Color.white : UIKit.Ink;
        }

        // The same lift for the server's fallback notices: those arrive with palette colors baked in as
        // <color=#RRGGBB> rich text, which would bypass Readable().
        public static string FixNoticeColors(string rich)
        {
            if (string.IsNullOrEmpty(rich))
            {
                return rich;
            }

            EnsureHex();
            for (int i = 0; i < s_PaletteHex.Length; i++)
            {
                // The match is ordinal and case-sensitive, so only text spelled exactly as
                // Palette.Hex writes it gets lifted. Absent colors skip Replace entirely.
                if (s_PaletteHex[i] != s_ReadableHex[i] && rich.IndexOf(s_PaletteHex[i], System.StringComparison.Ordinal) >= 0)
                {
                    rich = rich.Replace(s_PaletteHex[i], s_ReadableHex[i]);
                }
            }
            return rich;
        }

        private static void EnsureHex()
        {
            if (s_ReadableHex != null)
            {
                return;
            }

            string[] plain = new string[Palette.Count];
            string[] lifted = new string[Palette.Count];
            for (int i = 0; i < Palette.Count; i++)
            {
                plain[i] = Palette.Hex(i);
                Color c = Readable(i);
                // An unlifted color reuses the palette string, so FixNoticeColors skips it.
                // ToHtmlStringRGB returns no '#', hence the prefix.
                lifted[i] = c == Palette.Get(i) ? plain[i] : "#" + ColorUtility.ToHtmlStringRGB(c);
            }
            // s_ReadableHex is assigned last because its non-null value marks both arrays as
            // ready. FixNoticeColors reads s_PaletteHex as soon as EnsureHex returns.
            s_PaletteHex = plain;
            s_ReadableHex = lifted;
        }

        // The UI font's glyph coverage, checked rather than assumed: a font that lacks the glyph gets the
        // fallback text instead of a tofu box.
        public static string Glyph(TMP_FontAsset font, char c, string fallback)
        {
            if (font == null)
            {
                return fallback;
            }
            try
            {
                return font.HasCharacter(c, true, true) ? c.ToString() : fallback;
            }
            catch (System.Exception)
            {
                return fallback; // never taking a kill notice down with it
            }
        }

        // The little overshoot the calm screens animate with.
        public static float EaseOutBack(float t)
        {
            // Standard ease-out-back: 0 maps to 0 and 1 to 1, peaking near 1.10 around t = 0.58
            // before settling back.
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            t = Mathf.Clamp01(t);
            float x = t - 1f;
            return 1f + (c3 * x * x * x) + (c1 * x * x);
        }

        // Cheap per-frame state application for the always-on elements (timer, standings...): only touch
        // the UI object when its state actually flips.
        public static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active)
            {
                go.SetActive(active);
            }
        }

        // Same for the fade/pop animations: only meaningfully changed values get written.
        public static void SetAlpha(CanvasGroup group, float alpha)
        {
            // 0.004 is about one 8-bit alpha step. A target within that of the current value is
            // never written, so a fade can stop that far short of its end value.
            if (group != null && Mathf.Abs(group.alpha - alpha) > 0.004f)
            {
                group.alpha = alpha;
            }
        }

        public static void SetScale(Transform t, float scale)
        {
            // Only x is compared, because every scale written here is uniform. z is always reset
            // to 1.
            if (t != null && Mathf.Abs(t.localScale.x - scale) > 0.0005f)
            {
                t.localScale = new Vector3(scale, scale, 1f);
            }
        }

        // The canvas for the display-only overlays: nothing in here is interactable, so its raycaster is
        // switched off.
        public static Canvas CreatePassiveCanvas(string name, int order)
        {
            Canvas canvas = UIKit.CreateCanvas(name, order);
            GraphicRaycaster raycaster = canvas.GetComponent<GraphicRaycaster>();
            if (raycaster != null)
            {
                // Disabling the raycaster keeps these overlays from catching pointer events that
                // belong to canvases below them.
                raycaster.enabled = false;
            }
            return canvas;
        }

        // Rounded "pill"/card: reuses UIKit's rounded sprite, sliced by its own corners, and never a
        // raycast target.
        public static Image Pill(Transform parent, Color color, int radius, string name)
        {
            Image image = UIKit.Fill(parent, color, name);
            image.sprite = UIKit.RoundedSprite(radius);
            // Sliced draws use the sprite's border, so the corners keep their radius whatever size
            // the card stretches to.
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            return image;
        }

        // A thin outline (the same trick the round screens use for their dark rings).
        public static Outline AddOutline(Graphic g, Color color, float distance)
        {
            // Each call adds another Outline, so calling it twice on one graphic stacks two
            // effects.
            Outline o = g.gameObject.AddComponent<Outline>();
            o.effectColor = color;
            // (d, -d) offsets the outline right and down.
            o.effectDistance = new Vector2(distance, -distance);
            return o;
        }

        // Clears the EventSystem's selection if it lives under the given root, so a closed panel can't
        // still eat the next SPACE keypress.
        public static void ReleaseSelection(Transform root)
        {
            EventSystem es = EventSystem.current;
            if (es == null || root == null)
            {
                return;
            }
            GameObject selected = es.currentSelectedGameObject;
            // IsChildOf is also true for root itself, so a selected root is cleared too.
            if (selected != null && selected.transform.IsChildOf(root))
            {
                es.SetSelectedGameObject(null);
            }
        }
    }

    // The standings/scoreboard ordering: kills desc, optionally deaths asc, then name, then actor id.
    internal sealed class HudSort : IComparer<PlayerEntry>
    {
        public static readonly HudSort ByKills = new HudSort(false);
        public static readonly HudSort Standings = new HudSort(true);

        private readonly bool m_DeathsBreakTies;

        private HudSort(bool deathsBreakTies)
        {
            m_DeathsBreakTies = deathsBreakTies;
        }

        public int Compare(PlayerEntry a, PlayerEntry b)
        {
            // This also covers two nulls. Nulls otherwise sort after every entry.
            if (a == b)
            {
                return 0;
            }
            if (a == null)
            {
                return 1;
            }
            if (b == null)
            {
                return -1;
            }

            int c = b.Kills.CompareTo(a.Kills);
            if (c != 0)
            {
                return c;
            }
            if (m_DeathsBreakTies)
            {
                c = a.Deaths.CompareTo(b.Deaths);
                if (c != 0)
                {
                    return c;
                }
            }
            // string.Compare places a null name before any other name.
            c = string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase);
            // ActorId makes the order total, so the unstable List.Sort gives the same order on
            // every refresh.
            return c == 0 ? a.ActorId.CompareTo(b.ActorId) : c;
        }

        public static void Fill(List<PlayerEntry> into, HudSort order)
        {
            // The list is cleared up front, so callers see an empty list when there is no lobby.
            into.Clear();
            LobbySnapshot snapshot = MatchClient.Lobby;
            if (snapshot == null || snapshot.Players == null)
            {
                return;
            }
            foreach (PlayerEntry p in snapshot.Players)
            {
                if (p != null)
                {
                    into.Add(p);
                }
            }
            into.Sort(order);
        }
    }
}
