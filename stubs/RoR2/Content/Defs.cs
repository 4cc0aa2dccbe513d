// Stand-in for the game's content definitions (RoR2: BuffDef, UnlockableDef, SurvivorDef, ItemDef, EquipmentDef, SkinDef,
// ModelSkinController, the catalog indices, and RoR2Content/DLC2Content: the game's own buffs, items and equipment).
using System;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum SkinIndex : uint { None = uint.MaxValue }
    public enum UnlockableIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum EntityStateIndex { Invalid = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isHidden;
        public bool isDebuff;
        public bool isCooldown;
        public Sprite iconSprite;
    }

    public class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index { get; set; } = UnlockableIndex.None;
        public string cachedName;
        public string nameToken;
        public bool hidden;
        public int sortScore;
        public Sprite achievementIcon;
        public Func<string> getHowToUnlockString = () => "";
        public Func<string> getUnlockedString = () => "";
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public bool hidden;
        public bool canRemove = true;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
        public bool canDrop = true;
        public bool isLunar;
        public bool isBoss;
        public float cooldown = 45f;
        public string nameToken;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
    }

    // A skin: its base skins first, then its renderer materials on the model's CharacterModel.
    public class SkinDef : ScriptableObject
    {
        public SkinIndex skinIndex { get; set; } = SkinIndex.None;
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public UnlockableDef unlockableDef;

        public void Apply(GameObject modelObject)
        {
            // In this stub a skin sets only renderer materials; the game's skins also replace
            // meshes and switch child objects on or off.
            if (baseSkins != null)
                foreach (SkinDef b in baseSkins) if (b && b != this) b.Apply(modelObject);
            CharacterModel.RendererInfo[] infos = skinDefParams ? skinDefParams.rendererInfos : null;
            if (infos == null || infos.Length == 0 || !modelObject) return;
            // As the game does, each renderer is found by its path under rootObject, so a skin also fits copies of the model.
            infos = (CharacterModel.RendererInfo[])infos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                infos[i].renderer = Resolve(modelObject, infos[i].renderer);
                if (infos[i].renderer && infos[i].defaultMaterial) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            CharacterModel model = modelObject.GetComponentInChildren<CharacterModel>(true);
            if (model) model.baseRendererInfos = infos;
        }

        Renderer Resolve(GameObject modelObject, Renderer r)
        {
            if (!r || !rootObject || r.transform.IsChildOf(modelObject.transform)) return r;
            string path = "";
            Transform t = r.transform;
            for (; t && t != rootObject.transform; t = t.parent) path = path.Length == 0 ? t.name : t.name + "/" + path;
            Transform found = !t ? null : path.Length == 0 ? modelObject.transform : modelObject.transform.Find(path);
            Renderer copy = found ? found.GetComponent(r.GetType()) as Renderer : null;
            return copy ? copy : r;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public CharacterModel characterModel;
        public int currentSkinIndex = -1;

        void Awake()
        {
            if (!characterModel) characterModel = GetComponent<CharacterModel>();
        }

        void Start()
        {
            if (currentSkinIndex < 0 && skins != null && skins.Length > 0) ApplySkin(0);
        }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    // The base game's own content, registered in the catalogs at boot.
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make<BuffDef>("bdHiddenInvincibility", b => b.isHidden = true);
            public static readonly BuffDef Immune = Make<BuffDef>("bdImmune", null);
            public static readonly BuffDef Slow50 = Make<BuffDef>("bdSlow50", b => b.isDebuff = true);
        }

        public static class Items
        {
            public static readonly ItemDef Syringe = Make<ItemDef>("Syringe", i => i.tier = ItemTier.Tier1);
            public static readonly ItemDef Hoof = Make<ItemDef>("Hoof", i => i.tier = ItemTier.Tier1);
            public static readonly ItemDef Bear = Make<ItemDef>("Bear", i => i.tier = ItemTier.Tier1);
            public static readonly ItemDef Behemoth = Make<ItemDef>("Behemoth", i => i.tier = ItemTier.Tier3);
        }

        public static class Equipment
        {
            public static readonly EquipmentDef Fruit = Make<EquipmentDef>("Fruit", null);
            public static readonly EquipmentDef Meteor = Make<EquipmentDef>("Meteor", e => e.isLunar = true);
        }

        public static class GameEndings
        {
            public static readonly GameEndingDef MainEnding = Make<GameEndingDef>("MainEnding", e => e.isWin = true);
            public static readonly GameEndingDef StandardLoss = Make<GameEndingDef>("StandardLoss", null);
        }

        internal static T Make<T>(string name, Action<T> setup) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            setup?.Invoke(def);
            return def;
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef DisableAllSkills = RoR2Content.Make<BuffDef>("bdDisableAllSkills", b => b.isDebuff = true);
        }
    }
}
