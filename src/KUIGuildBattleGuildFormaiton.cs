/*
 * Fills one row with up to five hero portraits and the player's rank, level, name and summed
 * power, taken from formation and player JSON. It has a static layout (Init) and a live-battle
 * layout (InitInLive). Both entry points set the face layout fields and then call InitFaces.
 * InitFaces creates the five portrait objects only while slot 0 is empty, so the layout of
 * whichever entry runs first is the one kept. The init methods record each slot's dbid in faceDic,
 * and SetStatus and HpFuryAni later use those ids as keys into per-hero hp/fury JSON, so an init
 * method must run before either of them. IncreaseDepth and ResetDepth switch the row's draw depths
 * between two fixed sets.
 */
using UnityEngine;
using System.Collections;

// Guild Formation UI tells what the formationof a guild, include: 5 characters, LeaderBordcharacter needs more data to show
public class KUIGuildBattleGuildFormaiton : MonoBehaviour {
    
    // rank label
    public UILabel rankLabel;

    // player avatar
    public KUIPlayerIcon avatarSp;

    // player level
    public UILabel lvLabel;

    // player name
    public UILabel nameLabel;

    // player power
    public UILabel powerLabel;

    // seqId
    public int seqId;


    /// <summary>
    /// Parent under which InitFaces instantiates the five hero face prefabs.
    /// </summary>
    public GameObject faceContainer;


    /// <summary>
    /// Fixed five slots, filled lazily by InitFaces and reused by later Init or InitInLive calls,
    /// so their positions and scale are not updated after creation.
    /// </summary>
    KUIHeroFace[] faces = new KUIHeroFace[5] ;

    // Background
    public UISprite bgSp;


    // live mode ----------------------

    public UILabel winStreakLabel;

    /// <summary>
    /// Win count read by InitInLive. It must be set before that call, because the label is shown
    /// only when it exceeds 1 and its text is formatted from it at that moment.
    /// </summary>
    public int streak;

    #region showState
    /// <summary>
    /// Per-slot hero dbid. It stays 0 when the slot is empty or the hero info has no "dbid", and
    /// SetStatus and HpFuryAni skip zero entries.
    /// </summary>
    int[] faceDic;

    /* Reader/Arena */
    Vector3 faceStartPos;
    /// <summary>
    /// Horizontal spacing between slots: slot i is placed at faceStartPos.x + i*faceOffset, so with
    /// Init's 86 and 70 the fifth slot (i=4) lands at x=366.
    /// </summary>
    int faceOffset;
    /// <summary>
    /// Used for the x and y scale of each face; the z scale is set to 0.
    /// </summary>
    float scale;

    #endregion
    /// <summary>
    /// With null playerData, all player labels and faces are hidden. Otherwise each of the first
    /// five entries of formationData["heroInfo"] fills a face, entries beyond five are ignored, and
    /// slots with no entry are hidden.
    /// </summary>
    public void Init(LitJson.JsonData formationData, LitJson.JsonData playerData) {
        bool showPlayer = (playerData != null);

        rankLabel.gameObject.SetActive(showPlayer);
        avatarSp.gameObject.SetActive(showPlayer);
        lvLabel.gameObject.SetActive(showPlayer);
        nameLabel.gameObject.SetActive(showPlayer);
        powerLabel.gameObject.SetActive(showPlayer);

        //reset
        faceStartPos =  new Vector3(86, 10, 0);
        // These layout values take effect only if no earlier call has already created the faces.
        faceOffset = 70;
        scale = 0.4f;

        // 1. init all faces
        InitFaces();

        // Reset so that dbids from a previous formation cannot match entries in later hp data;
        // slots left at 0 are skipped by SetStatus and HpFuryAni.
        faceDic = new int[5];
        

        // 2. show formations
        if (!showPlayer) {
            for (int i = 0; i < 5; ++i) {
                faces[i].gameObject.SetActive (false);
            }
        }
        else {
            // Power is the sum of each shown hero's "p", so heroes past index 4 are not counted.
            int totalPower = 0;
            for (int i = 0; i < 5; ++i) {
                if (i < formationData["heroInfo"].Count) {
                    LitJson.JsonData heroInfo = formationData["heroInfo"][i];
                    
                    // init 
                    System.Collections.Hashtable data = new System.Collections.Hashtable ();
                    
                    // Level is optional; when "lv" is absent, the face receives no "level" key at
                    // all.
                    if (KPersist.ContainsKey(heroInfo, "lv")) {
                        data ["level"] = KPersist.AsInt(heroInfo["lv"]);
                    }
                    data ["templateId"] = KPersist.AsInt(heroInfo["id"]);
                    data ["rank"] = KPersist.AsInt(heroInfo["r"]);
                    data ["rankLv"] = KPersist.AsInt(heroInfo["rl"]);
                    data ["classLv"] = KPersist.AsInt(heroInfo["cl"]);
                    // Rarity comes from the local hero template looked up by "id", not from the
                    // hero JSON.
                    data ["rarity"] = KHeroTemplate.GetHeroTemplate(KPersist.AsInt(heroInfo["id"])).rarity;
                    data ["classLvPlus"] = KPersist.AsInt(heroInfo["clp"]);
                    
                    faces[i].gameObject.SetActive (true);
                    faces[i].SetShowData (data);
                    totalPower += KPersist.AsInt(heroInfo["p"]);
                    
                    // Only heroes that carry a "dbid" get a key for later hp/fury lookups; the
                    // others stay 0.
                    if(KPersist.ContainsKey(heroInfo, "dbid"))
                        faceDic[i] = KPersist.AsInt(heroInfo["dbid"]);
                }
                else {
                    faces[i].gameObject.SetActive(false);
                }
                
            }
            
            // other info
            rankLabel.text = formationData["seqId"].ToString();
            // The rank label shows the raw JSON text of seqId, while the public field holds its
            // int value.
            seqId = KPersist.AsInt(formationData["seqId"]);
            avatarSp.SetIcon (KPersist.AsInt(playerData["avatar"]));
            lvLabel.text = "Lv " + playerData["level"].ToString();
            nameLabel.text = playerData["name"].ToString();
            // For example, heroes with p = 1200, 800 and 500 give the localized power text, a
            // space, then 2500.
            powerLabel.text = KConfig.Txt("4_power") + " " + totalPower.ToString();
        }
    }

