// Stand-in for NGUI's drawn things (UIRect, UIWidget, UIBasicSprite, UILabel, UISprite, UITexture, UIPanel,
// UIAtlas, UISpriteData, UIDrawCall, UIRoot): they keep the values set (text, sprite, colour, size, alpha)
// and draw nothing. The atlas art is absent, so an atlas answers every sprite name with a blank sprite.
using System.Collections.Generic;
using UnityEngine;

public class UIRect : MonoBehaviour
{
    [SerializeField] private float mAlpha = 1f;

    public virtual float alpha { get { return mAlpha; } set { mAlpha = value; } }

    public UIRect parent { get { return transform.parent != null ? transform.parent.GetComponentInParent<UIRect>() : null; } }
}

public class UIWidget : UIRect
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public bool autoResizeBoxCollider = false;
    [System.NonSerialized] public UIDrawCall drawCall;

    public Color color { get; set; } = Color.white;
    public int depth { get; set; }
    public int width { get; set; } = 100;
    public int height { get; set; } = 100;
    public Pivot pivot { get; set; } = Pivot.Center;
    public Texture mainTexture { get; set; }

    public override float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }

    /// <summary>
    /// Always true here; NGUI's widget reports whether it is drawn with some alpha inside its
    /// panel.
    /// </summary>
    public bool isVisible { get { return true; } }

    public Vector2 localSize { get { return new Vector2(width, height); } }

    public void SetDimensions(int w, int h) { width = w; height = h; }

    public virtual void MakePixelPerfect()
    {
        Texture tex = mainTexture;
        if (tex != null) SetDimensions(tex.width, tex.height);
    }

    /// <summary>
    /// Does nothing here; NGUI fits the box collider to the widget.
    /// </summary>
    public void ResizeCollider() { }
}

public class UIBasicSprite : UIWidget
{
    public float fillAmount { get; set; } = 1f;
}

public class UISprite : UIBasicSprite
{
    public UIAtlas atlas { get; set; }
    public string spriteName { get; set; }

    public UISpriteData GetAtlasSprite() { return atlas != null ? atlas.GetSprite(spriteName) : null; }

    public override void MakePixelPerfect()
    {
        UISpriteData sd = GetAtlasSprite();
        if (sd != null) SetDimensions(sd.width, sd.height);
    }
}

public class UITexture : UIBasicSprite { }

public class UILabel : UIWidget
{
    public enum Effect { None, Shadow, Outline }
    public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

    public string text { get; set; } = "";
    public NGUIText.Alignment alignment { get; set; }
    public Effect effectStyle { get; set; }
    public int fontSize { get; set; } = 16;
    public Color gradientTop { get; set; } = Color.white;
    public Color gradientBottom { get; set; } = new Color(0.7f, 0.7f, 0.7f);
    public int maxLineCount { get; set; }
    public Overflow overflowMethod { get; set; }
    public int spacingX { get; set; }
    public Font trueTypeFont { get; set; }

    // Nothing is laid out, so no link lies under any point.
    public string GetUrlAtPosition(Vector3 worldPos) { return null; }
}

public class UIPanel : UIRect
{
    [SerializeField] private float mClipWidth = Screen.width, mClipHeight = Screen.height;

    public Vector2 clipOffset { get; set; }
    public int depth { get; set; }
    public float width { get { return mClipWidth; } }

    public Vector2 GetViewSize() { return new Vector2(mClipWidth, mClipHeight); }

    /// <summary>
    /// x and y are ignored and only the clip size is kept, though NGUI also uses them.
    /// </summary>
    public void SetRect(float x, float y, float width, float height) { mClipWidth = width; mClipHeight = height; }
}

public class UISpriteData
{
    public string name;
    public int x, y, width, height;
}

public class UIAtlas : MonoBehaviour
{
    public List<UISpriteData> spriteList { get; set; } = new List<UISpriteData>();
    public Texture texture { get { return null; } }

    /// <summary>
    /// An unlisted name still gets a 100 by 100 sprite, where NGUI's atlas gives null.
    /// </summary>
    public UISpriteData GetSprite(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (UISpriteData sd in spriteList) if (sd.name == name) return sd;
        return new UISpriteData { name = name, width = 100, height = 100 };
    }
}

public class UIDrawCall : MonoBehaviour
{
    public int renderQueue { get; set; }
}

public class UIRoot : MonoBehaviour { }
