// Stand-in for the Ancient Scepter mod: its plugin (GUID com.DestroyedClone.AncientScepter) and
// AncientScepterItem.RegisterScepterSkill, which records each upgrade it is given and logs it.
using System.Collections.Generic;
using BepInEx;
using RoR2.Skills;

namespace AncientScepter
{
    [BepInPlugin(ModGuid, "StandaloneAncientScepter", "1.1.0")]
    public class AncientScepterMain : BaseUnityPlugin
    {
        public const string ModGuid = "com.DestroyedClone.AncientScepter";
        public static AncientScepterMain instance;

        public void Awake()
        {
            instance = this;
            AncientScepterItem.instance = new AncientScepterItem();
        }
    }

    public class AncientScepterItem
    {
        public struct ScepterReplacer
        {
            public string bodyName;
            public SkillDef replDef;
            public SkillDef trgtDef;
        }

        public static AncientScepterItem instance { get; internal set; }
        public readonly List<ScepterReplacer> scepterReplacers = new List<ScepterReplacer>();

        // Returns false for an incomplete or repeated registration, as the mod does.
        public bool RegisterScepterSkill(SkillDef replacingDef, string targetBodyName, SkillDef targetDef)
        {
            if (replacingDef == null || targetDef == null || string.IsNullOrEmpty(targetBodyName)) return false;
            foreach (ScepterReplacer r in scepterReplacers)
                if (r.bodyName == targetBodyName && r.trgtDef == targetDef) return false;
            scepterReplacers.Add(new ScepterReplacer { bodyName = targetBodyName, replDef = replacingDef, trgtDef = targetDef });
            AncientScepterMain.instance?.Logger.LogInfo("Registered scepter skill " + replacingDef.skillName + " for " + targetBodyName + " (" + targetDef.skillName + ")");
            return true;
        }
    }
}
