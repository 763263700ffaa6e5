/*
 * Runs the step-by-step new-player guide as one persistent MonoBehaviour. It reads which guides
 * the player has finished from the bit flags in KPlayer.guideStep, picks the next eligible guide,
 * and walks it through numbered sub-steps that highlight one control at a time behind a
 * touch-blocking panel. Callers invoke CheckAndShowTutorial, directly or after a delay, whenever
 * the UI changes. That method uses reflection to call a private TriggerTutorialN, which moves
 * forward one sub-step per call or steps back when the expected page is not on top yet. Progress
 * is shared through static fields and saved through KLocalConfig, so an interrupted guide resumes
 * from its last checkpoint. Finishing a guide runs FinishStep, which reports the step to the
 * server, refreshes the flags, grants any bonus and checks again to chain into the next guide.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using System;
using System.Reflection;
using System.Linq;


/// <summary>
/// One instance is held in sharedInstance. Most static entry points return quietly when it is null,
/// so calls made before Create or after Destroy have no effect.
/// </summary>
public class KTutorialController : MonoBehaviour
{
    /// <summary>
    /// Hero template ids for the three heroes the guides single out. The tutorial code below
    /// compares against the same values (37, 22, 10) as literals, so changing them here does not
    /// change those comparisons.
    /// </summary>
    private const int HeroTempIdA = 37;
    private const int HeroTempIdB = 22;
    private const int HeroTempIdC = 10;

    /// <summary>
    /// Root of the guide UI built by KMainUI. Its child 0 is the blocker panel and its child 1 is
    /// the highlight sprite; the sprite is moved back under this object whenever a highlight is
    /// removed.
    /// </summary>
    public GameObject parentObj;
    public UIPanel hideTouchPanel;
    public KForbidTouchLayer clickLayer;
    public GameObject tutorialSp;
    /// <summary>
    /// Guide number last saved through SaveTutorialBegin and restored by ReadConfig; 0 means no
    /// guide was saved as in progress. CanTriggerTutorial4 reads a saved 4 and closes guide 4
    /// instead of replaying it.
    /// </summary>
    public static int beginTutorial = 0;

    /// <summary>
    /// Saved resume checkpoint inside the running guide. ReadConfig copies it into currentSubStep,
    /// and each trigger call increments before acting, so a saved 5 resumes at sub-step 6.
    /// </summary>
    public static int finishedSubStep = 0;
    /// <summary>
    /// True while FinishStep waits for the server. CheckAndShowTutorial returns early meanwhile, so
    /// no second guide starts on stale flags.
    /// </summary>
    public bool isRequesting = false;
    /// <summary>
    /// Set when a guide is dispatched so that delayed checks already queued by WaitAndCall are
    /// dropped. Only CheckAndShowTutorialWithDelay clears it again, and only when ignoreCount is
    /// zero.
    /// </summary>
    public bool cancelCall = false;
    public static bool isNewAccount = false;
    /// <summary>
    /// Guide numbers treated as done. UpdateIncompleteTutorials rebuilds the list from the server
    /// flags, and entries are also appended locally as guides finish or are closed early.
    /// </summary>
    private List<int> completedTutorials;

    /// <summary>
    /// Guide now running, or 0 when none. It decides whether CheckAndShowTutorial resumes a guide
    /// or searches for a new one, and it is the value FinishStep sends to the server.
    /// </summary>
    public static int currentStep = 0;
    /// <summary>
    /// Position inside the running guide. Each TriggerTutorialN call raises it by one before its
    /// switch, and a case that finds the wrong page lowers it again so the same case is retried.
    /// </summary>
    private int currentSubStep = 0;
    /// <summary>
    /// Hero level recorded by guide 6 before a potion is used, so sub-step 7 can tell whether the
    /// hero levelled up.
    /// </summary>
    private int heroOriginLv = -1;
    /// <summary>
    /// Potion count recorded by guide 6. From sub-step 9 on, the same field is reset to 0 and
    /// reused to count skill upgrades.
    /// </summary>
    private int originPotionCount = -1;
    /// <summary>
    /// Upper sub-step bound per guide. Only TriggerTutorial3 reads it, so calls past its sub-step
    /// 10 do nothing there.
    /// </summary>
    private Dictionary<int, int> maxSubStepDic;
    /// <summary>
    /// Collider of the highlighted control. ForbidTouchLayerClicked forwards a tap only when it
    /// lands on this collider, and while it is null taps on the blocker do nothing.
    /// </summary>
    private Collider currentCollider;

    /// <summary>
    /// Number of upcoming checks to swallow. CheckAndSwitchToPage adds one for each page or popup
    /// change it makes itself, so the checks those changes cause do not re-enter the guide
    /// mid-navigation.
    /// </summary>
    public static int ignoreCount = 0;

    /// <summary>
    /// Queue of crystal slots guide 4 still has to highlight; null means guide 4 has not set up
    /// yet.
    /// </summary>
    private List<GameObject> crystalRects;
    /// <summary>
    /// When true, a tap forwarded to the highlighted control runs the next sub-step at once instead
    /// of waiting for the page to call CheckAndShowTutorial.
    /// </summary>
    private bool touchTrigger;

    public enum UnlockStatus {
        UnlockQuest,
        UnlockReward,
        UnlockBuild,
        UnlockSell,
        UnlockPVP,
        UnlockChat,
        UnlockStore,
        UnlockSaga,
        UnlockGuid,
    }

    #region init
    //instance
    private static KTutorialController sharedInstance = null;
    /// <summary>
    /// Builds the singleton on first use, on a fresh GameObject kept across scene loads, and runs
    /// Init once. Later calls return the existing instance.
    /// </summary>
    public static KTutorialController Create()
    {
        if (sharedInstance == null)
        {
            var go = new GameObject();
            sharedInstance = go.AddComponent<KTutorialController>();
            DontDestroyOnLoad(sharedInstance.gameObject);
            sharedInstance.Init();
        }
        return sharedInstance;
    }

    /// <summary>
    /// Relies on a fixed child order: parentObj child 0 is the blocker panel, its child 0 is the
    /// click layer, and parentObj child 1 is the sprite. Setting the click layer's callbacks routes
    /// blocker taps and the skip button back into this controller.
    /// </summary>
    public void InitComponents()
    {
        parentObj = KMainUI.InitTutorialComponents();
        hideTouchPanel = parentObj.transform.GetChild(0).GetComponent<UIPanel>();
        clickLayer = hideTouchPanel.transform.GetChild(0).GetComponent<KForbidTouchLayer>();
        tutorialSp = parentObj.transform.GetChild(1).gameObject;

        clickLayer.layerClicked = ForbidTouchLayerClicked;
        clickLayer.buttonClicked = SkipClicked;
    }

    /// <summary>
    /// The bound table maps guide 1 to 5, 3 to 10, 4 to 10 and 5 to 7. ReadConfig runs last so
    /// currentSubStep starts at the saved checkpoint.
    /// </summary>
    public void Init()
    {
        InitComponents();

        completedTutorials = new List<int>(5);
        maxSubStepDic = new Dictionary<int, int>(5);
        maxSubStepDic.Add(1, 5);
        maxSubStepDic.Add(3, 10);
        maxSubStepDic.Add(4, 10);
        maxSubStepDic.Add(5, 7);
        ReadConfig();
    }

    /// <summary>
    /// Drops the UI references without destroying anything. CheckAndShowTutorial later sees
    /// parentObj as null and rebuilds them through InitComponents.
    /// </summary>
    public static void ClearComponents()
    {
        if (sharedInstance == null)
        {
            return;
        }
        sharedInstance.parentObj = null;
        sharedInstance.hideTouchPanel = null;
        sharedInstance.clickLayer = null;
        sharedInstance.tutorialSp = null;
    }

    /// <summary>
    /// Despite the name, this rebuilds the list of completed guides. Bit 0 of guideStep is guide 1,
    /// bit 1 is guide 2, and so on. For guideStep 11 (binary 1011) the loop adds 1, 2 and 4, then
    /// stops once the shifted value reaches 0.
    /// </summary>
    public static void UpdateIncompleteTutorials()
    {
        if (sharedInstance == null)
        {
            return;
        }
        int progressFlags = KPlayer.Instance().guideStep;
        List<int> result = sharedInstance.completedTutorials;
        result.Clear();
        int tutorial = 1;
        while (progressFlags != 0)
        {
            if ((progressFlags & 1) == 1)
            {
                result.Add(tutorial);
            }
            progressFlags = progressFlags >> 1;
            tutorial++;
        }
        // TriggerTutorial2 reports guide 2 to the server at sub-step 14 but keeps running. When
        // guide 3 is not done and a nonzero checkpoint is saved, 2 is taken off the list so the
        // rest of guide 2 can resume.
        if (result.Contains(2) && !result.Contains(3) && KLocalConfig.Instance().finishedSubStep != 0)
        {
            result.Remove(2);
        }
    }

    #endregion

    #region check & call
    /// <summary>
    /// Clears any highlight at once, then schedules a check after t seconds. With ignoreCount at
    /// zero it clears cancelCall so the delayed check will run; otherwise it uses up one ignore
    /// here and leaves cancelCall as it is.
    /// </summary>
    public static void CheckAndShowTutorialWithDelay(float t)
    {
        if (sharedInstance != null)
        {
            sharedInstance.RemoveHighLight();
            if (ignoreCount == 0)
            {
                sharedInstance.cancelCall = false;
            }
            else
            {
                ignoreCount -= 1;
            }
            sharedInstance.StartCoroutine(sharedInstance.WaitAndCall(t));
        }
    }

    /// <summary>
    /// The cancelCall test happens after the wait, so a guide dispatched during the delay cancels
    /// this check.
    /// </summary>
    IEnumerator WaitAndCall(float t)
    {
        yield return new WaitForSeconds(t);
        if (!cancelCall)
        {
            CheckAndShowTutorial();
        }
    }


    /// <summary>
    /// Central dispatcher. It returns when there is no instance, no page on the navigator, or a
    /// pending server request, and it uses up one ignoreCount if any is left.
    /// </summary>
    public static void CheckAndShowTutorial()
    {
        // Without initialised player data the singleton reference is dropped, so every later check
        // returns until Create runs again.
        if (!KPlayer.inited)
        {
            sharedInstance = null;
        }
        if (sharedInstance == null || KUIPage.navigator.Count == 0 || sharedInstance.isRequesting)
        {
            return;
        }
        if (ignoreCount > 0)
        {
            ignoreCount -= 1;
            return;
        }
        // References cleared by ClearComponents are rebuilt here before any guide uses them.
        if (sharedInstance.parentObj == null)
        {
            sharedInstance.InitComponents();
        }

        if (!sharedInstance.CanTriggerAllTutorial())
        {
            return;
        }

        int progressFlags = KPlayer.Instance().guideStep;
        // A running guide is resumed by calling its TriggerTutorialN, which moves forward one
        // sub-step. KPageHome.isNewsShown is forced true, which CanTriggerAllTutorial otherwise
        // requires on the home page.
        if (currentStep != 0)
        {
            KPageHome.isNewsShown = true;
            sharedInstance.cancelCall = true;
            InvokeMethod("TriggerTutorial" + currentStep);
        }
        else
        {
            //2-9
            for (int i = 2; i <= 9; i++)
            {
                // Guides 2 to 9 are tried in order, and only the first one not in
                // completedTutorials whose CanTriggerTutorialN returns true starts. InvokeMethod
                // returns true for a name with no matching private instance method. Several
                // CanTrigger methods also mark guides finished as a side effect, so this scan can
                // close guides without starting any.
                if (sharedInstance.completedTutorials.IndexOf(i) == -1 && (bool)InvokeMethod("CanTriggerTutorial" + i))
                {
                    currentStep = i;
                    sharedInstance.cancelCall = true;
                    InvokeMethod("TriggerTutorial" + i);
                    break;
                }
            }
        }
    }
    #endregion

    #region triggger

    /// <summary>
    /// Gate checked before any guide runs. It blocks on the home page until the news has been
    /// shown, while a news popup is on top, on the reward page except during guide 9, and while a
    /// reward is opening.
    /// </summary>
    public bool CanTriggerAllTutorial()
    {
        if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageHome && !KPageHome.isNewsShown)
        {
            return false;
        }
        if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPageNews)
        {
            return false;
        }

        if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageReward && currentStep != 9)
		{
			return false;
		}

        if (KPageReward.isOpening)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Called from outside when a guided action completes. Each branch resets the sub-step
    /// checkpoint and saves it. Guide 2 is only marked locally; the other branches report to the
    /// server through FinishStep.
    /// </summary>
    public static void CheckAndFinishTutorial(int step)
    {
        if (step == 1)
        {
            // Acts only while guide 1 is the running guide, so repeated calls after it ends do
            // nothing.
            if (sharedInstance != null && currentStep == 1)
            {
                sharedInstance.StartCoroutine(sharedInstance.FinishStep());
                KPartytrack.sendEvent(41685);
                finishedSubStep = 0;
                sharedInstance.currentSubStep = 0;
                sharedInstance.SaveTutorialBegin(0);
            }
        }
        else if (step == 2)
        {
            if (sharedInstance != null && currentStep == 2)
            {
                sharedInstance.currentSubStep = 0;
                sharedInstance.completedTutorials.Add(2);
                finishedSubStep = 0;
                currentStep = 0;
                sharedInstance.SaveTutorialBegin(2);
            }
        }
        else if (step == 7)
        {
            // Does nothing while guide 7 is running. Otherwise currentStep is set to 7 before
            // FinishStep starts, because the coroutine copies currentStep into its request before
            // its first yield. It is then set back to 0 in the same frame, so the server still
            // receives 7.
            if (currentStep != 7)
            {
                currentStep = 7;
                sharedInstance.StartCoroutine(sharedInstance.FinishStep());
                sharedInstance.currentSubStep = 0;
                finishedSubStep = 0;
                currentStep = 0;
                sharedInstance.SaveTutorialBegin(0);
            }
        }
        else
        {
            // Any other step is reported once unless it is already in completedTutorials.
            // FinishStep resets currentStep to 0 after the reply.
            if (sharedInstance != null && !sharedInstance.completedTutorials.Contains(step))
            {
                currentStep = step;
                sharedInstance.StartCoroutine(sharedInstance.FinishStep());
                finishedSubStep = 0;
                sharedInstance.currentSubStep = 0;
                sharedInstance.SaveTutorialBegin(0);
            }
        }
    }

    /// <summary>
    /// Filtering is refused only while an instance exists and guide 3 is not complete; with no
    /// controller it is always allowed.
    /// </summary>
    public static bool CanFilterFormation()
    {
        if (sharedInstance != null && !sharedInstance.completedTutorials.Contains(3))
        {
            return false;
        }
        return true;
    }

    #endregion

    #region touch funcs
    /// <summary>
    /// Looks up only non-public instance methods by name on the singleton and calls them with no
    /// arguments. It returns true when no such method exists. Public static methods such as
    /// TriggerTutorial1 do not match these binding flags.
    /// </summary>
    static object InvokeMethod(string s)
    {
        var method = sharedInstance.GetType().GetMethod(s,BindingFlags.NonPublic | BindingFlags.Instance);
        if (method == null)
        {
            return true;
        }
        return method.Invoke(sharedInstance, null);
    }
    /// <summary>
    /// Moves the full-screen blocker under the given transform so it covers that page, and resets
    /// its local transform. Passing this controller's own transform hides the blocker. The skip
    /// button is hidden throughout guide 2 and placed further left for guide 3 sub-step 7 and guide
    /// 6 sub-step 10.
    /// </summary>
    void ForbidPageTouch(Transform t)
    {
        hideTouchPanel.gameObject.SetActive(t != this.transform);
        hideTouchPanel.transform.parent = t;
        hideTouchPanel.transform.localPosition = Vector3.zero;
        hideTouchPanel.transform.localRotation = Quaternion.identity;
        hideTouchPanel.transform.localScale = Vector3.one;

        clickLayer.button.SetActive(!(currentStep == 2));
        var skipBtnTr = clickLayer.button.transform;
        if ((currentStep == 3 && currentSubStep == 7) || (currentStep == 6 && currentSubStep == 10))
        {
            skipBtnTr.localPosition = new Vector3(337, 294, 0);
        }
        else
        {
            skipBtnTr.localPosition = new Vector3(509, 294, 0);
        }
    }

    /// <summary>
    /// The blocker swallows every tap. This method tests the tap against the highlighted collider
    /// and, on a hit within 100 units, forwards it to that object as an OnClick message.
    /// </summary>
    public void ForbidTouchLayerClicked()
    {
        if (currentCollider == null)
        {
            return;
        }

        UICamera.MouseOrTouch touch = UICamera.currentTouch;
        Ray ray;
        //quest
        if (currentStep == 2 && currentSubStep == 14 && tutorialSp.transform.parent.tag == "questBtn1")
        {
            // In guide 2 the quest button sits in the map view, so its tap is cast through the
            // camera tagged mapCamera instead of the UI camera.
            ray = GameObject.FindWithTag("mapCamera").GetComponent<Camera>().ScreenPointToRay(touch.pos);
        }
        else
        {
            ray = UICamera.currentCamera.ScreenPointToRay(touch.pos);
        }

        RaycastHit hit;
        // The highlight and collider are cleared before OnClick is sent. If the click handler
        // starts a check, the next sub-step installs a fresh highlight, and nothing after the
        // message removes it.
        if (currentCollider.Raycast(ray, out hit, 100f))
        {
            RemoveHighLight();
            ForbidPageTouch(parentObj.transform);

            GameObject go = currentCollider.gameObject;
            currentCollider = null;
            go.SendMessage("OnClick", null, SendMessageOptions.DontRequireReceiver);

            // touchTrigger is read after OnClick, so a sub-step that set it runs the next sub-step
            // even when the click opened no new page.
            if (touchTrigger)
            {
                CheckAndShowTutorial();
            }
        }
    }

    /// <summary>
    /// Abandons the running guide. It clears the highlight and checkpoints, then reports
    /// currentStep as finished and resets it, which also runs the next check.
    /// </summary>
    public void SkipClicked()
    {
        RemoveHighLight();
        ForbidPageTouch(parentObj.transform);
        touchTrigger = false;

        finishedSubStep = 0;
        currentSubStep = 0;
        SaveTutorialBegin(0);

        StartCoroutine(FinishStep(true));
    }
    #endregion

    #region simulate json
    /// <summary>
    /// Returns the bonus entry for the given step from guide.json as JSON text, using the step
    /// number as a string key.
    /// </summary>
    public static string GetFakeJson(int step)
    {
        return (KResManager.LoadJsonData("guide.json"))[step.ToString()]["bonus"].ToJson();
    }
    #endregion

    #region tutorial
    //=======================================================================================================
    //1
    public static void TriggerTutorial1()
    {
        // Runs only when tutorials are enabled in KConfig. It makes sure the controller exists,
        // marks guide 1 as running, saves it as begun and starts the battle tutorial.
        if (KConfig.showTutorial)
        {
            Create();
            currentStep = 1;
            sharedInstance.SaveTutorialBegin(1);

            KBattleTutorial kb = new KBattleTutorial();
            kb.GoBattleTutorial();
        }
    }

    //=======================================================================================================
    //2
    //切换场景
    bool CheckAndSwitchToPage(string page)
    {
        // Brings the UI to a known page. It closes every popup, returns to PageHome unless the top
        // page already starts with the given name, opens home if the stack emptied, then opens the
        // target; a null page just goes home. Each navigation it makes adds to ignoreCount. It
        // returns true only when it opened PageGacha, and callers treat that as a reason to retry
        // the sub-step.
        bool needJump = false;
        while (KUIPopup.popupStack.Count > 0)
        {
            ignoreCount += 1;
            KUIPopup.CloseTop();
        }

        if (CheckInPage(page))
        {
            return needJump;
        }
        while (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek().name != "PageHome")
        {
            ignoreCount += 1;
            KUIPage.Back();
        }
        if (KUIPage.navigator.Count == 0)
        {
            ignoreCount += 1;
            KMainUI.OpenHome();
        }

        if (page == "PageGacha")
        {
            KGachaTools.OpenPageGacha();
            needJump = true;
        }
        else if (page == "PageHero")
        {
            ignoreCount += 1;
            int heroId = 0;
            // The hero page opens on the first owned hero with template 37; if none is owned,
            // heroId stays 0.
            foreach (KeyValuePair<int, KCharacter> pair in KPlayer.Instance().heroes)
            {
                if (pair.Value.heroId == 37)
                {
                    heroId = pair.Value.id;
                    break;
                }
            }
            KMainUI.OpenHero(heroId);
        }
        else if (page == "PageMap")
        {
            ignoreCount += 1;
            KMainUI.OpenMap();
        }

        return needJump;
    }

    //高亮
    private void HighLightTag(string tag)
    {
        GameObject go = GameObject.FindWithTag(tag);
        HighLightObj(go);
    }

    /// <summary>
    /// Makes go the only tappable target. It stores its BoxCollider for ForbidTouchLayerClicked and
    /// parents the sprite to it with a reset local transform. The particles are cleared now and
    /// re-simulated 0.01 seconds later through Invoke, after the move, so the effect is pre-run at
    /// the new spot.
    /// </summary>
    private void HighLightObj(GameObject go)
    {
        currentCollider = go.GetComponent<BoxCollider>();
        //粒子重置
        tutorialSp.transform.GetChild(0).GetComponent<ParticleSystem>().Clear();
        tutorialSp.transform.GetChild(1).GetComponent<ParticleSystem>().Clear();

        tutorialSp.transform.parent = go.transform;
        tutorialSp.transform.localPosition = Vector3.zero;
        tutorialSp.transform.localRotation = Quaternion.identity;
        tutorialSp.transform.localScale = Vector3.one;
        Invoke("HighLightObjSimulate", 0.01f);
    }

    private void HighLightObjSimulate()
    {
        // Simulate with restart runs 9.9 seconds of each effect at once, so the effect shows fully
        // formed instead of building up.
        tutorialSp.transform.GetChild(0).GetComponent<ParticleSystem>().Simulate(9.9f, withChildren: true, restart: true);
        tutorialSp.transform.GetChild(1).GetComponent<ParticleSystem>().Simulate(9.9f, withChildren: true, restart: true);
    }

    /// <summary>
    /// Moves the sprite back under parentObj only when it is elsewhere. The stored collider is not
    /// cleared here.
    /// </summary>
    private void RemoveHighLight()
    {
        if (parentObj != null && tutorialSp.transform.parent != parentObj.transform)
        {
            tutorialSp.transform.parent = parentObj.transform;
            tutorialSp.transform.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// Matches the top page's name by prefix, so "PageHero" also matches "PageHeroList". A null
    /// name or an empty navigator gives false.
    /// </summary>
    bool CheckInPage(string name)
    {
        return name!=null && KUIPage.navigator.Count>0 && KUIPage.navigator.Peek().name.StartsWith(name);
    }

    /// <summary>
    /// Spawns a dialog under the UI root with its skip button hidden, hands it the data and the
    /// callback, and plays it. The dialog is returned so guide 7 can raise its depth.
    /// </summary>
    KUIDialog StartConversation(JsonData data, Action action)
    {
        var go = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfDialog);
        var csObj = go.GetComponent<KUIDialog>();
        csObj.ShowSkip(false);
        csObj.data = data;
        csObj.callbackFunc = action;
        csObj.Play();

        return csObj;
    }

    /// <summary>
    /// Gacha, naming and formation guide. Checkpoints 5, 10 and 14 are written to finishedSubStep,
    /// so a restart resumes at the sub-step after the checkpoint. Every call that reaches the end
    /// saves guide 2 as begun.
    /// </summary>
    private void TriggerTutorial2()
    {
        currentSubStep++;
        switch (currentSubStep)
        {
            case 1:
                CheckAndSwitchToPage(null);
                StartConversation(KConfig.storyData["90001"], () =>
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeGacha");
                }
                );
                break;
            case 2:
                //gacha page, switch/forbid touch
                if (CheckInPage("PageGacha"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("gachaGold");
                    // touchTrigger makes the gacha tap run case 3 at once, which records
                    // checkpoint 5.
                    touchTrigger = true;
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 3:
                KPartytrack.sendEvent(41686);
                touchTrigger = false;
                // The SaveTutorialBegin call at the end stores checkpoint 5, so after a restart
                // the next call lands on case 6 and the first draw is not repeated.
                finishedSubStep = 5;
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                break;
            case 4:
                //result page
                if (CheckInPage("PageSummonResult"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("resultButton");
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 5:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("gachaBack");
                break;
            case 6:
                //gacha page,soul
                if (CheckAndSwitchToPage("PageGacha"))
                {
                    // CheckAndSwitchToPage returns true when it had to open the gacha page, so
                    // this case is retried once that page is up.
                    currentSubStep--;
                }
                else
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("gachaSoul");
                    touchTrigger = true;
                }
                break;
            case 7:
                // Checkpoint 10: a restart resumes at case 11, the conversation on the home page.
                finishedSubStep = 10;
                touchTrigger = false;
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                KPartytrack.sendEvent(41689);
                break;
            case 8:
                //result page
                if (CheckInPage("PageSummonResult"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("resultButton");
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 9:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("gachaBack");
                break;
            case 10:
                //post_gacha
                if (CheckAndSwitchToPage("PageGacha"))
                {
                    currentSubStep--;
                }
                else
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("headerButtonBack");
                }
                break;
            case 11:
                if (CheckInPage("PageHome"))
                {
                    StartConversation(KConfig.storyData["90002"], () =>
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("homeMap");
                    }
                    );
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 12:
                //change_name
                if (CheckInPage("PageMap"))
                {
                    // Opens the naming popup. Case 13 only waits, and case 14 continues once the
                    // popup stack is empty.
                    KMainUI.OpenChangeName(true);
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 13:
                //change_name
                break;
            case 14:
                //popup changename closed
                if (KUIPopup.popupStack.Count == 0)
                {
                    // Checkpoint 14 plus FinishStep(false) reports guide 2 to the server while
                    // currentStep stays 2, so the formation part in the default branch still runs.
                    finishedSubStep = 14;
                    StartCoroutine(FinishStep(false));
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("questBtn1");
                }
                else
                {
                    currentSubStep--;
                }
                break;
            default:
                // Sub-steps past 14 arrive here, and the decrement undoes the increment so the
                // page tests below see the sub-step being shown. Home and map pin it to 14 so the
                // player is led back to the quest; the formation page moves it forward at the end.
                currentSubStep--;
                if (CheckInPage("PageHome"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeMap");
                    currentSubStep = 14;
                }
                else if (CheckInPage("PageMap"))
                {
                    currentSubStep = 14;
                    if (KUIPopup.popupStack.Count > 0)
                    {
                        if (KUIPopup.popupStack.Peek().name.StartsWith("PageQuest"))
                        {
                            HighLightTag("questStartBtn");
                        }
                    }
                    else
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("questBtn1");
                    }
                    // Records which hero label has been shown. It is created fresh each time this
                    // map branch runs, so coming back to the map clears the record.
                    showText = new Dictionary<int,bool>();
                    showText[37] = showText[22] = showText[10] = false;
                }
                else if (CheckInPage("PageFormation"))
                {
                    // The start button stays disabled until all three hero labels have been shown,
                    // and it keeps any disabled state it already had.
                    GameObject.FindWithTag("formStartBtn").GetComponent<UIButton>().isEnabled = GameObject.FindWithTag("formStartBtn").GetComponent<UIButton>().isEnabled && showText[37] && showText[22] && showText[10];
                    Transform tr = KUIPage.navigator.Peek().transform;
                    var formHeroGrid = GameObject.FindWithTag("formHeroGrid");
                    // Sub-step 14 highlights the face of hero template 10 in the formation grid.
                    if (currentSubStep == 14)
                    {
                        KUIHeroFace heroFace = null;

                        for (int i = 0; i < formHeroGrid.transform.childCount; i++)
                        {
                            heroFace = formHeroGrid.transform.GetChild(i).GetComponent<KUIHeroFace>();
                            if (KPlayer.Instance().heroes[heroFace.id].heroId == 10)
                            {
                                break;
                            }
                        }

                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightObj(heroFace.transform.GetChild(0).gameObject);
                    }
                    else if (currentSubStep == 15)
                    {
                        // Sub-step 15 shows the label for template 10 and then highlights template
                        // 22. If that label was already shown it skips ahead: the sub-step goes
                        // from 15 to 16, the recursive call raises it to 17, and the default
                        // branch lowers it back to 16.
                        KUIHeroFace heroFace1 = null;
                        KUIHeroFace heroFace2 = null;
                        for (int i = 0; i < formHeroGrid.transform.childCount; i++)
                        {
                            var heroFace = formHeroGrid.transform.GetChild(i).GetComponent<KUIHeroFace>();
                            var templateId = KPlayer.Instance().heroes[heroFace.id].heroId;
                            if (templateId == 10)
                            {
                                heroFace1 = heroFace;
                            }
                            else if (templateId == 22)
                            {
                                heroFace2 = heroFace;
                            }
                        }
                        if (!showText[10])
                        {
                            AddLabel(tr.GetChild(tr.childCount - 1).gameObject, 10);
                            showText[10] = true;
                        }

                        if (showText[22])
                        {
                            currentSubStep += 1;
                            TriggerTutorial2();
                            return;
                        }

                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightObj(heroFace2.transform.GetChild(0).gameObject);
                    }
                    else if (currentSubStep == 16)
                    {
                        // Sub-step 16 does the same for template 22, then leads to template 37 or
                        // skips ahead when that label is already shown.
                        KUIHeroFace heroFace2 = null;
                        KUIHeroFace heroFace1 = null;
                        for (int i = 0; i < formHeroGrid.transform.childCount; i++)
                        {
                            var heroFace = formHeroGrid.transform.GetChild(i).GetComponent<KUIHeroFace>();
                            var templateId = KPlayer.Instance().heroes[heroFace.id].heroId;
                            if (templateId == 22)
                            {
                                heroFace2 = heroFace;
                            }
                            else if (templateId == 37)
                            {
                                heroFace1 = heroFace;
                            }
                        }
                        if (!showText[22])
                        {
                            AddLabel(tr.GetChild(tr.childCount - 1).gameObject, 22);
                            showText[22] = true;
                        }

                        if (showText[37])
                        {
                            currentSubStep += 1;
                            TriggerTutorial2();
                            return;
                        }

                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightObj(heroFace1.transform.GetChild(0).gameObject);
                    }
                    else if (currentSubStep == 17)
                    {
                        // Sub-step 17 labels template 37, then enables and highlights the start
                        // button. No branch below matches sub-steps above 17.
                        KUIHeroFace heroFace = null;
                        for (int i = 0; i < formHeroGrid.transform.childCount; i++)
                        {
                            heroFace = formHeroGrid.transform.GetChild(i).GetComponent<KUIHeroFace>();
                            var templateId = KPlayer.Instance().heroes[heroFace.id].heroId;
                            if (templateId == 37)
                            {
                                break;
                            }
                        }
                        if (!showText[37])
                        {
                            AddLabel(tr.GetChild(tr.childCount - 1).gameObject, 37);                            
                            showText[37] = true;
                        }

                        GameObject.FindWithTag("formStartBtn").GetComponent<UIButton>().isEnabled = true;
                        HighLightTag("formStartBtn");
                    }
                    // Only the formation branch moves forward here. The recursive early returns
                    // above skip this increment and the final save, which the inner call already
                    // did.
                    currentSubStep++;
                }
                break;
        }

        // Saves guide 2 as begun, together with the current checkpoint.
        SaveTutorialBegin(2);
    }

    /// <summary>
    /// Attaches a tutorial text to a hero's formation slot. Templates 10 and 22 get their own text
    /// and offset, and any other template gets the third text. The text sits at depth 1011, one
    /// above its background sprite at 1010.
    /// </summary>
    void AddLabel(GameObject go, int heroTempId)
    {
        Vector3 p;
        string s;
        if (heroTempId == 10)
        {
            s = KConfig.Txt("ui_tut_1");
            p = new Vector3(-60, 80, 0);
        }
        else if (heroTempId == 22)
        {
            s = KConfig.Txt("ui_tut_2");
            p = new Vector3(-300, -35, 0);
        }
        else
        {
            s = KConfig.Txt("ui_tut_3");
            p = new Vector3(-270, -41, 0);
        }

        UILabel label = NGUITools.AddChild(go, KPrefabSet.Instance().pfTutorialText).GetComponent<UILabel>();
        label.transform.localPosition = p;
        label.text = s;
        label.depth = 1011;
        label.transform.GetChild(0).GetComponent<UISprite>().depth = 1010;
    }

    //=======================================================================================================
    //3
    private void TriggerTutorial3()
    {
        // Crystal guide. Calls after sub-step 10, the limit in maxSubStepDic, do nothing and save
        // nothing.
        currentSubStep++;
        if (currentSubStep <= maxSubStepDic[currentStep])
        {
            switch (currentSubStep)
            {
                case 1:
                    CheckAndSwitchToPage(null);
                    StartConversation(KConfig.storyData["90003"], () =>
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("homeHero");
                    }
                    );
                    break;
                case 2:
                    // Highlights the hero list row for template 37, with the sprite nudged 43
                    // units right. If no such row is found, only a log line is written and
                    // currentSubStep stays where it is.
                    if (CheckInPage("PageHeroList"))
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        var grid = GameObject.FindWithTag("heroListGrid");
                        var gridInfo = grid.GetComponent<UIGrid>();
                        bool hasId = false;
                        foreach (Transform child in gridInfo.GetChildList())
                        {
                            var heroRect = child.GetComponent<KUIHeroListRect>();
                            var id = heroRect.id;
                            if (id > 0 && KPlayer.Instance().heroes.ContainsKey(id) && KPlayer.Instance().heroes[id].heroTemplate.id == 37)
                            {
                                HighLightObj(child.gameObject);
                                tutorialSp.transform.localPosition = new Vector3(43, 0, 0);
                                hasId = true;
                                break;
                            }
                        }

                        if (!hasId)
                        {
                            KDebug.Log("HeroTemplate 37 doesn't exist");
                        }
                    }
                    else
                    {
                        currentSubStep--;
                    }
                    break;
                case 3:
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroCrystal1");
                    break;
                case 4:
                    //gem inlay preview page, switch/forbid touch
                    ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                    HighLightTag("gemAddBtn");
                    break;
                case 5:
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroCrystal6");
                    break;
                case 6:
                    ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                    HighLightTag("gemAddBtn");
                    break;
                case 7:
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroCloseBtn");
                    break;
                case 8:
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("headerButtonBack");
                    break;
                case 9:
                    StartConversation(KConfig.storyData["90011"], () =>
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("homeMap");
                    });
                    break;
                case 10:
                    //complete tutorial
                    finishedSubStep = 0;
                    currentSubStep = 0;
                    StartCoroutine(FinishStep());
                    KPartytrack.sendEvent(41695);
                    break;
                default:
                    break;
            }
            SaveTutorialBegin(3);
        }
    }

    /// <summary>
    /// Collects, in tag order from heroCrystal1 to heroCrystal8, the slot objects that have exactly
    /// three children; guide 4 highlights them one by one.
    /// </summary>
    List<GameObject> GetCrystalRect()
    {
        var rects = new List<GameObject>(8);
        for (int i = 1; i <= 8; i++)
        {
            var go = GameObject.FindWithTag("heroCrystal" + i);
            var bg = go.transform.GetChild(0).GetComponent<UISprite>();
            if (go.transform.childCount == 3)
            {
                rects.Add(go);
            }
        }
        return rects;
    }

    //=======================================================================================================
    //4
    private void TriggerTutorial4()
    {
        // Unlike the other guides, this one has no sub-step counter and saves guide 4 as begun
        // first. The first call, with crystalRects still null, opens the hero page, queues the
        // slots and plays a conversation with no callback. Each later call highlights the gem add
        // button if the gem popup is open, otherwise the next queued slot, otherwise the crystal
        // upgrade button.
        SaveTutorialBegin(4);
        if (crystalRects == null)
        {
            CheckAndSwitchToPage("PageHero");
            crystalRects = GetCrystalRect();
            StartConversation(KConfig.storyData["90004"], null);
        }
        else
        {
            if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek().name.StartsWith("PageAssemblyGem"))
            {
                ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                HighLightTag("gemAddBtn");
            }
            else if (crystalRects.Count > 0)
            {
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightObj(crystalRects[0]);
                // Each slot is removed from the queue as it is highlighted, so every later call
                // moves on to the next one.
                crystalRects.RemoveAt(0);
            }
            else
            {
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("crystalUpBtn");
            }
        }
    }

    //=======================================================================================================
    //5
    private void TriggerTutorial5()
    {
        // Friend guide. The first checkpoint, 4, is saved from the conversation callback, so a
        // restart resumes at case 5, leading to the map, rather than replaying the friend list.
        currentSubStep++;
        switch (currentSubStep)
        {
            case 1:
                CheckAndSwitchToPage("PageHome");
                StartConversation(KConfig.storyData["90005"],()=>{
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("friendBtn");
                    finishedSubStep = 4;
                    SaveTutorialBegin(5);
                });
                break;
            case 2:
                if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek().name.StartsWith("PageFriendList"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("myAssistBtn");
                }
                else
                {
                    currentSubStep--;
                    break;
                }
                break;
            case 3:
                // Waits for one more check after the assist button is tapped before showing the
                // back button.
                break;
            case 4:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("headerButtonBack");
                break;
            case 5:
                if (CheckInPage("PageHome"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeMap");
                    finishedSubStep = 5;
                    SaveTutorialBegin(5);
					
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 6:
                //complete
                StartCoroutine(FinishStep());
                finishedSubStep = 0;
                SaveTutorialBegin(0);
                currentSubStep = 0;
                break;
            default:
                break;
        }

    }

    //=======================================================================================================
    //6
    GameObject skillLvBtn;
    /// <summary>
    /// Hero growth guide: use experience potions, then upgrade a skill up to three times, then go
    /// back home and to the map. Several cases set currentSubStep and recurse, which lands on the
    /// case after the one set because each call increments first.
    /// </summary>
    private void TriggerTutorial6()
    {
        currentSubStep ++;
        switch (currentSubStep)
        {
            case 1:
                // On the map, the conversation callback leads back home; on the home page no
                // highlight is set and the next check shows case 2.
                if (KUIPage.navigator.Peek().name.StartsWith("PageHome"))
                {
                    StartConversation(KConfig.storyData["90006"], null);
                }
                else if (KUIPage.navigator.Peek().name.StartsWith("PageMap"))
                {
                    StartConversation(KConfig.storyData["90006"], () =>
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("headerButtonBack");
                    }
                    );
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 2:
                if (KUIPage.navigator.Peek().name.StartsWith("PageHome"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeHero");
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 3:
                //heroList
                if (KUIPage.navigator.Peek().name.StartsWith("PageHeroList"))
                {
                    var heroList = (KPageHeroList)KUIPage.navigator.Peek();
                    ForbidPageTouch(heroList.transform);
                    // Highlights the first entry of the hero list, nudged 43 units right.
                    var go = heroList.myRectList[0].gameObject;
                    HighLightObj(go);
                    tutorialSp.transform.localPosition = new Vector3(43, 0, 0);
                }
                else
                {
                    currentSubStep--;
                }

                break;
            case 4:
                //heroInfo
                var curHero = ((KPageHero)KUIPage.navigator.Peek()).pageShowHero;
                // Item 1 is counted as the potion. The potion part runs only when the hero's level
                // is below the minimum for the account rank, potions are held, and checkpoint 7
                // was not reached before. Otherwise setting 7 and recursing lands on case 8, the
                // skill tab.
                var potCount = KPlayer.Instance().items.ContainsKey(1)  ? KPlayer.Instance().items[1].itemCount : 0;
                if (finishedSubStep != 7 && KCharacter.GetHeroLvMinForAccountRank() > curHero._heroLvl && potCount > 0)
                {
                    heroOriginLv = curHero._heroLvl;
                    originPotionCount = potCount;

                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroExpBtn");
                }
                else
                {
                    currentSubStep = 7;
                    TriggerTutorial6();
                }
                break;
            case 5:
                ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                //expBook pageScrollViewGrid add button
                GameObject originalObj = GameObject.FindWithTag("expGrid");
                var addBto = originalObj.transform.GetChild(0).FindChild("AddButton");
                HighLightObj(addBto.gameObject);
                // touchTrigger lets the add-button tap run case 6 at once.
                touchTrigger = true;
                break;
            case 6:
                //exp dialog +1
                KPopupHeroAddExp kpo = (KPopupHeroAddExp)KUIPopup.popupStack.Peek();
                // Case 6 presses the dialog's use action itself, with an amount of one of item 1.
                kpo.tmpCount = 1;
                kpo.selectItemId = 1;
                kpo.pressEnded();
                break;
            case 7:
                //dialog closed
                finishedSubStep = 7;
                SaveTutorialBegin(7);
                var endLv = ((KPageHero)KUIPage.navigator.Peek()).pageShowHero._heroLvl;
                var endCount = KPlayer.Instance().items.ContainsKey(1) ? KPlayer.Instance().items[1].itemCount : 0;

                // Stops using potions once the hero has levelled up, potions have run out, or at
                // least five were used since the snapshot; for example, 8 at the start and 3 now
                // means five were used. Otherwise setting 4 and recursing runs case 5 again to
                // highlight the add button.
                if (endLv > heroOriginLv || endCount == 0 || originPotionCount - endCount >= 5)
                {
                    touchTrigger = false;
                    ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                    HighLightTag("expCloseBtn");
                }
                else
                {
                    currentSubStep = 4;
                    TriggerTutorial6();
                }
                break;
            case 8:
                if (KUIPage.navigator.Peek().name.StartsWith("PageHero"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("skillTab");
                    touchTrigger = true;
                }
                else
                {
                    // Not on a hero page: setting 0 and recursing restarts the guide at case 1.
                    currentSubStep = 0;
                    TriggerTutorial6();
                }
                break;
            case 9:
                //click skillTab
                touchTrigger = false;
                // Finds the first skill row whose button child is active. The button is kept only
                // if the player's gold covers its cost, and originPotionCount is then reset to
                // count upgrades.
                if (skillLvBtn == null)
                {
                    var skillGrid = GameObject.FindWithTag("skillGrid").GetComponent<UIGrid>();
                    foreach (Transform child in skillGrid.GetChildList())
                    {
                        if (child.GetChild(0).gameObject.activeSelf)
                        {
                            var kCom = child.GetChild(0).gameObject.GetComponent<KUIHeroSkillLevelUpButton>();
                            if (kCom.needGold <= KPlayer.Instance().gold)
                            {
                                skillLvBtn = child.GetChild(0).gameObject;
                                originPotionCount = 0;
                            }
                            break;
                        }
                    }
                }

                // Highlights the kept button while it is still active and affordable and fewer
                // than three upgrades have been done. Otherwise it goes straight to the close
                // button, and setting 10 makes the next call run case 11.
                if (skillLvBtn != null && skillLvBtn.activeSelf && originPotionCount < 3 && skillLvBtn.GetComponent<KUIHeroSkillLevelUpButton>().needGold <= KPlayer.Instance().gold)
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightObj(skillLvBtn);
                }
                else
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroCloseBtn");
                    currentSubStep = 10;
                }
                break;
            case 10:
                //ok2
                originPotionCount++;
                if (originPotionCount < 3)
                {
                    currentSubStep = 8;
                    TriggerTutorial6();
                    finishedSubStep = 11;
                    SaveTutorialBegin(6);
                }
                else
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("heroCloseBtn");
                }
                break;
            case 11:
                if (KUIPage.navigator.Peek().name.StartsWith("PageHeroList"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("headerButtonBack");
                }
                else
                {
                    // Not on the hero list yet: recursing goes straight to case 12.
                    TriggerTutorial6();
                }
                break;
            case 12://5
                // When guide 5 is ready, recursing runs case 13 and finishes guide 6 at once.
                // Otherwise the map button is highlighted and completion waits for the next check.
                if (CanTriggerTutorial5())
                {
                    TriggerTutorial6();
                }
                else
                {
					ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeMap");
                }
                break;
            case 13:
                //cleared
                StartCoroutine(FinishStep());
                finishedSubStep = 0;
                SaveTutorialBegin(0);
                currentSubStep = 0;
                break;
        }
    }

    //=======================================================================================================
    //7
    private void TriggerTutorial7()
    {
        // Equipment building guide: open a hero, tap an empty equipment slot, choose the item to
        // build with, build it, then equip the result.
        currentSubStep++;
        switch (currentSubStep)
        {
            case 1:
                CheckAndSwitchToPage(null);
                StartConversation(KConfig.storyData["90007"],()=>
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeHero");
                }
                );
                break;
            case 2:
                if (KUIPage.navigator.Peek().name.StartsWith("PageHeroList"))
                {
                    var heroList = (KPageHeroList)KUIPage.navigator.Peek();
                    ForbidPageTouch(heroList.transform);
                    var go = heroList.myRectList[0].gameObject;
                    HighLightObj(go);
                    tutorialSp.transform.localPosition = new Vector3(43, 0, 0);
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 3:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("heroWeapRect");
                touchTrigger = true;
                break;
            case 4:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                touchTrigger = false;
                //find empty page
                KPageHero pageHero = KUIPage.navigator.Peek() as KPageHero;
                KUIItemRect lookItem = null;
                foreach (var item in pageHero.bags)
                {
                    if (item.gameObject.activeSelf)
                    {
                        if (item.equip == null)
                        {
                            lookItem = item;
                            break; //find first null rect
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                HighLightObj(lookItem.gameObject);
                break;
            case 5:
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                KPageUpgrade pageUpgrade = KUIPage.navigator.Peek() as KPageUpgrade;
                KUIItemRect lookUpItem = null;

                // Among the grid's items of template type 1 that are not greyed out, keeps the
                // first one, unless a later one has rarity 1, in which case the last such later
                // item is kept.
                var equipedRects = pageUpgrade.equipGrid.GetChildList();
                foreach (var rt in equipedRects)
                {
                    var item = rt.GetComponent<KUIItemRect>();
                    if (item.template.type == 1 && !item.isGray())
                    {
                        //equiped 
                        if (lookUpItem == null)
                        {
                            lookUpItem = item;
                        }
                        else if(item.template.rarity == 1)
                        {
                            lookUpItem = item;
                        }
                    }
                }
                // Sets the equip scroll view's drag amount to (0, 1) twice, the second time with
                // the final flag true, before highlighting the chosen item.
                pageUpgrade.equipScroll.SetDragAmount(0, 1, false);
                pageUpgrade.equipScroll.SetDragAmount(0, 1, true);
                
                HighLightObj(lookUpItem.gameObject);
                touchTrigger = true;
                break;
            case 6:
                touchTrigger = false;
                ForbidPageTouch(KUIPage.navigator.Peek().transform);
                HighLightTag("buildBtn");
                break;
            case 7:
                //build step1 finished
                var csObj = StartConversation(KConfig.storyData["90008"],  () =>
                  {
                      ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                      HighLightTag("confirmBuildBtn");
                  });
                // Puts the dialog's panel one depth above the popup on top, so the conversation
                // draws over the build popup.
                csObj.GetComponent<UIPanel>().depth = KUIPopup.popupStack.Peek().Depth + 1;
                break;
            case 8:
                //build finished
                if (KUIPopup.popupStack.Peek() is KPopupBuildSuccess)
                {
                    ForbidPageTouch(KUIPopup.popupStack.Peek().transform);
                    HighLightTag("equipOnBtn");
                    finishedSubStep = 0;
                    SaveTutorialBegin(0);
                    // FinishStep(false) reports guide 7 but keeps currentStep at 7, so the tap on
                    // the equip button still reaches cases 9 and 10.
                    StartCoroutine(FinishStep(false));
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 9:
                //build step3 keep equip button
                break;
            case 10:
                //finish
                RemoveHighLight();
                ForbidPageTouch(parentObj.transform);
                currentSubStep = 0;
                currentStep = 0;
                break;
            default:
                break;
        }

    }

    //=======================================================================================================
    //9
    //翻牌
    private void TriggerTutorial9()
    {
        // Reward card guide. It leads from the map back home, then to the reward page, and
        // finishes with or without a final conversation.
        currentSubStep++;
        switch (currentSubStep)
        {
            case 1:
                if (CheckInPage("PageMap"))
                {
                    if (KUIPopup.popupStack.Count > 0)
                    {
                        KMainUI.ClearPopups();
                    }
                    StartConversation(KConfig.storyData["90009"], () =>
                    {
                        ForbidPageTouch(KUIPage.navigator.Peek().transform);
                        HighLightTag("headerButtonBack");
                    });
                }
                else
                {
                    // Not on the map: recursing skips the conversation and goes directly to case
                    // 2.
                    TriggerTutorial9();
                }
                break;
            case 2:
                if (CheckInPage("PageHome"))
                {
                    ForbidPageTouch(KUIPage.navigator.Peek().transform);
                    HighLightTag("homeReward");
                }
                else
                {
                    currentSubStep--;
                }
                break;
            case 3:
                // The highlight and blocker are released first, so the reward page is fully usable
                // while the final conversation plays.
                RemoveHighLight();
                ForbidPageTouch(parentObj.transform);
                if (CheckInPage("PageReward"))
                {
                    StartConversation(KConfig.storyData["90010"], () =>
                    {
                        finishedSubStep = 0;
                        SaveTutorialBegin(0);
                        currentSubStep = 0;
                        StartCoroutine(FinishStep());
                    });
                }
                else
                {
                    finishedSubStep = 0;
                    SaveTutorialBegin(0);
                    currentSubStep = 0;
                    StartCoroutine(FinishStep());
                }
                break;
            default:
                break;
        }
    }
    #endregion

    #region tutorial triggers

    /// <summary>
    /// Besides answering, this closes guide 3 early when hero template 37 already has any nonzero
    /// crystal value in CRSTL_NUM; it then reports the guide and returns false.
    /// </summary>
    private bool CanTriggerTutorial3()
    {
		if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPageNews )
		{
			return false;
		}
		foreach (KeyValuePair<int, KCharacter> pair in KPlayer.Instance().heroes)
		{
            if (pair.Value.heroId == 37)
			{
				foreach (int t in pair.Value.CRSTL_NUM)
				{
                    if (t != 0)
					{
						currentStep = 3;
						StartCoroutine(FinishStep());
						completedTutorials.Add(3);
						finishedSubStep = 0;
						SaveTutorialBegin(0);
						return false;
					}
				}
			}
		}

        var quests = KQuestMap.quests;
		// Needs quest 1 graded, no conversation panel on screen and at least two of item 20104.
		if (quests.ContainsKey(1) &&  quests[1].grade > 0 && GameObject.FindWithTag("panelConversation") == null && KPlayer.Instance().items.ContainsKey(20104) && KPlayer.Instance().items[20104].itemCount >= 2)
		{
			return true;
		}
		return false;
	}

    
    /// <summary>
    /// Decides whether guide 4 can start; gacha pages and several popups block it outright.
    /// </summary>
    private bool CanTriggerTutorial4()
    {
        if (KUIPage.navigator.Count > 0 &&
            (KUIPage.navigator.Peek().name.StartsWith("PageGacha") ||
                KUIPage.navigator.Peek().name.StartsWith("PageSummonResult")
            ))
        {
            return false;
        }


        if (KUIPopup.popupStack.Count > 0 &&
            (
                KUIPopup.popupStack.Peek().name.StartsWith("PopupPlayerLvUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PopMopUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PageAssemblyGem") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PageQuest") ||
                KUIPopup.popupStack.Peek() is KPageNews
            ))
        {
            return false;
        }

        // A saved beginTutorial of 4 means guide 4 was begun and not finished, so it is reported
        // and marked done instead of being shown again.
        if(beginTutorial == 4)
        {
            currentStep = 4;
            finishedSubStep = 0;
            SaveTutorialBegin(0);
            StartCoroutine(FinishStep());
            completedTutorials.Add(4);
            return false;
        }


		if (!completedTutorials.Contains(3))
		{
			return false;
		}
		if (GameObject.FindWithTag("panelConversation") != null)
		{
			return false;
		}

		KCharacter heroVO = null;
        foreach (KeyValuePair<int, KCharacter> pair in KPlayer.Instance().heroes)
        {
            if (pair.Value.heroId == 37)
            {
				heroVO = pair.Value;
                break;
            }
        }

        if (heroVO == null)
        {
            return false;
        }


		// The guide starts only once hero template 37 has reached level 4.
		if (heroVO._heroLvl < 4)
		{
			return false;
		}

		int heroId = heroVO.id;
		// Counts, per crystal id, the slots among indices 0 to 10 that show a crystal not yet
		// added. For example, two empty slots showing the same id need at least two of that item,
		// which the loop below checks.
		Dictionary<int, int> crystalIdToCount = new Dictionary<int, int>();
		for (int gemIndex = 0; gemIndex <= 10; gemIndex++)
		{
			int crystalId = KPageHero.showCrystalIdWithIndex(gemIndex, heroVO);
			if (crystalId != 0)
			{
				if (!KPageHero.hasAddCrystalWithIndex(gemIndex, heroVO))
				{
					if (crystalIdToCount.ContainsKey(crystalId))
					{
						crystalIdToCount[crystalId]++;
					}
					else
					{
						crystalIdToCount[crystalId] = 1;
					}
				}
			}
		}

        var myCrystals = KPlayer.Instance().items;
        foreach (var pair in crystalIdToCount)
		{
            if (!myCrystals.ContainsKey(pair.Key) || myCrystals[pair.Key].itemCount < pair.Value)
			{
                return false;
			}
		}

		// At least 100 gold is also required.
		if (KPlayer.Instance().gold < 100)
		{
			return false;
		}

		// b records whether guide 6 was done before CanTriggerTutorial6 runs, since that call may
		// complete guide 6 as a side effect. If guide 6 is available, guide 4 is closed and
		// reported so guide 6 runs instead. If the call has just completed guide 6, guide 4 waits
		// for the next check.
		var b = completedTutorials.Contains(6);
		if (CanTriggerTutorial6())
		{
			currentStep = 4;
			finishedSubStep = 0;
			SaveTutorialBegin(0);
			StartCoroutine(FinishStep());
			completedTutorials.Add(4);
			return false;
		}

		if (!b && completedTutorials.Contains(6))
		{
			return false;
		}

		return true;
    }
    

    /// <summary>
    /// Skips the guide 6 test while guide 6 is running, which lets case 12 of TriggerTutorial6 ask
    /// whether guide 5 is ready; at other times guide 5 gives way to an available guide 6.
    /// </summary>
    private bool CanTriggerTutorial5()
    {
        if (KUIPage.navigator.Count > 0 &&
            KUIPage.navigator.Peek().name.StartsWith("PageSummonResult"))
        {
            return false;
        }

        if (completedTutorials.Contains(5))
        {
            return false;
        }
        if (!completedTutorials.Contains(3))
        {
            return false;
        }

        if (KUIPopup.popupStack.Count > 0)
        {
            if (KUIPopup.popupStack.Peek().name.StartsWith("PopupPlayerLvUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PopMopUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PageAssemblyGem") ||
			    KUIPopup.popupStack.Peek().name.StartsWith("PageQuest") ||
                KUIPopup.popupStack.Peek() is KPageNews
				)
            {
                return false;
            }
        }

        if (currentStep != 6)
        {
            var b = completedTutorials.Contains(6);
            if (CanTriggerTutorial6())
            {
                return false;
            }
            if (!b && completedTutorials.Contains(6))
            {
                return false;
            }
        }

        if (GameObject.FindWithTag("panelConversation") != null)
        {
            return false;
        }

        // Finally, the friend feature has to be unlocked.
        return KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockFriend);
    }

    /// <summary>
    /// Requires guide 3 done, quest 15 graded and no conversation panel. If any hero already has a
    /// skill at a level other than 1, guide 6 is marked complete and reported, and false is
    /// returned.
    /// </summary>
    private  bool CanTriggerTutorial6()
    {
        if (KUIPopup.popupStack.Count > 0 && KUIPopup.popupStack.Peek() is KPageNews)
        {
			return false;
        }

        if (completedTutorials.Contains(6))
        {
            return false;
        }
        if (!completedTutorials.Contains(3))
        {
            return false;
        }
		if (!KQuestMap.quests.ContainsKey(15) || KQuestMap.quests[15].grade <= 0)
        {
            return false;
        }
        if (GameObject.FindWithTag("panelConversation") != null)
        {
            return false;
        }

        if (KUIPage.navigator.Count > 0 &&
            KUIPage.navigator.Peek().name.StartsWith("PageSummonResult"))
        {
            return false;
        }
        var b = false;
        foreach (var curPair in KPlayer.Instance().heroes)
        {
            var curHero = curPair.Value;
            foreach (var skill in curHero.passiveSkills)
            {
                if (skill != null && skill.lv != 1)
                {
                    b = true;
                    break;
                }
            }
            if (b)
            {
                break;
            }
            for (int i = 1; i < curHero.activeSkills.Length; i++)
            {
                if (curHero.activeSkills[i] != null && curHero.activeSkills[i].lv != 1)  // not first skill
                {
                    b = true;
                    break;
                }
            }
            if (b)
            {
                break;
            }
            foreach (var skill in curHero.activeSkills)
            {
                if (skill != null && skill.lv != 1)
                {
                    b = true;
                    break;
                }
            }
            if (b)
            {
                break;
            }
        }
        if (b)
        {
            currentStep = 6;
            StartCoroutine(FinishStep());
            completedTutorials.Add(6);
            finishedSubStep = 0;
            SaveTutorialBegin(0);
            return false;
        }
        return true;
         
    }
    
    /// <summary>
    /// Owning any equipment already closes guide 7 through CheckAndFinishTutorial(7) and marks it
    /// done. Otherwise the guide needs level 5 or more, building unlocked, at least 15 of item 4001
    /// and at least 1000 gold.
    /// </summary>
    private bool CanTriggerTutorial7()
    {
        if (GameObject.FindWithTag("panelConversation") != null)
        {
            return false;
        }

        if (KUIPopup.popupStack.Count > 0 &&
            (
                KUIPopup.popupStack.Peek().name.StartsWith("PopupPlayerLvUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PopMopUp") ||
                KUIPopup.popupStack.Peek() is KPageNews
            ))
        {
            return false;
        }

        if (KUIPage.navigator.Count > 0 &&
            KUIPage.navigator.Peek().name.StartsWith("PageSummonResult"))
        {
            return false;
        }

        if (KPlayer.Instance().equips.Count > 0)
        {
            CheckAndFinishTutorial(7);
            sharedInstance.completedTutorials.Add(7);
            return false;
        }

        if (KPlayer.Instance().level >= 5 && KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockBuild))
        {
            var s = KPlayer.Instance().items.ContainsKey(4001) ? KPlayer.Instance().items[4001].itemCount : 0;
            if (s >= 15)
            {
                if (KPlayer.Instance().gold >= 1000)
                {
                    return true;
                }
            }
        }

        return false;
    }

    //not used
    private bool CanTriggerTutorial8()
    {
        // Always false, so the scan in CheckAndShowTutorial never starts guide 8.
        return false;
    }

    /// <summary>
    /// A conversation panel blocks only while its dialog is not already being destroyed. The guide
    /// needs quest 4 cleared; if quest 5 is cleared too, guide 9 is closed and reported instead.
    /// </summary>
    private bool CanTriggerTutorial9()
    {
        var pCov = GameObject.FindWithTag("panelConversation");
        if (pCov!= null)
        {
            var pCovCom = pCov.GetComponent<KUIDialog>();
            if (pCovCom != null && !pCovCom.inDestory)
            {
                return false;
            }
        }

        if (KUIPopup.popupStack.Count > 0 &&
            (
                KUIPopup.popupStack.Peek().name.StartsWith("PopupPlayerLvUp") ||
                KUIPopup.popupStack.Peek().name.StartsWith("PopMopUp") ||
                KUIPopup.popupStack.Peek() is KPageNews
            ))
        {
            return false;
        }

        if (KUIPage.navigator.Count > 0 &&
            KUIPage.navigator.Peek().name.StartsWith("PageSummonResult"))
        {
            return false;
        }

        if (!KQuestMap.quests.ContainsKey(4) || !KQuestMap.quests[4].IsCleared())
        {
            //not clear stage 4
            return false;
        }
        if (KQuestMap.quests.ContainsKey(5) && KQuestMap.quests[5].IsCleared())
        {
            //clear tutorial
            currentStep = 9;
            finishedSubStep = 0;
            SaveTutorialBegin(0);
            StartCoroutine(FinishStep());
            completedTutorials.Add(9);
            return false;
        }



        return true;
    }


    #endregion

    #region local
    /// <summary>
    /// Writes idx as beginTutorial, together with the current finishedSubStep, to local config and
    /// saves. Callers therefore set finishedSubStep before calling.
    /// </summary>
    void SaveTutorialBegin(int idx)
    {
        beginTutorial = idx;
        var conf = KLocalConfig.Instance();
        conf.beginTutorial = beginTutorial;
        conf.finishedSubStep = finishedSubStep;
        conf.Save();
    }

    /// <summary>
    /// Restores the checkpoint into both finishedSubStep and currentSubStep, and the saved guide
    /// into beginTutorial. currentStep is not restored here.
    /// </summary>
    void ReadConfig()
    {
        var conf = KLocalConfig.Instance();
        var t = conf.finishedSubStep;
        KDebug.Log("finishedSubStep" + t);
        currentSubStep = finishedSubStep = t;
        beginTutorial = conf.beginTutorial;
    }
    #endregion

    #region net
    /// <summary>
    /// Reports currentStep to the server as finished; currentStep is copied into the request when
    /// the coroutine starts, before its first yield. isRequesting blocks new checks while the
    /// request is out. On a 200 reply it refreshes the guide flags and grants any bonusList.
    /// </summary>
    IEnumerator FinishStep(bool resetStep = true)
    {
        isRequesting = true;
		KConnectorApi api = new KConnectorApi();
		
        Hashtable ht = new Hashtable();
        ht["step"] = currentStep;
        yield return api.Request("logic.guideHandler.setCurrent", ht);
		
		KResponse<JsonData> res = api.LastResponse();
		if (res.code != 200)
		{
			yield break;
		}
        isRequesting = false;
        KPlayer.Instance().UpdateGuideStepAndGuideTime(res.data);
        // resetStep false keeps the guide running after the server has recorded it, as guides 2
        // and 7 do.
        if (resetStep)
        {
            currentStep = 0;
        }
        if (KPersist.ContainsKey(res.data, "bonusList") && res.data["bonusList"] != null)
        {
            KBonusTools.GetBonusWithBonusListJson(res.data["bonusList"]);
        }
        // Chains straight into the next check, which also resumes a guide kept running by
        // resetStep false.
        CheckAndShowTutorial();
    }

    #endregion

    #region events

    /// <summary>
    /// During guide 2, removes the tutorial text attached to the given character's formation label
    /// when it is that object's last child. The text is unparented before Destroy, since Destroy
    /// only takes effect at the end of the frame.
    /// </summary>
    public static void RemoveText(KCharacterController c)
    {
        if (sharedInstance != null &&
            currentStep == 2 &&
            KPageFormation.instance != null &&
            KPageFormation.instance.heroLabels.ContainsKey(c.character.id))
        {

            GameObject parentObj = KPageFormation.instance.heroLabels[c.character.id];
            GameObject label = parentObj.transform.GetChild(parentObj.transform.childCount - 1).gameObject;
            if (label.name.StartsWith("TutorialText"))
            {
                label.transform.parent = null;
                Destroy(label);
            }
        }
    }

    /// <summary>
    /// While a guide runs and the blocker is not under parentObj, the error cover is raised above
    /// the blocker and the popup one above that. For example, blocker 50 and popup 10 give cover 60
    /// and popup 61.
    /// </summary>
    public static void OnConnectionError(UIPanel panelCover, UIPanel panelPop)
    {
        if (sharedInstance == null || currentStep == 0)
        {
            return;
        }

        if (sharedInstance.hideTouchPanel != null &&
            sharedInstance.hideTouchPanel.parent != sharedInstance.parentObj.transform)
        {
            panelCover.depth = sharedInstance.hideTouchPanel.depth + panelPop.depth;
            panelPop.depth = panelCover.depth + 1;
        }
    }

    #endregion

    /// <summary>
    /// Per hero template, whether guide 2 has shown its formation label; it is created by the map
    /// branch of TriggerTutorial2.
    /// </summary>
    private Dictionary<int, bool> showText;

    /// <summary>
    /// A guide counts as running whenever currentStep is above 0, including guides kept open after
    /// FinishStep(false).
    /// </summary>
    public static bool IsInTutorial()
    {
        return currentStep > 0;
    }

    /// <summary>
    /// Destroys the guide UI and forgets the singleton and the static step state. ignoreCount and
    /// the GameObject carrying this component are left as they are.
    /// </summary>
    public static void Destroy()
    {
        if (sharedInstance != null)
        {
            Destroy(sharedInstance.parentObj);
            ClearComponents();
            sharedInstance= null;
            currentStep = 0;
            beginTutorial = 0;
            finishedSubStep = 0;
        }    	
    }

	/// <summary>
	/// True while the controller exists and guide 8 is not in completedTutorials.
	/// </summary>
	public static bool TriggerTrapTutorial()
    {
		return sharedInstance != null && !sharedInstance.completedTutorials.Contains(8);
	}

}
