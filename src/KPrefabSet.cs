/*
 * Holds the scene's inspector-assigned prefabs, UI atlases and default button sound, and exposes
 * them through a static instance. Awake registers the first component to wake as that instance. On
 * that instance only, it swaps in any atlases held in the static bundle fields, so those fields
 * must be filled before the component wakes for the swap to take effect. GetPortraitAtlasWithHero
 * chooses which of the three portrait atlases holds a hero's sprite.
 */
using UnityEngine;
using LitJson;

public class KPrefabSet : MonoBehaviour
{
	/// <summary>
	/// Set only by the first Awake. It stays null until some KPrefabSet has woken, so Instance()
	/// returns null before then.
	/// </summary>
	private static KPrefabSet instance;

	public GameObject pfGrayScreenCover;
	public GameObject pfPopupMessage;
	public GameObject pfCloseButton;
	public GameObject pfButton1;
	public GameObject pfItemIcon;
	public GameObject pfHeroFace;
	public GameObject pfSignEffect;
	public GameObject pfPlayerIcon;
	public GameObject pfPopTalk;
	public GameObject pfHeroLabel;
	public GameObject pfFloatMsg;
	public GameObject pfPageHeroList;
	public GameObject pfPageHero;
	public GameObject pfPageFormation;
	public GameObject pfPageMap;
	public GameObject pfPageChapter;
	public GameObject pfPageQuest;
	public GameObject pfPageBag;
	public GameObject pfPageUpgrade;
	public GameObject pfRaid;
	public GameObject pfPageGacha;
	public GameObject pfPagePVP;
	public GameObject pfPageShop;
	public GameObject pfReward;
	public GameObject pfPageFriend;
	public GameObject pfPageMail;
	public GameObject pfConfig;
	public GameObject pfChatRoom;
	public GameObject pfPagePurchase;
	public GameObject pfPageNews;
	public GameObject prefabRaidDetail;
	public GameObject pfPageSummonResult;
	public GameObject pfGuild;
	public GameObject pfPagePause;
	public GameObject pfPageDiscovery;
	public GameObject pfPageGuildDiscovery;
	public GameObject pfPageHelp;
	public GameObject pfPageHelpContent;
	public GameObject pfPageGuildBattleMap;
	public GameObject pfPopupNotice;
	public GameObject pfPopupPlayerInfo;
	public GameObject pfPlayerLvUp;
	public GameObject pfDialog;
	public GameObject pfFriendDetial;
	public GameObject pfPopupName;
	public GameObject pfBuyGold;
	public GameObject pfAssemblyGem;
	public GameObject pfChangeAvatar;
	public GameObject pfGuildChooseAvatar;
	public GameObject pfPopupSelectAge;
	public GameObject pfPopReview;
	public GameObject pfPopupInputToShare;
	public GameObject pfPopupChangeOSNotice;
	public GameObject pfPopupChangeOSTips;
	public GameObject pfPopupGuildDiscoveryGrade;
	public GameObject pfPopupDiscoverySelectHero;
	public GameObject pfPopupDiscoveryDelayTaskDetail;
	public GameObject pfPopupDiscoveryQuestRank;
	public GameObject pfPopupGuildDiscoveryFinalBox;
	public GameObject pfPopupMultiFormations;
	public GameObject pfPopupPvp3Result;

	public UIAtlas pfItemAtlas;
	public UIAtlas pfEquipAtlas;
	public UIAtlas pfHeroAtlas;
	public UIAtlas pfIconAtlas;
	public UIAtlas pfFragBgAtlas;
	public UIAtlas pfHeroFaceAtlas;
	public UIAtlas pfEquipBgAtlas;

	public UIAtlas pfPortraitAtlas1;
	public UIAtlas pfPortraitAtlas2;
	public UIAtlas pfPortraitAtlas3;

	#region Assets bundle atlas
	/// <summary>
	/// Static, so these can be filled before any KPrefabSet exists. Awake copies each non-null one
	/// over the matching inspector field and leaves the inspector value in place when the bundle
	/// field is null.
	/// </summary>
	public static UIAtlas pfItemAtlasBundle;
	public static UIAtlas pfEquipAtlasBundle;
	public static UIAtlas pfRaidIconsBundle;
	#endregion

	// Battle
	public GameObject pfDmgLabel;
	public GameObject pfResLabel;
	public GameObject pfCriticalDmgLabel;
	public GameObject pfSkillLabel;
	public GameObject pfMustSkillLabel;
	public GameObject pfTutorial;
	public GameObject pfTutorialText;
    public GameObject pfItemIconText;
	public GameObject pfEqSkillRange;
	public GameObject pfItemEquipFlag;
	public GameObject mapUnlockTxtEffect;
	public GameObject mapUnlockTxtBgEffect;
	public GameObject pfEquipNew;

	public GameObject pfDiscoveryHeroEmptySlotRect;
	public GameObject pfPopupDiscoveryQuestRankRect;

	void Awake()
	{
		// Later KPrefabSet components skip both registration and the atlas swap, but nothing here
		// destroys them.
		if (instance == null)
		{
			instance = this;

			if (pfItemAtlasBundle != null)
			{
				this.pfItemAtlas = pfItemAtlasBundle;
			}

			if (pfEquipAtlasBundle != null)
			{
				this.pfEquipAtlas = pfEquipAtlasBundle;
			}

			// The raid icon bundle replaces pfIconAtlas, since it has no field of its own.
			if (pfRaidIconsBundle != null)
			{
				this.pfIconAtlas = pfRaidIconsBundle;
			}
		}
	}

	/// <summary>
	/// Returns whichever component registered first in Awake, or null if none has woken yet.
	/// </summary>
	public static KPrefabSet Instance()
	{
		return instance;
	}

	/// <summary>
	/// Builds the sprite name as "c" plus the id, so id 12 gives "c12". It returns the first of
	/// portrait atlases 1 and 2 that contains that sprite. Atlas 3 is returned without any check,
	/// so an id found in neither still yields atlas 3. Atlases 1 and 2 must be assigned, or
	/// GetSprite is called on null.
	/// </summary>
	public UIAtlas GetPortraitAtlasWithHero(int id)
	{
		string spriteName = "c" + id;

		if (pfPortraitAtlas1.GetSprite(spriteName) != null)
		{
			return pfPortraitAtlas1;
		}
		else if (pfPortraitAtlas2.GetSprite(spriteName) != null)
		{
			return pfPortraitAtlas2;
		}
		else
		{
			return pfPortraitAtlas3;
		}
	}

	public AudioClip audioButtonDefault;
}
