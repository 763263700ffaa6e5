/*
 * Drives the loading screen between scenes. Start optionally plays loading music, shows a tip and
 * launches loadScene. Depending on KGlobal.loadName, KMainUI.isStartUp and
 * KPageFormation.battleType, loadScene runs startup config and player loading, then preloads
 * backgrounds, prefabs and skill assets in sequence. It moves the progress bar at fixed points and
 * finally starts an async scene load. Update retries the tip until one exists and, every 0.1 s
 * once the async load has begun, maps its progress onto the rest of the bar.
 */
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KLoading : MonoBehaviour
{

    private bool hasLoad;
    /// <summary>
    /// Countdown in seconds to the next progress refresh in Update; it is reset to 0.1 after each
    /// refresh.
    /// </summary>
    private float cd;
    private float time;
    private float fps = 10f;
    private int nowFram;
    /// <summary>
    /// Assigned only at the end of loadScene. While it is null, Update leaves the bar alone, so the
    /// fixed steps set by loadScene are not overwritten.
    /// </summary>
    private AsyncOperation async = null;
    public AudioClip loadingMusic;
    public AudioSource loadingAudioSource;
    int progress;
    public UISlider progressSlider;
    public KPreLoad preLoad;
    public UILabel lbTip;
    private bool isTipSet;

    void Start()
    {
        cd = 0f;

        // Music plays only for a battle or for the first MainUI entry at startup.
        if (KGlobal.loadName == "battle" || (KGlobal.loadName == "MainUI" && KMainUI.isStartUp))
        {
            loadLoadingMusic();
        }

        StartCoroutine(loadScene());

        isTipSet = false;
        SetTip();
    }

    /// <summary>
    /// 设置Loading的Tip
    /// </summary>
    private void SetTip()
    {
        string tip = KConfig.GetOneTip();

        // A null or empty tip leaves isTipSet false, so Update keeps calling SetTip every frame
        // until a tip is available.
        if (tip != null && tip != string.Empty)
        {
            lbTip.text = tip;
            isTipSet = true;
        }
    }

    IEnumerator loadScene()
    {
        yield return new WaitForSeconds(.1f);
        // Frees assets left unreferenced by the previous scene before new ones are preloaded.
        Resources.UnloadUnusedAssets();

        if (KGlobal.loadName == "battle")
        {
            if (KPageFormation.battleType == KPageFormation.BattleType.quest || KPageFormation.battleType == KPageFormation.BattleType.raid || KPageFormation.battleType == KPageFormation.BattleType.discovery)
            {
                //战斗过渡
                if (KBattleTutorial.isBattleTutorial)
                {
                    // Tutorial battle at a fresh start. It loads config and the player as the
                    // MainUI startup path does, but the bar only moves from 0.45 to 0.5.
                    yield return StartCoroutine(KConfig.LoadConfigForStartup(progressSlider));
                    setProgressValue(0.45f);
                    yield return StartCoroutine(preLoad.InitPlayer());
                    setProgressValue(0.47f);
                    KTutorialController.isNewAccount = true;
                    yield return StartCoroutine(KQuestMap.LoadPlayerQuestData());
                    KQuestMap.UpdateAllChapterStatus();
                    setProgressValue(0.485f);
                    yield return null;


                    // Blocks until other code clears isNewAccount, which was set true above. It
                    // polls every 0.2 s.
                    while (KTutorialController.isNewAccount)
                    {
                        yield return new WaitForSeconds(.2f);
                    }

                    KMainUI.isStartUp = false;
                    KTutorialController.isNewAccount = true;
                    // The tutorial battle is fixed to quest 90000, which must be a key in
                    // KQuestMap.quests. Its chapter waves, KStage.quest and KStage.waveData are
                    // set here because the background and formation steps below read them.
                    KQuestMap.LoadChapterWaveData(KQuestMap.quests[90000].chapterId);
                    KStage.quest = KQuestMap.quests[90000];
                    KStage.waveData = KQuestMap.GetWaveDataForQuest(KQuestMap.quests[90000]);
                    setProgressValue(0.5f);
                    yield return null;
                }
                
                // 加载背景
                if (KPageFormation.battleType == KPageFormation.BattleType.raid)
                {
                    // A raid background comes from the boss of the raid picked by
                    // KPageFormation.sagaId; other battle types use KStage.quest.
                    yield return StartCoroutine(KAssetLoader.loadAllRaidBg(KPlayer.Instance().raids[KPageFormation.sagaId].boss));
                }
                else// 普通关卡
                {
                    yield return StartCoroutine(KAssetLoader.loadAllBg(KStage.quest));
                }

                // Read once. It both tells preLoad the setting and decides whether hero and enemy
                // skill assets are preloaded; quest skills load either way.
                bool loadSkillEffect = KLocalConfig.Instance().skillEffectOn;
                preLoad.enableSkillEffect = loadSkillEffect;

                if (KBattleTutorial.isBattleTutorial)
                {
                    KBattleTutorial.CreateHeroWaveFormations();
                    yield return StartCoroutine(preLoad.AssetInitTutorialHeroPrefab());
                }

                // Formations built from KStage.waveData come before the hero and enemy prefab
                // preloads.
                preLoad.CreateAllWaveFormations(KStage.waveData);
                yield return StartCoroutine(preLoad.AssetInitHeroPrefab());
                yield return StartCoroutine(preLoad.AssetInitEnemyPrefab());
                
                if (loadSkillEffect)
                {
                    yield return StartCoroutine(preLoad.AssetInitHeroSkill());
                    yield return StartCoroutine(preLoad.AssetInitEnemySkill());
                }

                yield return StartCoroutine(preLoad.AssetInitQuestSkill());


            }
            // PVP
            else if (KPageFormation.battleType == KPageFormation.BattleType.pvp)
            {
                preLoad.enableSkillEffect = KLocalConfig.Instance().skillEffectOn;
                yield return StartCoroutine(preLoad.AssetInitPvpHero());
            }
            
        }
        else if (KGlobal.loadName == "MainUI")
        {
            if (KMainUI.isStartUp)
            {
                // First MainUI entry. The bar steps from 0.45 to 0.7, and Update fills the
                // remaining 0.3 from the scene load.
                yield return StartCoroutine(KConfig.LoadConfigForStartup(progressSlider));
                setProgressValue(0.45f);
                yield return StartCoroutine(preLoad.InitPlayer());
                setProgressValue(0.475f);
                yield return StartCoroutine(preLoad.InitGuildInfo());
                setProgressValue(0.5f);
                yield return StartCoroutine(preLoad.InitRaidInfo());
                setProgressValue(0.55f);
                yield return StartCoroutine(KGuildDiscoveryTools.ShareTools().GetDiscoveryInfoApi());
                setProgressValue(0.58f);
                yield return StartCoroutine(KQuestMap.LoadPlayerQuestData());
                KQuestMap.UpdateAllChapterStatus();
                setProgressValue(0.6f);
                yield return StartCoroutine(KQuestMap.LoadEventQuest(null));
                setProgressValue(0.65f);
                KPageFormation.battleType = KPageFormation.BattleType.quest;
                yield return StartCoroutine(preLoad.AssetInitHeroPrefab());
                setProgressValue(0.7f);
                yield return null;
            }
            // The background uses the quest in tutorialBattleQuestId and falls back to quest 1
            // when that id is unknown.
            int bgQuestId = KPlayer.Instance().tutorialBattleQuestId;
            if (!KQuestMap.quests.ContainsKey(bgQuestId))
            {
                bgQuestId = 1;
            }
            yield return StartCoroutine(KAssetLoader.loadAllBg(KQuestMap.quests[bgQuestId]));
        }

        // A null loadName sends the game to the Title scene.
        if (KGlobal.loadName == null)
        {
            async = Application.LoadLevelAsync("Title");
        }
        else
        {
            async = Application.LoadLevelAsync(KGlobal.loadName);
        }

        // While this wait lasts, Update reads async.progress to drive the bar.
        yield return async;
    }

    void Update()
    {
        if (!isTipSet)
        {
            SetTip();
        }
        cd -= Time.deltaTime;
        // Refresh example: for MainUI at startup with progress 0.5, the bar shows 0.7 + 0.3 × 0.5
        // = 0.85. Later MainUI entries show raw progress, and other non-battle scenes show 0.9 +
        // 0.1 × progress. Battle loads leave the bar where loadScene put it.
        if (cd <= 0 && async != null)
        {
            if (KGlobal.loadName == "MainUI")
            {
                if (KMainUI.isStartUp)
                {
                    setProgressValue(0.7f + (0.3f * async.progress));
                }
                else
                {
                    setProgressValue(async.progress);
                }
            }
            else if (KGlobal.loadName != "battle")
            {
                setProgressValue(0.9f + 0.1f * async.progress);
            }
            cd = 0.1f;
        }
    }

    //设置loading进度条的值
    void setProgressValue(float value)
    {
        progressSlider.value = value;
    }

    void loadLoadingMusic()
    {
        // With background music off, the source is stopped and no clip is assigned.
        if (!KLocalConfig.Instance().bgmOn)
        {
            loadingAudioSource.Stop();
        }
        else
        {
            loadingAudioSource.audio.clip = loadingMusic;
            loadingAudioSource.Play();
        }
    }
}
