/*
 * Renames the player, free or for 100 soul. Init sets the layout for the free or paid case.
 * OnSubmitClick checks soul, an unchanged name and Validate before ChangeName sends the request.
 * RandomClicked fills the input from two random entries of names.json. After a rename, an optional
 * callback is sent to go, and the home page refreshes if it is on top.
 */
using System.Collections;
using LitJson;
using UnityEngine;
using System;

public class KPopupChangeName : KUIPopup
{
    private const int Cost = 100;

    public UIInput inputName;
	public UILabel costLabel;
	public GameObject cancel;
	public UIButton confirmBtn;
	public UIButton randomBtn;
	public bool free;
	JsonData nameData;
    public GameObject go;
    public string func;

    System.Random rnd = new System.Random();
    char[] filters = new char[] {' ', '　'};

    public override void Init()
    {
        // The random-name button is hidden for Japanese.
        randomBtn.gameObject.SetActive(KConfig.language != Language.jp);
        base.Init();
        inputName.defaultText = KConfig.Txt("ui_player_4");
        inputName.onChange.Add(new EventDelegate(this, "OnInputChange"));
        // Free renames have no cancel button, so confirm is centered; paid renames put cancel and
        // confirm at -96 and 96.
        if (free)
        {
            costLabel.text = "0";
            cancel.SetActive(false);
            confirmBtn.transform.localPosition = new Vector3(0, confirmBtn.transform.localPosition.y, 0);
        }
        else
        {
            cancel.SetActive(true);
            cancel.transform.localPosition = new Vector3(-96, cancel.transform.localPosition.y, 0);
            confirmBtn.transform.localPosition = new Vector3(96, confirmBtn.transform.localPosition.y, 0);
            costLabel.text = Cost.ToString();
        }
    }

    void OnInputChange()
    {
        KUtil.OnInputChange(inputName);
    }

    public void OnSubmitClick()
    {
        if (!free && KPlayer.Instance().soul < Cost)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_5"), true, this, "GoPurchase", null);
            return;
        }

        // Entering the current name closes without a request.
        if (inputName.value.Length > 0 && KPlayer.Instance().name == inputName.value)
        {
            Close();
            return;
        }
        if (Validate())
        {
            StartCoroutine(ChangeName());
        }
        else
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_6"), false, null, null, null); 
        }
    }

	bool Validate()
	{
        int length = KUtil.InputLength(inputName.value);
        // Length as counted by KUtil.InputLength must be 2 to 8, and neither a normal nor an
        // ideographic space may appear.
        bool ok = length >= 2 && length <= 8;
        if (ok && inputName.value.IndexOfAny(filters) != -1)
        {
            ok = false;
        }
        return ok;
	}

    void GoPurchase()
    {
        // Closes the soul message and then this popup.
        KUIPopup.CloseTop();
        KUIPopup.CloseTop();
        KMainUI.OpenPagePurchase();
    }

    IEnumerator ChangeName()
    {
        KConnectorApi request = new KConnectorApi();
        Hashtable t = new Hashtable();
        t["name"] = inputName.value;
        // type 0 marks a free rename, 1 a paid one.
        t["type"] = free ? 0 : 1;
		yield return request.Request("logic.playerHandler.changeName", t);
        KResponse<JsonData> res = request.LastResponse();
        if (res.code != 200)
            yield break;

        if (free)
        {
            KPartytrack.sendEvent(41691);
        }

        // Soul is updated only when the reply includes it.
        if (KPersist.ContainsKey(res.data, "soul"))
        {
            KPlayer.Instance().soul = KPersist.AsInt(res.data["soul"]);
        }

        KPlayer.Instance().name = inputName.value;
        KLocalConfig.Instance().Save();

        KUIPopup.CloseTop();

        if (go != null && func != null)
        {
            go.SendMessage(func, null, SendMessageOptions.DontRequireReceiver);
        }
        if (KUIPage.navigator.Peek().name.StartsWith("PageHome"))
        {
            KPageHome home = (KPageHome)KUIPage.navigator.Peek();
            home.UpdateData();
        }
    }

    public void RandomClicked()
    {
        if (nameData == null)
        {
            nameData = KResManager.LoadJsonData("names.json");
        }

        // Keys run from 1 to Count. The prefix and suffix come from two separately chosen entries,
        // so with 50 entries any of 2500 pairs can appear.
        string pre = nameData[rnd.Next(1, nameData.Count + 1).ToString()]["pre"].ToString();
        string suf = nameData[rnd.Next(1, nameData.Count + 1).ToString()]["suf"].ToString();

        inputName.value = pre + suf;
    }
}
