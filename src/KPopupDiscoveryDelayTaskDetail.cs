/*
 * Shows a delayed discovery task's progress as a growing list of per-hero result lines. The task's
 * duration is split evenly across all hero task entries, and one more entry is revealed each time
 * that share of server time passes. OpenWithNode sets the node and fills the text once. Update,
 * called by Unity every frame, rebuilds the text while the node's status is nonzero.
 */
using UnityEngine;
using System.Collections.Generic;

public class KPopupDiscoveryDelayTaskDetail : KUIPopup
{
    public UILabel lbTitle;
    public UILabel lbTip;
    public UILabel lbDetail;
    public UILabel lbConfirm;

    public UIScrollView scrollView;

    KDiscoveryNode dNode;

    public void OpenWithNode(string nId, int dType)
    {
        lbTitle.text = KConfig.Txt("ui_discovery_93");
        lbTip.text = KConfig.Txt("ui_discovery_94");
        lbDetail.text = KConfig.Txt(string.Empty);
        lbConfirm.text = KConfig.Txt("23_confirm");

        dNode = KDiscoveryNode.GetNodeWithId(nId,dType);
        Update();
        
        this.Open();
        scrollView.GetComponent<UIPanel>().depth = GetComponent<UIPanel>().depth + 1;
    }

    public void ConfirmButtonClicked()
    {
        this.Close();
    }

    public void Update()
    {
        // Nothing is rebuilt while nodeStatus is 0, so the last text stays in place.
        if(dNode.nodeStatus != 0)
        {
            UpdateDelayTaskContent();
        }
    }

    public void UpdateDelayTaskContent()
    {
        string content = string.Empty;
        int now = KUtil.NowServerTimestamp();
        int startTime = (int)dNode.taskStartTime;
        int endTime = (int)dNode.taskFinishTime;


        int baseTime = endTime - startTime;
        int usedTime = now - startTime;
        int allHerosCount = 0;

        // Counts task entries, not heroes: a hero with three entries adds three.
        foreach(KeyValuePair<int,List<KeyValuePair<int,int>>> rankPair in (dNode.taskHerosStatus))
        {
            allHerosCount += rankPair.Value.Count;
        }

        if(allHerosCount == 0)
        {
            return;
        }

        //base time per hero
        int baseTimePerHero = baseTime/allHerosCount;
        // Example: start 1000, end 1600 and 6 entries give a share of 100 each; at now 1350,
        // usedTime is 350 and 3 entries are shown. Before the start, usedTime is negative and
        // nothing is shown.
        int passHerosCount = 0;
        if(baseTimePerHero != 0)
        {
            passHerosCount = usedTime/baseTimePerHero;
        }
        else
        {
            // A duration shorter than the entry count makes the share 0, so every entry is shown
            // at once.
            passHerosCount = allHerosCount;
        }

        int totalHasDetailHerosCount = 0;

        foreach(KeyValuePair<int,List<KeyValuePair<int,int>>> rankPair in (dNode.taskHerosStatus))
        {
            List<KeyValuePair<int,int>> taskList = rankPair.Value;
            int mHeroId = rankPair.Key;
            KCharacter mHero = null;
            // Heroes missing from taskUsingHeros are skipped, though their entries still count in
            // the time share above.
            if(dNode.taskUsingHeros.ContainsKey(mHeroId))
            {
                mHero = dNode.taskUsingHeros[mHeroId];
            }
            else
            {
                continue;
            }

            foreach (KeyValuePair<int,int> tPair in taskList)
            {
                // Once enough entries are shown, each remaining list stops at its first entry.
                if(totalHasDetailHerosCount >= passHerosCount)
                {
                    break;
                }

                totalHasDetailHerosCount++;

                int taskCode = tPair.Key;
                int taskStatus = tPair.Value;

                // Puts a newline before every line except the first.
                if(totalHasDetailHerosCount != 1)
                {
                    content += "\n";
                }

                UnityEngine.Color c = KUtil.ColorForRarity(mHero.heroTemplate.rarity);
                // Builds an NGUI color tag from the rarity color, for example (1, 0.5, 0) gives
                // [FF7F00]; "[-]" ends it.
                string chaColor = string.Format("[{0:X2}{1:X2}{2:X2}]",(int)(c.r*255),(int)(c.g*255),(int)(c.b*255));
                string closeColor = "[-]";

                content += chaColor;
                content += mHero.Name();
                content += closeColor;

                content += "(";
                content += mHero.Name();
                content += ")";

                // Task codes 1 to 5 each pick one of two texts depending on whether the status is
                // 1; any other code adds only the names.
                if(taskCode == 1)
                {
                    if(taskStatus == 1)
                    {
                        content += KConfig.Txt("ui_discovery_17");
                    }
                    else
                    {
                        content += KConfig.Txt("ui_discovery_18");
                    }
                }
                else if(taskCode == 2)
                {
                    if(taskStatus == 1)
                    {
                        content += KConfig.Txt("ui_discovery_19");
                    }
                    else
                    {
                        content += KConfig.Txt("ui_discovery_20");
                    }
                }
                else if(taskCode == 3)
                {
                    if(taskStatus == 1)
                    {
                        content += KConfig.Txt("ui_discovery_21");
                    }
                    else
                    {
                        content += KConfig.Txt("ui_discovery_22");
                    }
                }
                else if(taskCode == 4)
                {
                    if(taskStatus == 1)
                    {
                        content += KConfig.Txt("ui_discovery_23");
                    }
                    else
                    {
                        content += KConfig.Txt("ui_discovery_24");
                    }
                }
                else if(taskCode == 5)
                {
                    
                    if(taskStatus == 1)
                    {
                        content += KConfig.Txt("ui_discovery_25");
                    }
                    else
                    {
                        content += KConfig.Txt("ui_discovery_26");
                    }
                }
            }
        }

        lbDetail.text = content;
    }
}
