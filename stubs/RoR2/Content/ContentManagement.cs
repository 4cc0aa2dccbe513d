// Stand-in for the game's content loading (RoR2.ContentManagement): content pack providers, their three async steps,
// the content packs (named asset collections) the catalogs are built from.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress;
        public void ReportProgress(float progress) => this.progress = Mathf.Clamp01(progress);
    }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs
    {
        public ContentPack output = new ContentPack();
        public int retriesRemaining;
    }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public T this[int i] => items[i];
        public void Add(T[] assets) { if (assets != null) items.AddRange(assets); }
        public void Add(T asset) => items.Add(asset);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();
        public void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> effectPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<SkinDef> skinDefs = new NamedAssetCollection<SkinDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.effectPrefabs.CopyFrom(src.effectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.itemDefs.CopyFrom(src.itemDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.skinDefs.CopyFrom(src.skinDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        // Collects the providers, runs their three steps (draining the enumerators, nested ones too) and keeps the packs.
        internal static void LoadContent(ContentPack gamePack)
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => { if (p != null && !providers.Contains(p)) providers.Add(p); });
            allLoadedContentPacks.Clear();
            allLoadedContentPacks.Add(gamePack);
            var outputs = new List<ContentPack>();
            // In this stub, each provider step is drained to its end inside this one call, so all
            // content loads within a single frame; the game instead runs these steps as coroutines
            // spread over frames and shows the progress they report, which is not read here.
            foreach (IContentPackProvider p in providers) Run(() => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()), p);
            foreach (IContentPackProvider p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Run(() => p.GenerateContentPackAsync(args), p);
                if (string.IsNullOrEmpty(args.output.identifier)) args.output.identifier = p.identifier;
                outputs.Add(args.output);
            }
            foreach (IContentPackProvider p in providers) Run(() => p.FinalizeAsync(new FinalizeAsyncArgs()), p);
            allLoadedContentPacks.AddRange(outputs);
        }

        private static void Run(Func<IEnumerator> step, IContentPackProvider provider)
        {
            try { Drain(step()); }
            catch (Exception e) { Debug.LogError("Content pack provider " + provider.identifier + " failed: " + e); }
        }

        private static void Drain(IEnumerator e)
        {
            if (e == null) return;
            var stack = new Stack<IEnumerator>();
            stack.Push(e);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // A yielded value that is not an IEnumerator, such as a wait instruction, is
                // skipped at once here, whereas a Unity coroutine would wait on it.
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}
