// Stand-in for UnityWebRequest and Addressables. The map server is a folder of plain files (maps/), read over
// http(s) or file://; a request completes in the frame loop. Instead of Unity's binary catalog and asset bundles
// a map folder ships a plain catalog.json (keys, type and internal id of each entry), a scene file that names
// the scene the player registered, and its assets as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient s_Http = new HttpClient();
        private readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();

        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandler() };
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");

        // A file is read at once, a download runs off the main thread; the frame loop looks at it once a frame
        // and completes the operation (in the next frame at the soonest, as in Unity).
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task<(Result, string, string)> download = Download(url, m_Cancel.Token);
            void Poll()
            {
                if (!download.IsCompleted)
                {
                    Engine.Later(Poll);
                    return;
                }
                (result, error, string text) = download.Result;
                if (downloadHandler != null) downloadHandler.text = text;
                op.Complete();
            }
            Engine.Later(Poll);
            return op;
        }

        private static async Task<(Result, string, string)> Download(string url, CancellationToken cancel)
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    return File.Exists(uri.LocalPath)
                        ? (Result.Success, null, File.ReadAllText(uri.LocalPath))
                        : (Result.ConnectionError, "Cannot connect to destination host", "");
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    return (Result.ConnectionError, "Unsupported Protocol", "");
                using HttpResponseMessage response = await s_Http.GetAsync(uri, cancel).ConfigureAwait(false);
                string text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? (Result.Success, null, text)
                    : (Result.ProtocolError, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}", text);
            }
            catch (Exception e)
            {
                return (Result.ConnectionError, e.Message, "");
            }
        }

        public void Dispose() => m_Cancel.Cancel();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The state that every copy of a handle shares.
    internal sealed class Operation
    {
        public AsyncOperationStatus Status;
        public Exception Exception;
        public object Result;
        public bool Released;
        public void Succeed(object result) { Result = result; Status = AsyncOperationStatus.Succeeded; }
        public void Fail(Exception e) { Exception = e; Status = AsyncOperationStatus.Failed; }
    }

    // A coroutine waits on a handle while MoveNext is true; an invalid handle counts as done, as in Addressables.
    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly Operation m_Op;
        internal AsyncOperationHandle(Operation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.Released;
        public bool IsDone => !IsValid() || m_Op.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_Op?.Exception;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly Operation m_Op;
        internal AsyncOperationHandle(Operation op) { m_Op = op; }
        public bool IsValid() => m_Op != null && !m_Op.Released;
        public bool IsDone => !IsValid() || m_Op.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => m_Op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => m_Op?.Exception;
        public TObject Result => m_Op?.Result is TObject result ? result : default;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        public Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // catalog.json: { "entries": [ { "keys": [address, ...], "type": "SceneInstance" or the asset's class,
        // "internalId": the file's URL, "__MAP_BASE_URL__/..." as the map's build writes it } ] }
        [Serializable]
        private class Catalog
        {
            public List<Entry> entries = new List<Entry>();
        }

        [Serializable]
        private class Entry : IResourceLocation
        {
            public List<string> keys = new List<string>();
            public string type = "";
            public string internalId = "";
            public string InternalId => internalId;
            public string PrimaryKey => keys.FirstOrDefault();
        }

        // A scene file: the name of the scene that the player registered.
        [Serializable]
        private class SceneFile
        {
            public string scene = "";
        }

        // The loaded catalogs by their URL; loading one again replaces its entries.
        private static readonly Dictionary<string, List<Entry>> s_Catalogs = new Dictionary<string, List<Entry>>();

        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        public static AsyncOperationHandle LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle)
        {
            var op = new Operation();
            Download(catalogPath, op, text =>
            {
                s_Catalogs[catalogPath] = JsonUtility.FromJson<Catalog>(text).entries;
                op.Succeed(null);
                op.Released = autoReleaseHandle;
            });
            return new AsyncOperationHandle(op);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode, bool activateOnLoad)
        {
            var op = new Operation();
            IResourceLocation location = Find(key, nameof(SceneInstance), op);
            if (location != null)
                Download(InternalUrl(location), op, text =>
                {
                    string scene = JsonUtility.FromJson<SceneFile>(text).scene;
                    if (!SceneManager.IsRegistered(scene))
                        throw new InvalidOperationException($"Scene '{scene}' of '{location.PrimaryKey}' is not registered by the player.");
                    op.Succeed(new SceneInstance { Scene = SceneManager.Load(scene, loadMode) });
                });
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        // An asset is its serialized fields as JSON, read into a new ScriptableObject.
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new Operation();
            IResourceLocation location = Find(key, typeof(TObject).Name, op);
            if (location != null)
                Download(InternalUrl(location), op, text =>
                {
                    var asset = (ScriptableObject)Activator.CreateInstance(typeof(TObject), true);
                    JsonUtility.FromJsonOverwrite(text, asset);
                    asset.name = location.PrimaryKey;
                    op.Succeed(asset);
                });
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type)
        {
            var op = new Operation();
            op.Succeed(Locations(key, type?.Name).Cast<IResourceLocation>().ToList());
            return new AsyncOperationHandle<IList<IResourceLocation>>(op);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene)
        {
            var op = new Operation();
            AsyncOperation unload = SceneManager.UnloadSceneAsync(scene.Scene);
            if (unload == null) op.Fail(new InvalidOperationException("The scene is not loaded."));
            else unload.completed += _ => op.Succeed(scene);
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release(AsyncOperationHandle handle) => Release(handle.m_Op);
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => Release(handle.m_Op);
        private static void Release(Operation op)
        {
            if (op != null) op.Released = true;
        }

        private static IEnumerable<Entry> Locations(object key, string type) =>
            s_Catalogs.Values.SelectMany(e => e).Where(e => e.keys.Contains(key as string) && (type == null || e.type == type));

        // A location given as such, or the newest entry of the key and type; none fails the operation.
        private static IResourceLocation Find(object key, string type, Operation op)
        {
            IResourceLocation location = key as IResourceLocation ?? Locations(key, type).LastOrDefault();
            if (location == null) op.Fail(new InvalidOperationException($"InvalidKeyException: no location for Key={key}, Type={type}"));
            return location;
        }

        // Every internal id goes through InternalIdTransformFunc before use, as in Addressables.
        private static string InternalUrl(IResourceLocation location) =>
            InternalIdTransformFunc != null ? InternalIdTransformFunc(location) : location.InternalId;

        // Downloads url and hands its text on; a failed download or an exception of onText fails the operation.
        private static void Download(string url, Operation op, Action<string> onText)
        {
            UnityWebRequest request = UnityWebRequest.Get(url);
            request.SendWebRequest().completed += _ =>
            {
                using (request)
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        op.Fail(new Exception($"Unable to load {url}: {request.error}"));
                        return;
                    }
                    try { onText(request.downloadHandler.text); }
                    catch (Exception e) { op.Fail(e); }
                }
            };
        }
    }
}