    // enter a guild battle
    public void InitInLive(LitJson.JsonData formationData, LitJson.JsonData playerData, bool showRank) {
        bool showPlayer = (playerData != null);

        // The background is fully transparent when the rank is shown and opaque otherwise. The
        // rank label appears only when there is player data and showRank is true.
        bgSp.alpha = (showRank? 0: 1);
        rankLabel.gameObject.SetActive(showPlayer && showRank);
        // Unlike Init, this method neither toggles nor sets the avatar icon, so the icon keeps
        // whatever state it already had.
        lvLabel.gameObject.SetActive(showPlayer);
        nameLabel.gameObject.SetActive(showPlayer);
        powerLabel.gameObject.SetActive(showPlayer);

        // The label is visible only for a streak of 2 or more, but its text is formatted on every
        // call.
        winStreakLabel.gameObject.SetActive(showPlayer && streak>1);
        winStreakLabel.text = string.Format(KConfig.Txt("ui_guildbt_98"), streak);

        //reset
        faceStartPos = Vector3.zero;
        // Live layout: faces start at the container origin, 60 apart, at scale 0.5. This applies
        // only if the faces do not exist yet.
        faceOffset = 60;
        scale = 0.5f;

        // 1. init all faces
        InitFaces();

        faceDic = new int[5];


        // 2. show formations
        if (!showPlayer) {
            for (int i = 0; i < 5; ++i) {
                faces[i].gameObject.SetActive (false);
            }
        }
        else {
            // Same hero loop as Init: power is summed, dbids are recorded, and the rank, level,
            // name and power labels are filled the same way.
            int totalPower = 0;
            for (int i = 0; i < 5; ++i) {
                if (i < formationData["heroInfo"].Count) {
                    LitJson.JsonData heroInfo = formationData["heroInfo"][i];
                    
                    // init 
                    System.Collections.Hashtable data = new System.Collections.Hashtable ();
                    
                    if (KPersist.ContainsKey(heroInfo, "lv")) {
                        data ["level"] = KPersist.AsInt(heroInfo["lv"]);
                    }
                    data ["templateId"] = KPersist.AsInt(heroInfo["id"]);
                    data ["rank"] = KPersist.AsInt(heroInfo["r"]);
                    data ["rankLv"] = KPersist.AsInt(heroInfo["rl"]);
                    data ["classLv"] = KPersist.AsInt(heroInfo["cl"]);
                    data ["rarity"] = KHeroTemplate.GetHeroTemplate(KPersist.AsInt(heroInfo["id"])).rarity;
                    data ["classLvPlus"] = KPersist.AsInt(heroInfo["clp"]);
                    
                    faces[i].gameObject.SetActive (true);
                    faces[i].SetShowData (data);
                    totalPower += KPersist.AsInt(heroInfo["p"]);
                    
                    if(KPersist.ContainsKey(heroInfo, "dbid"))
                        faceDic[i] = KPersist.AsInt(heroInfo["dbid"]);
                }
                else {
                    faces[i].gameObject.SetActive(false);
                }
                
            }
            
            // other info
            rankLabel.text = formationData["seqId"].ToString();
            seqId = KPersist.AsInt(formationData["seqId"]);
            lvLabel.text = "Lv " + playerData["level"].ToString();
            nameLabel.text = playerData["name"].ToString();
            powerLabel.text = KConfig.Txt("4_power") + " " + totalPower.ToString();
        }

    }


