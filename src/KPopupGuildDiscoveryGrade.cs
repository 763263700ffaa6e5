/*
 * Lists guild discovery grades as clickable rows in a scrolling grid. When a row is clicked, the
 * code checks authority, the remaining open count and the item cost, then asks for confirmation
 * before starting a discovery through KGuildDiscoveryTools. Open fills the labels, builds the
 * list, and raises the panel depths after base.Open. The selectGrade field holds the chosen grade
 * between the click and the confirmation. A global UICamera press hook shows the tip panel only
 * while btnTip is held down.
 */
using UnityEngine;

public class KPopupGuildDiscoveryGrade : KUIPopup{

	public UILabel lbTitle;
	public UILabel lbHaveItem;
	public UILabel lbDescription;
	public UIScrollView scrollView;

	public UIGrid gradeRects;
	public GameObject pfGradeRect;

    public UIButton btnTip;
    public UILabel lbTip;
    public UISprite spTipBox;

    public UILabel lbLimitTimes;
	

	private int selectGrade;
    private bool isPressed;

	/// <summary>
	/// Replaced by KGuildDiscoveryTools.GetCountForGrade each time UpdateGradeList runs.
	/// </summary>
	private int maxGrade = 5;

	public void Open()
	{
		this.lbTitle.text = KConfig.Txt("ui_discovery_41");
		this.lbHaveItem.text = KGuildDiscoveryTools.discoveryItemCount.ToString();
		this.lbDescription.text = KConfig.Txt("ui_discovery_43");
        this.lbTip.text = KConfig.Txt("ui_discovery_87");
        this.UpdateTip();

        this.lbLimitTimes.text = string.Format(KConfig.Txt("ui_discovery_89"), KGuildDiscoveryTools.discoveryCanOpenTime, KGuildDiscoveryTools.gdWeekCanOpenTimes);

		this.UpdateGradeList();

		base.Open();
        // The depths are set relative to this popup's own panel, so the scroll view sits one above
        // it and the tip panel two above, which draws the tip over the list.
        this.scrollView.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 1;
        lbTip.transform.parent.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 2;
	}

	/// <summary>
	/// EmptyGrid removes the old rows, so calling this again does not duplicate them. The current
	/// grade is listed first and the others follow in order; for example, grade 3 with a max of 5
	/// gives rows 3, 1, 2, 4, 5.
	/// </summary>
	public void UpdateGradeList()
	{
		KUIWindow.EmptyGrid(this.gradeRects);
		this.maxGrade = KGuildDiscoveryTools.GetCountForGrade();

		int grade = KGuildDiscoveryTools.discoveryGrade;

		if (grade > 0)
		{
			AddGradeToGradeList(grade);
		}

		for (int i = 1; i <= this.maxGrade; i++)
		{
			if (i == grade)
			{
				continue;
			}
			this.AddGradeToGradeList(i);
		}

		this.gradeRects.Reposition();
	}
	
	/// <summary>
	/// The NGUI EventDelegate is bound by the method name "StartGuildDiscovery" with its first
	/// parameter fixed to this grade. Renaming that method would break the click. UIDragScrollView
	/// lets a drag on a row scroll the list.
	/// </summary>
	public void AddGradeToGradeList(int grade)
	{
		KGuildDiscoveryGradeRect obj = NGUITools.AddChild(this.gradeRects.gameObject, this.pfGradeRect).GetComponent<KGuildDiscoveryGradeRect>();

		UIButton btn = NGUITools.AddMissingComponent<UIButton>(obj.gameObject);
		EventDelegate e = new EventDelegate(this, "StartGuildDiscovery");
		e.parameters[0] = new EventDelegate.Parameter(grade);
		btn.onClick.Add(e);

		obj.UpdateWithGrade(grade);

		UIDragScrollView dsv = NGUITools.AddMissingComponent<UIDragScrollView>(obj.gameObject);

		dsv.scrollView = this.scrollView;
	}



