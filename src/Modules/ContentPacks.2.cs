/*
 * Registers the definitions collected by the other modules with the game's content system as one
 * content pack. Initialize hooks provider collection. LoadStaticContentAsync then fills the pack
 * from each module's list in one step, and GenerateContentPackAsync copies the finished pack into
 * the game's output.
 */
using PepsimanMod.Modules;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PepsimanMod.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// Entity state types for the main skills; the alternate skill states come from AltSkills
        /// and are added next to these.
        /// </summary>
        internal static readonly List<Type> entityStates = new List<Type>
        {
            typeof(States.PepsimanMain),
            typeof(States.Punch),
            typeof(States.Uppercut),
            typeof(States.Slide),
            typeof(States.PepsiMachine),
            typeof(States.PepsiMachineAim),
        };

        public string identifier => "com.garverel.pepsiman";

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += (add) => add(this);
        }

        private readonly ContentPack contentPack = new ContentPack();

        /// <summary>
        /// The module lists are read when loading runs, so each module's setup must have filled
        /// them by then; anything added later is not in the pack.
        /// </summary>
        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;
            contentPack.bodyPrefabs.Add(Prefabs.bodyPrefabs.ToArray());
            contentPack.buffDefs.Add(Buffs.buffDefs.ToArray());
            contentPack.projectilePrefabs.Add(CanProjectile.projectilePrefabs.ToArray());
            contentPack.entityStateTypes.Add(entityStates.ToArray());
            contentPack.entityStateTypes.Add(AltSkills.entityStates.ToArray());
            contentPack.unlockableDefs.Add(Unlocks.unlockableDefs.ToArray());
            contentPack.projectilePrefabs.Add(AltProjectiles.projectilePrefabs.ToArray());
            contentPack.skillDefs.Add(Skills.skillDefs.ToArray());
            contentPack.skillFamilies.Add(Skills.skillFamilies.ToArray());
            contentPack.survivorDefs.Add(Prefabs.survivorDefinitions.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // The output receives a copy of the pack built earlier, not the module lists
            // themselves.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