    /// <summary>
    /// When show is 0, every face has its status hidden. When show is 2, every face is marked with
    /// full hp and zero fury. Any other positive show reads per-hero hp and fury ratios from data,
    /// keyed by dbid.
    /// </summary>
    public void SetStatus(int show, LitJson.JsonData data = null, int isWin = 0) {
        InitFaces();

        for (int i = 0; i < 5; ++i) {

            // Each face is first reset with SetUnabelForUse(true); only the hp-0 or isWin-2 branch
            // below passes false.
            faces[i].SetUnabelForUse(true);

            // With a positive show other than 2, slots whose dbid is 0, or any slot when data is
            // null, get no SetStatus call and keep their previous bars.
            if (show > 0) {
                if (show == 2) {//Done
                    faces[i].SetStatus(true, 1, 0);
                }
                else if (data != null && faceDic[i] != 0) {
                    // Hero state in data is keyed by the dbid as a string, so faceDic[i]=1043
                    // reads data["1043"].
                    string idx = faceDic[i].ToString();

                    // Ratios of current to max: h=300 with mh=1200 gives hp 0.25, and f=50 with
                    // mf=100 gives fury 0.5.
                    float hp = KPersist.AsFloat(data[idx]["h"]) / KPersist.AsFloat(data[idx]["mh"]);
                    float furyProc = KPersist.AsFloat(data[idx]["f"]) / KPersist.AsFloat(data[idx]["mf"]);
                    // A hero with hp exactly 0, or any hero when isWin is 2, gets
                    // SetUnabelForUse(false); fury is cleared only in the hp-0 case.
                    if (hp == 0 || isWin == 2)
                    {
                        if (hp == 0)
                            furyProc = 0;
                        faces[i].SetUnabelForUse(false);
                    }
                    faces[i].SetStatus(true, hp, furyProc);

                }
            }
            else
                faces[i].SetStatus(false, 0, 0);
        }
    }

    /// <summary>
    /// Animates the hp and fury bars toward new ratios for each slot that has a dbid. Faces whose
    /// hp bar already reads 0 are skipped, so dead heroes stay at zero.
    /// </summary>
    public void HpFuryAni(LitJson.JsonData data)
    {
        InitFaces();

        for (int i = 0; i < 5; ++i)
        {

            if (faceDic[i] != 0)
            {
                string idx = faceDic[i].ToString();
                float hp = KPersist.AsFloat(data[idx]["h"]) / KPersist.AsFloat(data[idx]["mh"]);

                // animate only when hp != 0
                if (faces[i].hpBar.value != 0)
                {
                    // The last two arguments are the target hp ratio h/mh and fury ratio f/mf; for
                    // example, h=600 with mh=1200 animates toward 0.5.
                    faces[i].UpdateSlide(1, 0.5f, (KPersist.AsFloat(data[idx]["h"]) / KPersist.AsFloat(data[idx]["mh"])), (KPersist.AsFloat(data[idx]["f"]) / KPersist.AsFloat(data[idx]["mf"])));
                }
            }
        }
    }


    /// <summary>
    /// The faces are created only when slot 0 is empty, so layout fields changed afterward do not
    /// move or rescale existing faces.
    /// </summary>
    private void InitFaces() {
        if (faces[0] == null) {        
            
            
            for (int i = 0; i < 5; ++i) {

                faces[i] = NGUITools.AddChild(faceContainer, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();
                // x steps by faceOffset for each slot, while y and z come straight from
                // faceStartPos.
                faces[i].transform.localPosition = new Vector3(faceStartPos.x+i*faceOffset, faceStartPos.y, faceStartPos.z);
                faces[i].transform.localScale = new Vector3(scale, scale, 0);
                
            }
        }
    }

    public void SetBgColor(Color color) {
        bgSp.color = color;
    }

    public void SetLabelColor(Color color) {
        // Only the name and level labels are recolored; the rank and power labels keep their
        // colors.
        nameLabel.color = lvLabel.color = color;
    }

    /// <summary>
    /// Raises the row's drawing order: the background goes to 30, the last child's sprite to 31,
    /// the labels to 32, and the streak label to 33, above its first-child sprite at 32.
    /// </summary>
    public void IncreaseDepth() {
        bgSp.depth = 30;
        nameLabel.depth = 32;
        // This expects the last child transform to carry a UISprite; its depth sits between the
        // background and the labels.
        base.transform.GetChild (base.transform.childCount-1).GetComponent<UISprite>().depth = 31;
        powerLabel.depth = 32;
        lvLabel.depth = 32;
        winStreakLabel.depth = 33;
        winStreakLabel.transform.GetChild(0).GetComponent<UISprite>().depth = 32;
    }

    /// <summary>
    /// Restores the default depths, where the streak label shares 14 with the other labels instead
    /// of sitting above them.
    /// </summary>
    public void ResetDepth() {
        bgSp.depth = 12;
        nameLabel.depth = 14;
        base.transform.GetChild (base.transform.childCount-1).GetComponent<UISprite>().depth = 13;
        powerLabel.depth = 14;
        lvLabel.depth = 14;
        winStreakLabel.depth = 14;
        winStreakLabel.transform.GetChild(0).GetComponent<UISprite>().depth = 13;
    }
}
