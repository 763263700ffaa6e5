/*
 * Holds the client-side state of the maze exploration mode and wraps its server requests. Static
 * entry points forward to one lazily created component, so coroutines and SendMessage callbacks
 * have a live MonoBehaviour to run on. Each request coroutine posts to a mazeExploreHandler
 * endpoint. On code 200 it copies node infos, stamina, reset quota, hero usage, consumed HP,
 * current HP and fury into the shared static fields, then notifies the caller. Those fields are
 * shared by every call and are emptied by CleanWithLogout or by a successful reset. The challenge
 * flow reads challengeNodeId rather than the id passed to ChallengeNodeWithId, so that field must
 * be set first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using LitJson;

public class KDiscoveryTools : MonoBehaviour
{
	/// <summary>
	/// The single instance, attached on the first ShareTools call and reused afterwards.
	/// </summary>
	static KDiscoveryTools _mTools = null;
	/// <summary>
	/// The stamina value from the most recent response that carried exploreStamina.
	/// </summary>
	public  static int    discoveryStamina = 0;
    /// <summary>
    /// The last full response from the index or reset request. While it is non-null and a reset
    /// quota exists, GetDiscoveryInfo answers from this cache without a request.
    /// </summary>
    public  static JsonData myCurDiscoveryInfos = null;
    /// <summary>
    /// Heroes currently tied up in nodes. Only key presence matters, since every value written is
    /// 1.
    /// </summary>
    public  static Dictionary<int,int> usingHeroIds = new Dictionary<int, int>(); 
    /// <summary>
    /// Consumed HP per hero. A negative value marks the hero as dead for CheckHeroIdDead, and -1 is
    /// stored whenever the server value is not an integer.
    /// </summary>
    public  static Dictionary<int, KEInt> myHeroConsumeHp = new Dictionary<int, KEInt>();    
    /// <summary>
    /// Current HP per hero. When present, it takes precedence over the hero's own hp in
    /// DiscorveryType3Finish.
    /// </summary>
    public  static Dictionary<int, KEInt> myHeroCurrentHp = new Dictionary<int, KEInt>();  
    public  static Dictionary<int, KEInt> myHeroFury = new Dictionary<int, KEInt>();  
    /// <summary>
    /// Stays null until a response carries remainDailyResetCount. While it is null, every
    /// GetDiscoveryInfo call goes to the server.
    /// </summary>
    public  static KQuota discoveryCanResetQuota;
    /// <summary>
    /// Nodes whose box was opened in this session, mapped to the returned bonusList or to null. The
    /// key alone counts as opened.
    /// </summary>
    public  static Dictionary<string,JsonData> openedBoxes=new Dictionary<string, JsonData>();
    /// <summary>
    /// The node id that GetChallengeData and GetChallengeDataCallback work on.
    /// </summary>
    public  static string challengeNodeId = null;
    /// <summary>
    /// Counts OpenPageDiscoveryCallback calls, so the first call fetches data and the second opens
    /// the page.
    /// </summary>
    static int mTempCount = 0;

	/// <summary>
	/// Unity's overloaded null comparison makes a destroyed component compare equal to null, so a
	/// fresh one is added in that case as well.
	/// </summary>
	public static KDiscoveryTools ShareTools()
	{
		if (null == _mTools ) {
			_mTools = KClient.ToolsClient().AddComponent <KDiscoveryTools>();
		}

		return _mTools;
	}

	/// <summary>
	/// Drops every cached value, so the next GetDiscoveryInfo must ask the server, because the
	/// quota and infos are both null.
	/// </summary>
	public static void CleanWithLogout()
	{
	    KDiscoveryNode.CleanNodesInfo();
        myCurDiscoveryInfos = null;
	    discoveryStamina = 0;
        discoveryCanResetQuota = null;
        if(usingHeroIds!=null)
            usingHeroIds.Clear();
        if(myHeroConsumeHp!=null)
            myHeroConsumeHp.Clear();
        if(myHeroCurrentHp!=null)
            myHeroCurrentHp.Clear();
        if(myHeroFury!=null)
            myHeroFury.Clear();
        if(openedBoxes!=null)
            openedBoxes.Clear();
	}

	/// <summary>
	/// When obj is given, func is invoked on it through SendMessage with the response or cached
	/// data. No call is made if that data is null.
	/// </summary>
	public static void GetDiscoveryInfo(GameObject obj=null,string func=null)
	{
		ShareTools().DoGetDiscoveryInfo(obj, func);
	}

	public static void StartOneNode(string nId, Hashtable p,GameObject obj=null, string func=null)
	{
        ShareTools().DoStartOneNode(nId,p, obj, func);
	}

    public static void FinishOneNode(string nId, Hashtable p, GameObject obj = null, string func = null)
    {
        ShareTools().DoFinishOneNode(nId, p, obj, func);
    }
    public static void OpenBox(string nId,GameObject obj=null,string func=null)
    {
    	ShareTools().DoOpenBox(nId, obj, func);
    }

    public static void ResetDiscovery(GameObject obj=null, string func=null)
    {
        ShareTools().DoResetDiscovery(obj, func);
    }

	/// <summary>
	/// Node infos are always stored under index 0, which is the same index every lookup in this
	/// class uses. Non-object input is ignored.
	/// </summary>
	public static void UpdateMyDiscoveryNodeInfo(JsonData jsonData)
	{
		if (null!=jsonData && jsonData.IsObject)
		{
		    KDiscoveryNode.UpdateNodeInfos(0, jsonData);
        }
	}

	public static void CleanDiscoveryNodeInfo()
	{
		KDiscoveryNode.CleanNodesInfo();
	}

    /// <summary>
    /// Replaces the whole set rather than merging. A non-array payload leaves the set empty.
    /// </summary>
    public static void UpdateUsingHerosInfo(JsonData jsonData)
    {
        CleanUsingHerosInfo();
        if (jsonData.IsArray)
        {
            for (int i=0; i < jsonData.Count;i++)
            {
                int heroId= KPersist.AsInt(jsonData[i]);
                usingHeroIds[heroId] = 1;
            }
        }
    }

    public static void CleanUsingHerosInfo()
    {
        usingHeroIds.Clear();
    }

    public static bool CheckHeroIsUsing(int heroId)
    {
        return usingHeroIds.ContainsKey(heroId);
    }

    /// <summary>
    /// A hero counts as dead only when its consumed HP is below zero, as with the -1 marker. Heroes
    /// with no entry, or with 0 or more, are alive.
    /// </summary>
    public static bool CheckHeroIdDead(int heroId)
    {
        if(myHeroConsumeHp.ContainsKey(heroId))
        {
            int curCHP= myHeroConsumeHp[heroId].Value;
            if(curCHP<0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns 2 for busy, 1 for dead and 0 for free. The busy check comes first, so a hero that is
    /// both busy and dead yields 2.
    /// </summary>
    public static int CheckHeroCanBattle(int heroId)
    {
        if(CheckHeroIsUsing(heroId))
            return 2;
        if(CheckHeroIdDead(heroId))
            return 1;
        return 0;
    }
    public static void ChallengeNodeWithId(string nId)
    {
        ShareTools().DoChallengeNodeWithId(nId);
    }

    /// <summary>
    /// A box counts as opened when it is recorded locally or when the server reports node status 3.
    /// An unknown node counts as not opened.
    /// </summary>
    public static bool CheckHasOpenBox(string nId)
    {
        if(openedBoxes.ContainsKey(nId))
        {
            return true;
        }
        KDiscoveryNode node= KDiscoveryNode.GetNodeWithId(nId,0);
        if(null==node)
            return false;
        if(node.nodeStatus== 3)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Merges into the existing map without clearing it. Keys go through int.Parse and throw on
    /// non-numeric text. A value that does not parse is stored as -1, which marks that hero dead.
    /// </summary>
    public static void UpdateMyHeroConsumeHps(JsonData jsonData)
    {
        if(jsonData.IsObject)
        {
            foreach (DictionaryEntry o in (System.Collections.Specialized.IOrderedDictionary)jsonData)
            {
                int heroId = int.Parse(o.Key.ToString());
                int curCHP = 0;
                if(!int.TryParse(o.Value.ToString(), out curCHP))
                {
                    myHeroConsumeHp[heroId] = new KEInt(-1);
                }
                else
                {
                    myHeroConsumeHp[heroId] = new KEInt(curCHP);
                }
            }
        }
    }

    public static void CleanMyHeroConsumeHps()
    {
        myHeroConsumeHp.Clear();
    }

    /// <summary>
    /// Merges like the consumed-HP update, but a value that does not parse becomes 0 instead of -1.
    /// </summary>
    public static void UpdateMyHeroCurrentHps(JsonData jsonData)
    {
        if (jsonData.IsObject)
        {
            foreach (DictionaryEntry o in (System.Collections.Specialized.IOrderedDictionary)jsonData)
            {
                int heroId = int.Parse(o.Key.ToString());
                int curCHP = 0;
                if (!int.TryParse(o.Value.ToString(), out curCHP))
                {
                    myHeroCurrentHp[heroId] = new KEInt(0);
                }
                else
                {
                    myHeroCurrentHp[heroId] = new KEInt(curCHP);
                }
            }
        }
    }

    public static void CleanMyHeroCurrentHps()
    {
        myHeroCurrentHp.Clear();
    }

    /// <summary>
    /// Both key and value go through int.Parse, so any non-integer entry throws and stops the loop
    /// part way.
    /// </summary>
    public static void UpdateMyHeroFury(JsonData jsonData)
    {
        if (jsonData.IsObject)
        {
            foreach (DictionaryEntry o in (System.Collections.Specialized.IOrderedDictionary)jsonData)
            {
                int heroId = int.Parse(o.Key.ToString());
                int heroFury = int.Parse(o.Value.ToString());
                myHeroFury[heroId] = new KEInt(heroFury);
            }
        }
    }

    public static void CleanMyHeroFury()
    {
        myHeroFury.Clear();
    }

    /// <summary>
    /// Resets the counter before the first callback call, so that call starts a fetch instead of
    /// opening the page.
    /// </summary>
    public static void OpenPageDiscovery()
    {
        mTempCount = 0;
        ShareTools().OpenPageDiscoveryCallback(null);
    }

    /// <summary>
    /// Builds the finish request for a task node. When the node has rival data and its task hero is
    /// owned, it adds the HP that hero loses, derived from the task results, together with the HP
    /// it is left with.
    /// </summary>
    public static void DiscorveryType3Finish(string nodeId, bool useSoul, GameObject obj = null, string func = null)
    {
        Hashtable p = new Hashtable();
        p["stageId"] = nodeId;
        p["useSoul"] = useSoul?1:0;
        KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(nodeId, 0);
        if(null!=node && null!=node.rivalData)
        {
            int usedCId = node.taskUsingHeroId;
            if (KPlayer.Instance().heroes.ContainsKey(usedCId))
            {
              // Each task status of 0 counts as a loss, and any other value counts as a win.
              int winLen=0,loseLen=0;  
              if(null!=node.taskStatus)
              {
                  for(int i =0;i<node.taskStatus.Count;i++)
                  {
                    int status= node.taskStatus[i].Value;
                    if(status==0)
                    {
                        loseLen+=1;
                    }
                    else
                    {
                        winLen+=1;
                    } 
                  }
              }
              KCharacter c = KPlayer.Instance().heroes[usedCId];
              // Each win adds 2 percent and each loss adds 10 percent. For example, statuses
              // [1,0,0] give (2+20)/100 = 0.22. With a current HP of 500 and a consumed HP of 100,
              // the cost is (int)(600*0.22) = 132 and the hero is left with 368.
              float rate = (winLen *2 + loseLen * 10) / 100.0f;
              int mCurrentHP = c.hp.Value;
              if(myHeroCurrentHp.ContainsKey(usedCId))
              {
                mCurrentHP = myHeroCurrentHp[usedCId].Value;
              }
              int mMaxChP = 0;
              if(myHeroConsumeHp.ContainsKey(usedCId))
              {
              	mMaxChP = myHeroConsumeHp[usedCId].Value;
              }
              // The cast truncates toward zero, and the base is current plus already consumed HP,
              // so repeated tasks cost more as consumption grows.
              int consumeHp=(int)((mCurrentHP+mMaxChP)*rate);
              // The condition reduces to consumeHp >= mCurrentHP. When the cost would reach the
              // current HP, the value sent is mCurrentHP-1.
              if(consumeHp+mMaxChP>=mCurrentHP+mMaxChP)
              {
                consumeHp = mCurrentHP-1;
              }
              Hashtable consumeMyHp = new Hashtable();
              consumeMyHp[usedCId.ToString()] = consumeHp;

              Hashtable currentMyHp = new Hashtable();
              currentMyHp[usedCId.ToString()] = mCurrentHP - consumeHp;
              p["consumeMyHp"] = consumeMyHp;
              p["currentMyHp"] = currentMyHp;
            }
        }
    	FinishOneNode(nodeId,p,obj,func);
    }

    /// <summary>
    /// Counts nodes with status 2 whose box has not yet been opened locally. The result feeds the
    /// header badge.
    /// </summary>
    public static int GetCanOpenBoxCount()
    {
    	int num = 0;
		foreach(KeyValuePair<string,KDiscoveryNode> p in KDiscoveryNode.myCurrentNodes)
		{
		    string nId = p.Key;
		    KDiscoveryNode node = p.Value;
		    if(node.nodeStatus==2
            &&!openedBoxes.ContainsKey(nId))
			{
				num=num+1;
            }
		}
        return num;
    }
    
    #region private func
    void DoGetDiscoveryInfo(GameObject obj, string func)
	{
        // When the cache is usable, the callback runs synchronously within this call. Otherwise it
        // runs later, from the coroutine, and only on success.
        if (CheckNeedGetDiscoveryInfo())
        {
            StartCoroutine(GetDiscoveryInfoApi(obj, func));
        }
        else
        {
            DoCallBack(myCurDiscoveryInfos, obj, func);
        }
	}

    bool CheckNeedGetDiscoveryInfo()
    {
        // Called for its side effect before the cache decision is made.
        KPurchaseTools.CheckMonthCardIsExpire();
        if(null==discoveryCanResetQuota)
            return true;
        if (null != myCurDiscoveryInfos)
            return false;     
        return true;
    }

	/// <summary>
	/// On a non-200 code nothing is updated and no callback is sent, so a caller waiting on func
	/// never hears back.
	/// </summary>
	IEnumerator GetDiscoveryInfoApi(GameObject obj=null, string func=null)
	{
		Hashtable p = new Hashtable();


		KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mazeExploreHandler.index", p);

		
		KResponse<JsonData> rs = api.LastResponse();


		if (200 == rs.code)
		{
		    myCurDiscoveryInfos = rs.data;
            // Cleared before the node infos are applied, so after a fresh index CheckHasOpenBox
            // depends on node status 3 alone.
            openedBoxes.Clear();
			if (KPersist.ContainsKey(rs.data, "nodeInfos"))
			{
                UpdateMyDiscoveryNodeInfo(rs.data["nodeInfos"]);
			}

            if (KPersist.ContainsKey(rs.data, "exploreStamina"))
            {
                discoveryStamina = KPersist.AsInt(rs.data["exploreStamina"]);
            }

			if (KPersist.ContainsKey(rs.data, "remainDailyResetCount"))
			{
                // A new quota object is built here on every index response, which replaces any
                // earlier one.
                discoveryCanResetQuota = new KQuota(KVipBenefits.Benefit.MazeResetTimes);
                discoveryCanResetQuota.SetQuota(KPersist.AsInt(rs.data["remainDailyResetCount"]), rs.serverTime);
			}

            if (KPersist.ContainsKey(rs.data, "usingHero"))
            {
                UpdateUsingHerosInfo(rs.data["usingHero"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroConsumeHp"))
            {
                UpdateMyHeroConsumeHps(rs.data["myHeroConsumeHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroCurrentHp"))
            {
                UpdateMyHeroCurrentHps(rs.data["myHeroCurrentHp"]);
            }

            if(KPersist.ContainsKey(rs.data,"fury"))
            {
                UpdateMyHeroFury(rs.data["fury"]);
            }
					
			DoCallBack(rs.data,obj, func);

		}
	}

    void DoStartOneNode(string nId, Hashtable p, GameObject obj = null, string func = null)
	{
        StartCoroutine(StartOneNodeApi(nId, p, obj, func));
	}

	IEnumerator StartOneNodeApi(string nId, Hashtable p, GameObject obj=null, string func=null)
	{
		KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mazeExploreHandler.startExplore", p);
		
		KResponse<JsonData> rs = api.LastResponse();

		if (200 == rs.code)
		{
		    if (KPersist.ContainsKey(rs.data, "nodeInfos"))
		    {
		        UpdateMyDiscoveryNodeInfo(rs.data["nodeInfos"]);
		    }

		    if (KPersist.ContainsKey(rs.data, "exploreStamina"))
		    {
		        discoveryStamina= KPersist.AsInt(rs.data["exploreStamina"]);
		    }

            if (KPersist.ContainsKey(rs.data, "usingHero"))
            {
                UpdateUsingHerosInfo(rs.data["usingHero"]);
            }

		    if (KPersist.ContainsKey(rs.data, "myHeroConsumeHp"))
            {
                UpdateMyHeroConsumeHps(rs.data["myHeroConsumeHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroCurrentHp"))
            {
                UpdateMyHeroCurrentHps(rs.data["myHeroCurrentHp"]);
            }

            if(KPersist.ContainsKey(rs.data,"fury"))
            {
                UpdateMyHeroFury(rs.data["fury"]);
            }

            // The hero from the request is added after UpdateUsingHerosInfo has replaced the set,
            // so this mark is not wiped by the server list. It only applies to node types 2 and 3.
            if (p.ContainsKey("heroId"))
            {
                KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 0);
                if (null != dNode)
                {
                    if (dNode.nodeType == 2 || dNode.nodeType ==3)
                    {
                        usingHeroIds[int.Parse(p["heroId"].ToString())] = 1;
                    }
                }
            }

		    DoCallBack(rs.data,obj, func);

            // The callback runs before the header refresh, so a receiver that reads the box count
            // still sees the header's old value.
            UpdateUIHeaderDiscoveryBoxCount();
		}
	}

    void DoFinishOneNode(string nId, Hashtable p, GameObject obj = null, string func = null)
    {
        StartCoroutine(FinishOneNodeApi(nId, p, obj, func));
    }

    IEnumerator FinishOneNodeApi(string nId, Hashtable p, GameObject obj = null, string func = null)
    {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mazeExploreHandler.finishExplore", p);

        KResponse<JsonData> rs = api.LastResponse();

        if (200 == rs.code)
        {
            if (KPersist.ContainsKey(rs.data, "nodeInfos"))
            {
                UpdateMyDiscoveryNodeInfo(rs.data["nodeInfos"]);
            }

            if (KPersist.ContainsKey(rs.data, "exploreStamina"))
            {
                discoveryStamina = KPersist.AsInt(rs.data["exploreStamina"]);
            }

            if (KPersist.ContainsKey(rs.data, "usingHero"))
            {
                UpdateUsingHerosInfo(rs.data["usingHero"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroConsumeHp"))
            {
                UpdateMyHeroConsumeHps(rs.data["myHeroConsumeHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroCurrentHp"))
            {
                UpdateMyHeroCurrentHps(rs.data["myHeroCurrentHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "fury"))
            {
                UpdateMyHeroFury(rs.data["fury"]);
            }

            if (KPersist.ContainsKey(rs.data, "soul"))
            {
                KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
            }

            // Finishing a type 3 node frees its task hero. This runs after the server's usingHero
            // list has been applied.
            KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 0);
            if (null != dNode && dNode.nodeType == 3)
            {               
                usingHeroIds.Remove(dNode.taskUsingHeroId);
            }
            // Consumed HP from the request is added on top of the value just received from the
            // server. For example, 100 stored plus 132 sent gives 232. A value that does not parse
            // writes -1 instead.
            if (p.ContainsKey("consumeMyHp"))
            {
                Hashtable cHp = (Hashtable)p["consumeMyHp"];
                foreach(string key in cHp.Keys)
                {
                    int heroId = int.Parse(key);
                    int curCHP = 0;
                    if(!int.TryParse(cHp[key].ToString(), out curCHP))
                    {
                        myHeroConsumeHp[heroId] = new KEInt(-1);
                    }
                    else
                    {
                        int oldCHP=0;
                        if(myHeroConsumeHp.ContainsKey(heroId))
                        {
                            oldCHP= myHeroConsumeHp[heroId].Value;
                        }
                        myHeroConsumeHp[heroId] = new KEInt(oldCHP+curCHP);
                    }
                }           
            }
            // Current HP from the request overwrites the stored value. It is parsed with
            // int.Parse, so a non-integer value throws.
            if (p.ContainsKey("currentMyHp"))
            {
                Hashtable cHp = (Hashtable)p["currentMyHp"];
                foreach (string key in cHp.Keys)
                {
                    int heroId = int.Parse(key);
                    int curHP = int.Parse(cHp[key].ToString());
                    myHeroCurrentHp[heroId] = new KEInt(curHP);
                }
            }
            if (p.ContainsKey("fury"))
            {
                Hashtable hf = (Hashtable)p["fury"];
                foreach (string key in hf.Keys)
                {
                    int heroId = int.Parse(key);
                    int heroFury = int.Parse(hf[key].ToString());
                    myHeroFury[heroId] = new KEInt(heroFury);
                }
            }

            // Enemy consumed HP is kept on the node and accumulated the same way as the player's.
            // GetChallengeDataCallback later uses a value of -1 to drop that enemy.
            if (p.ContainsKey("consumeEmHp"))
            {
                Hashtable cHp = (Hashtable)p["consumeEmHp"];
                Dictionary<int, KEInt> nodeEmCHP = null;
                if (null != dNode.consumeHp)
                {
                    nodeEmCHP = dNode.consumeHp;
                }
                else
                {
                    nodeEmCHP = new Dictionary<int,KEInt>();
                }
                foreach (string key in cHp.Keys)
                {
                    int heroId = int.Parse(key);
                    int curCHP = 0;
                    if(!int.TryParse(cHp[key].ToString(), out curCHP))
                    {
                        nodeEmCHP[heroId] = new KEInt(-1);
                    }
                    else
                    {
                        int oldCHP=0;
                        if(nodeEmCHP.ContainsKey(heroId))
                        {
                            oldCHP= nodeEmCHP[heroId].Value;
                        }
                        nodeEmCHP[heroId] = new KEInt(oldCHP+curCHP);
                    }
                }   
                dNode.consumeHp= nodeEmCHP;

            }
            // Enemy fury from the request overwrites per-enemy values on the node instead of
            // adding to them.
            if (p.ContainsKey("emFury"))
            {
                Hashtable hf = (Hashtable)p["emFury"];
                Dictionary<int, KEInt> nodeEmFR = null;
                if (null != dNode.emFury)
                {
                    nodeEmFR = dNode.emFury;
                }
                else
                {
                    nodeEmFR = new Dictionary<int, KEInt>();
                }
                foreach (string key in hf.Keys)
                {
                    int heroId = int.Parse(key);
                    int heroFury = int.Parse(hf[key.ToString()].ToString());
                    nodeEmFR[heroId] = new KEInt(heroFury);
                }   
                dNode.emFury = nodeEmFR;
            }

            DoCallBack(rs.data, obj, func);
            UpdateUIHeaderDiscoveryBoxCount();
        }
        else if (rs.code == 29005)
        {
            // For a type 3 node, code 29005 waits five seconds and then starts a new finish
            // request with the same parameters. That request can retry again in the same way, and
            // yield break ends this coroutine. Other node types only show a popup.
            KDiscoveryNode dNode = KDiscoveryNode.GetNodeWithId(nId, 0);
            if (null != dNode && dNode.nodeType == 3)
            {
                yield return new WaitForSeconds(5f);
                DoFinishOneNode(nId, p, obj, func);
                yield break;
            }
            KPopupMessage.Create(string.Empty, KConfig.Txt("ui_discovery_40"));
            
        }
        else if (rs.code == 29006)
        {
            // This code is only logged, and no callback is sent.
            KDebug.Log("CODE_DISCORVERY_NODE_FINISH_ALREADY !!!");
        }
    }

    void DoOpenBox(string nId, GameObject obj = null, string func = null)
    {
        StartCoroutine(OpenBoxApi(nId, obj, func));
    }

    IEnumerator OpenBoxApi(string nId, GameObject obj = null, string func = null)
    {
        Hashtable p = new Hashtable();
        p["stageId"] = nId;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mazeExploreHandler.openBox", p);
		
		KResponse<JsonData> rs = api.LastResponse();

        if (200 == rs.code)
        {
            // The entry is written even when bonusList is absent, so the box still counts as
            // opened. Bonuses are granted only when a list came back.
            openedBoxes[nId] = KPersist.ContainsKey(rs.data,"bonusList")?rs.data["bonusList"]:null;
            if(null!=openedBoxes[nId])
            {
                KBonusTools.GetBonusWithBonusListJson(openedBoxes[nId]);
            }
            DoCallBack(rs.data, obj, func);
            UpdateUIHeaderDiscoveryBoxCount();
        }
    }

    void DoResetDiscovery(GameObject obj = null, string func = null)
    {
        StartCoroutine(ResetDiscoveryApi(obj, func));
    }

    IEnumerator ResetDiscoveryApi(GameObject obj = null, string func = null)
    {
        Hashtable p = new Hashtable();
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.mazeExploreHandler.reset", p);

        KResponse<JsonData> rs = api.LastResponse();


        if (200 == rs.code)
        {
            // A reset empties all local node and hero state before applying the response. Anything
            // the response omits therefore stays empty.
            myCurDiscoveryInfos = rs.data;
            CleanDiscoveryNodeInfo();
            CleanUsingHerosInfo();
            CleanMyHeroConsumeHps();
            CleanMyHeroCurrentHps();
            CleanMyHeroFury();
            openedBoxes.Clear();
            if (KPersist.ContainsKey(rs.data, "nodeInfos"))
            {
                UpdateMyDiscoveryNodeInfo(rs.data["nodeInfos"]);
            }

            if (KPersist.ContainsKey(rs.data, "exploreStamina"))
            {
                discoveryStamina = KPersist.AsInt(rs.data["exploreStamina"]);
            }

            if (KPersist.ContainsKey(rs.data, "remainDailyResetCount"))
            {
                // Unlike the index request, this reuses an existing quota object and only updates
                // its count.
                if(null==discoveryCanResetQuota)
                    discoveryCanResetQuota = new KQuota(KVipBenefits.Benefit.MazeResetTimes);
                discoveryCanResetQuota.SetQuota(KPersist.AsInt(rs.data["remainDailyResetCount"]), rs.serverTime);
            }

            if (KPersist.ContainsKey(rs.data, "usingHero"))
            {
                UpdateUsingHerosInfo(rs.data["usingHero"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroConsumeHp"))
            {
                UpdateMyHeroConsumeHps(rs.data["myHeroConsumeHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "myHeroCurrentHp"))
            {
                UpdateMyHeroCurrentHps(rs.data["myHeroCurrentHp"]);
            }

            if (KPersist.ContainsKey(rs.data, "fury"))
            {
                UpdateMyHeroFury(rs.data["fury"]);
            }

            if (KPersist.ContainsKey(rs.data, "soul"))
            {
                KPlayer.Instance().soul = KPersist.AsInt(rs.data["soul"]);
            }

            DoCallBack(rs.data, obj, func);
        }
    }

	/// <summary>
	/// The callback is skipped when either the target or the data is null. DontRequireReceiver
	/// means a missing method on the target is ignored silently.
	/// </summary>
	void DoCallBack(object o, GameObject obj=null, string func=null)
	{
		if (null != obj && null != o)
		{
            obj.SendMessage(func, o, SendMessageOptions.DontRequireReceiver);
		}
	}

    /// <summary>
    /// Node types 1 and 4 go straight to the battle setup. Type 2 first fetches rival data through
    /// startExplore when formationList is missing. Type 3 and any other type do nothing.
    /// </summary>
    void DoChallengeNodeWithId(string nId)
    {
        KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(nId, 0);
        if (null == node)
            return;

        int nodeType = node.nodeType;
        switch (nodeType)
        {
            case 1:          
                GetChallengeDataCallback(null);
                break;
            case 2:
                bool needGetData = true;
                if (null != node.rivalData && KPersist.ContainsKey(node.rivalData, "formationList"))
                { 
                    needGetData = false;
                }
                if(needGetData)
                {
                    GetChallengeData();
                }else
                {
                    GetChallengeDataCallback(null);
                }
                break;
            case 4:
                GetChallengeDataCallback(null);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The request goes through StartOneNode with this component as the target, so a successful
    /// response reaches GetChallengeDataCallback through SendMessage.
    /// </summary>
    void GetChallengeData()
    {
        Hashtable p = new Hashtable();
        p["stageId"] = challengeNodeId;
        StartOneNode(challengeNodeId, p, gameObject, "GetChallengeDataCallback");
    }

    /// <summary>
    /// The argument is ignored. The node is looked up again by challengeNodeId and the battle is
    /// set up from its stored data.
    /// </summary>
    void GetChallengeDataCallback(JsonData jsonData)
    {
        KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(challengeNodeId, 0);
        if (null == node)
            return;

        int nodeType = node.nodeType;
        switch (nodeType)
        {
            case 1:          
            case 2:
                if (null == node.rivalData)
                    return;
                // Types 1 and 2 build a throwaway rival player from rivalData, which holds the
                // formation, heroes, equipment and guild bless, and then hand it to KStage.
                KPlayer player = new KPlayer();
                KFormation formation = new KFormation(0);
                if (KPersist.ContainsKey(node.rivalData, "formationList") && node.rivalData["formationList"].IsArray && node.rivalData["formationList"].Count > 0)
                {
                    // Grid positions 1 to 9 are filled from pos1 to pos9 of the first formation
                    // only. The id and type are read again on each pass with the same result.
                    for (int i=1;i<10;i++)
                    {
                        formation.formationId = KPersist.AsInt(node.rivalData["formationList"][0]["id"]);
                        formation.type = KPersist.AsInt(node.rivalData["formationList"][0]["type"]);
                        int[] pos=KFormation.PosIndexToRowCol(i);
                        formation.Grids[pos[0],pos[1]] = KPersist.AsInt(node.rivalData["formationList"][0]["pos" + i]);
                    }
                }
                player.formations = new Dictionary<int, KFormation>(1);
                player.formations[0] = formation;

                Dictionary<int, KCharacter> cs = new Dictionary<int, KCharacter>();
                if (KPersist.ContainsKey(node.rivalData, "heroList") && node.rivalData["heroList"].IsArray)
                {
                    KCharacter s = null;
                    for (int i = 0; i < node.rivalData["heroList"].Count; i++)
                    {
                        s = new KCharacter();
                        s.InitWithJson(node.rivalData["heroList"][i]);
                        s.RefreshData();
                        cs.Add(s.id, s);
                    }
                }
                player.heroes = cs;
                //Pass to KStage then to Battle
                SortedDictionary<int, KEquipment> eqs = new SortedDictionary<int, KEquipment>();
                if (KPersist.ContainsKey(node.rivalData, "equipList") && node.rivalData["equipList"]!=null)
                {
                    // The type is forced to array before indexing, because the payload may arrive
                    // as a different JSON type.
                    node.rivalData["equipList"].SetJsonType(JsonType.Array);
                    for (int i = 0; i < node.rivalData["equipList"].Count; i++)
                    {
                        KEquipment equip = new KEquipment(node.rivalData["equipList"][i]);
                        eqs.Add(equip.id, equip);
                        // Each equipment applies its effect to the rival player built above, not
                        // to the local player.
                        equip.ApplyEffect(player);
                    }
                }
                if(KPersist.ContainsKey(node.rivalData,"buffList") && node.rivalData["buffList"].IsObject)
                {
                    if(KPersist.ContainsKey(node.rivalData["buffList"],"guildBless"))
                    {
                        player.AddBlessBuff(node.rivalData["buffList"]["guildBless"]);
                    }
                }

                // Rival heroes whose consumed HP is exactly -1 are removed from both the hero map
                // and the formation, so they do not appear in battle.
                if(null!=node.consumeHp)
                {
                    foreach(KeyValuePair<int, KEInt> o in node.consumeHp)
                    {
                        int heroId= o.Key;
                        if (cs.ContainsKey(heroId) && o.Value.Value == -1)
                        {
                            cs.Remove(heroId);
                            formation.Remove(heroId);
                        }
                    }
                }
                
                KStage.isRivalHero = true;
                KStage.rivalHeroFormation = formation.Grids;
                KStage.rivalHeroes = cs;
                // The player's formation comes from the helper post for 102. That key must exist
                // in formations, or the indexer throws.
                KStage.battllFormationWithHelper = KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(102)];
                KStage.mode = KStage.Mode.PVE;
                KPageMap.getHeroFromQuest = null;
                KMainUI.Instance().pgHome.heroObjects.Clear();
                KMainUI.LoadBattle();
                break;
            case 4:
                if (null == node.rivalData)
                    return;
                // Type 4 runs a regular quest wave. The task quest id must be a key in
                // KQuestMap.quests, or the indexer throws.
                int questId = node.taskQuestId;
                KQuestMap.LoadChapterWaveData(KQuestMap.quests[questId].chapterId);
                KStage.battllFormationWithHelper = KPlayer.Instance().formations[KPlayer.Instance().GetExsitedFormationIndexWithIndex(102)];
                KStage.mode = KStage.Mode.PVE;
                KStage.quest = KQuestMap.quests[questId];
                KStage.waveData = KQuestMap.GetWaveDataForQuest(KQuestMap.quests[questId]);
                // lastIsNew tells the map page whether this quest had not been cleared before the
                // battle.
                if(KStage.quest.IsCleared())
                {
                    KPageMap.lastIsNew = false;
                }
                else
                {
                    KPageMap.lastIsNew = true;
                }
                KPageMap.getHeroFromQuest = null;
                KMainUI.Instance().pgHome.heroObjects.Clear();
                KMainUI.LoadBattle();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// The first call fetches data with this method as the callback. The second call, which comes
    /// from that callback, opens the page. If the fetch fails, no second call arrives and the page
    /// never opens.
    /// </summary>
    void OpenPageDiscoveryCallback(object o)
    {
        mTempCount++;
        if (mTempCount == 1)
        {
            GetDiscoveryInfo(ShareTools().gameObject, "OpenPageDiscoveryCallback");
        }
        else if (mTempCount == 2)
        {
            KMainUI.CloseTillHome();
            KMainUI.OpenDiscoveryPage();
        }
    }

    /// <summary>
    /// Skips the refresh when the main UI or its header does not exist yet.
    /// </summary>
    private void UpdateUIHeaderDiscoveryBoxCount()
    {
        if(null!=KMainUI.Instance() && null!=KMainUI.Instance().uiHeader)
            KMainUI.Instance().uiHeader.UpdateDiscoveryBoxCount();
    }


    #endregion
}
