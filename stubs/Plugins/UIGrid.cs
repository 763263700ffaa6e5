// Stand-in for NGUI's layout and scrolling (UIGrid, UITable, UIScrollView, UIDragScrollView): a grid and a
// table place their children as NGUI lays them out; a scroll view keeps its values and measures no content.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UIGrid : UIWidgetContainer
{
    public enum Sorting { None, Alphabetic, Horizontal, Vertical, Custom }

    public Sorting sorting = Sorting.None;
    public float cellWidth = 200f;
    public float cellHeight = 200f;
    public int maxPerLine = 0;
    public bool hideInactive = true;

    public bool repositionNow { set { if (value) enabled = true; } }

    void Start() { Reposition(); enabled = false; }

    void Update() { Reposition(); enabled = false; }

    public List<Transform> GetChildList()
    {
        List<Transform> list = new List<Transform>();
        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform t = transform.GetChild(i);
            if (!hideInactive || t.gameObject.activeInHierarchy) list.Add(t);
        }
        if (sorting == Sorting.Alphabetic) list = list.OrderBy(t => t.name, System.StringComparer.Ordinal).ToList();
        return list;
    }

    public Transform GetChild(int index)
    {
        List<Transform> list = GetChildList();
        return index < list.Count ? list[index] : null;
    }

    public void AddChild(Transform trans)
    {
        trans.parent = transform;
        Reposition();
    }

    // Rows of maxPerLine cells (one row when 0), left to right and top down from the grid's origin.
    public void Reposition()
    {
        List<Transform> list = GetChildList();
        for (int i = 0; i < list.Count; ++i)
        {
            int x = maxPerLine > 0 ? i % maxPerLine : i, y = maxPerLine > 0 ? i / maxPerLine : 0;
            list[i].localPosition = new Vector3(cellWidth * x, -cellHeight * y, list[i].localPosition.z);
        }
    }
}

public class UITable : UIWidgetContainer
{
    // One column: each active child's widgets go below the previous child's, left edges at the table's origin.
    public void Reposition()
    {
        float top = 0f;
        for (int i = 0; i < transform.childCount; ++i)
        {
            Transform t = transform.GetChild(i);
            if (!t.gameObject.activeInHierarchy) continue;
            Bounds b = NGUIMath.CalculateRelativeWidgetBounds(t);
            t.localPosition = new Vector3(b.size.x / 2f - b.center.x, top - b.center.y - b.size.y / 2f, t.localPosition.z);
            top -= b.size.y;
        }
    }
}

public class UIScrollView : MonoBehaviour
{
    public delegate void OnDragNotification();

    public bool restrictWithinPanel = true;
    public bool disableDragIfFits = false;
    public UIScrollBar verticalScrollBar;
    public Vector3 currentMomentum = Vector3.zero;
    public OnDragNotification onStoppedMoving;
    public OnDragNotification onMomentumMove;

    public UIPanel panel { get { return GetComponent<UIPanel>(); } }

    public void MoveRelative(Vector3 relative)
    {
        transform.localPosition = transform.localPosition + relative;
        Vector2 co = panel.clipOffset;
        panel.clipOffset = new Vector2(co.x - relative.x, co.y - relative.y);
    }

    // No content is measured, so these have nothing to move to.
    public void ResetPosition() { }

    public void Scroll(float delta) { }

    public void SetDragAmount(float x, float y, bool updateScrollbars) { }
}

public class UIDragScrollView : MonoBehaviour
{
    public UIScrollView scrollView;
}
