// Stand-in for UnityWebRequest and Addressables: the map server is a folder of plain files (maps/),
// read over http(s) or file://.
using System;
using System.Collections;
using System.Collections.Generic;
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

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal const string Pending = "Maps: the map server's files, Addressables and UnityWebRequest stand-ins, and the hex grid built from a map";

        public string url { get; set; }
        public Result result { get; internal set; }
        public string error { get; internal set; }
        public DownloadHandler downloadHandler { get; set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandler() };
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public UnityWebRequestAsyncOperation SendWebRequest() => throw new NotImplementedException(Pending);
        public void Dispose() { }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle : IEnumerator
    {
        public bool IsValid() => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public bool IsDone => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public AsyncOperationStatus Status => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public Exception OperationException => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        public bool IsValid() => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public bool IsDone => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public AsyncOperationStatus Status => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public Exception OperationException => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
        public TObject Result => throw new NotImplementedException(Networking.UnityWebRequest.Pending);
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
        private const string Pending = Networking.UnityWebRequest.Pending;

        public static Func<IResourceLocation, string> InternalIdTransformFunc { get; set; }

        public static AsyncOperationHandle LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle) =>
            throw new NotImplementedException(Pending);
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode, bool activateOnLoad) =>
            throw new NotImplementedException(Pending);
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene) =>
            throw new NotImplementedException(Pending);
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type) =>
            throw new NotImplementedException(Pending);
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => throw new NotImplementedException(Pending);
        public static void Release(AsyncOperationHandle handle) => throw new NotImplementedException(Pending);
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => throw new NotImplementedException(Pending);
    }
}
