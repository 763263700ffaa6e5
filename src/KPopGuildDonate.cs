/*
 * Combines a guild donation form and the blessing panel in one popup with two tabs, and
 * isShowingDonate records which tab is visible. The donate tab sets an amount of gold (steps of
 * 1000) or soul (steps of 1), capped by currentMax. The amount changes through plus, minus and max
 * buttons or by holding a step button, and Donate sends it to the server. The bless tab repeats
 * the KPopGuildBless logic. One global press handler routes presses by tab, and Update drives the
 * held counter every frame.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KPopGuildDonate : KUIPopup
{
    private const float LongPressTime = 0.6f; // 0.6秒触发长按
    private const int NumSpeed = 30; // 数字增加基本速度，每秒增加或减少30

    public UILabel donateLabel;
    public UILabel donateNum;
    public UILabel maxLabel;
    public UILabel text1;
    public UILabel text2;
    public UISprite markSp;
    public UISprite goldSp;
    public UILabel soulText;
    public UILabel confirmText;
    public GameObject increaseButton;
    public GameObject decreaseButton;
    public UISprite coin1;
    public UISprite coin2;
    private bool isPressed = false;
    private bool useSoul = false;
    /// <summary>
    /// Upper bound for the shown amount. UpdateGoldSp recomputes it whenever the currency or the
    /// player's totals change.
    /// </summary>
    private long currentMax;
    /// <summary>
    /// Snapshot taken when a hold starts: baseNum is the amount at that moment, and sign is +1 for
    /// increase or -1 for decrease. Update adds to baseNum, not to the current text.
    /// </summary>
    private float pressStartTime;
    private int baseNum;
    private int sign;

    // ---------------------
    public UIButton button1;
    public UIButton button2;
    public UIButton button3;
    public UILabel honorLabel;
    public UILabel titleLabel;
    public GameObject pfShowBless;
    public GameObject pfBlessResult;
    GameObject blessPanel;

    private int blessedType; // 0=No bless, 1=button1, 2=button2, 3=button3
    private bool pressed;

    // ---------------------
    public GameObject blessContainer;
    public GameObject donateContainer;
    public UIButton donateTab;
    public UIButton blessTab;
    private bool isShowingDonate = true;

    public override void Init()
    {
        base.Init();
        // Opening always starts on the donate tab, which also runs InitDonate.
        TabDonateClicked();
    }

    public void TabBlessClicked()
    {
        isShowingDonate = false;
        blessContainer.SetActive(true);
        donateContainer.SetActive(false);
        NormalizeTab(donateTab);
        SelectTab(blessTab);
        // The bless labels are rebuilt on every switch, so a buff that expired shows when the tab
        // is reopened.
        InitBless();
    }

    public void TabDonateClicked()
    {
        isShowingDonate = true;
        blessContainer.SetActive(false);
        donateContainer.SetActive(true);
        NormalizeTab(blessTab);
        SelectTab(donateTab);
        InitDonate();
    }

    void InitDonate()
    {        
        donateLabel.text = KConfig.Txt("ui_guild_105");
        text1.text = "1=10" + KConfig.Txt("ui_guild_22") + "+";
        // Places each coin icon just right of its text. A text 120 wide and a coin 40 wide give x
        // = 140.
        coin1.transform.localPosition = new Vector3(text1.width + coin1.width / 2, 0, 0);
        text2.text = "1000=10" + KConfig.Txt("ui_guild_22") + "+";
        coin2.transform.localPosition = new Vector3(text2.width + coin2.width / 2, 0, 0);
        maxLabel.text = KConfig.Txt("ui_guild_106");
        soulText.text = KConfig.Txt("ui_guild_107");
        confirmText.text = KConfig.Txt("ui_guild_108");
        UpdateGoldSp();
    }
    
    void InitBless()
    {
        UpdateButtonStatus();
        honorLabel.text = KPlayer.Instance().honorPoint.ToString();
        titleLabel.text = KConfig.Txt("ui_guild_16");
    }

    void Start()
    {
        UICamera.onPress += longPressed;
    }

    void UpdateGoldSp()
    {
        markSp.gameObject.SetActive(useSoul);
        goldSp.spriteName = useSoul ? "UI_Horcrux" : "UI_Gold coin";
        // For gold, the cap is the smaller of the whole thousands held and the days left below 100
        // times 1000. For example, 25,600 gold at serialDays 90 gives min(25000, 10000) = 10000.
        // For soul, the cap is min(soul, 100 - serialDays).
        currentMax = useSoul ? Math.Min(KPlayer.Instance().soul, 100-KPlayer.Instance().serialDays) : Math.Min(KPlayer.Instance().gold / 1000 * 1000, (100 - KPlayer.Instance().serialDays) * 1000);
        donateNum.text = "0";
    }

    bool CheckContributeMax()
    {
        // Once serialDays reaches 100, every donate action is refused with a float message.
        // Callers return when this is true.
        if (KPlayer.Instance().serialDays >= 100)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_2"));
            return true;
        }
        return false;
    }

    public void MinusClicked()
    {
        if (CheckContributeMax())
        {
            return;
        }
        int mul = useSoul?1:1000;
        // Minus stops at 0 and plus stops at currentMax, moving one step of 1000 gold or 1 soul.
        donateNum.text = Math.Max(0, int.Parse(donateNum.text) - mul).ToString();
    }

    public void PlusClicked()
    {
        if (CheckContributeMax())
        {
            return;
        }
        int mul = useSoul?1:1000;
        donateNum.text = Math.Min(currentMax, long.Parse(donateNum.text) + mul).ToString();
    }

    public void MaxClicked()
    {
        if (CheckContributeMax())
        {
            return;
        }
        donateNum.text = currentMax.ToString();
    }

    public void CheckboxClicked()
    {
        if (CheckContributeMax())
        {
            return;
        }
        // Switching currency recomputes the cap and clears the amount, since a gold figure does
        // not carry over to soul.
        useSoul = !useSoul;
        UpdateGoldSp();
    }

    public void ConfirmClicked()
    {
        if (CheckContributeMax())
        {
            return;
        }
        StartCoroutine(Donate());
    }

    IEnumerator Donate()
    {
        int num = int.Parse(donateNum.text);
        int mul = useSoul?1:1000;
        // The server takes a count of units, not the raw amount: 10000 gold becomes 10. Amounts
        // below one unit give 0 and are refused.
        int count = num/mul;
        if (count == 0)
        {
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_guild_109"), false);
            yield break;
        }
        // logic.guildHandler.contribute
        // Hashtable parametes
        // {
        //      type: 0(gold), 1(soul),
        //      count
        // }
        Hashtable p = new Hashtable();
        p["type"] = useSoul?1:0;
        p["count"] = count;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.contribute", p);
        KResponse<JsonData> rs = api.LastResponse();
        // Any non-200 reply ends without changing local data.
        if (rs.code != 200)
        {
            yield break;
        }
        // Player totals, honor, contribution time and count, and the guild's gold are all replaced
        // from the reply.
        KPlayer.Instance().gold = KPersist.AsLong(rs.data["player"]["gold"]);
        KPlayer.Instance().soul = KPersist.AsInt(rs.data["player"]["soul"]);
        KPlayer.Instance().honorPoint = KPersist.AsInt(rs.data["player"]["honor"]);
        KPlayer.Instance().resetSerialTime = KPersist.AsInt(rs.data["player"]["lastContributeTime"]);
        KPlayer.Instance().serialCount = KPersist.AsLong(rs.data["player"]["todayContributeCount"]);
        KPlayer.Instance().guild.gold = KPersist.AsInt(rs.data["guild"]["guildGold"]);
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_110"));
        // Rerunning the tab setup recomputes currentMax from the new totals and resets the shown
        // amount to 0.
        TabDonateClicked();
    }

    /// <summary>
    /// After closing, the page on top of the navigator is refreshed. That page is expected to be a
    /// KPageGuild.
    /// </summary>
    public override void Close()
    {
        base.Close();
        (KUIPage.navigator.Peek() as KPageGuild).UpdateIndexInfo();
    }

    void OnDestroy()
    {
        UICamera.onPress -= longPressed;
    }

    void longPressed(GameObject obj, bool state)
    {
        // The same global press event serves both tabs, so it is routed by whichever tab is
        // visible.
        if (isShowingDonate)
        {
            if (obj == increaseButton || obj == decreaseButton)
            {
                isPressed = state;
                if (isPressed)
                {
                    pressStartTime = RealTime.time;
                    // The current amount becomes the base that Update adds to. Release clears
                    // pressStartTime, and Update stops once isPressed is false.
                    baseNum = int.Parse(donateNum.text);
                }
                else
                {
                    pressStartTime = 0; // 0表示状态为不是长按状态（也就是按下小于设定的LongPressTime）
                }
                sign = obj == increaseButton? 1 : -1;
            }
        }
        else
        {
            // Works like KPopGuildBless.longPressed: refresh the active slot, show the detail
            // panel while its button is held, and destroy it on release.
            UpdateButtonStatus();
            if ((obj == button1.gameObject && blessedType == 1) ||
                (obj == button2.gameObject && blessedType == 2) ||
                (obj == button3.gameObject && blessedType == 3))
            {
                pressed = state;
                if (pressed)
                {
                    if (blessPanel == null)
                    {
                        var child = NGUITools.AddChild(gameObject, pfShowBless)
                            .GetComponent<KPopGuildShowBless>();
                        child.GetComponent<UIPanel>().depth = Depth + 1;
                        child.Init();

                        if (obj == button1.gameObject)
                            child.transform.localPosition = new Vector3(0, 0, 0);
                        else if (obj == button2.gameObject)
                            child.transform.localPosition = new Vector3(-300, 0, 0);
                        else
                            child.transform.localPosition = new Vector3(0, 0, 0);

                        blessPanel = child.gameObject;
                    }
                }
                else
                {
                    GameObject.Destroy(blessPanel);
                }
            }
        }
    }

    // 实现按钮长按数值自动变化
    void Update()
    {
        if (isShowingDonate && isPressed)
        {
            // Hold time beyond the 0.6 s threshold. A short tap leaves this at or below 0, so only
            // the click handlers change the amount.
            float totalPressTime = RealTime.time - pressStartTime - LongPressTime; // 小时0.6秒
            if (totalPressTime > 0)
            {
                long milt = useSoul?1:1000;
                // Adds seconds × 30 steps in the sign's direction, truncates to whole steps, caps
                // at currentMax, then raises the result to at least one step. For gold with
                // baseNum 2000 held 1.6 s: 2000 + 1.0 × 30 × 1000 = 32000, capped to a currentMax
                // of 10000.
                donateNum.text = Math.Max(Math.Min((long)(baseNum + totalPressTime * NumSpeed * sign * milt)/milt*milt, currentMax), milt).ToString(); // 秒数乘以数字增加速度，每秒增加或者减少30
            }
        }
    }

    public void UpdateButtonStatus()
    {
        // 0 = no one has been blessed, 1 = button1 blessed, 
        // 2 = button2 blessed, 3 = button3 blessed
        if (KPlayer.Instance().guildBuffs != null)
        {
            KPlayer.Instance().CheckGuildBlessBuffExpired();
            // The buff count selects the active slot, as in KPopGuildBless.
            blessedType = KPlayer.Instance().guildBuffs.Count;
        }
        button1.transform.GetChild(0).GetComponent<UILabel>().text = "50";
        button2.transform.GetChild(0).GetComponent<UILabel>().text = "100";
        button3.transform.GetChild(0).GetComponent<UILabel>().text = "200";

        if (blessedType == 1)
        {
            button1.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_112");
        }
        else if (blessedType == 2)
        {
            button2.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_112");
        }
        else if (blessedType == 3)
        {
            button3.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_112");
        }
    }

    public void Button1Clicked()
    {
        if (blessedType == 0)
        {
            StartCoroutine(Bless(1));
        }
        else if (blessedType != 1)
        {
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_guild_113"), false);
        }
    }

    public void Button2Clicked()
    {
        if (blessedType == 0)
        {
            StartCoroutine(Bless(2));
        }
        else if (blessedType != 2)
        {
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_guild_113"), false);
        }
    }

    public void Button3Clicked()
    {
        if (blessedType == 0)
        {
            StartCoroutine(Bless(3));
        }
        else if (blessedType != 3)
        {
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_guild_113"), false);
        }
    }


    IEnumerator Bless(int type /* 1..3 */)
    {
        // Each slot's honor cost is checked locally first, and the server can still refuse with
        // code 22016.
        int[] needHonor = new int[] { 50, 100, 200 };
        if (KPlayer.Instance().honorPoint < needHonor[type-1])
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_114"), false);
            yield break;
        }

        // hashtable notation
        // logic.guildHandler.bless
        // type: 1-3
        // ret: {honor: player.getGuildHonor(), guildBless: S.my.thisWeekBlessRecord}
        // or code=22016, "Not enough honor"
        Hashtable t = new Hashtable();
        t["type"] = type;
        var api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.bless", t);
        var res = api.LastResponse();
        if (res.code == 22016)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_113"), false);
            yield break;
        }
        if (res.code != 200)
            yield break;

        KPlayer.Instance().honorPoint = KPersist.AsInt(res.data["honor"]);
        // The buff is added before UpdateButtonStatus so the new count picks the active button. A
        // result popup then opens.
        KPlayer.Instance().AddBlessBuff(res.data["guildBless"]);
        honorLabel.text = KPlayer.Instance().honorPoint.ToString();
        UpdateButtonStatus();

        NGUITools.AddChild(gameObject, pfBlessResult).GetComponent<KPopBlessResult>().Open();
    }

    /// <summary>
    /// Restyles a tab as unselected: smaller sprite and a centred white label. SelectTab is the
    /// counterpart with a larger sprite, an offset label and tinted text, and the tab handlers call
    /// the two as a pair.
    /// </summary>
    private void NormalizeTab(UIButton btn)
    {
	    btn.normalSprite = "UI_Button_08";
	    btn.GetComponent<UISprite>().width = 130;
	    btn.GetComponent<UISprite>().height = 68;
	    btn.transform.GetChild(0).localPosition = Vector3.zero;
	    btn.transform.GetChild(0).GetComponent<UILabel>().color = new Color(1, 1, 1);
    }

    private void SelectTab(UIButton btn)
    {
	    btn.normalSprite = "UI_Button_09";
	    btn.GetComponent<UISprite>().width = 164;
	    btn.GetComponent<UISprite>().height = 72;
	    btn.transform.GetChild(0).GetComponent<UILabel>().color = new Color(255.0f/255, 228.0f/255, 116.0f/255);
	    btn.transform.GetChild(0).localPosition = new Vector3(11, 1, 0);
    }
   
}
