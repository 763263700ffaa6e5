/*
 * Shows the player's profile from the KPlayer singleton when the popup initializes, with counters
 * for heroes, sagas, quests, best PVP rank and achievements. Changing the avatar opens a
 * KPopChangeAvatar under the UI root. Its callback refreshes the icon and then runs the delegate
 * given through OnChangeInfoEd.
 */
using LitJson;

public class KPopupPlayerInfo : KUIPopup
{
	public UILabel lbName;
	public UILabel lbLv;
	public UILabel lbExp;
    public UILabel lbGuild;
    public UILabel lbVip;
	public UILabel lbAch;
	public UILabel lbMouthCard;

	public KUIPlayerIcon icon;

	//统计
	public UILabel lbHeroCount;
	public UILabel lbSagaCount;
	public UILabel lbQuestCount;
	public UILabel lbPVPRank;

	EventDelegate onChangeInfoEd;

	public EventDelegate OnChangeInfoEd
	{
		set{ onChangeInfoEd = value;}
	}

	public void Logout()
	{
		KMainUI.Instance().Logout();
	}

	public override void Init()
	{
		base.Init();
		
		lbName.text = KPlayer.GetInstance().name;
		lbLv.text = KPlayer.GetInstance().level.ToString();
		lbExp.text = KPlayer.GetInstance().exp.ToString() + "/" + KPlayer.GetLevelExp(KPlayer.GetInstance().level).ToString();
        if (KConfig.vipEnable)
        {
            this.lbVip.text = KPlayer.GetInstance().vipLv.ToString();
        }
        else
        {
            // With VIP turned off, the label's parent is hidden, which takes the whole VIP row
            // with it.
            this.lbVip.transform.parent.gameObject.SetActive(false);
        }

		if(!KPurchaseTools.CheckMonthCardIsExpire())
		{
			int leftDay = KPurchaseTools.GetMonthCardLeftDay();
			lbMouthCard.text = KConfig.Txt("ui_shop_09") + string.Format(KConfig.Txt("ui_shop_48"),leftDay.ToString());
		}
		else
		{
			lbMouthCard.gameObject.SetActive(false);
		}

        this.lbGuild.text = (( KPlayer.GetInstance().guildId == 0) ? string.Empty : KPlayer.GetInstance().guild.name);

		icon.SetIcon( KPlayer.GetInstance().avatar);

		//统计
		lbHeroCount.text      = KPlayer.GetInstance().heroes.Count.ToString();
		lbSagaCount.text      = KPlayer.GetInstance().sagaTotalFinishCount.ToString();
		lbQuestCount.text     = KPlayer.GetInstance().questFinishCount.ToString();
		// A best rank of 0 or less, or an achievement count of -1, is shown as **.
		lbPVPRank.text        = (KPVPTools.ShareTools().GetSelfMaxRank() <= 0)?"**": KPVPTools.ShareTools().GetSelfMaxRank().ToString();
		lbAch.text            = (KPlayer.GetInstance().achievementFinishCount == -1) ? "**" : KPlayer.GetInstance().achievementFinishCount.ToString();
	}




	public void EditAvatar()
	{
		KPopChangeAvatar p = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfChangeAvatar).GetComponent<KPopChangeAvatar>();
		p.OnChangeEd = new EventDelegate(this, "OnChangeAvatar");
		p.Open();
	}

	public void OnChangeNameClicked()
	{
		// The success handler is passed by its method name, so OnChangeNameSuccess must keep this
		// name.
		KMainUI.OpenChangeName (false, gameObject, "OnChangeNameSuccess");
	}

	public void OnChangeNameSuccess()
	{
		lbName.text = KPlayer.GetInstance().name;
	}

	public void OnChangeAvatar()
	{
		icon.SetIcon( KPlayer.GetInstance().avatar);
		// onChangeInfoEd must be set through OnChangeInfoEd before an avatar change, since Execute
		// is called on it without a null check.
		onChangeInfoEd.Execute();
	}




}
