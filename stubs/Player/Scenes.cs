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
            EngineLoop.RegisterScene("MainUI", () => UIRoot(true).pgHome.name = "PageHome");
            EngineLoop.RegisterScene("Battle", Battle);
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
            root.AddComponent<KPrefabSet>();
            KMainUI ui = root.AddComponent<KMainUI>();
            foreach (Component c in new Component[] { ui.pgHeroList, ui.pgMap, ui.pgDiscovery, ui.pgGuildDiscovery })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            foreach (Component c in main ? new Component[0] : new Component[] { ui.pgHome, ui.uiHeader, ui.discoveryMap, ui.guildDiscoveryMap, ui.worldMap, ui.eventMap })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            foreach (Component c in title ? new Component[0] : new Component[] { ui.pgTitle, ui.uiDownload })
                Object.DestroyImmediate(c.transform.parent.gameObject);
            return ui;
        }

        static void Title()
        {
            KPageTitle title = UIRoot(false, true).pgTitle;
            Object.DestroyImmediate(title.currentPop.transform.parent.gameObject);
            foreach (UIButton b in new[] { title.btnFastCreate, title.btnAccountLogin, title.btnLogin, title.btnChangeAccount })
            {
                GameObject holder = b.transform.parent.gameObject;
                b.transform.parent = title.containerAccount.transform;
                Object.DestroyImmediate(holder);
            }
        }

        static void Battle()
        {
            UIRoot(false);
            GameObject core = Root("UICore", "UICore");
            core.AddComponent<KStage>();
            core.AddComponent<KTimeController>();
            core.AddComponent<KAudio>();
            core.AddComponent<AudioSource>();
            core.AddComponent<KBattleController>();
            core.AddComponent<KReplay>();
            Root("UIGold", "UIGold");
            Root("UITreasure", "UITreasure");
            Root("BattleTutorial", "battleTutorial").AddComponent<KBattleTutorialController>();
        }
    }
}
