// Stand-in for the game's assets loaded by path (RoR2.LegacyResourcesAPI, and the Addressables keys through
// UnityEngine.AddressableAssets.Addressables.resolver): plain content made by kind on first request; unknown paths are null.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => GameContent.Load(path, typeof(T)) as T;
        public static UnityEngine.Object Load(string path) => GameContent.Load(path, typeof(UnityEngine.Object));
    }

    internal static partial class GameContent
    {
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();

        internal static void Install()
        {
            UnityEngine.AddressableAssets.Addressables.resolver = (key, type) => Load(key, type);
        }

        internal static UnityEngine.Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!cache.TryGetValue(path, out UnityEngine.Object asset))
            {
                asset = Make(path);
                cache[path] = asset;
            }
            return asset && type.IsInstanceOfType(asset) ? asset : null;
        }

        internal static ContentPack BuildGamePack()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            foreach (string n in bodyTable.Keys)
            {
                GameObject body = Load<GameObject>("Prefabs/CharacterBodies/" + n + "Body");
                pack.bodyPrefabs.Add(body);
                if (IsSurvivor(n))
                {
                    SurvivorDef def = ScriptableObject.CreateInstance<SurvivorDef>();
                    def.name = def.cachedName = n;
                    def.bodyPrefab = body;
                    def.displayPrefab = Load<GameObject>("Prefabs/CharacterDisplays/" + n + "Display");
                    def.displayNameToken = n.ToUpperInvariant() + "_BODY_NAME";
                    def.desiredSortPosition = pack.survivorDefs.Count;
                    pack.survivorDefs.Add(def);
                }
                else pack.masterPrefabs.Add(Load<GameObject>("Prefabs/CharacterMasters/" + n + "Master"));
            }
            foreach (string n in projectileTable.Keys) pack.projectilePrefabs.Add(Load<GameObject>("Prefabs/Projectiles/" + n));
            pack.skillDefs.Add(gameSkillDefs.ToArray());
            pack.skillFamilies.Add(gameSkillFamilies.ToArray());
            pack.buffDefs.Add(new[] { RoR2Content.Buffs.HiddenInvincibility, RoR2Content.Buffs.Immune, RoR2Content.Buffs.Slow50, DLC2Content.Buffs.DisableAllSkills });
            pack.itemDefs.Add(new[] { RoR2Content.Items.Syringe, RoR2Content.Items.Hoof, RoR2Content.Items.Bear, RoR2Content.Items.Behemoth });
            pack.equipmentDefs.Add(new[] { RoR2Content.Equipment.Fruit, RoR2Content.Equipment.Meteor });
            pack.entityStateTypes.Add(new[] { typeof(EntityStates.Idle), typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.Uninitialized) });
            return pack;
        }

        static T Load<T>(string path) where T : UnityEngine.Object => (T)Load(path, typeof(T));

        // The supply drop's blueprint, crosshair and impact effect, as the game's state configuration sets them.
        internal static void OnCatalogsBuilt()
        {
            EntityStates.Captain.Weapon.SetupSupplyDrop.blueprintPrefab = Blueprint();
            EntityStates.Captain.Weapon.SetupSupplyDrop.crosshairOverridePrefab = Template("CaptainSupplyDropCrosshair");
            EntityStates.CaptainSupplyDrop.HitGroundState.effectPrefab = Load<GameObject>("Prefabs/Effects/ImpactEffects/CaptainSupplyDropImpact");
        }
    }
}
