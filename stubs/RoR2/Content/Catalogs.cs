// Stand-in for the game's catalogs (RoR2.*Catalog): built once at boot from the loaded content packs; each definition
// gets its index, and lookups by index, name or type answer from what the packs held.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();
        public static int bodyCount => bodies.Count;
        public static IEnumerable<GameObject> allBodyPrefabs => bodies;

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < bodies.Count; i++) if (bodies[i] && bodies[i].name == bodyName) return (BodyIndex)i;
            return BodyIndex.None;
        }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < bodies.Count ? bodies[(int)bodyIndex] : null;
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex bodyIndex) { GameObject p = GetBodyPrefab(bodyIndex); return p ? p.GetComponent<CharacterBody>() : null; }
        public static string GetBodyName(BodyIndex bodyIndex) { GameObject p = GetBodyPrefab(bodyIndex); return p ? p.name : null; }

        internal static void Build(IEnumerable<GameObject> prefabs)
        {
            bodies.Clear();
            foreach (GameObject p in prefabs)
            {
                if (!p || bodies.Contains(p) || FindBodyIndex(p.name) != BodyIndex.None) continue;
                CharacterBody body = p.GetComponent<CharacterBody>();
                if (body) body.bodyIndex = (BodyIndex)bodies.Count;
                bodies.Add(p);
            }
        }
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        public static int survivorCount => survivors.Count;
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs
        {
            get { var list = new List<SurvivorDef>(survivors); list.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition)); return list; }
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => (int)survivorIndex >= 0 && (int)survivorIndex < survivors.Count ? survivors[(int)survivorIndex] : null;
        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex)
        {
            foreach (SurvivorDef s in survivors) if (s.bodyPrefab && BodyCatalog.FindBodyIndex(s.bodyPrefab) == bodyIndex && bodyIndex != BodyIndex.None) return s.survivorIndex;
            return SurvivorIndex.None;
        }
        public static BodyIndex GetBodyIndexFromSurvivorIndex(SurvivorIndex survivorIndex) { SurvivorDef s = GetSurvivorDef(survivorIndex); return s ? BodyCatalog.FindBodyIndex(s.bodyPrefab) : BodyIndex.None; }
        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) { foreach (SurvivorDef s in survivors) if (s.bodyPrefab == bodyPrefab) return s; return null; }

        internal static void Build(IEnumerable<SurvivorDef> defs)
        {
            survivors.Clear();
            foreach (SurvivorDef d in defs) { if (!d || survivors.Contains(d)) continue; d.survivorIndex = (SurvivorIndex)survivors.Count; survivors.Add(d); }
        }
    }

    public static class EntityStateCatalog
    {
        static readonly List<Type> types = new List<Type>();

        public static EntityStateIndex GetStateIndex(Type entityStateType) { int i = entityStateType == null ? -1 : types.IndexOf(entityStateType); return (EntityStateIndex)i; }
        public static Type GetStateType(EntityStateIndex index) => (int)index >= 0 && (int)index < types.Count ? types[(int)index] : null;

        // Finds a state type by full or assembly-qualified name among the catalog and the loaded assemblies.
        public static Type FindStateType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            string full = typeName.Split(',')[0].Trim();
            foreach (Type t in types) if (t.FullName == full) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(full, false);
                if (t != null && typeof(EntityState).IsAssignableFrom(t)) return t;
            }
            return null;
        }

        public static EntityState InstantiateState(Type stateType) =>
            stateType != null && typeof(EntityState).IsAssignableFrom(stateType) && !stateType.IsAbstract ? (EntityState)Activator.CreateInstance(stateType) : null;
        public static EntityState InstantiateState(SerializableEntityStateType serializable) => InstantiateState(serializable.stateType);
        public static EntityState InstantiateState(EntityStateIndex index) => InstantiateState(GetStateType(index));

        internal static void Build(IEnumerable<Type> stateTypes)
        {
            types.Clear();
            foreach (Type t in stateTypes) if (t != null && typeof(EntityState).IsAssignableFrom(t) && !types.Contains(t)) types.Add(t);
        }
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        public static BuffDef[] buffDefs => defs.ToArray();
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => (int)buffIndex >= 0 && (int)buffIndex < defs.Count ? defs[(int)buffIndex] : null;
        public static BuffIndex FindBuffIndex(string buffName) { foreach (BuffDef d in defs) if (d.name == buffName) return d.buffIndex; return BuffIndex.None; }

        internal static void Build(IEnumerable<BuffDef> buffs)
        {
            defs.Clear();
            foreach (BuffDef d in buffs) { if (!d || defs.Contains(d)) continue; d.buffIndex = (BuffIndex)defs.Count; defs.Add(d); }
        }
    }

    public static class UnlockableCatalog
    {
        static readonly List<UnlockableDef> defs = new List<UnlockableDef>();
        public static int unlockableCount => defs.Count;
        public static UnlockableDef GetUnlockableDef(string name) { foreach (UnlockableDef d in defs) if (d.cachedName == name) return d; return null; }
        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        internal static void Build(IEnumerable<UnlockableDef> unlockables)
        {
            defs.Clear();
            foreach (UnlockableDef d in unlockables)
            {
                if (!d || defs.Contains(d)) continue;
                if (string.IsNullOrEmpty(d.cachedName)) d.cachedName = d.name;
                d.index = (UnlockableIndex)defs.Count;
                defs.Add(d);
            }
        }
    }

    // Skins per body: the ModelSkinController on each body prefab's model.
    public static class SkinCatalog
    {
        static readonly List<SkinDef> all = new List<SkinDef>();
        static readonly List<SkinDef[]> byBody = new List<SkinDef[]>();
        public static int skinCount => all.Count;

        public static SkinDef GetSkinDef(SkinIndex skinIndex) => (int)skinIndex >= 0 && (int)skinIndex < all.Count ? all[(int)skinIndex] : null;
        public static SkinDef[] GetBodySkinDefs(BodyIndex bodyIndex) => (int)bodyIndex >= 0 && (int)bodyIndex < byBody.Count ? byBody[(int)bodyIndex] : new SkinDef[0];
        public static SkinDef[] FindSkinsForBody(BodyIndex bodyIndex) => GetBodySkinDefs(bodyIndex);
        public static int GetBodySkinCount(BodyIndex bodyIndex) => GetBodySkinDefs(bodyIndex).Length;
        public static SkinDef FindCurrentSkinDefForBodyInstance(GameObject bodyObject)
        {
            ModelSkinController c = SkinsOf(bodyObject);
            return c && c.currentSkinIndex >= 0 && c.currentSkinIndex < c.skins.Length ? c.skins[c.currentSkinIndex] : null;
        }

        internal static ModelSkinController SkinsOf(GameObject bodyObject)
        {
            ModelLocator locator = bodyObject ? bodyObject.GetComponent<ModelLocator>() : null;
            Transform model = locator ? locator.modelTransform : null;
            return model ? model.GetComponent<ModelSkinController>() : null;
        }

        internal static void Build(IEnumerable<SkinDef> extra)
        {
            all.Clear();
            byBody.Clear();
            for (int i = 0; i < BodyCatalog.bodyCount; i++)
            {
                ModelSkinController c = SkinsOf(BodyCatalog.GetBodyPrefab((BodyIndex)i));
                SkinDef[] skins = c && c.skins != null ? (SkinDef[])c.skins.Clone() : new SkinDef[0];
                byBody.Add(skins);
                foreach (SkinDef s in skins) Add(s);
            }
            foreach (SkinDef s in extra) Add(s);
        }

        static void Add(SkinDef s)
        {
            if (!s || all.Contains(s)) return;
            s.skinIndex = (SkinIndex)all.Count;
            all.Add(s);
        }
    }

    public static class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();
        public static int itemCount => defs.Count;
        public static IEnumerable<ItemDef> allItemDefs => defs;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => (int)itemIndex >= 0 && (int)itemIndex < defs.Count ? defs[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string itemName) { foreach (ItemDef d in defs) if (d.name == itemName) return d.itemIndex; return ItemIndex.None; }

        internal static void Build(IEnumerable<ItemDef> items)
        {
            defs.Clear();
            foreach (ItemDef d in items) { if (!d || defs.Contains(d)) continue; d.itemIndex = (ItemIndex)defs.Count; defs.Add(d); }
        }
    }

    public static class EquipmentCatalog
    {
        static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static int equipmentCount => defs.Count;
        public static EquipmentDef[] equipmentDefs => defs.ToArray();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string equipmentName) { foreach (EquipmentDef d in defs) if (d.name == equipmentName) return d.equipmentIndex; return EquipmentIndex.None; }

        internal static void Build(IEnumerable<EquipmentDef> items)
        {
            defs.Clear();
            foreach (EquipmentDef d in items) { if (!d || defs.Contains(d)) continue; d.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(d); }
        }
    }

    public static class ProjectileCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        public static int projectilePrefabCount => prefabs.Count;
        public static GameObject GetProjectilePrefab(int projectileIndex) => projectileIndex >= 0 && projectileIndex < prefabs.Count ? prefabs[projectileIndex] : null;
        public static int GetProjectileIndex(GameObject projectileObject) => projectileObject ? prefabs.IndexOf(projectileObject) : -1;
        public static int FindProjectileIndex(string projectileName) { for (int i = 0; i < prefabs.Count; i++) if (prefabs[i] && prefabs[i].name == projectileName) return i; return -1; }

        internal static void Build(IEnumerable<GameObject> projectiles)
        {
            prefabs.Clear();
            foreach (GameObject p in projectiles) if (p && !prefabs.Contains(p)) prefabs.Add(p);
        }
    }

    // Builds every catalog from the loaded packs, in the game's order (bodies before skins and survivors).
    internal static class Catalogs
    {
        internal static void Build(List<ContentPack> packs)
        {
            IEnumerable<T> All<T>(Func<ContentPack, NamedAssetCollection<T>> pick) { foreach (ContentPack p in packs) foreach (T t in pick(p)) yield return t; }
            EntityStateCatalog.Build(All(p => p.entityStateTypes));
            BuffCatalog.Build(All(p => p.buffDefs));
            ItemCatalog.Build(All(p => p.itemDefs));
            EquipmentCatalog.Build(All(p => p.equipmentDefs));
            UnlockableCatalog.Build(All(p => p.unlockableDefs));
            SkillCatalog.Build(All(p => p.skillDefs), All(p => p.skillFamilies));
            BodyCatalog.Build(All(p => p.bodyPrefabs));
            SkinCatalog.Build(All(p => p.skinDefs));
            SurvivorCatalog.Build(All(p => p.survivorDefs));
            ProjectileCatalog.Build(All(p => p.projectilePrefabs));
            MasterCatalog.Build(All(p => p.masterPrefabs));
        }
    }

    public static class MasterCatalog
    {
        static readonly List<GameObject> masters = new List<GameObject>();
        public static IEnumerable<GameObject> allMasters => masters;
        public static GameObject FindMasterPrefab(string name) { foreach (GameObject m in masters) if (m && m.name == name) return m; return null; }
        internal static void Build(IEnumerable<GameObject> prefabs) { masters.Clear(); foreach (GameObject m in prefabs) if (m && !masters.Contains(m)) masters.Add(m); }
    }
}
