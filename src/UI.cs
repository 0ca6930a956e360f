/*
 * Drag cards pass their pointer drag events, along with their kind, item id and label, to the
 * static AutomationPanel, which tracks the drag. Drop cards only carry an area definition. A
 * keeper component keeps the cursor free while the panel shows.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace OldMarketAutomation
{
    public class SpeciesDragCard : MonoBehaviour,
        IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public WorkerKind kind;
        public long itemId;
        public string label;

        public void OnPointerDown(PointerEventData eventData) { }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Each handler passes on the pointer's screen position, so the panel follows the drag
            // from start to release.
            AutomationPanel.BeginDrag(kind, itemId, label, eventData.position);
        }

        public void OnDrag(PointerEventData eventData)
        {
            AutomationPanel.UpdateDrag(eventData.position);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            AutomationPanel.EndDrag(eventData.position);
        }
    }

    public class AreaDropCard : MonoBehaviour
    {
        public AreaDef area;
    }

    /// <summary>
    /// Keeps the cursor unlocked and visible while the automation panel is visible,
    /// and every half second asks the panel to run its unlock refresh check.
    /// Does nothing while the panel is hidden.
    /// </summary>
    public class PanelUiKeeper : MonoBehaviour
    {
        private float _nextCheck;

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so a cursor lock set by other scripts
        /// this frame is undone.
        /// </summary>
        private void LateUpdate()
        {
            if (!AutomationPanel.IsVisible) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
            // Unscaled time keeps the check running while the game is paused with a zero time
            // scale.
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + 0.5f;
                AutomationPanel.CheckUnlockRefresh();
            }
        }
    }
}
