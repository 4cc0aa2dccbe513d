// Stand-in for the game's application object (RoR2.RoR2Application): at Start it loads the content (providers, packs,
// catalogs), creates the console, collects achievements, signs in the local user and raises onLoad.
using System;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;
        public static event Action onLoad;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static bool loadFinished { get; private set; }
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
        /// <summary>
        /// Both values are fixed here, so callers always see a single-player session; in the game
        /// they depend on the network state.
        /// </summary>
        public static bool isInSinglePlayer => true;
        public static bool isInMultiPlayer => false;

        void Awake()
        {
            instance = this;
            GameContent.Install();
        }

        void Start()
        {
            if (loadFinished) return;
            ContentManager.LoadContent(GameContent.BuildGamePack());
            Catalogs.Build(ContentManager.allLoadedContentPacks);
            GameContent.OnCatalogsBuilt();
            new GameObject("Console").AddComponent<Console>();
            AchievementManager.CollectAchievementDefs();
            LocalUserManager.SignIn(new UserProfile());
            loadFinished = true;
            Debug.Log("RoR2Application loaded: " + BodyCatalog.bodyCount + " bodies, " + SurvivorCatalog.survivorCount + " survivors, "
                      + Skills.SkillCatalog.skillCount + " skills, " + BuffCatalog.buffCount + " buffs, "
                      + UnlockableCatalog.unlockableCount + " unlockables, " + AchievementManager.achievementCount + " achievements");
            if (onLoad == null) return;
            foreach (Action handler in onLoad.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogError("onLoad handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + " failed: " + e); }
            }
        }

        void Update()
        {
            UserAchievementManager.UpdateAll();
            onUpdate?.Invoke();
        }

        void FixedUpdate() => onFixedUpdate?.Invoke();
    }
}
