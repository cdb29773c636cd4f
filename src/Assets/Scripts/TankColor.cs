using UnityEngine;
using WeTank;

// Paints a tank model with its palette index. The tank's own (shared)
// material is painted through a MaterialPropertyBlock — per renderer per
// submesh — which leaves the shared material untouched so every other tank
// keeps its own color.
//
// The body submesh takes the palette color; every other submesh takes its
// dark variant.
public class TankColor : MonoBehaviour
{
    // Body submesh index.
    public static int BodySlot = 1;

    static readonly int ColorId = Shader.PropertyToID("_Color");

    MeshRenderer[] m_Renderers;
    MaterialPropertyBlock m_Block;

    public int CurrentColor { get; private set; } = -1;

    // Applies the palette color at colorIndex to every MeshRenderer under
    // this object. Safe to call repeatedly as the value changes.
    public void Apply(int colorIndex)
    {
        if (m_Renderers == null)
        {
            m_Renderers = GetComponentsInChildren<MeshRenderer>(true);
            m_Block = new MaterialPropertyBlock();
        }

        CurrentColor = Palette.Clamp(colorIndex);
        Color body = Palette.Get(CurrentColor);
        Color tire = Palette.Dark(CurrentColor);

        foreach (MeshRenderer r in m_Renderers)
        {
            if (r == null)
            {
                continue;
            }

            int slots = Mathf.Max(1, r.sharedMaterials.Length);
            for (int slot = 0; slot < slots; slot++)
            {
                m_Block.Clear();
                m_Block.SetColor(ColorId, slots == 1 || slot == BodySlot ? body : tire);
                r.SetPropertyBlock(m_Block, slot);
            }
        }
    }
}
