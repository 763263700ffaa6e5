/*
 * Runs the title screen's connect, account and world-selection flow. Start calls ConnectServer,
 * which asks the service URL for maintenance status and gate host/port, logs in to the gate, and
 * shows either account info or create/login buttons; while in maintenance, Update retries every
 * refreshFrequence seconds. TouchToStart downloads resource updates, relabels the UI and calls
 * ShowLastWorld, which fills lastWorldData from KGateApi.worldData. Login needs lastWorldData:
 * ContinueLogin points the client at that world, may stop for an OS-change notice, then EntryLogin
 * loads the player (InitData) or creates one (CreatePlayer) before the main UI opens.
 */
using System.Collections;
using LitJson;
using UnityEngine;

public class KPageTitle : MonoBehaviour
{
	public float opLength = 32f;
	public UIButton btnFastCreate;
	public UIButton btnAccountLogin;
	public UIButton btnLogin;
	public UIButton btnChangeAccount;
	public UILabel lbAccount;
	public GameObject opMovie;
	/// <summary>
	/// Set false in Start and true only after ConnectServer gets through gate login and the
	/// world-list check.
	/// </summary>
	public static bool opened;
	public GameObject pfAccountLogin;
	private bool isNew;
	/// <summary>
	/// Cleared on every Awake; if it is true when DLResource finishes, a tracking event is sent.
	/// </summary>
	public static bool newInstall;
	public GameObject containerAccount;
	public UIButton btnReconnect;
	public float refreshFrequence;
	public GameObject logoEffect;
	public UILabel lbServer;
	public GameObject btnTouchStart;
	public GameObject pfChooseServer;
	public UILabel serverNameLabel;
	public UILabel changeOSTipLabel;
	public UILabel changeServerLabel;
	public UIButton regButton;
	public GameObject pfCreateAccount;
	public UILabel switchLabel;
	public UILabel guestLoginLabel;
	public UILabel accountLoginLabel;

	/// <summary>
	/// World record chosen by ShowLastWorld. It is null until a world is found and again while
	/// EntryLogin runs, and Login refuses to proceed while it is null.
	/// </summary>
	public JsonData lastWorldData;

	/// <summary>
	/// Starts true so Awake's one-time setup runs once per process. ChangeServerAndRestart sets it
	/// back to true so the setup runs again for the new URL.
	/// </summary>
	private static bool appStartUp = true;

	private bool tokenGet;
	private bool needSendToken;
	private string token;
	/// <summary>
	/// Real seconds gathered while in maintenance; Update calls ReconnectServer once this reaches
	/// refreshFrequence.
	/// </summary>
	private float timeCountReconnect;
	/// <summary>
	/// Zero means no time sample yet, so the next Update only records the time and adds nothing.
	/// </summary>
	private float lastRecordTime;

	/// <summary>
	/// Popup last shown for a connection error or maintenance; it is closed before a retry or a
	/// successful connect.
	/// </summary>
	public KPopupMessage currentPop;

	/// <summary>
	/// Setup before the one-time block, and everything after it, runs on every load of this scene.
	/// </summary>
	private void Awake ()
	{
		if (appStartUp) {
			appStartUp = false;
			KConfig.SetFunctionForNation ();
			if (KDebug.mDebug)
			{
				KPartytrack.openDebugInfo();
			}
			// Picks the tracking key by checking whether serviceURL equals the production address
			// literal.
			if (KConfig.serviceURL == "http://game.example/m.php") {
				KPartytrack.start (0, "PRODUCTION_APP_KEY");		// Production
			} else {
				KPartytrack.start (0, "TEST_APP_KEY");		// Test
			}
		}
		KLogFile.InitLog ();
		KConfig._startUpConfigLoaded = false;
		KPageMap.lastLoadEventChapTime = 0f;
		newInstall = false;
		KConfig.InitTexts ();
	}
	
