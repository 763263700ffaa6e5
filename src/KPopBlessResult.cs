/*
 * Lists up to three guild buffs as pairs of attribute and value labels, and counts down the time
 * left on the first buff. Init builds the rows once from the player's guildBuffs. Update refreshes
 * the countdown every frame while countDown is true; when it reaches zero, it clears the buffs,
 * closes the top popup and refreshes a guild donate popup if that is then on top.
 */
using UnityEngine;

public class KPopBlessResult : KUIPopup
{
    public UILabel leftTimeLabel;
    /// <summary>
    /// Turned off when the countdown reaches zero, so the clear and close run only once.
    /// </summary>
    private bool countDown = true;
    
    public override void Init()
    {
        base.Init();

        System.Collections.Generic.List<KBuff> effectList = KPlayer.GetInstance().guildBuffs;
        // Each row straddles x=0: the attribute is right-aligned at -20 and the value left-aligned
        // at +20. Rows start at y=125 and move down 84 per row, so a third row sits at y=-43.
        int labelLeft = -20;
        int labelRight = 20;
        int labelPosY = 125;
        int space = 84;
        
        if(effectList.Count > 0)
        {
            string attr1 = "[4e95ff]" + KUtil.GetAttributeKeyText(effectList[0].attribute) + "[-]";
            int num = effectList[0].modifier.flat.Value;
            string rate1;
            // The rate is in thousandths and is appended to the flat value. For example, flat 30
            // with rate 150 shows "30 +15%", and a rate of 0 shows only "30".
            if(effectList[0].modifier.rate.Value == 0)
                rate1 = string.Empty;
            else
                rate1 = " +" + (effectList[0].modifier.rate.Value/1000f*100f).ToString() + "%";
            CreateTwoLabels(attr1, num + rate1, new Vector3(labelLeft, labelPosY, 0), new Vector3(labelRight, labelPosY, 0));
            labelPosY -= space;
        }
        
        if(effectList.Count > 1)
        {
            string attr2 = "[4e95ff]" + KUtil.GetAttributeKeyText(effectList[1].attribute) + "[-]";
            int num = effectList[1].modifier.flat.Value;
            string rate2;
            if(effectList[1].modifier.rate.Value == 0)
                rate2 = string.Empty;
            else
                rate2 = " +" + (effectList[1].modifier.rate.Value/1000f*100f).ToString() + "%";
            CreateTwoLabels(attr2, num + rate2, new Vector3(labelLeft, labelPosY, 0), new Vector3(labelRight, labelPosY, 0));
            
            labelPosY -= space;
        }
        
        if(effectList.Count > 2)
        {
            string attr3 = "[4e95ff]" + KUtil.GetAttributeKeyText(effectList[2].attribute) + "[-]";
            int num = effectList[2].modifier.flat.Value;
            string rate3;
            if(effectList[2].modifier.rate.Value == 0)
                rate3 = string.Empty;
            else
                rate3 = " +" + (effectList[2].modifier.rate.Value/1000f*100f).ToString() + "%";
            CreateTwoLabels(attr3, num + rate3, new Vector3(labelLeft, labelPosY, 0), new Vector3(labelRight, labelPosY, 0));
        }
        
        labelPosY -= space;
    }
    
    void Update()
    {
        if(countDown && leftTimeLabel != null){
            // The Max keeps the time at 0 once the buff's end time has passed. For example, 3725
            // seconds left shows 01:02:05 (3725/3600 = 1, 125/60 = 2, remainder 5).
            int leftTime = System.Math.Max((int)KPlayer.GetInstance().guildBuffs[0].endTime - KUtil.NowServerTimestamp(),0);
            leftTimeLabel.text = KConfig.Txt("ui_discovery_16") + string.Format ("{0:D2}:{1:D2}:{2:D2}", leftTime / 3600, (leftTime % 3600) / 60, leftTime % 60);
            if(leftTime == 0){
                KPlayer.GetInstance().guildBuffs.Clear();
                countDown = false;
                KUIPopup.CloseTop();
                // After CloseTop, Peek looks at the popup that is now on top of the stack.
                if(popupStack.Peek() as KPopGuildDonate != null)
                {
                    (popupStack.Peek() as KPopGuildDonate).UpdateButtonStatus();
                }
            }
        }
    }
    
    /// <summary>
    /// Only the left label is returned.
    /// </summary>
    private UILabel CreateTwoLabels(string left, string right, Vector3 posLeft, Vector3 posRight)
    {
        UILabel label1 = CreateLabel();
        label1.pivot = UIWidget.Pivot.Right;
        label1.text = left;
        label1.transform.localPosition = posLeft;
        
        UILabel label2 = CreateLabel();
        label2.text = right;
        label2.pivot = UIWidget.Pivot.Left;
        label2.transform.localPosition = posRight;
        return label1;
    }

    private UILabel CreateLabel()
    {
        var child = NGUITools.AddChild(this.gameObject);
        UILabel label = child.AddComponent<UILabel>();
        // The font is copied from leftTimeLabel, so that label must be assigned before Init runs.
        label.trueTypeFont = leftTimeLabel.trueTypeFont;
        label.width = 250;
        label.height = 40;
        label.depth = 5;
        label.fontSize = 26;
        label.maxLineCount = 1;
        // Text that is too long shrinks to fit on one 250×40 line.
        label.overflowMethod = UILabel.Overflow.ShrinkContent;
        return label;
    }
}
