/*
 * Gives a menu button a raised-key feel. Pointer events set hover and down flags and move the Face
 * rect while pressed, and Update eases the object's scale toward 1.04 while hovered and not
 * pressed. Hover and press only start while the sibling Button is interactable. OnDisable resets
 * every flag, the scale and the face, so a re-enabled button doesn't come back pressed or
 * enlarged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
/// <summary>Raised-key motion for the menu buttons.</summary>
public sealed class ButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
    IPointerDownHandler, IPointerUpHandler
{
    public RectTransform Face;
    public TextMeshProUGUI Label;
    Button m_Button;
    bool m_Hover;
    bool m_Down;
    float m_Scale = 1f;

    void Awake()
    {
        m_Button = GetComponent<Button>();
    }

    void OnDisable()
    {
        m_Hover = false;
        m_Down = false;
        m_Scale = 1f;
        transform.localScale = Vector3.one;
        ApplyPress(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (m_Button != null && m_Button.interactable)
        {
            m_Hover = true;
            Sfx.Play(SfxId.UiHover, null, 0.35f);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        m_Hover = false;
        m_Down = false;
        ApplyPress(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (m_Button != null && m_Button.interactable)
        {
            m_Down = true;
            ApplyPress(true);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        m_Down = false;
        ApplyPress(false);
    }

    void ApplyPress(bool pressed)
    {
        if (Face == null)
        {
            return;
        }
        // Pressed pulls the key surface down.
        Face.offsetMin = new Vector2(0f, pressed ? 2f : 10f);
        // Both poses keep the face 10 units shorter than its parent, so pressing slides it down 8
        // units without resizing it.
        Face.offsetMax = new Vector2(0f, pressed ? -8f : 0f);
    }

    void Update()
    {
        float target = (m_Button == null || m_Button.interactable) && m_Hover && !m_Down ? 1.04f : 1f;
        // At 0.6 per unscaled second, the 0.04 growth takes about 0.07 s and still runs when
        // timeScale is zero.
        m_Scale = Mathf.MoveTowards(m_Scale, target, Time.unscaledDeltaTime * 0.6f);
        transform.localScale = new Vector3(m_Scale, m_Scale, 1f);
    }
}
}
