/*
 * Shows the guild blessing popup: three slots costing 50, 100 and 200 honor, the player's honor,
 * and which slot is already active. Init fills the labels through UpdateButtonStatus, whose
 * blessedType then gates the click handlers. A click on a free slot starts the Bless coroutine,
 * which checks honor locally, calls the server and redraws the labels from the reply. A global
 * press hook shows a detail panel while the active button is held.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KPopGuildBless : KUIPopup
{
    public UIButton button1;
    public UIButton button2;
    public UIButton button3;
    public UILabel honorLabel;
    public UILabel titleLabel;
    public GameObject pfShowBless;
    public GameObject pfBlessResult;
    /// <summary>
    /// Detail panel created while the active button is held. It is kept here so that a repeated
    /// press does not stack a second one.
    /// </summary>
    GameObject blessPanel;

    private int blessedType; // 0=No bless, 1=button1, 2=button2, 3=button3
    private bool pressed;

    void Start()
    {
        // UICamera.onPress is a static event fired for presses on any object, so the handler
        // filters by button. OnDestroy removes it so a destroyed popup is no longer called.
        UICamera.onPress += longPressed;
    }

    void OnDestroy()
    {
        UICamera.onPress -= longPressed;
    }

    public override void Init()
    {
        base.Init();

        UpdateButtonStatus();
        honorLabel.text = KPlayer.Instance().honorPoint.ToString();
        titleLabel.text = KConfig.Txt("ui_guild_16");
    }

    public void UpdateButtonStatus()
    {
        // 0 = no one has been blessed, 1 = button1 blessed, 
        // 2 = button2 blessed, 3 = button3 blessed
        if (KPlayer.Instance().guildBuffs != null)
        {
            // Expired buffs are dropped before counting so only live blessings are counted. If
            // guildBuffs is null, blessedType keeps its previous value, which is 0 on a fresh
            // popup.
            KPlayer.Instance().CheckGuildBlessBuffExpired();
            blessedType = KPlayer.Instance().guildBuffs.Count;
        }
        // Every label is reset to its cost before the active one is overwritten. A slot that
        // expired since the last call therefore shows its price again.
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

    /// <summary>
    /// With no blessing, any slot may be bought. Pressing the slot that is already active does
    /// nothing, and any other slot only shows a message.
    /// </summary>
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

    /// <summary>
    /// Runs as a coroutine because the request is awaited with yield. type 1..3 indexes needHonor,
    /// so type 3 needs 200 honor.
    /// </summary>
    IEnumerator Bless(int type /* 1..3 */)
    {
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
        // Code 22016 gets its own message. Any other non-200 code ends silently with nothing
        // changed.
        if (res.code == 22016)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_113"), false);
            yield break;
        }
        if (res.code != 200)
            yield break;

        // UpdateButtonStatus must run after AddBlessBuff so that the new buff count selects the
        // active button.
        KPlayer.Instance().honorPoint = KPersist.AsInt(res.data["honor"]);
        KPlayer.Instance().AddBlessBuff(res.data["guildBless"]);
        honorLabel.text = KPlayer.Instance().honorPoint.ToString();
        UpdateButtonStatus();

        NGUITools.AddChild(gameObject, pfBlessResult).GetComponent<KPopBlessResult>().Open();
    }

    private void longPressed(GameObject obj, bool state)
    {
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
                // Release destroys the panel. Once destroyed, the field compares equal to null
                // under Unity's object check, so a later press can create a new one.
                GameObject.Destroy(blessPanel);
            }
        }
    }
}
