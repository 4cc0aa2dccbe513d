/*
 * The mod hands its content to the game through IContentPackProvider. Initialize adds this
 * provider when the content manager collects providers. LoadStaticContentAsync then fills the pack
 * from the other modules' static lists in one step, and GenerateContentPackAsync copies it into
 * the output the game reads. The lists are read at load time, so every module must have filled
 * them before loading starts.
 */
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PepsimanMod.Modules
{
    class ContentPacks : IContentPackProvider
    {
        private readonly ContentPack contentPack = new ContentPack();

        /// <summary>
        /// These six state types go into entityStateTypes together with AltSkills.entityStates.
        /// </summary>
        internal static readonly List<Type> entityStates = new List<Type>
        {
            typeof(PepsimanMod.States.PepsimanMain),
            typeof(PepsimanMod.States.Punch),
            typeof(PepsimanMod.States.Uppercut),
            typeof(PepsimanMod.States.Slide),
            typeof(PepsimanMod.States.PepsiMachine),
            typeof(PepsimanMod.States.PepsiMachineAim),
        };

        // The game detects new networked objects and scriptable objects through this identifier — keep it unique.
        public string identifier => "com.garverel.pepsiman";

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += (add) => add(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;

            // ToArray copies each list at this point, so entries added afterwards are not part of
            // the pack.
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

            // Everything is loaded synchronously, so progress jumps straight to complete and the
            // coroutine ends without waiting a frame.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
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
