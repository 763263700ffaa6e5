// Stand-in for NGUI's controls (UIButtonColor, UIButton, UIToggle, UIPopupList, UIProgressBar, UISlider,
// UIScrollBar, UIInput, UIPlaySound): they keep their values and run their EventDelegate lists as a touch or
// a change would (a button's onClick on OnClick, a control's onChange when its value changes).
using System.Collections.Generic;
using UnityEngine;

public class UIWidgetContainer : MonoBehaviour { }

public class UIButtonColor : UIWidgetContainer
{
    public Color hover = new Color(225f / 255f, 200f / 255f, 150f / 255f, 1f);
    public Color pressed = new Color(183f / 255f, 163f / 255f, 123f / 255f, 1f);
    public Color disabledColor = Color.grey;

    private bool mInitDone;
    private Color mDefaultColor, mStartingColor;

    public Color defaultColor
    {
        get { Init(); return mDefaultColor; }
        set { Init(); mDefaultColor = value; UIWidget w = GetComponent<UIWidget>(); if (w != null) w.color = value; }
    }

    public void ResetDefaultColor() { defaultColor = mStartingColor; }

    private void Init()
    {
        if (mInitDone) return;
        mInitDone = true;
        UIWidget w = GetComponent<UIWidget>();
        mStartingColor = mDefaultColor = w != null ? w.color : Color.white;
    }
}

public class UIButton : UIButtonColor
{
    public string hoverSprite, pressedSprite, disabledSprite;
    public List<EventDelegate> onClick = new List<EventDelegate>();

    [SerializeField] private string mNormalSprite;
    [SerializeField] private bool mIsEnabled = true;

    /// <summary>
    /// The state is kept in a field here, and no collider is read or switched; NGUI's UIButton
    /// takes it from whether its collider is enabled and turns that collider on or off.
    /// </summary>
    public bool isEnabled
    {
        get { return enabled && mIsEnabled; }
        set
        {
            if (mIsEnabled == value) return;
            string n = normalSprite;
            mIsEnabled = value;
            UISprite sp = GetComponent<UISprite>();
            if (sp != null) sp.spriteName = value || string.IsNullOrEmpty(disabledSprite) ? n : disabledSprite;
            UIWidget w = GetComponent<UIWidget>();
            if (w != null) w.color = value ? defaultColor : disabledColor;
        }
    }

    public string normalSprite
    {
        get { if (mNormalSprite == null) { UISprite sp = GetComponent<UISprite>(); if (sp != null) mNormalSprite = sp.spriteName; } return mNormalSprite; }
        set { mNormalSprite = value; UISprite sp = GetComponent<UISprite>(); if (sp != null && isEnabled) sp.spriteName = value; }
    }

    // The message a touch sends to the touched object.
    protected void OnClick() { if (isEnabled) EventDelegate.Execute(onClick); }
}

public class UIToggle : UIWidgetContainer
{
    public List<EventDelegate> onChange = new List<EventDelegate>();

    /// <summary>Toggles of one group other than 0: turning one on turns the others off; a click leaves it on.</summary>
    public int group;
    static readonly List<UIToggle> list = new List<UIToggle>();

    [SerializeField] private bool mIsActive;

    public bool value
    {
        get { return mIsActive; }
        set
        {
            if (mIsActive == value) return;
            if (value && group != 0)
                foreach (UIToggle t in list.ToArray())
                    if (t != this && t.group == group) t.value = false;
            mIsActive = value;
            EventDelegate.Execute(onChange);
        }
    }

    void OnEnable() { list.Add(this); }
    void OnDisable() { list.Remove(this); }

    protected void OnClick() { if (enabled && (group == 0 || !mIsActive)) value = !value; }
}

public class UIPopupList : UIWidgetContainer
{
    public static UIPopupList current;
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField] private string mSelectedItem;

    public string value
    {
        get { return mSelectedItem; }
        set
        {
            if (mSelectedItem == value) return;
            mSelectedItem = value;
            UIPopupList prev = current;
            current = this;
            EventDelegate.Execute(onChange);
            current = prev;
        }
    }
}

public class UIProgressBar : UIWidgetContainer
{
    public List<EventDelegate> onChange = new List<EventDelegate>();

    [SerializeField] private UIWidget mFG;
    [SerializeField] private UIWidget mBG;
    [SerializeField] private float mValue = 1f;

    public UIWidget foregroundWidget { get { return mFG; } set { mFG = value; } }
    public UIWidget backgroundWidget { get { return mBG; } set { mBG = value; } }

    public float value
    {
        get { return mValue; }
        // Only the value is stored and reported; NGUI's bar would also resize or fill the
        // foreground widget to match it.
        set { float v = System.Math.Clamp(value, 0f, 1f); if (mValue == v) return; mValue = v; EventDelegate.Execute(onChange); }
    }
}

public class UISlider : UIProgressBar { }

public class UIScrollBar : UISlider { }

public class UIInput : MonoBehaviour
{
    public enum KeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    public delegate char OnValidate(string text, int charIndex, char addedChar);

    public UILabel label;
    public int characterLimit = 0;
    public KeyboardType keyboardType = KeyboardType.Default;
    public OnValidate onValidate;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public List<EventDelegate> onSubmit = new List<EventDelegate>();

    private bool mInitDone;
    private string mValue = "", mDefaultText = "";

    public string defaultText { get { Init(); return mDefaultText; } set { Init(); mDefaultText = value; UpdateLabel(); } }

    public string text { get { return this.value; } set { this.value = value; } }

    public string value
    {
        get { return mValue; }
        set { Init(); if (mValue == (value ?? "")) return; mValue = value ?? ""; UpdateLabel(); EventDelegate.Execute(onChange); }
    }

    // What the keyboard's return key does.
    public void Submit() { EventDelegate.Execute(onSubmit); }

    /// <summary>
    /// Does nothing here, since no input ever holds the keyboard focus; NGUI's UIInput drops its
    /// selection.
    /// </summary>
    public void RemoveFocus() { }

    // The label shows the hint until something is typed; NGUI reads the hint from the label.
    private void Init()
    {
        if (mInitDone) return;
        mInitDone = true;
        if (label != null) mDefaultText = label.text;
    }

    private void UpdateLabel() { if (label != null) label.text = mValue == "" ? mDefaultText : mValue; }
}

public class UIPlaySound : MonoBehaviour
{
    public AudioClip audioClip;

    /// <summary>
    /// Plays no sound in this stub; NGUI's UIPlaySound plays audioClip.
    /// </summary>
    public void Play() { }
}
