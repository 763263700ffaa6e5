// Stand-in for NGUI's helpers NGUITools, NGUIMath, NGUIText and RealTime: children added under a parent
// as NGUI does (prefab instantiated, local transform reset, parent's layer), widget bounds from widget sizes.
using UnityEngine;

public static class NGUITools
{
    public static GameObject AddChild(this GameObject parent) { return Attach(parent, new GameObject()); }

    public static GameObject AddChild(this GameObject parent, GameObject prefab) { return Attach(parent, Object.Instantiate(prefab)); }

    public static T AddChild<T>(GameObject parent) where T : Component
    {
        GameObject go = AddChild(parent);
        go.name = typeof(T).Name;
        return go.AddComponent<T>();
    }

    private static GameObject Attach(GameObject parent, GameObject go)
    {
        if (go != null && parent != null)
        {
            Transform t = go.transform;
            t.parent = parent.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            go.layer = parent.layer;
        }
        return go;
    }

    public static T AddMissingComponent<T>(this GameObject go) where T : Component
    {
        T comp = go.GetComponent<T>();
        return comp != null ? comp : go.AddComponent<T>();
    }

    /// <summary>
    /// The new sprite's depth stays 0, where NGUI's AddSprite gives it the depth above the other
    /// widgets under go.
    /// </summary>
    public static UISprite AddSprite(GameObject go, UIAtlas atlas, string spriteName)
    {
        UISprite sprite = AddChild<UISprite>(go);
        sprite.atlas = atlas;
        sprite.spriteName = spriteName;
        return sprite;
    }
}

public static class NGUIMath
{
    // Bounds, relative to trans, of the active widgets under it (their rects from pivot, width and height).
    public static Bounds CalculateRelativeWidgetBounds(Transform trans)
    {
        Bounds b = new Bounds();
        bool any = false;
        float x0 = 0f, y0 = 0f, x1 = 0f, y1 = 0f;
        foreach (UIWidget w in trans.GetComponentsInChildren<UIWidget>())
        {
            Vector3 p = Vector3.zero;
            // Only local positions are summed, so the scale and rotation of the transforms in
            // between are ignored; NGUI maps each widget's corners through those transforms.
            for (Transform t = w.transform; t != trans && t != null; t = t.parent) p = p + t.localPosition;
            float left = p.x - ((int)w.pivot % 3) * 0.5f * w.width, bottom = p.y - (1f - ((int)w.pivot / 3) * 0.5f) * w.height;
            if (!any || left < x0) x0 = left;
            if (!any || bottom < y0) y0 = bottom;
            if (!any || left + w.width > x1) x1 = left + w.width;
            if (!any || bottom + w.height > y1) y1 = bottom + w.height;
            any = true;
        }
        b.center = new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f);
        b.size = new Vector3(x1 - x0, y1 - y0, 0f);
        return b;
    }
}

public static class NGUIText
{
    public enum Alignment { Automatic, Left, Center, Right, Justified }
}

public class RealTime : MonoBehaviour
{
    public static float time { get { return Time.realtimeSinceStartup; } }
}
