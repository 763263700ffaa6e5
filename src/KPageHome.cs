using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Home page (the scene object is named "PageHome", which the tutorial looks for): the player's
/// name, level and avatar, the avatar hero standing on the home ground, the banner carousel, the
/// mail badge and the buttons to the map, heroes, gacha, rewards, mail, news, chat and the
/// player's info. The news opens by itself once per login.
/// </summary>
public class KPageHome : KUIPage
{
	public static bool isNewsShown = false;
	public static bool hasNewBanner = false;

	public UILabel nameLabel;
	public UILabel levelLabel;
	public KUIPlayerIcon avatarIcon;
	public GameObject mailBadge;
	public UITexture bannerTexture;
	public Vector3 heroPos;

	/// <summary>
	/// The hero models shown on home; the battle loaders clear it before the scene goes.
	/// </summary>
	public List<GameObject> heroObjects = new List<GameObject>();

	public override void Init()
	{
		showHeaderBar = true;
		base.Init();
	}

	public override void Open()
	{
		base.Open();
		// The news page sets isNewsShown once it shows over the home; the tutorials wait for it.
		if (!isNewsShown)
		{
			KMainUI.OpenPageNews();
		}
	}

	public override void Show()
	{
		base.Show();
		UpdateData();
		KMainUI.Instance().homeHeroCamera.gameObject.SetActive(true);
		foreach (GameObject go in heroObjects)
			go.SetActive(true);
	}

	public override void Hide()
	{
		base.Hide();
		KMainUI.Instance().homeHeroCamera.gameObject.SetActive(false);
		foreach (GameObject go in heroObjects)
			go.SetActive(false);
	}

	public void UpdateData()
	{
		KPlayer player = KPlayer.Instance();
		nameLabel.text = player.name;
		levelLabel.text = player.level.ToString();
		avatarIcon.SetIcon(player.avatar);
		mailBadge.SetActive(KMailTools.GetUnReadMailCount() > 0);
		// The avatar hero stands on the home ground: a changed avatar takes the place of the hero shown.
		KCharacter avatar = AvatarHero();
		if (heroObjects.Count > 0 && heroObjects[0].GetComponent<KCharacterController>().character != avatar)
		{
			foreach (GameObject go in heroObjects)
				Destroy(go);
			heroObjects.Clear();
		}
		if (heroObjects.Count == 0 && avatar != null)
			KAssetLoader.LoadCharacter(avatar.heroTemplate.id, new EventDelegate(this, "DisplayHero"));
	}

	// The avatar is the id of one of the player's heroes (KPopChangeAvatar).
	KCharacter AvatarHero()
	{
		KCharacter hero;
		KPlayer.Instance().heroes.TryGetValue(KPlayer.Instance().avatar, out hero);
		return hero;
	}

	void DisplayHero(GameObject prefab)
	{
		if (prefab == null)
			return;
		GameObject go = GameObject.Instantiate(prefab) as GameObject;
		KCharacterController cc = NGUITools.AddMissingComponent<KCharacterController>(go);
		cc.transform.position = heroPos;
		cc.character = AvatarHero();
		heroObjects.Add(go);
		go.SetActive(gameObject.activeSelf);
	}

	void Update()
	{
		// KMainUI sets the flag when a new banner list arrives.
		if (hasNewBanner)
		{
			hasNewBanner = false;
			foreach (KBanner banner in KConfig.homeBanners)
			{
				if (banner.shouldShow())
				{
					KMainUI.Instance().StartCoroutine(KResManager.LoadImgToTextureWithCache(banner.name, new EventDelegate(this, "OnBannerLoaded")));
					break;
				}
			}
		}
	}

	public void OnBannerLoaded(string fileName, Texture2D t)
	{
		if (t != null)
			bannerTexture.mainTexture = t;
	}

	public void MapClicked()
	{
		KMainUI.OpenMap();
	}

	public void HeroClicked()
	{
		KMainUI.OpenHeroList();
	}

	public void GachaClicked()
	{
		KGachaTools.OpenPageGacha();
	}

	public void RewardClicked()
	{
		KMainUI.OpenReward();
	}

	public void MailClicked()
	{
		KMailTools.OpenPageMail();
	}

	public void NewsClicked()
	{
		KMainUI.OpenPageNews();
	}

	public void ChatClicked()
	{
		KMainUI.OpenChatRoom();
	}

	public void PlayerInfoClicked()
	{
		KMainUI.OpenPlayerInfo(new EventDelegate(this, "UpdateData"));
	}
}