	private void Start ()
	{
		// Lets the screen turn between the two landscape sides and blocks both portrait sides.
		Screen.autorotateToLandscapeLeft = true;
		Screen.autorotateToLandscapeRight = true;
		Screen.autorotateToPortrait = false;
		Screen.autorotateToPortraitUpsideDown = false;
		Screen.orientation = ScreenOrientation.AutoRotation;

		serverNameLabel.text = string.Empty;
		// The server label is only written when its parent object is active.
		if (lbServer != null && lbServer.transform.parent.gameObject.activeSelf) {
			if (KConfig.serviceURL == "http://game.example/m.php") {
				lbServer.text = "Production Server";
			} else {
				lbServer.text = "Test Server";
			}
		}
		// The start button and the account button container stay hidden until ConnectServer
		// succeeds.
		btnTouchStart.SetActive(false);
		opened = false;
		isNew = false;
		btnFastCreate.transform.parent.gameObject.SetActive (false);

		this.StartCoroutine (this.ConnectServer ());
	}

	private void Update()
	{
		if(KConfig.inMaintenance)
		{
			// Example with refreshFrequence 10: the first maintenance frame only stores the time,
			// and later frames add elapsed real time until the total reaches 10. ReconnectServer
			// then clears both fields, so the next wait is a full 10 seconds again.
			if (lastRecordTime == 0f)
				lastRecordTime = Time.realtimeSinceStartup;
			else {
				timeCountReconnect += Time.realtimeSinceStartup - lastRecordTime;
				lastRecordTime = Time.realtimeSinceStartup;
				if (timeCountReconnect >= refreshFrequence)
				{
					if(currentPop != null)
						currentPop.Close();
					ReconnectServer();
				}
			}
		}
		
		// The logo effect shows only when no popup is on KUIPopup.popupStack.
		logoEffect.gameObject.SetActive (KUIPopup.popupStack.Count == 0);
	}

	#region login and create account
	/// <summary>
	/// Plain web request carrying app version, OS type and device UID. The reply's "maintenance"
	/// flag decides whether gate login happens or the maintenance popup shows.
	/// </summary>
	public IEnumerator ConnectServer ()
	{
		WWW www = new WWW (KConfig.serviceURL
			+ "?appVersion=" + 11
			+ "&osType=" + KApi.OsType
			+ "&uuid=" + KUtil.GetUID ());
		KIndicator.StartIndicator(0f);
		yield return www;
		KIndicator.EndIndicator();
		// On a transport error, the retry popup and the reconnect button replace the account
		// buttons.
		if (www.error != null) {
			KDebug.Log (www.error);
			currentPop = WwwCodeErrorPopup(KConfig.Txt("internal_8"));
			containerAccount.SetActive(false);
			btnReconnect.gameObject.SetActive(true);
		} else {
			KDebug.Log ("request ok login: " + www.text);
			JsonData jd = JsonMapper.ToObject (www.text);
			// Any nonzero value counts as maintenance. webHost is always read, but gateHost and
			// gatePort are only updated outside maintenance, so otherwise they keep their earlier
			// values.
			int maintenance = int.Parse (jd ["maintenance"].ToString ());
			KConfig.webURL = jd["webHost"].ToString();

			if(maintenance!=0)
			{
				KConfig.inMaintenance = true;
			}
			else
			{
				KConfig.inMaintenance = false;
				KConfig.gateHost = jd["host"].ToString();
				KConfig.gatePort = int.Parse(jd["port"].ToString());
			}

			if(!KConfig.inMaintenance)
			{
				if(currentPop != null)
					currentPop.Close();
				
				containerAccount.SetActive(false);
				btnReconnect.gameObject.SetActive(false);
				KGateApi gApi = new KGateApi ();
				// Gate login must finish before CheckWorldList reads KGateApi.worldData.
				yield return StartCoroutine (gApi.Login ());
				// On a forced upgrade or an empty world list, the coroutine stops here, so opened
				// stays false and the start button stays hidden.
				if(!CheckWorldList()) yield break;
				
				// we need to check if account already exist, 
				// if exists show account info, else show 
				// create account & sign in button.
				if (KAccount.Instance ().id != 0) {
					ShowAccountInfo ();
				} else {
					lbAccount.gameObject.SetActive (false);
					btnFastCreate.gameObject.SetActive (true);
					btnAccountLogin.gameObject.SetActive (true);
					btnLogin.gameObject.SetActive (false);
					btnChangeAccount.gameObject.SetActive (false);
					// The label is hidden here; ShowAccountInfo shows it again later.
					lbAccount.text = "Welcome";
				}
				
				opened = true;		
				btnTouchStart.SetActive(true);		
			}
			else 
			{
				containerAccount.SetActive(false);
				btnReconnect.gameObject.SetActive(true);
				currentPop = KMainUI.MaintenancePopup();
			}
		}
	
	}

