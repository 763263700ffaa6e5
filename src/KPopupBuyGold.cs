/*
 * Runs a popup that sells gold for soul in four tiers and shows the gained amount on six rolling
 * digit wheels. UpdateWithNeedSoul fills the tier labels and, on its first call, builds the
 * wheels. A tier click goes through ConfirmClicked to the ConfirmBuyGold request, whose reply
 * feeds PlayGoldEffect. PlayGoldEffect plans a travel distance per wheel and sets shouldMove,
 * after which FixedUpdate steps LabelPosAtTime until every wheel stops and MoveEnd re-enables the
 * buttons and applies the new gold total. A global press handler shows a detail panel while the
 * tip object is held.
 */
using System.Collections;
using LitJson;
using System.Collections.Generic;
using UnityEngine;
using System;

public class KPopupBuyGold : KUIPopup
{
    /// <summary>
    /// Height of one digit slot. AddLabel repeats the same 160, so a strip of ten digits is 1600
    /// tall, the value that ResetWheels and the wrap in LabelPosAtTime rely on.
    /// </summary>
    private const int NumHeight = 160;
    /// <summary>
    /// Wheel 5 shows the ones digit, 4 the tens, 3 the hundreds, 2 the thousands, 1 the
    /// ten-thousands and 0 the value from hundred-thousands up.
    /// </summary>
    private const int WheelCount = 6;
    private const int rate = 3;
    
    public UILabel useCountLabel1;
    public UILabel useCountLabel2;
    public UILabel useCountLabel3;
    public UILabel useCountLabel4;

    public UILabel gainLabel;
    public UILabel costSoulLabel1;
    public UILabel costSoulLabel2;
    public UILabel costSoulLabel3;
    public UILabel costSoulLabel4;
    public Font font;
    public UIButton confirmButton1;
    public UIButton confirmButton2;
    public UIButton confirmButton3;
    public UIButton confirmButton4;
    public GameObject tenThsdContainer;
    public GameObject hunThsdContainer;
    public UIButton closeButton;
    public GameObject normalEffect;
    public GameObject godEffectSmall;
    public GameObject godEffectBig;
    public GameObject buyGoldTip;
    public GameObject pfBuyGoldDetail;

    /// <summary>
    /// Keyed "1" to "4", each entry with a needSoul price; the same number, tier index plus one, is
    /// sent as the purchase type.
    /// </summary>
    private JsonData buyData;
    /// <summary>
    /// One entry per tier. A null entry hides that tier, and a quota of -1 is not counted down
    /// locally.
    /// </summary>
    private KQuota[] remainTimes;
	
	private UIButton[] buyButtons;
	private UILabel[] useCountLabels;
	private UILabel[] costLabels;
	
    private bool initDone;

    private bool shouldMove;
    private Transform[] wheels;
    /// <summary>
    /// Two ten-digit strips per wheel that leapfrog each other, so the wheel can spin for many
    /// turns.
    /// </summary>
    private Transform[,] labels;
    /// <summary>
    /// Per wheel: the remaining travel distance, the time the constant-speed phase ends, and that
    /// constant speed.
    /// </summary>
    private float[,] st;
    private long gold;
    private long totalGold;
    /// <summary>
    /// Length of the spin in mapped time. FixedUpdate maps real time through a cube root, so the
    /// spin lasts about t cubed, roughly 1.52 real seconds.
    /// </summary>
    private float t = 1.15f;
    private float timeElapsed;
    private float lastTime;
    private System.Random rnd = new System.Random();
    private bool pressed;
    private GameObject detailPanel;

    public void UpdateWithNeedSoul(JsonData buyGoldData, KQuota[] remainTimes)
    {
        buyData = buyGoldData;
        this.remainTimes = remainTimes;

        // The arrays are built once, so tier i always maps to the same count label, cost label and
        // button.
        if (costLabels == null) {
			costLabels = new UILabel[] { costSoulLabel1, costSoulLabel2, costSoulLabel3, costSoulLabel4 };
			useCountLabels = new UILabel[] { useCountLabel1, useCountLabel2, useCountLabel3, useCountLabel4 };
			buyButtons = new UIButton[] { confirmButton1, confirmButton2, confirmButton3, confirmButton4 };
		}

        for (int i = 0; i < 4; i++)
        {			
			if (remainTimes[i] != null)
			{
				useCountLabels[i].text = "×" + remainTimes[i].Quota();
				costLabels[i].text = "-" + buyData[(i + 1).ToString()]["needSoul"];
				buyButtons[i].gameObject.SetActive(true);
				// Sound plays only when the tier is affordable and has uses left. The click still
				// reaches ConfirmClicked, which shows the matching message.
				if (KPlayer.Instance().soul < KPersist.AsInt(buyData[(i + 1).ToString()]["needSoul"])
                    || remainTimes[i].Quota() == 0)
                {
                    buyButtons[i].GetComponent<UIPlaySound>().enabled = false;
                }
                else
                {
                    buyButtons[i].GetComponent<UIPlaySound>().enabled = true;
                }

				// The handler is added only once because this method runs again after every
				// purchase; the boxed tier index comes back as the object in ConfirmClicked.
				if (buyButtons[i].onClick.Count == 0) {
					EventDelegate ev = new EventDelegate(this, "ConfirmClicked");
					ev.parameters[0] = new EventDelegate.Parameter(i);
					buyButtons[i].onClick.Add(ev);
				}
			} else {
				useCountLabels[i].text = costLabels[i].text = string.Empty;
				buyButtons[i].gameObject.SetActive(false);
			}
        }
        
        if (!initDone)
        {
            // Wheels are built once, after the first data arrives.
            AddWheel();
        }
    }

