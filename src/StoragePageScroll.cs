/*
 * Turns mouse-wheel scrolls over this object into page turns through TurnPage: scrolling down asks
 * for +1, up for -1.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace RuneStorage
{
    internal sealed class StoragePageScroll : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Must be assigned before any scroll arrives, since OnScroll invokes it without a null
        /// check.
        /// </summary>
        internal System.Action<int> TurnPage;

        public void OnScroll(PointerEventData pointer)
        {
            if (pointer.scrollDelta.y == 0f)
            {
                return;
            }

            TurnPage(pointer.scrollDelta.y < 0f ? 1 : -1);
            // Marks the event as used once the page has turned.
            pointer.Use();
        }
    }
}