	/// <summary>
	/// A tourist is shown as the ui_login_14 text followed by the id (id 1234 gives that text plus
	/// "1234"). Any other account is shown by its name.
	/// </summary>
	private void ShowAccountInfo()
	{
		btnFastCreate.gameObject.SetActive (false);
		btnAccountLogin.gameObject.SetActive (false);
		btnLogin.gameObject.SetActive (true);
		btnChangeAccount.gameObject.SetActive (true);
		lbAccount.gameObject.SetActive (true);
		lbAccount.text = (KAccount.Instance().IsTourist)?
			KConfig.Txt ("ui_login_14") + KAccount.Instance().id.ToString():
			KAccount.Instance ().name.ToString();
	}

	// We use InitData to setup lots of global data, such as guide, first login data, player...etc
	public IEnumerator InitData ()
	{		
		// Requests the player with the hero, formation, item, equip and buff load flags each set
		// to 1.
		KIndicator.StartIndicator (0f);
		Hashtable ht = new Hashtable ();
		ht["loadHero"]= 1;
		ht["loadFormation"] = 1;
		ht["loadItem"] = 1;
		ht["loadEquip"] = 1;
		ht["loadBuff"] = 1;
		KConnectorApi capi = new KConnectorApi ();
		yield return capi.Request ("logic.playerHandler.getPlayer", ht);
		KResponse<JsonData> rs = capi.LastResponse ();
		// Any code other than 200 ends here, so no player data is stored and the main UI is not
		// loaded.
		if (rs.code != 200) {
			yield break;
		}

		KPlayer.Instance ().json = rs.data;

		KMainUI.isStartUp = true;
		// Only a player whose guideStep is 0 enters this branch. With beginTutorial 1, step 1 is
		// marked finished and the main UI loads; otherwise the first tutorial starts and the main
		// UI is not loaded here.
		if (KConfig.showTutorial) {  // load first step of Tutorial
			if (KPersist.AsInt (rs.data ["playerInfo"] ["guideStep"]) == 0) {
                KPlayer.Instance().UpdateGuideStepAndGuideTime(rs.data["playerInfo"]);
				if (KTutorialController.beginTutorial == 1) {
					KTutorialController.currentStep = 1;
					KTutorialController.CheckAndFinishTutorial (1);
				} else {
					KTutorialController.TriggerTutorial1 ();
					yield break;
				}
			} 
		}
		
		KMainUI.LoadMainUI ();		
	}

	/// <summary>
	/// Instance wrapper around the static KMainUI.LoadMainUI.
	/// </summary>
	public void LoadMainUI ()
	{
		KMainUI.LoadMainUI ();
	}

	private IEnumerator EntryLogin ()
	{	
		// Local tutorial progress is reset only when a saved world exists (nonzero) and differs
		// from the world now chosen. A savedWorldId of 0 skips the reset.
		if (KPlayer.savedWorldId != 0 && KPlayer.savedWorldId != KPlayer.worldId) {
			KLocalConfig.Instance().beginTutorial = 0;
			KLocalConfig.Instance().finishedSubStep = 0;
			KLocalConfig.Instance().unlockHint = 0;
			KLocalConfig.Instance().Save();
		}

		// We empty lastWorldData so Login button can't work before entry login sucess
		this.lastWorldData = null;
		KConnectorApi cApi = new KConnectorApi ();
		Hashtable ht = new Hashtable ();
		ht ["accountId"] = KAccount.Instance().id;
		yield return cApi.Request ("connector.entryHandler.login",ht);

		KResponse<JsonData> rs = cApi.LastResponse ();
		// Code 200 loads the player. Code 2009 creates a player, which then runs InitData. Other
		// codes stop silently and leave lastWorldData null, so Login shows ui_login_1 until
		// ShowLastWorld runs again.
		if (rs.code == 200) {
			// Go in to the game
			btnFastCreate.transform.parent.gameObject.SetActive (false);
			StartCoroutine (InitData ());

		}else if (rs.code == 2009) {
			KDebug.Log ("CODE_PLAYER_NOT_EXIST");
			StartCoroutine (CreatePlayer ());
		} else {
			yield break;
		}
	}

