/*
 * Opens popups as a stack of NGUI panels: Open runs Init, gives the popup a panel depth based on
 * how many popups are already open, puts a cover panel one depth below it, then pushes the popup
 * onto the shared static stack. Close only tears down the popup on top, and routes any other call
 * to CloseTop. Subclasses build their buttons with the Add methods and lay out a pair with
 * RepositionButtons, while HideAll and ShowAll toggle every stacked popup without changing the
 * stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Popup windows
/// 使用KUI.Open(KUIPopup);打开窗口
/// 实现窗体的Open函数时
/// 先执行base.Open()
/// 然后执行具体的逻辑
/// </summary>
public class KUIPopup : KUIWindow
{
    public const int STARTLAYER = 500;
    public const int LAYEROFFSET = 20;

    /// <summary>
    /// Shared by all popups; its count sets the depth in Open, and Close compares against its top
    /// entry.
    /// </summary>
    public static Stack<KUIPopup> popupStack = new Stack<KUIPopup>();

    public UIWidget buttonContainer;
    public float buttonOffset = 100;

    private GameObject _screenCover;
    private UIButton cancelBtn;
    private int depth;
    public int Depth
    {
        get { return depth; }
    }

    public override void Init()
    {
        destroyDelay = tweenDuration;
        base.Init();
    }

    public GameObject screenCover { get { return _screenCover; } }

    public override void Open()
    {
        Init();

        // Each popup already open adds LAYEROFFSET: with two popups stacked, the third gets 500 +
        // 2 * 20 = 540 and its cover 539, so each cover sits between its popup and the ones below.
        depth = STARTLAYER + popupStack.Count * LAYEROFFSET;

        //添加透明遮罩
        _screenCover = NGUITools.AddChild(gameObject,
            KPrefabSet.Instance().pfGrayScreenCover);
        _screenCover.GetComponent<UIPanel>().depth = depth - 1;
        
        transform.localPosition = new Vector3(0, 0, 0);
        gameObject.GetComponent<UIPanel>().depth = depth;
        
        base.Open();
        // Pushed after the depth is computed, so the count used above does not include this popup.
        popupStack.Push(this);

        if (gameObject.name != "ConnectionError")
            KTutorialController.CheckAndShowTutorialWithDelay(0);
        else
            KTutorialController.OnConnectionError(_screenCover.GetComponent<UIPanel>(),
                gameObject.GetComponent<UIPanel>());
    }

    public override void Close()
    {
        // When this popup is not on top, the popup that is on top is closed instead and this one
        // stays open.
        if (popupStack.Peek().Equals(this))
        {
            Destroy(_screenCover.gameObject);
            popupStack.Pop();
            base.Close();
        }
        else
        {
            CloseTop();
        }
        if (gameObject.name != "ConnectionError")
            KTutorialController.CheckAndShowTutorialWithDelay(0);
    }

    public static void CloseTop()
    {
        if (popupStack.Count > 0)
        {
            // An entry whose popup or GameObject has been destroyed is popped without calling
            // Close.
            if (popupStack.Peek() != null && popupStack.Peek().gameObject != null)
                popupStack.Peek().Close();
            else
                popupStack.Pop();
        }
    }

    /// <summary>
    /// 添加确认按钮
    /// </summary>
    public void AddConfirmButton(EventDelegate ed = null, string text = null, bool closeOnClick = true)
    {
        var btn = NGUITools.AddChild(buttonContainer.gameObject, KPrefabSet.Instance().pfButton1);
        var confirmBtn = btn.GetComponent<UIButton>();
        
        if (text == null)
            text = KConfig.Txt("internal_10");
        confirmBtn.transform.GetChild(0).GetComponent<UILabel>().text = text;
        if (closeOnClick)
        {
            // Close is added before ed, so it comes first in the onClick list.
            confirmBtn.onClick.Add(new EventDelegate(Close));
        }
        if (ed != null)
        {
            confirmBtn.onClick.Add(ed);
        }
    }

    /// <summary>
    /// 添加取消按钮
    /// </summary>
    public void AddCancelButton(EventDelegate ed = null, string text = null)
    {
        var btn = NGUITools.AddChild(buttonContainer.gameObject, KPrefabSet.Instance().pfButton1);
        cancelBtn = btn.GetComponent<UIButton>();

        if (text == null)
            text = KConfig.Txt("internal_11");
        cancelBtn.transform.GetChild(0).GetComponent<UILabel>().text = text;
        cancelBtn.onClick.Add(new EventDelegate(Close));

        if (ed != null)
        {
            cancelBtn.onClick.Add(ed);
        }
    }

    public void AddCloseButton()
    {
        // Parented to the popup itself rather than to buttonContainer, at a fixed corner offset;
        // no click handler is attached here.
        var btn = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfCloseButton);
        UIButton cb = btn.GetComponent<UIButton>();
        cb.transform.localPosition = new Vector3(480f, 270f, 0);
    }

    public void RepositionButtons()
    {
        // Only exactly two buttons are moved; with the default offset they land at x = -100 and x
        // = 100. Any other count keeps its positions.
        if (buttonContainer.transform.childCount == 2)// 如果有两个按钮
        {
            buttonContainer.transform.GetChild(0).localPosition = new Vector3(buttonOffset * -1, 0, 0);
            buttonContainer.transform.GetChild(1).localPosition = new Vector3(buttonOffset, 0, 0);
        }
    }

    public static void HideAll()
    {
        // Iterates without popping, so the stack and the depths are unchanged.
        foreach (var popup in popupStack)
        {
            if (popup != null && popup.gameObject != null)
                popup.gameObject.SetActive(false);
        }
    }

    public static void ShowAll()
    {
        foreach (var popup in popupStack)
        {
            if (popup != null && popup.gameObject != null)
                popup.gameObject.SetActive(true);
        }
    }
}
