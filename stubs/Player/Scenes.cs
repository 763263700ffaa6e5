// Stand-in for the game's Unity scenes (scene files are not written): each builder creates the scene's root
// objects with their real components and the tags that the code looks up. The roots are copies of blank
// placeholders, so the prefab and child fields that the scene files would set are placeholders of their own;
// the builders drop the pages that a scene does not hold and place the title's account buttons in their container.
using UnityEngine;

namespace Player
{
    public static class Scenes
    {
        public static void Register()
        {
            EngineLoop.RegisterScene("Title", Title);
            EngineLoop.RegisterScene("Loading", () => { UIRoot(false); Root("Loading").AddComponent<KLoading>(); });
            // The Android plug-in starts with the home (the in-app purchase and push start: KIAPManager).
            EngineLoop.RegisterScene("MainUI", () => { UIRoot(true).pgHome.name = "PageHome"; KIAPManager.ShareManager(); });
            EngineLoop.RegisterScene("Battle", Battle);
            // The developer scenes: the test menu and the asset-bundle test (named on the command line), the prototype stage
            // that the menu's exit loads, the character viewer that its character button loads, and the skill simulator.
            EngineLoop.RegisterScene("Menu", () => { Root("Menu").AddComponent<KMenu>(); Root("DebugPanel").AddComponent<KDebugPanel>(); });
            EngineLoop.RegisterScene("AssetBundle", () => Root("AssetBundle").AddComponent<KAssetBundle>());
            EngineLoop.RegisterScene("NguiTest", NguiTest);
            EngineLoop.RegisterScene("Character", Character);
            EngineLoop.RegisterScene("simulator", Simulator);
            EngineSettings.SceneOnly.Add(typeof(KBattleController));
        }

        static GameObject Root(string name, string tag = null)
        {
            GameObject g = (GameObject)Object.Instantiate(GameObject.Placeholder(name));
            g.name = name;
            if (tag != null) g.tag = tag;
            return g;
        }

        // The UIRoot with KMainUI and KPrefabSet; the main pages only in MainUI, the title page only in Title.
        static KMainUI UIRoot(bool main, bool title = false)
        {
            Root("Main Camera", "MainCamera").AddComponent<Camera>();
            GameObject root = Root("UIRoot", "UIRoot");
            root.AddComponent<UIRoot>();
            KPrefabSet set = root.AddComponent<KPrefabSet>();
            // The prefabs' first tabs are open: their other tabs' lists start hidden.
            set.pfPageFriend.GetComponent<KPageFriendList>().applyListGrid.gameObject.SetActive(false);
            // A mail's bonus labels start hidden: the popup shows one for each kind of attachment.
            KPopupMailDetail mail = set.pfPageMail.GetComponent<KPageMails>().pfMailDetail.GetComponent<KPopupMailDetail>();
            foreach (UILabel l in new[] { mail.bonusLabel1, mail.bonusLabel2, mail.bonusLabel3, mail.bonusLabel4, mail.bonusLabel5, mail.bonusLabel6 })
                l.gameObject.SetActive(false);
            HeroPages(set);
            HomePages(set);
            Tutorial(set);
            KMainUI ui = root.AddComponent<KMainUI>();
            ui.uiCamera.gameObject.AddComponent<UICamera>();
            foreach (Component c in new Component[] { ui.pgHeroList, ui.pgMap, ui.pgDiscovery, ui.pgGuildDiscovery })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            foreach (Component c in main ? new Component[0] : new Component[] { ui.pgHome, ui.uiHeader, ui.battlefield, ui.discoveryMap, ui.guildDiscoveryMap, ui.worldMap, ui.eventMap })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            foreach (Component c in title ? new Component[0] : new Component[] { ui.pgTitle, ui.uiDownload })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            if (main) DiscoveryMaps(ui);
            if (main) TutorialTags(ui);
            return ui;
        }