	/// <summary>
	/// When CheckAndPopTouristWarn returns false, login continues at once. Otherwise it has been
	/// handed this instance and the name "ContinueLogin" to carry on with.
	/// </summary>
	public void Login(){
		if (lastWorldData == null) {
			KMainUI.CreateFloatMsg(KConfig.Txt("ui_login_1"));
			return; // just don't do anything
		}
		if( !KAccount.Instance().CheckAndPopTouristWarn(this, "ContinueLogin") )
		{
			ContinueLogin();
		}
	}
	
	public void ContinueLogin()
	{
		// The default client must point at the chosen world before EntryLogin sends on it.
		string host = (string)lastWorldData ["host"];		// login ip address
		int port = KPersist.AsInt (lastWorldData ["port"]);	// login port
		KClient.Init (host, port);
		KApi.InitClient (KClient.Default);

		KPlayer.worldId = KPersist.AsInt (lastWorldData["id"]);
		// Chat host and port are only overwritten when the world record has them.
		if(KPersist.ContainsKey(lastWorldData, "chatHost"))
			KChatTools.chatHost = lastWorldData["chatHost"].ToString();
		if(KPersist.ContainsKey(lastWorldData, "chatPort"))
			KChatTools.chatPort = KPersist.AsInt(lastWorldData["chatPort"]);
		// A missing lastOsType counts as 0, so with a nonzero OsType the OS-change notice appears
		// instead of login.
		int lastOSType = 0;
		if(KPersist.ContainsKey(lastWorldData, "lastOsType"))
			lastOSType = KPersist.AsInt(lastWorldData["lastOsType"]);

		int osType = KApi.OsType;
		if(lastOSType == osType)
		{
			StartCoroutine (EntryLogin ());
		}
		else 
		{
			KPopupChangeOSNotice pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupChangeOSNotice).GetComponent<KPopupChangeOSNotice>();
			pop.Open();
		}
	}

	/// <summary>
	/// Starts EntryLogin directly, without the OS-type comparison that ContinueLogin makes.
	/// </summary>
	public void ConfirmToLogin()
	{
		StartCoroutine (EntryLogin ());
	}

	/// <summary>
	/// A null table (as Create passes) makes a guest account. A table may carry "name" and "email",
	/// which are copied to KAccount on success. A separate gate client is made for this one request
	/// and destroyed after the reply.
	/// </summary>
	public IEnumerator CreateAccount (Hashtable t = null)
	{
		KClient c = KClient.Create (KConfig.gateHost, KConfig.gatePort);

		// The flag is cleared and saved before the event, so this event fires once per saved
		// config.
		if (KLocalConfig.Instance ().playOpMovieOnStart) {
			KDebug.Log ("Play Op Movie");
			KLocalConfig.Instance ().playOpMovieOnStart = false;
			KLocalConfig.Instance ().Save ();
			KPartytrack.sendEvent (41659);
		}

		KIAPManager.sendAndroidToken = true;
		KRequest r = KApi.CreateRequest ("account.accountHandler.createAccount", t);
		yield return c.WaitForResponse (r);
		UnityEngine.GameObject.Destroy (c.gameObject);
		KResponse<JsonData> rs = r.Unserialize ();
		KDebug.Log (r.RawResponse);

		// Code 2014 shows the ui_login_12 message and stops; any other non-200 code is only
		// logged.
		if (rs.code == 2014) {
			KPopupMessage.Create (string.Empty,
				KConfig.Txt ("ui_login_12"),
				false);
			yield break;
		}

		if (rs.code != 200) {
			KDebug.Log ("create account failed " + rs);
			yield break;
		}
		// Track actual guest account creation
		KPartytrack.sendEvent (41658);

		btnFastCreate.transform.parent.gameObject.SetActive (false);
		KMainUI.ClearPopups();

		KAccount.Instance().id = KPersist.AsInt (rs.data ["accountId"]);
		if (t != null && t.ContainsKey ("name")) {
			KAccount.Instance ().name = t["name"].ToString();
		}
		if (t != null && t.ContainsKey ("email")) {
			KAccount.Instance ().email = t["email"].ToString();
		}
		KDebug.Log ("account id: " + KAccount.Instance().id);
		
		KGateApi gApi = new KGateApi ();
		
		//now show the button back again
		lbAccount.gameObject.SetActive(true);
		// The account UI is shown again, then the world list is fetched. ShowLastWorld(0, true)
		// then calls Login itself once a world is found.
		btnFastCreate.transform.parent.gameObject.SetActive(true);
		ShowAccountInfo();
		yield return this.StartCoroutine (gApi.RequestWorldList ());
		ShowLastWorld(0, true);
	}

	/// <summary>
	/// t must hold a "name" entry, which is read without a check. On success, local tutorial
	/// progress is reset for the new account.
	/// </summary>
	public IEnumerator LoginAccount (Hashtable t)
	{
		KClient c = KClient.Create (KConfig.gateHost, KConfig.gatePort);
		
		KRequest r = KApi.CreateRequest ("account.accountHandler.login", t);
		yield return c.WaitForResponse (r);
		KResponse<JsonData> rs = r.Unserialize ();
		UnityEngine.GameObject.Destroy (c.gameObject);
		KDebug.Log (r.RawResponse);

		if (rs.code != 200) {
			KPopupMessage.Create (string.Empty,
				KConfig.Txt ("ui_login_13"),
				false);
			yield break;
		}
		btnFastCreate.transform.parent.gameObject.SetActive (true);
		
		KAccount.Instance().id = KPersist.AsInt (rs.data ["accountId"]);
		KAccount.Instance().name = t["name"].ToString();
		KLocalConfig.Instance().beginTutorial = 0;
		KLocalConfig.Instance().finishedSubStep = 0;
		KLocalConfig.Instance().unlockHint = 0;
		KLocalConfig.Instance().Save();
		
		// Email is kept only when the reply has a non-empty string; anything else sets it to null.
		if (KPersist.ContainsKey (rs.data, "email") &&
			rs.data ["email"] != null &&
			rs.data ["email"].IsString &&
			rs.data ["email"].ToString ().Length > 0) {
			KAccount.Instance ().email = rs.data ["email"].ToString ();
		} else {
			KAccount.Instance ().email = null;
		}

		ShowAccountInfo ();

		KDebug.Log ("account id: " + KAccount.Instance().id);
		KMainUI.ClearPopups();

		//SEND PUSH TOKEN TO SERVER
		KIAPManager.sendAndroidToken = true;
		KGateApi gApi = new KGateApi ();
		yield return this.StartCoroutine (gApi.RequestWorldList ());
		// Unlike CreateAccount, this picks a world without logging in.
		ShowLastWorld();
	}

	/// <summary>
	/// Tutorial progress is reset and saved before the reply code is checked, so the reset also
	/// happens when creation fails.
	/// </summary>
	private IEnumerator CreatePlayer ()
	{		
		isNew = true;
		
		Hashtable t = new Hashtable ();
		t ["accountId"] = KAccount.Instance().id;
		KConnectorApi capi = new KConnectorApi ();
		yield return capi.Request ("connector.entryHandler.createPlayer", t);
		
		KLocalConfig.Instance().beginTutorial = 0;
		KLocalConfig.Instance().finishedSubStep = 0;
		KLocalConfig.Instance().unlockHint = 0;
		KLocalConfig.Instance().Save();
		
		KResponse<JsonData> rs = capi.LastResponse ();
		
		if (rs.code != 200) {
			KDebug.Log ("Create player failed: " + rs);
			yield break;
		}			
		KPlayer.Instance().id = KPersist.AsInt (rs.data ["playerId"]);
		KDebug.Log ("player id:" + KPlayer.Instance().id);
		yield return StartCoroutine (InitData ());	
	}
	
	/// <summary>
	/// Starts guest account creation.
	/// </summary>
	public void Create ()
	{
		StartCoroutine (CreateAccount (null));
	}
	public void OpenNews ()
	{
		KMainUI.OpenPageNews ();
	}

	public void OpenMailApp()
	{
		KMainUI.OpenMailApp ();
	}

	public void OpenAccountLogin()
	{

		if( !KAccount.Instance().CheckAndPopTouristWarn(this, "OpenAccountLoginContinue") )
		{
			OpenAccountLoginContinue();
		}
	}

	// continuing from continuing open AccountLogin
	private void OpenAccountLoginContinue()
	{
		// The popup is added under this page's parent and is given this page as its
		// back-reference.
		KPopAccountLogin pop = NGUITools.AddChild(transform.parent.gameObject, pfAccountLogin).GetComponent<KPopAccountLogin>();
		pop.pageTitle = this;
		pop.Open();
	}

	/// <summary>
	/// Sends a token to the gate's saveToken handler; the reply is only logged. An empty token
	/// returns before any request is sent.
	/// </summary>
	public static IEnumerator changeToken (string token){

		KClient c = KClient.Create (KConfig.gateHost, KConfig.gatePort);
		Hashtable t = new Hashtable ();
		KDebug.Log ("token length is " + token.Length);
		if(token.Length == 0)
		{
			KDebug.Log ("token is null");
			yield break;
		}
		t["token"] = token;
		KRequest r = KApi.CreateRequest ("account.accountHandler.saveToken", t);
		yield return c.WaitForResponse (r);
		UnityEngine.GameObject.Destroy (c.gameObject);
		KResponse<JsonData> rs = r.Unserialize ();
		KDebug.Log (r.RawResponse);
	}

	/// <summary>
	/// Clearing both counters makes maintenance polling wait a full refreshFrequence before the
	/// next retry.
	/// </summary>
	public void ReconnectServer()
	{
		StartCoroutine(ConnectServer());
		timeCountReconnect = 0;
		lastRecordTime = 0;
	}
		
	public KPopupMessage WwwCodeErrorPopup(string error)
	{
		// Cancel gets an empty delegate; confirm calls ReconnectServer by name.
		KPopupMessage popup = KPopupMessage.Create(KConfig.Txt("internal_7"), "Error:  "+error);
		popup.AddCancelButton(new EventDelegate());
		popup.AddConfirmButton(new EventDelegate(this, "ReconnectServer"), KConfig.Txt("internal_9"));
		popup.RepositionButtons();
		popup.name = "ConnectionError";
		popup.Open();
		return popup;
	}

	/// <summary>
	/// Flips between the production and test URLs; any value that is not production becomes
	/// production. appStartUp is set again so Awake redoes tracking setup after the Title scene
	/// reloads.
	/// </summary>
	public void ChangeServerAndRestart()
	{
		if (KConfig.serviceURL == "http://game.example/m.php") {
			KConfig.serviceURL = "http://test.example/m.php";
		} else {
			KConfig.serviceURL = "http://game.example/m.php";
		}
		appStartUp = true;
		Application.LoadLevel("Title");
	}

	public void TouchToStart()
	{
		// The download coroutine runs on KMainUI's instance rather than on this page.
		KMainUI.Instance().StartCoroutine(DLResource());
		btnTouchStart.SetActive(false);
	}

	private IEnumerator DLResource()
	{
		// A new gate client becomes the KApi default for the update request.
		KClient c = KClient.Create (KConfig.gateHost, KConfig.gatePort);
		KApi.InitClient (c);

		Hashtable param = new Hashtable();
		param["resVersion"] = KResManager.GetVersion();
		
		KRequest r = KApi.CreateRequest ("resource.updateHandler.listUpdate", param);
		yield return c.WaitForResponse (r);

		KDebug.Log (r.RawResponse);
		KResponse<JsonData> rs = r.Unserialize ();

		if (rs.code != 200) {
			yield break;
		}
		
		KResManager.SetBaseUrl ((string)rs.data ["host"]);
		KResManager.Upgrade (rs.data);
		// The world data file is read and labels are retranslated only after every download has
		// finished.
		yield return KResManager.DownloadAll();
		
		KConfig.ReadWorldDataFile(true);
		
		changeOSTipLabel.text = KConfig.Txt("ui_title_5");
		changeServerLabel.text = KConfig.Txt("ui_login_2");
		btnAccountLogin.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_login_7");
		regButton.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_login_8");
		switchLabel.text = KConfig.Txt("ui_login_9");
		guestLoginLabel.text = KConfig.Txt("ui_login_10");
		accountLoginLabel.text = KConfig.Txt("ui_login_11");
		lbAccount.text = (KAccount.Instance().IsTourist)?
			KConfig.Txt ("ui_login_14") + KAccount.Instance().id.ToString():
			KAccount.Instance ().name.ToString();

		// Waits one frame before the update client is destroyed.
		yield return null;

		UnityEngine.GameObject.Destroy (c.gameObject);
		if(newInstall)
		{
			KPartytrack.sendEvent(41683);
		}
		containerAccount.SetActive(true);
		
		KAssetLoader.InitFromBundle(ref KPrefabSet.pfItemAtlasBundle, KAssetType.Items);
		KAssetLoader.InitFromBundle(ref KPrefabSet.pfEquipAtlasBundle, KAssetType.Equipment);
		KAssetLoader.InitFromBundle(ref KPrefabSet.pfRaidIconsBundle, KAssetType.RaidIcon);
		UIAtlas bundleAtlas = null;
		KAssetLoader.InitFromBundle(ref bundleAtlas, KAssetType.RaidPortrait);

		// Only an existing account (id > 0) goes on to world selection; otherwise the create and
		// login buttons stay.
		if ( KAccount.Instance().id > 0 ){
			ShowLastWorld();
		} 

	}

	/// <summary>
	/// With worldId 0, the saved world is cleared, then lastWorld's id is used and saved. For
	/// example, lastWorld id 5 makes savedWorldId 5 and picks list entry 5. With no lastWorld, a
	/// single-world list picks that world and savedWorldId stays 0; a longer list opens the server
	/// chooser. If the id is not in the list, lastWorldData stays null and the label stays empty.
	/// </summary>
	public void ShowLastWorld(int worldId = 0, bool enterGame = false)
	{
		serverNameLabel.text = string.Empty;
		lastWorldData = null;

		if (worldId == 0) {
			KPlayer.savedWorldId = 0;
		}

		if (worldId == 0) {
			//check if the player previously played
			if(KPersist.ContainsKey(KGateApi.worldData, "lastWorld") &&
				KGateApi.worldData["lastWorld"] != null &&
			   KPersist.ContainsKey(KGateApi.worldData["lastWorld"], "id") &&
			   KGateApi.worldData["lastWorld"]["id"] != null)
			{
				worldId = KPersist.AsInt(KGateApi.worldData["lastWorld"]["id"]);
				KPlayer.savedWorldId = worldId;
			}
			
			//no previous world, start the first one by default
			if(worldId == 0)
			{
				if(KGateApi.worldData["worldList"].Count == 1)
				{
					worldId = KPersist.AsInt(KGateApi.worldData["worldList"][0]["id"]);
				}
				else
				{
					ShowServers(enterGame);
					return;
				}
				
			}
		}

		for(int i=0; i< KGateApi.worldData["worldList"].Count; i++)
		{
			if(KPersist.AsInt(KGateApi.worldData["worldList"][i]["id"]) == worldId)
			{
				lastWorldData = KGateApi.worldData["worldList"][i];
				serverNameLabel.text = lastWorldData["name"].ToString();

				if(enterGame)
					Login();
				break;
			}
		}
	}

	/// <summary>
	/// Opens the chooser without entering the game after a pick.
	/// </summary>
	public void ChooseServerClicked()
	{
		ShowServers(false);
	}

	/// <summary>
	/// Returns false after opening the update popup on forced upgrade, or after a restart popup
	/// wired to ReconnectServer when no world exists. Callers stop in both cases.
	/// </summary>
	private bool CheckWorldList()
	{
		if (KConfig.forceUpgrade) {
			KMainUI.OpenPopUpdateApp();
			return false;
		}
		if (KGateApi.worldData["worldList"].Count == 0) {
			KPopupMessage pop = KPopupMessage.Create(KConfig.Txt("internal_7"), "Game world not found.", false, this, "ReconnectServer", "Restart");
			return false;
		}
		return true;
	}

	/// <summary>
	/// Passes the current lastWorldData, which may be null, to the chooser along with the enterGame
	/// flag.
	/// </summary>
	private void ShowServers(bool enterGame)
	{
		if(!CheckWorldList()) return;
		KPopupServers pop = NGUITools.AddChild(this.gameObject, pfChooseServer).GetComponent<KPopupServers>();
		pop.InitWithServers(enterGame, lastWorldData);
		pop.Open();
	}

	public void ChangeOSTipClicked()
	{
		// The OS-change tips popup is added under the main UI root.
		KPopupChangeOSTips pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupChangeOSTips).GetComponent<KPopupChangeOSTips>();
		pop.Open();
	}

	public void CreateAccountClicked()
	{
		// The create-account popup gets this page so it can call back here.
		KPopAccountCreate pop = NGUITools.AddChild(transform.parent.gameObject, pfCreateAccount).GetComponent<KPopAccountCreate>();
		pop.pageTitle = this;
		pop.Open();
	}
	#endregion
}
