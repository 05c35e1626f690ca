// Stand-in for the Unity UI Extensions asset's ReorderableList and UILineRenderer (the asset is not
// available here). The list's rows are the children of Content, stacked top down as the scene's
// vertical layout would; a row moves by a pointer drag (through the EventSystem) or by the
// console's `drag`, both through Move.
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(RectTransform))]
    public class ReorderableList : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable]
        public struct ReorderableListEventStruct
        {
            public GameObject DroppedObject;
            public int FromIndex;
            public ReorderableList FromList;
            public bool IsAClone;
            public GameObject SourceObject;
            public int ToIndex;
            public ReorderableList ToList;
        }

        [Serializable]
        public class ReorderableListHandler : UnityEvent<ReorderableListEventStruct> { }

        public RectTransform Content;
        public bool IsDraggable = true;
        public bool IsDropable = true;
        public bool CloneDraggedObject;
        public bool RemoveOnDragOutside;
        public ReorderableListHandler OnElementGrabbed = new ReorderableListHandler();
        public ReorderableListHandler OnElementDropped = new ReorderableListHandler();
        public ReorderableListHandler OnElementAdded = new ReorderableListHandler();
        public ReorderableListHandler OnElementRemoved = new ReorderableListHandler();

        Transform dragged;

        // Moves row `index` to `to` at `toIndex` (null `to`: out of every list); an error or null.
        // A cloning list (a palette) gives a copy and keeps its row.
        internal string Move(int index, ReorderableList to, int toIndex)
        {
            if (!isActiveAndEnabled || !IsDraggable)
                return "not draggable: " + name;
            if (index < 0 || index >= Content.childCount)
                return "no row " + index + " in " + name;
            if (to != null && (!to.isActiveAndEnabled || !to.IsDropable))
                return "not droppable: " + to.name;
            var row = Content.GetChild(index).gameObject;
            var args = new ReorderableListEventStruct { DroppedObject = row, SourceObject = row, FromList = this, FromIndex = index, IsAClone = CloneDraggedObject };
            OnElementGrabbed.Invoke(args);
            if (to == null)
            {
                if (CloneDraggedObject)
                    return null;
                OnElementDropped.Invoke(args);
                if (RemoveOnDragOutside)
                {
                    OnElementRemoved.Invoke(args);
                    Destroy(row);
                }
                return null;
            }
            if (CloneDraggedObject)
            {
                args.DroppedObject = Instantiate(row, to.Content, false);
                args.DroppedObject.name = row.name;
            }
            args.ToList = to;
            args.ToIndex = Mathf.Clamp(toIndex, 0, to.Content.childCount - (to == this || CloneDraggedObject ? 1 : 0));
            OnElementDropped.Invoke(args);
            args.DroppedObject.transform.SetParent(to.Content, false);
            args.DroppedObject.transform.SetSiblingIndex(args.ToIndex);
            to.Layout();
            if (to != this || CloneDraggedObject)
                to.OnElementAdded.Invoke(args);
            if (to != this && !CloneDraggedObject)
                OnElementRemoved.Invoke(args);
            return null;
        }

        // The scene's vertical layout group: rows stacked from the top, full width.
        internal void Layout()
        {
            if (Content == null)
                return;
            float y = 0f;
            foreach (Transform t in Content)
            {
                if (!(t is RectTransform rt) || !t.gameObject.activeSelf)
                    continue;
                float h = rt.rect.height;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(0f, h);
                rt.anchoredPosition = new Vector2(0f, -y);
                y += h;
            }
        }

        void LateUpdate() => Layout();

        public void OnBeginDrag(PointerEventData eventData)
        {
            dragged = null;
            for (var t = eventData.pointerPressRaycast.gameObject?.transform; t != null && t != transform; t = t.parent)
                if (t.parent == Content)
                    dragged = t;
        }

        public void OnDrag(PointerEventData eventData) { }

        // Dropped on the topmost list under the pointer, before the first row whose middle is below it.
        public void OnEndDrag(PointerEventData eventData)
        {
            if (dragged == null || dragged.parent != Content)
                return;
            var row = dragged;
            dragged = null;
            var to = EventSystem.RaycastAll(eventData.position).Select(g => g.GetComponentInParent<ReorderableList>()).FirstOrDefault(l => l != null);
            int toIndex = 0;
            if (to != null)
            {
                to.Layout();
                var corners = new Vector3[4];
                foreach (Transform t in to.Content)
                {
                    (t as RectTransform)?.GetWorldCorners(corners);
                    if (t != row && t.gameObject.activeSelf && (corners[0].y + corners[1].y) / 2f > eventData.position.y)
                        toIndex++;
                }
            }
            Move(row.GetSiblingIndex(), to, toIndex);
        }
    }

    public class UILineRenderer : MaskableGraphic
    {
        public Vector2[] Points { get; set; } = new Vector2[0];
    }
}