        // The discovery maps' nodes, which the scene holds under questsGOBJ: each a sprite named by its node id, whose
        // ten-thousands digit is its kind (3: a chest).
        static void DiscoveryMaps(KMainUI ui)
        {
            foreach (string id in new[] { "40001", "40002", "20001", "30001" })
                Named(ui.discoveryMap.questsGOBJ, id).AddComponent<UISprite>();
            foreach (string id in new[] { "10501", "10502", "20501", "30001" })
                Named(ui.guildDiscoveryMap.questsGOBJ, id).AddComponent<UISprite>();
        }

        // The reward row's parts stand under its first child, as in its prefab: the row adds its bonus entries after it;
        // its go button opens the task's page. The bag's hero popup is a prefab of its own, with the tag the bag finds it by.
        // The settings page's toggles run its handlers; its hp-bar position toggles, one group: bottom, left, right, each
        // touch reports its position (the handler turns that toggle on). Its bind popup
        // (the title's account popup) holds no title page: a prefab refers to no scene object.
        static void HomePages(KPrefabSet set)
        {
            GameObject row = set.pfReward.GetComponent<KPageReward>().pfRewardItem;
            row.GetComponent<UIDragScrollView>();
            KUIRewardItem item = row.GetComponent<KUIRewardItem>();
            item.goPageBtn.onClick.Add(new EventDelegate(item, "GOPageClicked"));
            Transform parts = row.transform.Find("parts");
            foreach (Transform c in row.transform)
                if (c != parts) c.parent = parts;
            KPageBag bag = set.pfPageBag.GetComponent<KPageBag>();
            Object.DestroyImmediate(bag.popupSelectHero.transform.parent.gameObject);
            bag.popupSelectHero = GameObject.Placeholder("popupSelectHero");
            bag.popupSelectHero.tag = "PopSelectHero";
            KPageConfig config = set.pfConfig.GetComponent<KPageConfig>();
            config.togSE.onChange.Add(new EventDelegate(config, "OnTogSeChange"));
            config.togBGM.onChange.Add(new EventDelegate(config, "OnTogBgmChange"));
            config.togBGEffect.onChange.Add(new EventDelegate(config, "OnTogBgEffectChange"));
            config.togSkillEffect.onChange.Add(new EventDelegate(config, "OnTogSkillEffectChange"));
            config.togBloodPosition = new UIToggle[3];
            for (int i = 0; i < 3; i++)
            {
                config.togBloodPosition[i] = config.transform.Find("togBloodPosition" + i).gameObject.AddComponent<UIToggle>();
                config.togBloodPosition[i].group = 1;
                EventDelegate blood = new EventDelegate(config, "OnChangeBloodPosition");
                blood.parameters[0].value = i;
                config.togBloodPosition[i].gameObject.AddComponent<UIButton>().onClick.Add(blood);
            }
            KPopAccountCreate bind = config.pfBind.GetComponent<KPopAccountCreate>();
            Object.DestroyImmediate(bind.pageTitle.transform.parent.gameObject);
            bind.pageTitle = null;
        }

