using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class KAssetLoader : MonoBehaviour
{
    const int charaCacheLimit = 20;
    public const int bgCountLimit = 8;

    private static Dictionary<int, GameObject> charas = new Dictionary<int, GameObject>();
    private static Dictionary<int, float> charaUsedTime = new Dictionary<int, float>();
    private static List<int> charaInLoad = new List<int>();

    public static Dictionary<string, Texture> BGPrefab = new Dictionary<string, Texture>();
    public static Queue<KeyValuePair<int, Texture2D>> raidQueue = new Queue<KeyValuePair<int, Texture2D>>(5);

    public static UIAtlas raidPortraits = null;

    static KAssetLoader _instance;

    public static KAssetLoader Instance()
    {
        return _instance;
    }

    public void UpdateInstance()
    {
        _instance = this;
    }

    public static UnityEngine.Object LoadAsset(int id, KAssetType type)
    {
        UnityEngine.Object r = null;
        string path = getPath(id, type);

        if (type == KAssetType.Character && id < 1000 && charas.ContainsKey(id) && charas[id] != null) {
            if (charaUsedTime.ContainsKey(id)) {
                charaUsedTime[id] = Time.time;
            }

            return charas[id];
        }
        return r;
    }

    private static UnityEngine.Object LoadCachedAsset(int id, KAssetType type)
    {
        UnityEngine.Object r = null;
        if (type == KAssetType.Character && id < 1000 && charas.ContainsKey(id) && charas[id] != null) {
            return charas[id];
        }
        return r;
    }

    public static void AddCache(int id, KAssetType type, string path, UnityEngine.Object obj)
    {
        if (type == KAssetType.Character && id < 1000 && obj != null && !charas.ContainsKey(id)) {
            TrimMem();

            GameObject tmp = (GameObject)obj;
            charas.Add(id, tmp);

            tmp.gameObject.layer = LayerMask.NameToLayer("Character");
            if (tmp.gameObject.GetComponent<BoxCollider>() == null) {
                BoxCollider col = tmp.gameObject.AddComponent<BoxCollider>();
                col.center = new Vector3(0, 1, 0);
                col.size = new Vector3(1, 2, 1);
            }

            if (charaUsedTime.ContainsKey(id)) {
                charaUsedTime[id] = Time.time;
            } else {
                charaUsedTime.Add(id, Time.time);
            }
        }
    }

    /// <summary>
    /// delete the oldest chara prefabs
    /// </summary>
    public static void TrimMem()
    {
        if (charas.Count > charaCacheLimit) {
            int trimCount = charas.Count - charaCacheLimit;
            int[] deleteIds = new int[trimCount];

            List<KeyValuePair<int, float>> l = new List<KeyValuePair<int, float>>(charaUsedTime);
            l.Sort((KeyValuePair<int, float> o1, KeyValuePair<int, float> o2) => {
                return o1.Value.CompareTo(o2.Value);
            });

            int t = 0;
            foreach (KeyValuePair<int, float> pair in l) {
                if (t >= trimCount)
                    break;

                deleteIds[t] = pair.Key;
                t++;
            }

            List<int> lIds = KPlayer.GetInstance().MyHeroTemplateIdsInFormation();
            foreach (int id in deleteIds) {
                //do not clean current team's cache
                if (lIds.Contains(id))
                    continue;

                if (charas.ContainsKey(id)) {
                    charas[id] = null;
                    charas.Remove(id);
                }
                charaUsedTime.Remove(id);
            }
        }
    }

    public static string GetName(int id, KAssetType type)
    {
        string path = string.Empty;

        switch (type) {
            case KAssetType.Character:
                path = "c" + id;
                break;
            case KAssetType.SkillRelease:
                path = "releaseE_" + id;
                break;
            case KAssetType.SkillMissile:
                path = "missileE_" + id;
                break;
            case KAssetType.SkillHit:
                path = "hitE_" + id;
                break;
            case KAssetType.SkillBuff:
                path = "buff_" + id;
                break;
            case KAssetType.UITalk:
                path = "UITalk_c" + id;
                break;
            case KAssetType.Items:
                path = "Icon_items";
                break;
            case KAssetType.Equipment:
                path = "Icon_equips";
                break;
            case KAssetType.RaidIcon:
                path = "Icon_Raid";
                break;
            case KAssetType.RaidTextureBundle:
                path = "Boss" + id;
                break;
            case KAssetType.RaidPortrait:
                path = "Raid_Portraits";
                break;
        }
        return path;
    }

    public static string getPath(int id, KAssetType type)
    {
        string path = "AssetBundles/";

        #region Platform
#if UNITY_ANDROID
        path = "android/" + path;
#elif UNITY_IPHONE
		path = "ios/" + path;
#elif UNITY_EDITOR
		path = "editor/" + path;
#endif
        #endregion

        string suffix = ".unity3d";

        switch (type) {
            case KAssetType.Character:
                path += "Prefabs/Characters/";
                if (id > 1000) {
                    path += "Enemies/c";
                    suffix = ".bytes";
                } else {
                    path += "Heroes/c";
                    suffix = ".bytes";
                }
                break;
            case KAssetType.SkillRelease:
                path += "Prefabs/Skills/";
                path += "releaseE_";
                break;
            case KAssetType.SkillMissile:
                path += "Prefabs/Skills/";
                path += "missileE_";
                break;
            case KAssetType.SkillHit:
                path += "Prefabs/Skills/";
                path += "hitE_";
                break;
            case KAssetType.SkillBuff:
                path += "Prefabs/Skills/";
                path += "buff_";
                break;
            case KAssetType.UITalk:
                path += "UI/OutGame/UI_Characters/UITalk/UITalk_c";
                break;
            case KAssetType.RaidBoss:
                path = "Boss/Boss";
                suffix = string.Empty;
                break;
            case KAssetType.SkillIcon:
                path = "Icon_skill/sIcon_";
                suffix = string.Empty;
                break;
            case KAssetType.Items:
            case KAssetType.Equipment:
            case KAssetType.RaidTextureBundle:
            case KAssetType.RaidPortrait:
            case KAssetType.RaidIcon:
                path += "Prefabs/Atlas/" + GetName(id, type);
                suffix = ".bytes";
                break;
        }

        if (type != KAssetType.Equipment && type != KAssetType.Items
            && type != KAssetType.RaidTextureBundle && type != KAssetType.RaidPortrait && type != KAssetType.RaidIcon) {
            path += id;
        }
        path += suffix;

        return path;
    }

    public static string GetPathInResources(int id, KAssetType type)
    {
        string path = null;

        switch (type) {
            case KAssetType.UITalk:
                path += "UI/UI_Characters/UITalk/UITalk_c";
                break;
        }

        if (path != null) path += id;

        return path;
    }

    public static UnityEngine.Object LoadAssetSkill(int skill_id, int skill_process, KAssetType type)
    {
        return null;
    }

    public static UnityEngine.Object LoadAssetByName(string _name, KAssetType type)
    {
        return null;
    }

    public static string getPathByName(string name, KAssetType type)
    {
        string path = "Assets/Prefabs/";

        switch (type) {
            case KAssetType.DeadAnimation:
                path += "DeadAnimation/Dead_";
                break;
        }

        path += name + ".prefab";

        return path;
    }

    public static void LoadCharacter(int id, EventDelegate ed, float wait = 0.05f)
    {
        _instance.StartCoroutine(_instance.LoadCharacterAsync(id, ed, wait));
    }

    public IEnumerator LoadCharacterAsync(int id, EventDelegate ed, float wait = 0.05f)
    {
        if (wait > 0) yield return new WaitForSeconds(wait);
        else if (wait == 0) yield return null;

        int modelId = id;
        if (KConfig.enemyTemplates.ContainsKey(id))
            modelId = KConfig.enemyTemplates[id].modelId;

        GameObject prefab = LoadAsset(id, KAssetType.Character) as GameObject;
        if (prefab == null) {
            float waitedForLock = 0;
            float checkInterval = 0.5f;
            while (charaInLoad.Contains(id)) {
                yield return new WaitForSeconds(checkInterval);
                waitedForLock += checkInterval;
                if (waitedForLock > 30f) // too long, maybe stuck in loading, abort
                    yield break;
            }
            charaInLoad.Add(id);

            string path = getPath(modelId, KAssetType.Character);
            KDebug.Log(path);
            byte[] data = KPersist.ReadFile(KResManager.GetFilePath(path));

            if (data != null) {
                data = KPersist.Decrypt(data, 0, data.Length);
                AssetBundleCreateRequest acr = AssetBundle.CreateFromMemory(data);
                yield return acr;

                data = null;
                if (acr != null) {
                    try {
                        if ((KConfig.heroTemplates.ContainsKey(id) && KConfig.heroTemplates[id].loadAllFromAB) ||
                            (KConfig.enemyTemplates.ContainsKey(id) && KConfig.enemyTemplates[id].loadAllFromAB)) {
                            string objName = GetName(modelId, KAssetType.Character);
                            foreach (UnityEngine.Object obj in acr.assetBundle.LoadAll()) {
                                if (obj.name == objName &&
                                     obj.GetType() == typeof(GameObject)) {
                                    prefab = (GameObject)obj;
                                }
                            }
                        } else {
                            prefab = acr.assetBundle.Load(GetName(modelId, KAssetType.Character), typeof(GameObject)) as GameObject;
                        }
                    } catch (Exception e) {
                        KDebug.Log(e.ToString());
                    }
                    acr.assetBundle.Unload(false);
                }

                if (prefab != null) {
                    AddCache(id, KAssetType.Character, path, prefab);
                }
            }

            charaInLoad.Remove(id);
        }

        if (ed != null && ed.target != null) {
            ed.parameters[0] = new EventDelegate.Parameter(prefab);
            ed.Execute();
        }
    }

    public static bool HasCharaInLoad()
    {
        return charaInLoad.Count > 0;
    }

    public static bool containsObj(int id)
    {
        return charas.ContainsKey(id);
    }

    public static AudioClip loadSound(int id, KSoundType type)
    {
        string path = string.Empty;

        switch (type) {
            case KSoundType.release:
                path = "Sound/soundEffect_" + id;
                break;
            case KSoundType.hit:
                path = "Sound/soundEffect_" + id;
                break;
        }

        AudioClip mSound = Resources.Load(path, typeof(AudioClip)) as AudioClip;
        return mSound;
    }

    public static void ClearCache()
    {
        charas.Clear();
        charaUsedTime.Clear();
        charaInLoad.Clear();

        BGPrefab.Clear();
        raidQueue.Clear();
        raidPortraits = null;
    }

    public static string getBGPath(string name)
    {
        string path = "AssetBundles/";

        #region Platform
#if UNITY_ANDROID
        path = "android/" + path;
#elif UNITY_IPHONE
		path = "ios/" + path;
#elif UNITY_EDITOR
		path = "editor/" + path;
#endif

        #endregion

        path += "Texture/BG/";

        path += name.ToString(); ;
        string suffix = ".bytes";

        path += suffix;

        return path;
    }

    public IEnumerator loadBGAsync(string name)
    {
        Texture prefabBg = null;

        if (!BGPrefab.ContainsKey(name)) {
            prefabBg = Resources.Load("Bg/" + name, typeof(Texture2D)) as Texture;
            if (prefabBg == null) {
                string path = getBGPath(name);
                KDebug.Log(path);
                byte[] data = KPersist.ReadFile(KResManager.GetFilePath(path));

                if (data != null) {
                    data = KPersist.Decrypt(data, 0, data.Length);
                    AssetBundleCreateRequest acr = AssetBundle.CreateFromMemory(data);
                    yield return acr;

                    if (acr != null) {
                        prefabBg = acr.assetBundle.Load(name, typeof(Texture2D)) as Texture;
                        acr.assetBundle.Unload(false);
                    } else {
                        KDebug.Log("null texture" + name);
                    }
                }
            }

            if (prefabBg != null) {
                BGPrefab.Add(name, prefabBg);
            }
        }

    }

    public static IEnumerator loadAllBg(KQuest quest)
    {
        if (quest != null) {
            int baseQId = quest.GetBaseQuestId();
            KQuest baseQuest;
            if (baseQId != quest.id && KQuestMap.quests.ContainsKey(baseQId)) {
                baseQuest = KQuestMap.quests[baseQId];
            } else {
                baseQuest = quest;
            }

            if (baseQuest.bg1 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(baseQuest.bg1));
            if (baseQuest.bg2 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(baseQuest.bg2));
            if (baseQuest.bg3 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(baseQuest.bg3));
            if (baseQuest.bg4 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(baseQuest.bg4));
        }
    }

    public static IEnumerator loadAllRaidBg(KRaidBoss rb)
    {
        if (rb != null) {
            if (rb.bg1 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(rb.bg1));
            if (rb.bg2 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(rb.bg2));
            if (rb.bg3 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(rb.bg3));
            if (rb.bg4 != string.Empty)
                yield return _instance.StartCoroutine(_instance.loadBGAsync(rb.bg4));
        }
    }

    public static void triBgMemory()
    {
        List<string> deleteBg = new List<string>();
        if (BGPrefab.Count > bgCountLimit) {
            int deleteCount = BGPrefab.Count - bgCountLimit;
            int t = 0;
            foreach (string bgName in BGPrefab.Keys) {
                if (t >= deleteCount) {
                    break;
                }
                deleteBg.Add(bgName);
                t++;
            }
        }
        foreach (string key in deleteBg) {
            if (BGPrefab.ContainsKey(key)) {
                BGPrefab.Remove(key);
                KDebug.Log("delete bg " + key);
            }
        }
    }

    public static void InitFromBundle(ref UIAtlas objRef, KAssetType assetType)
    {
        AssetBundle target;

        objRef = null;

        if (assetType == KAssetType.RaidPortrait && raidPortraits != null) {
            objRef = raidPortraits;
            return;
        }

        target = GetBundle(assetType, 0);

        if (target != null) {
            objRef = target.Load(GetName(0, assetType), typeof(UIAtlas)) as UIAtlas;
            if (assetType == KAssetType.RaidPortrait) {
                raidPortraits = objRef;
            }
            target.Unload(false);
        }
    }

    public static Texture2D InitFromBundle(KAssetType assetType, int id)
    {
        foreach (var pair in raidQueue) {
            if (pair.Key == id) {
                KDebug.Log("load raid tex from cache");
                return pair.Value;
            }
        }

        AssetBundle target;

        target = GetBundle(assetType, id);

        if (target != null) {
            Texture2D txt = target.Load(GetName(id, assetType), typeof(Texture)) as Texture2D;

            target.Unload(false);

            KeyValuePair<int, Texture2D> kvp = new KeyValuePair<int, UnityEngine.Texture2D>(id, txt);
            raidQueue.Enqueue(kvp);
            if (raidQueue.Count > 5) {
                KDebug.Log("raid cache count >5 . dequeue");
                raidQueue.Dequeue();
            }

            return txt;
        }

        return null;
    }

    static AssetBundle GetBundle(KAssetType assetType, int id) // id for boss picture
    {
        string assetUrl = getPath(id, assetType);
        byte[] data = KPersist.ReadFile(KResManager.GetFilePath(assetUrl));
        if (data == null) { KDebug.Log(assetType + " Not Downloaded"); return null; }
        return AssetBundle.CreateFromMemoryImmediate(KPersist.Decrypt(data, 0, data.Length)); ;
    }
}