    public override void Open()
    {
        base.Open();
        // Child 0 holds the wheel objects; its panel is drawn above the popup.
        this.transform.GetChild(0).GetComponent<UIPanel>().depth = Depth + 1;
    }

    private void AddWheel()
    {
        initDone = true;
        wheels = new Transform[WheelCount];
        labels = new Transform[WheelCount, 2];
        for (int i = 0; i < WheelCount; i++)
        {
            // Children are taken in reverse order, so wheel 0 is the last child of child 0 and
            // wheel 5 the first.
            wheels[i] = this.transform.GetChild(0).GetChild(WheelCount - i - 1);
            GameObject fisrtWheel = NGUITools.AddChild(wheels[i].gameObject);
            AddLabel(fisrtWheel);
            GameObject secondWheel = NGUITools.AddChild(wheels[i].gameObject);
            AddLabel(secondWheel);

            labels[i, 0] = fisrtWheel.transform;
            labels[i, 1] = secondWheel.transform;
        }

        st = new float[WheelCount, 3];
        ResetWheels();
    }

    private void AddLabel(GameObject parent)
    {
        // Digit j sits at y = -160j, so raising the strip by num * 160 brings digit num to y 0;
        // for num 3 that is 480.
        for (int j = 0; j < 10; j++)
        {
            GameObject go = NGUITools.AddChild(parent);
            UILabel label = go.AddComponent<UILabel>();
            label.trueTypeFont = font;
            label.width = label.height = 160;
            label.text = j.ToString();
            label.depth = 10;
            label.fontSize = 130;
            label.transform.localPosition = new Vector3(0, -j * 160, 0);
        }
    }

    public void ConfirmClicked(object o)
    {
        int i = (int)o;

        if (!KMainUI.CheckSoulIsEnough(KPersist.AsInt(buyData[(i + 1).ToString()]["needSoul"])))
        {
            return;
        }

        if (remainTimes[i].Quota() == 0)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_gold_7"), false, null, null, null);
            return;
        }