	/// <summary>
	/// A discoveryGrade of 0 means none is running, so three checks are made before a confirmation
	/// popup that calls ConfirmToStartGuildDiscovery. If one is running and server time is past
	/// discoveryOpenTime, a message is shown; otherwise control goes straight to the callback.
	/// </summary>
	public void StartGuildDiscovery(int grade)
	{
		if (KGuildDiscoveryTools.discoveryGrade == 0)
		{
			if (KGuild.PlayerHaveAuthority(KGuild.Authority.OpenGuildDiscovery) == false)
			{
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_21"));
				return;
			}

			if (KGuildDiscoveryTools.discoveryCanOpenTime <= 0)
			{
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_97"));
				return;
			}

			this.selectGrade = grade;

			int itemCount = KGuildDiscoveryTools.discoveryItemCount;
			int needCount = KGuildDiscoveryTools.GetCostForGrade(this.selectGrade);

			if (itemCount < needCount)
			{
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_83"));
				return;
			}

			string desStr = string.Format(KConfig.Txt("ui_discovery_50"), grade.ToString(), KGuildDiscoveryTools.GetCostForGrade(grade).ToString());

			KPopupMessage.Create(string.Empty, desStr, true, this, "ConfirmToStartGuildDiscovery", KConfig.Txt("ui_discovery_51"));
		}
		else
		{
            if (KUtil.NowServerTimestamp() > KGuildDiscoveryTools.discoveryOpenTime)
            {
                KPopupMessage.Create(string.Empty, KConfig.Txt("ui_discovery_91"), false, null, null, null);
                return;
            }

			StartGuildDiscoveryCallback(null);
		}
	}

	/// <summary>
	/// The item count is checked again because it is read fresh from KGuildDiscoveryTools after the
	/// confirmation.
	/// </summary>
	public void ConfirmToStartGuildDiscovery()
	{
		int itemCount = KGuildDiscoveryTools.discoveryItemCount;
		int needCount = KGuildDiscoveryTools.GetCostForGrade(this.selectGrade);
		
		if (itemCount < needCount)
		{
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_83"));
			return;
		}

		// The reply is sent by name to StartGuildDiscoveryCallback on this gameObject.
		KGuildDiscoveryTools.StartGuildDiscovery(selectGrade, this.gameObject, "StartGuildDiscoveryCallback");
	}

	/// <summary>
	/// The argument is ignored, and StartGuildDiscovery also calls this directly with null.
	/// </summary>
	public void StartGuildDiscoveryCallback(object o)
	{
		this.Close();

		KGuildDiscoveryTools.OpenPageGuildDiscovery();
	}

	/// <summary>
	/// Closes the top popup only when it is this popup type.
	/// </summary>
	public static void ClosePopupWhenDataOutDate()
	{
		if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPopupGuildDiscoveryGrade)
		{
			KUIPopup.CloseTop();
		}
	}

    /// <summary>
    /// Subscribing in Start and unsubscribing in OnDestroy keeps the static event from calling into
    /// a destroyed popup.
    /// </summary>
    public void Start()
    {
        UICamera.onPress += longPressed;
    }

    public void OnDestroy()
    {
        UICamera.onPress -= longPressed;
    }

    /// <summary>
    /// The state is true on press and false on release, so the tip's parent object is visible only
    /// while the button is held.
    /// </summary>
    void longPressed(GameObject obj, bool state)
    {
        if (obj == btnTip.gameObject)
        {
            isPressed = state;
            if (isPressed)
            {
                this.lbTip.transform.parent.gameObject.SetActive(true);
            }
            else
            {
                this.lbTip.transform.parent.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// The box height is the label height plus 10, with a minimum of 80; for example, a label of 50
    /// gives 80 and a label of 100 gives 110.
    /// </summary>
    public void UpdateTip()
    {
        this.spTipBox.SetDimensions(this.spTipBox.width, Mathf.Max((this.lbTip.height + 10), 80));
    }
}
