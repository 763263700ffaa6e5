// Stand-in for the game's Unity scenes (scene files are not written): each builder creates the scene's root
// objects with their real components and the tags that the code looks up. The roots are copies of blank
// placeholders, so the prefab and child fields that the scene files would set are placeholders of their own.
using UnityEngine;

namespace Player
{
    public static class Scenes
    {
        public static void Register()
        {
            EngineLoop.RegisterScene("Title", () => UIRoot());
            EngineLoop.RegisterScene("Loading", () => { UIRoot(); Root("Loading").AddComponent<KLoading>(); });
            EngineLoop.RegisterScene("MainUI", () => UIRoot().pgHome.name = "PageHome");
            EngineLoop.RegisterScene("Battle", Battle);
        }

        static GameObject Root(string name, string tag = null)
        {
            GameObject g = (GameObject)Object.Instantiate(GameObject.Placeholder(name));
            g.name = name;
            if (tag != null) g.tag = tag;
            return g;
        }

        static KMainUI UIRoot()
        {
            Root("Main Camera", "MainCamera").AddComponent<Camera>();
            GameObject root = Root("UIRoot", "UIRoot");
            root.AddComponent<UIRoot>();
            root.AddComponent<KPrefabSet>();
            return root.AddComponent<KMainUI>();
        }

        static void Battle()
        {
            UIRoot();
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