        // The wheels return to digit 0 before the request, so the distances from GenerateST start
        // from a known position.
        ResetWheels();
        StartCoroutine(ConfirmBuyGold(i));
    }

    private void ResetWheels()
    {
        for (int i = 0; i < WheelCount; i++)
        {
            labels[i, 0].localPosition = Vector3.zero;
            labels[i, 1].localPosition = new Vector3(0, -NumHeight * 10, 0);
        }
        gainLabel.text = "0";
        tenThsdContainer.SetActive(true);
        hunThsdContainer.SetActive(true);
        // The two top wheels stay hidden and their containers stay shown until a result reaches
        // ten thousand.
        labels[0, 0].gameObject.SetActive(false);
        labels[0, 1].gameObject.SetActive(false);
        labels[1, 0].gameObject.SetActive(false);
        labels[1, 1].gameObject.SetActive(false);
    }

    private void OpenBuySoul()
    {
        KUIPopup.CloseTop();
        KMainUI.OpenPagePurchase();
    }

    IEnumerator ConfirmBuyGold(int i)
    {
        KConnectorApi request = new KConnectorApi();
        Hashtable param = new Hashtable();
        param["type"] = i + 1;
        yield return request.Request("logic.playerHandler.buyGold", param);
        KResponse<JsonData> rs = request.LastResponse();

        // A failed request ends here with nothing changed.
        if( rs.code != 200 )
            yield break;

        gold = KPersist.AsLong(rs.data["gainGold"]);
        // The buttons stay disabled until MoveEnd, so no second purchase starts during a spin.
        foreach (UIButton button in buyButtons)
        {
            button.isEnabled = false;
        }
        PlayGoldEffect();

        KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
        // The new total is held until MoveEnd, so the player's gold changes when the spin ends.
        totalGold = KPersist.AsLong(rs.data["gold"]);
        // Counted quotas drop by one and the tiers redraw. For -1 the parameters are fetched again
        // through KMainUI.
        if (remainTimes[i].Quota() != -1)
        {
            remainTimes[i].SetQuota(remainTimes[i].Quota() - 1, KUtil.NowServerTimestamp());
            UpdateWithNeedSoul(buyData, remainTimes);
        }
        else
        {
			StartCoroutine(KMainUI.RequestBuyGoldParams(this));
        }
    }

    void PlayGoldEffect()
    {
        closeButton.isEnabled = false;
        // For gold 123456, wheels 5 to 2 get 6, 5, 4 and 3; below, wheel 1 gets 2 and wheel 0 gets
        // 1.
        GenerateST(5, gold % 10);
        GenerateST(4, gold / 10 % 10);
        GenerateST(3, gold / 100 % 10);
        GenerateST(2, gold / 1000 % 10);
        // ten needs a nonzero ten-thousands digit; hunder needs gold of 100000 or more.
        bool ten = gold / 10000 % 10 == 0 ? false : true;
        bool hunder = gold / 100000 == 0 ? false : true;
        string tenthousands = KConfig.Txt("ui_gold_8");
        string hunderThousands = KConfig.Txt("ui_gold_9");
        if (hunder)
        {
            labels[0, 0].gameObject.SetActive(true);
            labels[0, 1].gameObject.SetActive(true);
            hunThsdContainer.SetActive(false);
            GenerateST(0, gold / 100000);
            NGUITools.AddChild(gameObject, godEffectBig).AddComponent<KSelfDestory>();
        }
        if (ten)
        {
            GenerateST(1, gold / 10000 % 10);
            labels[1, 0].gameObject.SetActive(true);
            labels[1, 1].gameObject.SetActive(true);
            tenThsdContainer.SetActive(false);
            NGUITools.AddChild(gameObject, godEffectSmall).AddComponent<KSelfDestory>();
        }
        if (hunder && ten)
        {
            KMainUI.CreateFloatMsg(tenthousands + "\n" + hunderThousands, 0, 0, 0);
        }
        else if (ten)
        {
            KMainUI.CreateFloatMsg(tenthousands, 0, 0, 0);
        }
        else if (hunder)
        {
            KMainUI.CreateFloatMsg(hunderThousands, 0, 0, 0);
        }
        // From here FixedUpdate drives the wheels.
        shouldMove = true;
        
        Invoke("AddNormalEffect", 0.6f);
    }

    void AddNormalEffect()
    {
        NGUITools.AddChild(gameObject, normalEffect).AddComponent<KSelfDestory>(); 
    }

    /// <summary>
    /// Plans one wheel. Distance s is 5 to 9 full turns of 1600 plus num slots, and m falls between
    /// 0.15t and 0.3t. The speed is chosen so that constant speed up to m, plus a linear slowdown
    /// to zero at t, covers exactly s. With 7 turns, num 3 and m 0.1725: s = 11680 and the speed is
    /// 11680 / (0.1725 + 0.48875) ≈ 17664.
    /// </summary>
    void GenerateST(int i, long num)
    {        
        float s = rnd.Next(5, 10) * 160 * 10 + num * 160;
        float m = t * 0.15f + (rnd.Next(0, 101) / 100f) * t * 0.15f;
        st[i, 0] = s;
        st[i, 1] = m;
        st[i, 2] = st[i, 0] / (st[i, 1] + 0.5f * (t - st[i, 1]));
    }

    void LabelPosAtTime(float nowTime)
    {
        // dt is the mapped time since the previous step.
        float dt = nowTime - lastTime;
        bool shouldStop = true;
        for (int i = 0; i < 6; i++)
        {
            // Wheels with no distance left are skipped, including ones never planned. shouldStop
            // stays true only when all six are skipped.
            if (st[i, 0] <= 0.5f && st[i, 0] >= -0.5f)
            {
                continue;
            }
            shouldStop = false;

            int turnPos = 16 * 100;

            // A strip that has risen above 1600 is put 1600 below the other strip, which keeps the
            // two stacked with no gap.
            while (!(labels[i, 0].localPosition.y <= turnPos && labels[i, 1].localPosition.y <= turnPos))
            {
                if (labels[i, 0].localPosition.y > turnPos)
                {
                    labels[i, 0].localPosition = new Vector3(0, labels[i, 1].localPosition.y - 1600, 0);
                }
                if (labels[i, 1].localPosition.y > turnPos)
                {
                    labels[i, 1].localPosition = new Vector3(0, labels[i, 0].localPosition.y - 1600, 0);
                }
            }

            float dx;
            // Up to m the wheel moves at constant speed. After m the speed falls linearly to zero
            // at t, and dx is the trapezoid area between the speeds at the previous and current
            // times.
            if (nowTime <= st[i, 1])
            {
                dx = st[i, 2] * dt;
            }
            else
            {
                float com = -st[i, 2] * nowTime / (t - st[i, 1]) + st[i, 2] * t / (t - st[i, 1]);
                float fore = -st[i, 2] * (nowTime - dt) / (t - st[i, 1]) + st[i, 2] * t / (t - st[i, 1]);
                dx = ((com + fore) * dt / 2);
            }
            // The last step moves only what is left, so the wheel stops exactly on its target
            // digit.
            if (st[i, 0] - dx <= 0)
            {
                dx = st[i, 0];
                st[i, 0] = 0;
            }
            else
            {
                st[i, 0] -= dx;
            }

            labels[i, 0].localPosition = new Vector3(0, labels[i, 0].localPosition.y + dx, 0);
            labels[i, 1].localPosition = new Vector3(0, labels[i, 1].localPosition.y + dx, 0);
        }
        lastTime = nowTime;
        if (shouldStop)
        {
            shouldMove = false;
            MoveEnd();
        }
    }

    /// <summary>
    /// Elapsed real time is passed through a cube root, so mapped time runs fast at first and
    /// slowly later; 0.125 real seconds gives 0.5.
    /// </summary>
    void FixedUpdate()
    {
        if (shouldMove)
        {
            timeElapsed += Time.deltaTime;
            // Past t cubed, one last step runs and MoveEnd finishes the spin wherever the wheels
            // stand.
            if (timeElapsed > Math.Pow(t, 3))
            {
                LabelPosAtTime((float)Math.Pow(t, 1 / 3f));
                MoveEnd();
            }
            else
            {     
                LabelPosAtTime((float)Math.Pow(timeElapsed, 1 / 3f));
            }
        }
    }

    /// <summary>
    /// Clears the timing and distances so the next spin starts fresh, then shows the gain and
    /// applies the gold held back from the reply.
    /// </summary>
    private void MoveEnd()
    {
        timeElapsed = 0;
        shouldMove = false;
        lastTime = 0;
        for (int i = 0; i < WheelCount; i++)
        {
            st[i, 0] = 0;
        }
        foreach (UIButton button in buyButtons)
        {
            button.isEnabled = true;
        }
        gainLabel.text = gold.ToString();
        closeButton.isEnabled = true;
        KPlayer.Instance().gold = totalGold;
    }

    public override void Close()
    {
        base.Close();

        // After closing, a cost display below this popup is refreshed if the top popup or top page
        // is one of the listed types.
        if (KUIPopup.popupStack.Count > 0 )
        {
            if (KUIPopup.popupStack.Peek() is KPopConfirmBuild)
            {
                (KUIPopup.popupStack.Peek() as KPopConfirmBuild).UpdateCost();
            } else if (KUIPopup.popupStack.Peek() is KPopupAddCrystal)
            {
                (KUIPopup.popupStack.Peek() as KPopupAddCrystal).UpdateCost();
            }
        }
        if ( KUIPage.navigator.Count > 0 )
        {
            if (KUIPage.navigator.Peek() is KPageUpgrade) {
                (KUIPage.navigator.Peek() as KPageUpgrade).UpdateCost();
            } else if (KUIPage.navigator.Peek() is KPageBag)
            {
                (KUIPage.navigator.Peek() as KPageBag).UpdateCost();
            } else if (KUIPage.navigator.Peek() is KPageHero)
            {
                (KUIPage.navigator.Peek() as KPageHero).UpdateCost();
            }
        }
    }

    /// <summary>
    /// Receives every press through UICamera.onPress but acts only on buyGoldTip: a press shows the
    /// detail panel and a release destroys it.
    /// </summary>
    private void longPressed(GameObject obj, bool state)
    {
        if (obj == buyGoldTip)
        {
            pressed = state;
            if (pressed)
            {
                // Unity treats a destroyed object as null, so the next press builds a new panel.
                if (detailPanel == null)
                {
                    KUIBuyGoldDetail detail = NGUITools.AddChild(gameObject, pfBuyGoldDetail).GetComponent<KUIBuyGoldDetail>();
                    detail.GetComponent<UIPanel>().depth = gameObject.GetComponent<UIPanel>().depth + 2;
                    detail.InitWithData(KPlayer.Instance().tmpGoldAwardProb);
                    detail.transform.localPosition = new Vector3(-130, 7, 0);
                    detailPanel = detail.gameObject;
                }
            }
            else
            {
                Destroy(detailPanel);
            }
        }
    }

    void Start()
    {
        // The handler sits on a static event, so OnDestroy removes it again.
        UICamera.onPress += longPressed;
    }

    void OnDestroy()
    {
        UICamera.onPress -= longPressed;
    }
}
