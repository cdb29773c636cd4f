/*
 * A UI RawImage element that shows the shared preview texture and turns horizontal left-button
 * drags on itself into rotation of the model. Enabling registers it with TankPreview, which
 * supplies the texture; disabling ends any drag it started and then unregisters. ColorIndex is
 * read by the preview while this view is the last one registered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WeTank
{
    /// <summary>Draws the shared 3D tank preview inside a menu panel and forwards drag input to it.</summary>
    public sealed class TankPreviewView : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RawImage m_Image;
        private bool m_Dragging;

        public int ColorIndex { get; set; }

        /// <summary>
        /// The image starts disabled, so nothing shows until SetTexture supplies a texture, and it
        /// is a raycast target so it receives drag events.
        /// </summary>
        public static TankPreviewView Create(Transform parent, float width, float height, string name = "Tank Preview")
        {
            var rect = UIKit.Rect(name, parent);
            rect.sizeDelta = new Vector2(width, height);
            UIKit.Size(rect, width, height, -1f, -1f);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = true;
            image.enabled = false;
            return rect.gameObject.AddComponent<TankPreviewView>();
        }

        /// <summary>
        /// Finds the RawImage on first use; a null texture hides the image instead of drawing an
        /// empty one.
        /// </summary>
        internal void SetTexture(Texture texture)
        {
            if (m_Image == null) m_Image = GetComponent<RawImage>();
            if (m_Image != null)
            {
                m_Image.texture = texture;
                m_Image.enabled = texture != null;
            }
        }

        private void OnEnable() => TankPreview.Register(this);

        /// <summary>
        /// Ends its own drag before unregistering, so the shared preview is not left in drag mode
        /// by a view that disappeared mid-drag.
        /// </summary>
        private void OnDisable()
        {
            if (m_Dragging)
            {
                m_Dragging = false;
                TankPreview.EndDrag();
            }
            TankPreview.Unregister(this);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Removing the drag threshold lets even a small pointer movement start rotating the
            // model.
            eventData.useDragThreshold = false;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Only the left button starts a drag; later drag events are ignored unless this view
            // began one.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = true;
            TankPreview.BeginDrag();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging) return;
            // Only horizontal motion is passed on; vertical movement does not affect the model.
            TankPreview.Drag(eventData.delta.x);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!m_Dragging) return;
            m_Dragging = false;
            TankPreview.EndDrag();
        }
    }
}