        // The hero page prefab: its tag, its crystal buttons (each holds its icon and reports its index) and the
        // widgets of its skill rows (the level-up button first); the summon result page's widgets, which it finds by name,
        // and its confirm button. The tutorials' tags on the hero list's grid, the hero page's crystal buttons, weapon slot,
        // close (back) button, rank-up and EXP buttons, skill tab (it shows the skills) and skill grid, the gem popup's add
        // button, and the EXP popup's item grid (each row's add button) and close button.
        static void HeroPages(KPrefabSet set)
        {
            set.pfPageHero.tag = "PageHero";
            KPageHero hero = set.pfPageHero.GetComponent<KPageHero>();
            UISprite[] buttons = { hero.crystalButton1, hero.crystalButton2, hero.crystalButton3, hero.crystalButton4, hero.crystalButton5, hero.crystalButton6, hero.crystalButton7, hero.crystalButton8 };
            UISprite[] icons = { hero.crystalIcon1, hero.crystalIcon2, hero.crystalIcon3, hero.crystalIcon4, hero.crystalIcon5, hero.crystalIcon6, hero.crystalIcon7, hero.crystalIcon8 };
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].gameObject.AddComponent<UIButton>();
                buttons[i].gameObject.AddComponent<KUICrystalButton>().crystalIndex = i + 1;
                icons[i].transform.parent.parent = buttons[i].transform;
                buttons[i].tag = "heroCrystal" + (i + 1);
            }
            set.pfPageHeroList.GetComponent<KPageHeroList>().gridMyHeroes.tag = "heroListGrid";
            KPopupAddCrystal gem = set.pfAssemblyGem.GetComponent<KPopupAddCrystal>();
            Wire(gem.addCrystalButton, "gemAddBtn", gem, "addButtonClicked");
            hero.equipSlotWeapon.tag = "heroWeapRect";
            hero.closeButton.tag = "heroCloseBtn";
            hero.closeButton.AddComponent<KUIBackButton>();
            Wire(hero.crystalUpButton, "crystalUpBtn", hero, "crystalUp");
            Wire(hero.addExpButton, "heroExpBtn", hero, "AddExpButtonClicked");
            hero.skillTabButton.tag = "skillTab";
            hero.skillTabButton.tabType = 3;
            hero.gridSkills.tag = "skillGrid";
            KPopupHeroAddExp exp = hero.pfPopupAddExp.GetComponent<KPopupHeroAddExp>();
            exp.itemList.tag = "expGrid";
            UIButton add = exp.pfAddExpRect.GetComponent<KUIItemHeroAddExpRect>().addButton;
            add.name = add.transform.parent.name = "AddButton";
            GameObject close = Named(exp.gameObject, "closeButton");
            close.AddComponent<BoxCollider>();
            Wire(close.AddComponent<UIButton>(), "expCloseBtn", exp, "Close");
            Named(hero.prefabSkillGrid, "lvlup_btn").AddComponent<KUIHeroSkillLevelUpButton>().gameObject.AddComponent<BoxCollider>();
            foreach (string n in new[] { "skill_name", "skill_lv", "skill_gold" })
                Named(hero.prefabSkillGrid, n).AddComponent<UILabel>();
            GameObject summon = set.pfPageSummonResult;
            foreach (string n in new[] { "Hero Name", "ToStoreLabel", "DesTitle", "DesLabel" })
                Named(summon, n).AddComponent<UILabel>();
            foreach (string n in new[] { "SpriteS1", "SpriteS2", "SpriteS3", "NewFlag" })
                Named(summon, n).AddComponent<UISprite>();
            GameObject confirm = Named(summon, "Button Confirm");
            confirm.tag = "resultButton";
            confirm.AddComponent<BoxCollider>();
            confirm.AddComponent<UIButton>().onClick.Add(new EventDelegate(summon.GetComponent<KPageSummonResult>(), "OpenHero"));
            GameObject classIcon = Named(summon, "ClassIcon");
            classIcon.AddComponent<UISprite>();
            Named(classIcon, "Label").AddComponent<UILabel>();
        }

        // The tutorial prefab: the touch blocker (a panel holding the layer that catches taps, whose skip button reports
        // to it) and the highlight with its two particle effects. The dialog prefab and the gacha page's buttons carry the
        // tags the tutorial looks for (its button plays the next line, its skip label skips); the pages and popups it
        // tells apart by name have their prefabs' names. The buttons its steps highlight (the draws, the gacha result's
        // confirm, the forge's build, its confirmation and the equip button, the quest's start, the formation's start and
        // the friend page's own assist hero) and the rename popup's confirm run their handlers. The formation's hero grid is
        // tagged too.
        static void Tutorial(KPrefabSet set)
        {
            GameObject blocker = Named(set.pfTutorial, "hideTouchPanel");
            blocker.AddComponent<UIPanel>();
            blocker.SetActive(false);
            KForbidTouchLayer layer = Named(blocker, "clickLayer").AddComponent<KForbidTouchLayer>();
            // The layer covers the screen, 960 x 640 in the UI's units (pixels).
            layer.gameObject.AddComponent<BoxCollider>().size = new Vector3(960f, 640f, 1f);
            layer.button = Named(layer.gameObject, "btnSkip");
            layer.button.AddComponent<UIButton>().onClick.Add(new EventDelegate(layer, "ButtonClicked"));
            GameObject highlight = Named(set.pfTutorial, "tutorialSp");
            Named(highlight, "effect0").AddComponent<ParticleSystem>();
            Named(highlight, "effect1").AddComponent<ParticleSystem>();
            set.pfDialog.tag = "panelConversation";
            KUIDialog dialog = set.pfDialog.GetComponent<KUIDialog>();
            dialog.btn.onClick.Add(new EventDelegate(dialog, "PlayNext"));
            dialog.skipLabel.AddComponent<UIButton>().onClick.Add(new EventDelegate(dialog, "Skip"));
            GameObject[] pages = { set.pfPageGacha, set.pfPageSummonResult, set.pfPageHero, set.pfPageHeroList, set.pfPageMap, set.pfPageFormation, set.pfReward,
                set.pfPageFriend, set.pfAssemblyGem, set.pfPageQuest, set.pfPageQuest.GetComponent<KPageQuest>().pfMopUp, set.pfPlayerLvUp };
            string[] names = { "PageGacha", "PageSummonResult", "PageHero", "PageHeroList", "PageMap", "PageFormation", "PageReward",
                "PageFriendList", "PageAssemblyGem", "PageQuest", "PopMopUp", "PopupPlayerLvUp" };
            for (int i = 0; i < pages.Length; i++)
                pages[i].name = names[i];
            KPageGacha gacha = set.pfPageGacha.GetComponent<KPageGacha>();
            Wire(gacha.btnOneGold, "gachaGold", gacha, "OneGoldButtonClicked");
            Wire(gacha.btnOneSoul, "gachaSoul", gacha, "OneSoulButtonClicked");
            KPopupGachaResult result = gacha.popupGachaResultPrefab.GetComponent<KPopupGachaResult>();
            Wire(result.retryBtn11, "gachaBack", result, "RetryButton11Clicked");
            KPageUpgrade upgrade = set.pfPageUpgrade.GetComponent<KPageUpgrade>();
            Wire(upgrade.equipButton, "buildBtn", upgrade, "BuildClicked");
            KPopConfirmBuild build = upgrade.prefabConfirmPopup.GetComponent<KPopConfirmBuild>();
            Wire(build.buildButton, "confirmBuildBtn", build, "BuildClicked");
            KPopupBuildSuccess built = build.prefabBuildSuccess.GetComponent<KPopupBuildSuccess>();
            Wire(built.equipBtn.transform, "equipOnBtn", built, "EquipClicked");
            KPopupChangeName rename = set.pfPopupName.GetComponent<KPopupChangeName>();
            rename.confirmBtn.onClick.Add(new EventDelegate(rename, "OnSubmitClick"));
            KPageFriendList friends = set.pfPageFriend.GetComponent<KPageFriendList>();
            Wire(friends.selfAssist.frame, "myAssistBtn", friends, "ChangeAssistButtonClicked");
            KPageQuest quest = set.pfPageQuest.GetComponent<KPageQuest>();
            Wire(quest.btnGo, "questStartBtn", quest, "OpenFormation");
            KPageFormation form = set.pfPageFormation.GetComponent<KPageFormation>();
            // The hero list's grid stands in its scroll view and holds only the hero cards.
            form.gridHeroList.tag = "formHeroGrid";
            form.gridHeroList.transform.parent.parent = form.listScroll.transform;
            Wire(form.okButton, "formStartBtn", form, "SaveFormStartBattle");
            // A hero card's first child is its frame, which takes the touch.
            Transform card = form.prefabHeroFace.transform, frame = card.GetComponent<KUIHeroFace>().frame.transform, holder = frame.parent;
            frame.parent = card;
            Object.DestroyImmediate(holder.gameObject);
            foreach (Transform c in card)
                if (c != frame) { c.parent = null; c.parent = card; }
        }

        // A button that a tutorial highlights by TAG and that runs METHOD of TARGET, as its prefab wires it.
        static void Wire(Component button, string tag, MonoBehaviour target, string method)
        {
            button.tag = tag;
            button.GetComponent<UIButton>().onClick.Add(new EventDelegate(target, method));
        }

        // The objects the tutorial's highlights find by tag: the home page's buttons (each opens its page), the
        // header's back (it goes back a page) and friend (it opens the friends) buttons, the map camera and the world map's quest 1 (it opens
        // the quest).
        static void TutorialTags(KMainUI ui)
        {
            foreach (string[] b in new[] { new[] { "homeGacha", "GachaClicked" }, new[] { "homeHero", "HeroClicked" }, new[] { "homeMap", "MapClicked" }, new[] { "homeReward", "RewardClicked" } })
            {
                GameObject button = Named(ui.pgHome.gameObject, b[0]);
                button.tag = b[0];
                button.AddComponent<BoxCollider>();
                button.AddComponent<UIButton>().onClick.Add(new EventDelegate(ui.pgHome, b[1]));
            }
            ui.uiHeader.backButton.tag = "headerButtonBack";
            ui.uiHeader.backButton.AddComponent<KUIBackButton>();
            ui.mapCamera.tag = "mapCamera";
            GameObject quest1 = Named(ui.worldMap.gameObject, "questBtn1");
            quest1.tag = "questBtn1";
            quest1.AddComponent<BoxCollider>();
            quest1.AddComponent<UIButton>().onClick.Add(new EventDelegate(() => KMainUI.OpenQuest(1)));
            Wire(ui.uiHeader.friendBtn, "friendBtn", ui.uiHeader, "GoToFriend");
        }

        static GameObject Named(GameObject parent, string name)
        {
            GameObject g = parent.AddChild();
            g.name = name;
            return g;
        }

        static void Title()
        {
            KPageTitle title = UIRoot(false, true).pgTitle;
            title.refreshFrequence = 10f;
            Object.DestroyImmediate(title.currentPop.transform.parent.gameObject);
            foreach (UIButton b in new[] { title.btnFastCreate, title.btnAccountLogin, title.btnLogin, title.btnChangeAccount })
            {
                GameObject holder = b.transform.parent.gameObject;
                b.transform.parent = title.containerAccount.transform;
                Object.DestroyImmediate(holder);
            }
        }

        // The prototype stage: its controller (tagged), the character buttons 1-3, the 3x3 formation grid and a stage button.
        static void NguiTest()
        {
            Root("MainUIController", "MainUIController").AddComponent<KMainUIController>();
            for (int i = 1; i <= 3; i++)
                Root("Character" + i).AddComponent<KUICharacter>().index = i;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                {
                    KUIGrid g = Root("Grid" + r + c).AddComponent<KUIGrid>();
                    g.gridRow = r;
                    g.gridCol = c;
                }
            Root("Stage1").AddComponent<KUIStage>().myStageNumber = 1;
        }

        // The character viewer: the camera, the model with its hair point holding its hair (hair001), its bones and its
        // label, and the viewer that turns it.
        static void Character()
        {
            Root("Main Camera", "MainCamera").AddComponent<Camera>().gameObject.AddComponent<KCameraControl>();
            GameObject model = Root("Character");
            KCharacterCustomization custom = model.AddComponent<KCharacterCustomization>();
            GameObject holder = custom.hair.parent.gameObject;
            custom.hair.name = "hair001";
            custom.hair.parent = custom.hairPoint;
            Object.DestroyImmediate(holder);
            KScaleBones bones = model.AddComponent<KScaleBones>();
            bones.headScale = bones.handsScale = bones.bodyScale = bones.legsScale = 1f;
            Root("Label").AddComponent<KCharacterLabel>().transform.parent = model.transform;
            Root("Viewer").AddComponent<KLookCharacter>().character = model.transform;
        }

        // The skill simulator: its config reader, and a model with two effect points (tagged ePoint).
        static void Simulator()
        {
            Root("Simulator").AddComponent<KSimulatorController>();
            GameObject model = Root("Model");
            foreach (GameObject point in Children(model, "ePoint", 2))
                point.tag = "ePoint";
            model.AddComponent<KCharacterSimulator>();
        }

        // N placeholder children of PARENT named NAME0.., as a scene's list of objects (layers, containers) holds them.
        static GameObject[] Children(GameObject parent, string name, int n)
        {
            GameObject[] children = new GameObject[n];
            for (int i = 0; i < n; i++)
            {
                children[i] = Root(name + i);
                children[i].transform.parent = parent.transform;
            }
            return children;
        }

        // The battle scene: the leader (the virtual character the camera follows), the background layers, and the
        // UICore object with the stage, its view and the battle controller with its view, which the scene file links.
        static void Battle()
        {
            UIRoot(false);
            KCharacterController leader = new GameObject("Leader") { tag = "Leader" }.AddComponent<KCharacterController>();
            GameObject background = Root("Background");
            KBackGroudController bg = background.AddComponent<KBackGroudController>();
            bg.BG = Children(background, "BG", 4);
            GameObject core = Root("UICore", "UICore");
            KStage stage = core.AddComponent<KStage>();
            core.AddComponent<KTimeController>();
            core.AddComponent<KAudio>();
            core.AddComponent<AudioSource>();
            KBattleController bc = core.AddComponent<KBattleController>();
            KReplay replay = core.AddComponent<KReplay>();
            Object.DestroyImmediate(replay.characterReplay.transform.parent.gameObject);
            replay.stage = stage;
            // The win popup's level row stands in a panel of its own, which a replay's result hides (KPopBattleWin.SetPvp).
            Transform level = bc.pfPopupWin.AddComponent<KPopBattleWin>().labelLv.transform.parent;
            GameObject panel = GameObject.Placeholder("levelPanel");
            panel.transform.parent = level.parent;
            level.parent = panel.transform;
            bc.backgroundController = bg;
            bc.mainCharacter = leader;
            bc.timeController = core.GetComponent<KTimeController>();
            stage.stageView.stage = stage;
            bc.battleView.battleController = bc;
            bc.battleView.stage = stage;
            bc.battleView.UIContainer = Children(bc.battleView.gameObject, "UIContainer", 3);
            bc.battleView.charaterStatusBar = new GameObject[6];
            bc.battleView.statusBarPrefab = new[] { GameObject.Placeholder("statusBarPrefab0"), GameObject.Placeholder("statusBarPrefab1") };
            // The first-aid sound (the core's AudioSource keeps the placeholders from adding one).
            bc.battleView.restoreAudio = bc.battleView.gameObject.AddComponent<AudioSource>();
            // The battlefield piece added for each further wave carries background layers of its own.
            stage.stageView.battlefield.AddComponent<KBackGroudController>().BG = Children(stage.stageView.battlefield, "BG", 4);
            // The Go button between waves moves the battle on to the next wave.
            bc.battleView.buttonGo.AddComponent<UIButton>().onClick.Add(new EventDelegate(bc.battleView.buttonGo.AddComponent<KMenu>(), "moveForward"));
            Root("UIGold", "UIGold");
            Root("UITreasure", "UITreasure");
            Root("BattleTutorial", "battleTutorial").AddComponent<KBattleTutorialController>();
        }
    }
}
