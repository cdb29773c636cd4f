using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    // A grid of colour swatches, one per Palette entry. Each cell is a rounded swatch;
    // hovering scales it up a touch, clicking picks it. Cells already used by another
    // player turn grey and show that player's initial, and can't be picked. All of it is
    // built from code.
    //
    // The grid knows nothing about multiplayer: callers drive which cell is selected and
    // which ones are taken, and listen for Picked.
    public sealed class ColorPickerGrid : MonoBehaviour
    {
        // Cell clicked by the player (enabled, not already taken). Index into Palette.
        public Action<int> Picked;

        // The picked index, or -1. Set with SetSelected (does not fire Picked).
        public int Selected { get; private set; } = -1;

        /// <summary>
        /// Starts empty rather than null, so the SetSelected/SetTaken/ClearTaken/IsTaken methods
        /// are no-ops on a grid that was not built through Create.
        /// </summary>
        private ColorPickerCell[] m_Cells = new ColorPickerCell[0];

        public static ColorPickerGrid Create(Transform parent, float cellSize, float swatchSize,
                                             float spacing, int columns = 5, string name = "Colours")
        {
            // Guards the row division below against zero or negative columns.
            columns = Mathf.Max(1, columns);
            var root = UIKit.Rect(name, parent);
            // Ceiling division: e.g. 12 colours in 5 columns gives 3 rows, the last one partly
            // filled.
            int rows = (Palette.Count + columns - 1) / columns;
            // e.g. 5 columns of 64 with spacing 8: 5*64 + 4*8 = 352 wide.
            float width = columns * cellSize + (columns - 1) * spacing;
            float height = rows * cellSize + (rows - 1) * spacing;
            root.sizeDelta = new Vector2(width, height);

            // Pin the grid's size so a layout group above it can't stretch the rect
            // beyond its cells.
            UIKit.Size(root, width, height);

            var grid = root.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellSize, cellSize);
            grid.spacing = new Vector2(spacing, spacing);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;

            var picker = root.gameObject.AddComponent<ColorPickerGrid>();
            picker.m_Cells = new ColorPickerCell[Palette.Count];
            for (int i = 0; i < Palette.Count; i++)
                picker.m_Cells[i] = ColorPickerCell.Create(root, picker, i, cellSize, swatchSize);
            return picker;
        }

        // --- selection / taken state -------------------------------------------

        public void SetSelected(int index)
        {
            // Selected keeps the index even if it is out of range; then no cell shows as selected.
            // Passing -1 clears every cell.
            Selected = index;
            for (int i = 0; i < m_Cells.Length; i++)
                m_Cells[i].SetSelected(i == index);
        }

        public void SetTaken(int index, string ownerInitial)
        {
            // Out-of-range indices are silently ignored.
            if (index < 0 || index >= m_Cells.Length) return;
            m_Cells[index].SetTaken(ownerInitial);
        }

        public void ClearTaken()
        {
            // A null initial frees the cell.
            for (int i = 0; i < m_Cells.Length; i++)
                m_Cells[i].SetTaken(null);
        }

        public bool IsTaken(int index)
        {
            return index >= 0 && index < m_Cells.Length && m_Cells[index].Taken;
        }

        internal void OnCellClicked(int index)
        {
            // Does not change Selected; whoever handles Picked must call SetSelected to move the
            // ring.
            Picked?.Invoke(index);
        }
    }

    // One swatch in a ColorPickerGrid. Handles its own hover/click and scale animation.
    public sealed class ColorPickerCell : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        // Resting scale while selected / under the pointer; taken cells shrink instead.
        private const float SelectedScale = 1.1f;
        private const float HoverScale = 1.06f;
        private const float TakenScale = 0.9f;

        private ColorPickerGrid m_Grid;
        private int m_Index;
        private Image m_Ring;
        private Image m_Swatch;
        private Image m_Shine;
        private TextMeshProUGUI m_Initial;

        private bool m_Selected;
        private bool m_Hover;
        private float m_Scale = 1f;

        // True once another player owns this colour. Picking it is refused.
        public bool Taken { get; private set; }

        internal static ColorPickerCell Create(RectTransform parent, ColorPickerGrid grid,
                                               int index, float cellSize, float swatchSize)
        {
            var rt = UIKit.Rect("Colour " + Palette.Name(index), parent);
            rt.sizeDelta = new Vector2(cellSize, cellSize);
            // The Ring/Swatch children don't catch the pointer, so the cell needs its own
            // raycast target to receive hover and clicks.
            rt.gameObject.AddComponent<MenuRaycastTarget>();

            // The ring extends 6 units past the swatch on every side.
            float ringSize = swatchSize + 12f;
            // e.g. swatchSize 60 gives a corner of 18; very small or very large swatches are held
            // to 6..32.
            int corner = Mathf.Clamp(Mathf.RoundToInt(swatchSize * 0.3f), 6, 32);

            // Selection ring, just behind the swatch.
            var ring = UIKit.Fill(rt, Color.white, "Ring");
            // The ring sits 6 units outside the swatch, so a corner 6 larger keeps the two curves
            // concentric.
            ring.sprite = UIKit.RoundedSprite(corner + 6);
            ring.type = Image.Type.Sliced;
            // Ring/Shine are purely visual; only the cell itself catches the pointer.
            ring.raycastTarget = false;
            ring.rectTransform.sizeDelta = new Vector2(ringSize, ringSize);
            var ringOutline = ring.gameObject.AddComponent<Outline>();
            ringOutline.effectColor = UIKit.Ink;
            ringOutline.effectDistance = new Vector2(3f, -3f);

            var swatch = UIKit.Swatch(rt, Palette.Get(index), swatchSize, "Swatch");
            swatch.raycastTarget = false;

            // Soft highlight along the top edge.
            var shine = UIKit.Fill(swatch.transform, new Color(1f, 1f, 1f, 0.3f), "Shine");
            shine.sprite = UIKit.RoundedSprite(8);
            shine.type = Image.Type.Sliced;
            shine.raycastTarget = false;
            var shineRt = shine.rectTransform;
            shineRt.anchorMin = new Vector2(0.16f, 0.62f);
            shineRt.anchorMax = new Vector2(0.84f, 0.84f);
            shineRt.offsetMin = Vector2.zero;
            shineRt.offsetMax = Vector2.zero;

            // The taken-by initial, shown over the (greyed) swatch.
            var initial = UIKit.Title(rt, "", swatchSize * 0.55f, Color.white,
                                      TextAlignmentOptions.Center, 0.25f, "Owner");
            UIKit.Stretch(initial.rectTransform, 0f, 0f, 0f, 0f);
            // Hidden until the cell is taken; Refresh toggles it.
            initial.gameObject.SetActive(false);

            var cell = rt.gameObject.AddComponent<ColorPickerCell>();
            cell.m_Grid = grid;
            cell.m_Index = index;
            cell.m_Ring = ring;
            cell.m_Swatch = swatch;
            cell.m_Shine = shine;
            cell.m_Initial = initial;
            // Applies the initial untaken, unselected look before the first frame.
            cell.Refresh();
            return cell;
        }

        // --- state -------------------------------------------------------------

        internal void SetSelected(bool selected)
        {
            // Skips the Refresh when nothing changed, since SetSelected on the grid touches every
            // cell.
            if (m_Selected == selected) return;
            m_Selected = selected;
            Refresh();
        }

        internal void SetTaken(string ownerInitial)
        {
            // Any non-null initial marks the cell taken; only null frees it.
            bool taken = ownerInitial != null;
            // Nothing to do if the taken state is unchanged and, when taken, the owner's initial
            // is also the same.
            if (taken == Taken && (!taken || m_Initial.text == ownerInitial)) return;
            Taken = taken;
            m_Initial.text = ownerInitial ?? "";
            Refresh();
        }

        private void Refresh()
        {
            var colour = Palette.Get(m_Index);
            if (Taken)
            {
                // Grey, but the colour still reads through it.
                colour = Color.Lerp(colour, new Color(0.55f, 0.55f, 0.58f), 0.6f);
                colour.a = 0.55f;
            }
            m_Swatch.color = colour;
            m_Shine.enabled = !Taken;
            m_Ring.enabled = m_Selected;
            m_Initial.gameObject.SetActive(Taken);
        }

        private float TargetScale()
        {
            // Selected outranks taken, so a taken cell that is also selected still grows to 1.1.
            if (m_Selected) return SelectedScale;
            if (Taken) return TakenScale;
            return m_Hover ? HoverScale : 1f;
        }

        private void OnEnable()
        {
            // Drop any stale hover state and snap straight to the resting scale.
            m_Hover = false;
            m_Scale = TargetScale();
            transform.localScale = new Vector3(m_Scale, m_Scale, 1f);
        }

        private void Update()
        {
            float target = TargetScale();
            // Exact comparison works because MoveTowards lands exactly on the target.
            if (m_Scale == target) return;
            // Unscaled time: the grid can be used while the game is paused.
            m_Scale = Mathf.MoveTowards(m_Scale, target, Time.unscaledDeltaTime * 1.4f);
            transform.localScale = new Vector3(m_Scale, m_Scale, 1f);
        }

        // --- pointer -----------------------------------------------------------

        public void OnPointerEnter(PointerEventData eventData)
        {
            m_Hover = true;
            // Only cells that can still be picked and aren't already selected play the hover
            // sound.
            if (!Taken && !m_Selected) Sfx.Play(SfxId.UiHover, null, 0.35f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            m_Hover = false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Taken cells swallow the click silently; no click sound plays.
            if (Taken) return;
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (m_Grid == null) return;
            Sfx.Play(SfxId.UiClick);
            m_Grid.OnCellClicked(m_Index);
        }
    }
}
