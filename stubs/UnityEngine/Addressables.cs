// Stand-in for Unity's Addressables: a key is answered at once by the game's content (Addressables.resolver, set by the
// game stand-in); an unknown key answers null and an error line, as a failed load does.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;
        internal bool failed;
        public TObject Result => result;
        public bool IsDone => true;
        public bool IsValid() => true;
        public float PercentComplete => 1f;
        public AsyncOperationStatus Status => failed ? AsyncOperationStatus.Failed : AsyncOperationStatus.Succeeded;
        public Exception OperationException => failed ? new Exception("asset not found") : null;
        public TObject WaitForCompletion() => result;
        public System.Threading.Tasks.Task<TObject> Task => System.Threading.Tasks.Task.FromResult(result);
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value?.Invoke(this); remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// Host hook: (key, requested type) -> asset or null.
        public static Func<string, Type, object> resolver;
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            object o = key == null ? null : resolver?.Invoke(key.ToString(), typeof(TObject));
            if (o is TObject t && !(o is Object u && !u)) return new AsyncOperationHandle<TObject> { result = t };
            Debug.LogError($"InvalidKeyException: No Location found for Key={key}, Type={typeof(TObject).FullName}");
            return new AsyncOperationHandle<TObject> { failed = true };
        }
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(AssetReference key) => LoadAssetAsync<TObject>(key?.RuntimeKey);
        /// <summary>
        /// Releasing does nothing in this stub, whereas Unity's Release lowers the reference count
        /// and can unload the asset.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
        public static void Release<TObject>(TObject obj) { }
    }
    public class AssetReference
    {
        public string AssetGUID { get; }
        public AssetReference(string guid) { AssetGUID = guid; }
        public object RuntimeKey => AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }
}
