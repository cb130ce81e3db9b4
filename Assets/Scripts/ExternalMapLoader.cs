/*
 * Downloads a map's metadata JSON, content catalog, start scene and map definition from a server
 * laid out as {base}/{mapId}/{buildTarget}/, and loads them through Addressables.
 * LoadFromServerByMapIdCoroutine builds the map root URL and hands off to LoadFromServerCoroutine.
 * That method runs up to MaxLoadAttempts calls of LoadFromServerAttemptCoroutine and retries only
 * failures that look like cache-write errors. Each attempt first stores the map context in static
 * fields read by an Addressables internal-id transform, so the catalog's bundle paths are
 * rewritten to point at that map's folder. A successful attempt returns a LoadResult whose handles
 * the caller must later release; LoadMapMetaCoroutine fetches only the metadata.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Assets.Scripts.MapDefiners;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

public static class ExternalMapLoader
{
    /// <summary>
    /// Token that a catalog internal id may contain in place of the server base;
    /// TransformInternalId swaps it for the normalized base URL.
    /// </summary>
    private const string MapBaseUrlPlaceholder = "__MAP_BASE_URL__";

    /// <summary>
    /// Current map context, written by InstallTransform and read whenever Addressables resolves an
    /// internal id. Because it is shared state, the most recent attempt's values apply to every
    /// later lookup, including lookups for catalogs loaded earlier.
    /// </summary>
    private static string _currentMapBaseUrl;
    private static string _currentMapId;
    private static string _currentBuildTarget;
    /// <summary>
    /// Guards the one-time assignment of Addressables.InternalIdTransformFunc.
    /// ResetInternalIdTransform clears it so that the next InstallTransform assigns the delegate
    /// again.
    /// </summary>
    private static bool _transformInstalled;
    /// <summary>
    /// With 3 attempts and a 5 s pause, a run of cache-write failures waits 10 s in total, because
    /// there is no pause after the last attempt.
    /// </summary>
    private const int MaxLoadAttempts = 3;
    private const float CacheRetryDelaySeconds = 5f;

    /// <summary>
    /// Always overwrites the context fields, even for inputs that validation rejects later. This is
    /// why the attempt calls it before any Addressables work.
    /// </summary>
    private static void InstallTransform(string mapBaseUrl, string mapId, string buildTarget)
    {
        _currentMapBaseUrl = mapBaseUrl;
        _currentMapId = mapId;
        _currentBuildTarget = buildTarget;

        // Transform устанавливается однократно — при повторных вызовах меняем только контекст.
        if (!_transformInstalled)
        {
            // Assigning the delegate replaces any transform already set on Addressables;
            // ResetInternalIdTransform later sets it to null.
            Addressables.InternalIdTransformFunc = TransformInternalIdCurrent;
            _transformInstalled = true;
        }
    }

    /// <summary>
    /// Adapter matching the Func&lt;IResourceLocation, string&gt; shape Addressables expects. It
    /// passes no previous transform, so the location's own InternalId is the starting point.
    /// </summary>
    private static string TransformInternalIdCurrent(IResourceLocation location)
    {
        return TransformInternalId(location, null, _currentMapBaseUrl, _currentMapId, _currentBuildTarget);
    }

    // Грузит только MapMetaDto по адресу baseUrl/{mapId}/{buildTarget}/MapDefinition.json.
    // Без каталога и без сцены — нужно для лобби / выбора карты.
    public static IEnumerator LoadMapMetaCoroutine(
        string mapBaseUrl,
        string mapId,
        string buildTarget,
        Action<MapMetaDto> onSuccess,
        Action<Exception> onError)
    {
        // Same normalization and trimming as the full loader, so both build the identical root URL
        // for the same inputs.
        mapBaseUrl = NormalizeUrlRoot(mapBaseUrl);
        mapId = mapId?.Trim();
        buildTarget = buildTarget?.Trim();

        if (string.IsNullOrWhiteSpace(mapBaseUrl) || string.IsNullOrWhiteSpace(mapId) || string.IsNullOrWhiteSpace(buildTarget))
        {
            onError?.Invoke(new ArgumentException(
                $"LoadMapMetaCoroutine: пустой параметр (baseUrl='{mapBaseUrl}', mapId='{mapId}', buildTarget='{buildTarget}')."));
            yield break;
        }

        // Each id segment is escaped for the URL, while the base is used as given after
        // normalization.
        string mapUrl = mapBaseUrl + "/" + UnityWebRequest.EscapeURL(mapId) + "/" + UnityWebRequest.EscapeURL(buildTarget);
        string metaJsonUrl = mapUrl + "/" + MapDefinition.GetMetaJsonFileName();

        using UnityWebRequest metaRequest = UnityWebRequest.Get(metaJsonUrl);
        yield return metaRequest.SendWebRequest();

        if (metaRequest.result != UnityWebRequest.Result.Success)
        {
            onError?.Invoke(new Exception($"Failed to download map meta json: {metaJsonUrl}. Error: {metaRequest.error}"));
            yield break;
        }

        // A response that downloads but fails to parse is reported separately from a network
        // failure. No Addressables state is touched on any path here.
        if (!MapMetaDto.FromJson(metaRequest.downloadHandler.text, out MapMetaDto meta))
        {
            onError?.Invoke(new InvalidOperationException($"Failed to parse MapDefinition json: {metaJsonUrl}"));
            yield break;
        }

        onSuccess?.Invoke(meta);
    }

    /// <summary>
    /// Validates the three inputs one by one, so the ArgumentException names the first empty
    /// parameter, and derives the map root before delegating to the retrying loader. The outcome
    /// arrives through exactly one of the two callbacks, except where a later step reports nothing.
    /// </summary>
    public static IEnumerator LoadFromServerByMapIdCoroutine(
        string mapBaseUrl,
        string mapId,           // например: hexagonmap
        string buildTarget,     // обычно WebGL
        Action<LoadResult> onSuccess,
        Action<Exception> onError,
        LoadSceneMode loadSceneMode = LoadSceneMode.Single,
        bool activateOnLoad = true,
        bool releaseCatalogHandleOnFail = true)
    {
        // Также подставит готовый MapDefinition.json и сцену в Addressables.
        mapBaseUrl = NormalizeUrlRoot(mapBaseUrl);
        mapId = mapId?.Trim();
        buildTarget = buildTarget?.Trim();

        if (string.IsNullOrWhiteSpace(mapBaseUrl))
        {
            onError?.Invoke(new ArgumentException("mapBaseUrl is empty.", nameof(mapBaseUrl)));
            yield break;
        }

        if (string.IsNullOrWhiteSpace(mapId))
        {
            onError?.Invoke(new ArgumentException("mapId is empty.", nameof(mapId)));
            yield break;
        }

        if (string.IsNullOrWhiteSpace(buildTarget))
        {
            onError?.Invoke(new ArgumentException("buildTarget is empty.", nameof(buildTarget)));
            yield break;
        }

        // Example: base "B", mapId "hexagonmap", buildTarget "WebGL" gives "B/hexagonmap/WebGL".
        string mapRootUrl =
            mapBaseUrl + "/" +
            UnityWebRequest.EscapeURL(mapId) + "/" +
            UnityWebRequest.EscapeURL(buildTarget);

        yield return LoadFromServerCoroutine(
            mapRootUrl,
            mapBaseUrl,
            mapId,
            buildTarget,
            onSuccess,
            onError,
            loadSceneMode,
            activateOnLoad,
            releaseCatalogHandleOnFail);
    }

    /// <summary>
    /// Uses ex.ToString(), which includes the exception type, inner exceptions and stack trace, so
    /// a match on either phrase anywhere in that text counts as a cache-write failure. A null error
    /// is never retried.
    /// </summary>
    private static bool IsCacheWriteError(Exception ex)
    {
        if (ex is null)
        {
            return false;
        }

        string message = ex.ToString();
        return message.Contains("Couldn't move cache data", StringComparison.OrdinalIgnoreCase)
            || message.Contains("DataProcessingError", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps each attempt's callbacks in local closures so the loop can see whether that attempt
    /// succeeded and which error it raised. onSuccess is forwarded at most once, and onError is
    /// invoked only after the loop ends.
    /// </summary>
    public static IEnumerator LoadFromServerCoroutine(
        string mapRootUrl,      // например: <mapBaseUrl>/<mapId>/<buildTarget>
        string mapBaseUrl,
        string mapId,           // например: HexagonMap
        string buildTarget,     // например: WebGL
        Action<LoadResult> onSuccess,
        Action<Exception> onError,
        LoadSceneMode loadSceneMode = LoadSceneMode.Single,
        bool activateOnLoad = true,
        bool releaseCatalogHandleOnFail = true)
    {
        // Внешние бандлы иногда не пишутся в кэш (например, другой клиент на той же машине держит lock).
        // Делаем несколько попыток с паузой: добившись записи с первого раза, всё как обычно.
        Exception lastError = null;
        // Attempt numbers run from 1 to MaxLoadAttempts inclusive; with 3, attempts 1 and 2 may
        // retry and attempt 3 never does.
        for (int attempt = 1; attempt <= MaxLoadAttempts; attempt++)
        {
            bool succeeded = false;
            Exception attemptError = null;
            bool isLastAttempt = attempt == MaxLoadAttempts;

            // Attempts before the last always release their catalog handle on failure, so a retry
            // starts without a catalog from the previous try. Only the final attempt uses the
            // caller's releaseCatalogHandleOnFail, and a non-cache failure on an earlier attempt
            // still releases the catalog before the loop stops.
            yield return LoadFromServerAttemptCoroutine(
                mapRootUrl,
                mapBaseUrl,
                mapId,
                buildTarget,
                result =>
                {
                    succeeded = true;
                    onSuccess?.Invoke(result);
                },
                ex => attemptError = ex,
                loadSceneMode,
                activateOnLoad,
                releaseCatalogHandleOnFail: isLastAttempt ? releaseCatalogHandleOnFail : true);

            if (succeeded)
            {
                yield break;
            }

            lastError = attemptError;
            // Stops at once for any other kind of error, such as a 404 or a parse failure, since
            // only cache-write errors are treated as transient.
            if (isLastAttempt || !IsCacheWriteError(attemptError))
            {
                break;
            }

            Debug.LogWarning(
                $"ExternalMapLoader: не удалось закешировать бандл карты '{mapId}' (похоже, кэш пишет другой клиент на этой машине). " +
                $"Попытка {attempt}/{MaxLoadAttempts}, повтор через {CacheRetryDelaySeconds:0} с. Ошибка: {attemptError?.Message}");

            // The delay runs between attempts only; a success or a non-retryable error returns
            // without waiting.
            yield return new WaitForSeconds(CacheRetryDelaySeconds);
        }

        // Reports the error from the attempt that ended the loop. The fallback message covers an
        // attempt that finished without calling either callback.
        onError?.Invoke(lastError ?? new Exception($"ExternalMapLoader: загрузка карты '{mapId}' не удалась."));
    }

    /// <summary>
    /// One full load: meta JSON, then the content catalog, then the start scene by its exact
    /// address (or, failing that, by locations found under the scene name), then the MapDefinition
    /// asset. Every failure goes through FailAttempt, which undoes what has been loaded so far.
    /// </summary>
    private static IEnumerator LoadFromServerAttemptCoroutine(
        string mapRootUrl,
        string mapBaseUrl,
        string mapId,
        string buildTarget,
        Action<LoadResult> onSuccess,
        Action<Exception> onError,
        LoadSceneMode loadSceneMode,
        bool activateOnLoad,
        bool releaseCatalogHandleOnFail)
    {
        mapRootUrl = NormalizeUrlRoot(mapRootUrl);
        mapBaseUrl = NormalizeUrlRoot(mapBaseUrl);

        mapId = mapId?.Trim();
        buildTarget = buildTarget?.Trim();

        // Kept separate from the LoadResult field so FailAttempt can tell whether
        // LoadContentCatalogAsync was ever called before it tries to release.
        AsyncOperationHandle catalogHandle = default;
        bool catalogHandleValid = false;

        string metaJsonUrl = mapRootUrl + "/" + MapDefinition.GetMetaJsonFileName();
        string catalogUrl = mapRootUrl + "/catalog.json";

        // Starts with the requested id in both id fields; MapId is overwritten later if the
        // metadata supplies its own id.
        var result = new LoadResult
        {
            RequestedMapId = mapId,
            MapId = mapId,
            BuildTarget = buildTarget,
            MapRootUrl = mapRootUrl,
            CatalogUrl = catalogUrl,
            MetaJsonUrl = metaJsonUrl
        };

        // Local cleanup-then-report helper: unloads the scene if one is loaded, releases the
        // catalog only when the flag allows, releases the map definition handle, then calls
        // onError. Cleanup exceptions are swallowed so the error callback always runs.
        void FailAttempt(Exception ex)
        {
            try
            {
                if (result != null)
                {
                    if (result.Scene.Scene.IsValid())
                    {
                        if (result.Scene.Scene.isLoaded)
                        {
                            Addressables.UnloadSceneAsync(result.Scene);
                        }
                    }
                }

                // Catalog release is optional so a caller can keep the catalog alive after the
                // final failure; the retry loop forces it on for earlier attempts.
                if (releaseCatalogHandleOnFail && catalogHandleValid && catalogHandle.IsValid())
                {
                    Addressables.Release(catalogHandle);
                }

                if (result != null && result.MapDefinitionHandle.IsValid())
                {
                    Addressables.Release(result.MapDefinitionHandle);
                }
            }
            catch
            {
                // Игнорируем ошибки cleanup.
            }

            onError?.Invoke(ex);
        }

        // Installed before validation and before the catalog load, so every location resolved
        // while this attempt runs uses this map's base, id and target.
        InstallTransform(mapBaseUrl, mapId, buildTarget);

        if (string.IsNullOrWhiteSpace(mapRootUrl))
        {
            FailAttempt(new ArgumentException("mapRootUrl is empty.", nameof(mapRootUrl)));
            yield break;
        }

        if (string.IsNullOrWhiteSpace(mapBaseUrl))
        {
            FailAttempt(new ArgumentException("mapBaseUrl is empty.", nameof(mapBaseUrl)));
            yield break;
        }

        if (string.IsNullOrWhiteSpace(mapId))
        {
            FailAttempt(new ArgumentException("mapId is empty.", nameof(mapId)));
            yield break;
        }

        if (string.IsNullOrWhiteSpace(buildTarget))
        {
            FailAttempt(new ArgumentException("buildTarget is empty.", nameof(buildTarget)));
            yield break;
        }

        // The request is disposed when this block exits, including through the yield break on
        // failure.
        using (UnityWebRequest metaRequest = UnityWebRequest.Get(metaJsonUrl))
        {
            yield return metaRequest.SendWebRequest();

            if (metaRequest.result != UnityWebRequest.Result.Success)
            {
                FailAttempt(new Exception($"Failed to download map meta json: {metaJsonUrl}. Error: {metaRequest.error}"));
                yield break;
            }

            if (!MapMetaDto.FromJson(metaRequest.downloadHandler.text, out MapMetaDto meta))
            {
                FailAttempt(new InvalidOperationException($"Failed to parse MapDefinition json: {metaJsonUrl}"));
                yield break;
            }

            result.Meta = meta;
            // The metadata's MapId, if present, becomes the id used for the scene and
            // MapDefinition addresses. Example: requested "hexagonmap" with meta MapId
            // "HexagonMap" gives ContentMapId "HexagonMap", while RequestedMapId stays
            // "hexagonmap". The URL transform keeps the requested id.
            result.ContentMapId = string.IsNullOrWhiteSpace(meta.MapId) ? mapId : meta.MapId;
            result.MapId = result.ContentMapId;
        }

        // autoReleaseHandle is false, so the handle stays valid after completion and is owned
        // either by FailAttempt or by the caller through LoadResult.CatalogHandle.
        catalogHandle = Addressables.LoadContentCatalogAsync(catalogUrl, false);
        catalogHandleValid = true;
        result.CatalogHandle = catalogHandle;

        yield return catalogHandle;

        if (catalogHandle.Status != AsyncOperationStatus.Succeeded)
        {
            var ex = catalogHandle.OperationException ?? new Exception($"LoadContentCatalogAsync failed: {catalogUrl}");
            FailAttempt(ex);
            yield break;
        }

        // An explicit StartSceneAddress wins. Otherwise the address is derived from the content
        // map id and StartSceneName, and if both are missing the attempt fails.
        string effectiveSceneAddress = result.Meta.StartSceneAddress;
        string sceneName = result.Meta.StartSceneName;

        if (string.IsNullOrWhiteSpace(effectiveSceneAddress))
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                FailAttempt(new InvalidOperationException(
                    "MapDefinition.json does not contain StartSceneName or StartSceneAddress."));
                yield break;
            }

            effectiveSceneAddress = MapDefinition.GetSceneAddress(result.ContentMapId, sceneName);
        }

        result.RequestedSceneAddress = effectiveSceneAddress;
        result.RequestedSceneName = sceneName;

        // Loads by exact address first. This handle is not released on the success path, and on
        // the fallback path the finally block releases it.
        AsyncOperationHandle<SceneInstance> sceneHandle = Addressables.LoadSceneAsync(
            effectiveSceneAddress,
            loadSceneMode,
            activateOnLoad);

        yield return sceneHandle;

        if (sceneHandle.Status == AsyncOperationStatus.Succeeded)
        {
            result.Scene = sceneHandle.Result;
            result.ResolvedSceneKeyOrName = effectiveSceneAddress;

            // A failed MapDefinition load calls FailAttempt, which unloads the scene that was just
            // loaded.
            yield return LoadMapDefinitionCoroutine(
                result.ContentMapId,
                handle =>
                {
                    result.MapDefinitionHandle = handle;
                    result.MapDefinition = handle.Result;
                },
                ex => FailAttempt(ex));

            // A null definition here means the error callback has already reported the failure, so
            // the attempt ends without onSuccess.
            if (result.MapDefinition == null)
            {
                yield break;
            }

            onSuccess?.Invoke(result);
            yield break;
        }

        // Fallback: пробуем найти Location по имени сцены из json.
        string diagnostic =
            $"ExternalMapLoader: scene load by exact key failed.\n" +
            $"Requested key: {effectiveSceneAddress}\n" +
            $"Catalog: {catalogUrl}\n" +
            $"Error: {sceneHandle.OperationException?.Message}";

        Debug.LogWarning(diagnostic);

        // Without a scene name there is no key for the fallback lookup, so the failed handle is
        // released and the original load exception is reported.
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            var ex = sceneHandle.OperationException ??
                     new Exception($"No Location found for Key='{effectiveSceneAddress}'");

            Addressables.Release(sceneHandle);
            FailAttempt(ex);
            yield break;
        }

        // Looks up scene locations keyed by the scene name, in the hope that the catalog registers
        // the scene under its name even though the exact address did not resolve.
        AsyncOperationHandle<IList<IResourceLocation>> locationsHandle =
            Addressables.LoadResourceLocationsAsync(sceneName, typeof(SceneInstance));

        yield return locationsHandle;

        try
        {
            if (locationsHandle.Status != AsyncOperationStatus.Succeeded ||
                locationsHandle.Result == null ||
                locationsHandle.Result.Count == 0)
            {
                var ex = sceneHandle.OperationException ??
                         new Exception($"No Location found for Key='{effectiveSceneAddress}', and fallback by sceneName='{sceneName}' also failed.");

                FailAttempt(ex);
                yield break;
            }

            // Prefers a location whose PrimaryKey equals the requested address, ignoring case;
            // otherwise takes the first non-null one. Example: for a requested "A/Start" with
            // results "B/Start" and "a/start", "a/start" is chosen.
            IResourceLocation selectedLocation =
                locationsHandle.Result.FirstOrDefault(l =>
                    l != null &&
                    !string.IsNullOrWhiteSpace(l.PrimaryKey) &&
                    string.Equals(l.PrimaryKey, effectiveSceneAddress, StringComparison.OrdinalIgnoreCase))
                ??
                locationsHandle.Result.FirstOrDefault(l => l != null);

            if (selectedLocation == null)
            {
                FailAttempt(new Exception($"Scene location selection failed. Requested key='{effectiveSceneAddress}', sceneName='{sceneName}'."));
                yield break;
            }

            AsyncOperationHandle<SceneInstance> sceneByLocationHandle =
                Addressables.LoadSceneAsync(
                    selectedLocation,
                    loadSceneMode,
                    activateOnLoad);

            yield return sceneByLocationHandle;

            if (sceneByLocationHandle.Status != AsyncOperationStatus.Succeeded)
            {
                var ex = sceneByLocationHandle.OperationException ??
                         new Exception(
                             $"Failed to load scene by location. Requested key='{effectiveSceneAddress}', sceneName='{sceneName}', internalId='{selectedLocation.InternalId}'");

                FailAttempt(ex);
                yield break;
            }

            // ResolvedSceneKeyOrName records the fallback location's PrimaryKey, which may differ
            // from RequestedSceneAddress.
            result.Scene = sceneByLocationHandle.Result;
            result.ResolvedSceneKeyOrName = selectedLocation.PrimaryKey;

            yield return LoadMapDefinitionCoroutine(
                result.ContentMapId,
                handle =>
                {
                    result.MapDefinitionHandle = handle;
                    result.MapDefinition = handle.Result;
                },
                ex => FailAttempt(ex));

            if (result.MapDefinition == null)
            {
                yield break;
            }

            onSuccess?.Invoke(result);
        }
        finally
        {
            // Runs when the iterator ends by success, failure or an early yield break, so both
            // lookup handles are freed on every exit from the try.
            Addressables.Release(sceneHandle);   // неудавшаяся загрузка по точному адресу
            if (locationsHandle.IsValid())
            {
                Addressables.Release(locationsHandle);
            }
        }
    }

    /// <summary>
    /// Loads the MapDefinition asset from the address derived from the content map id. On success
    /// it hands over the live handle, whose ownership passes to the caller; on failure it releases
    /// the handle after reporting the error.
    /// </summary>
    private static IEnumerator LoadMapDefinitionCoroutine(
        string contentMapId,
        Action<AsyncOperationHandle<MapDefinition>> onSuccess,
        Action<Exception> onError)
    {
        if (string.IsNullOrWhiteSpace(contentMapId))
        {
            onError?.Invoke(new ArgumentException("contentMapId is empty.", nameof(contentMapId)));
            yield break;
        }

        string mapDefinitionAddress = MapDefinition.GetMapDefinitionAddress(contentMapId);
        AsyncOperationHandle<MapDefinition> handle = Addressables.LoadAssetAsync<MapDefinition>(mapDefinitionAddress);

        yield return handle;

        if (handle.Status != AsyncOperationStatus.Succeeded)
        {
            onError?.Invoke(handle.OperationException ?? new Exception($"Failed to load MapDefinition by address: {mapDefinitionAddress}"));
            // The error is reported before the release, so FailAttempt runs its cleanup while this
            // handle is still valid; the release afterwards is this method's own.
            Addressables.Release(handle);
            yield break;
        }

        onSuccess?.Invoke(handle);
    }

    /// <summary>
    /// Release path for LoadResult.MapDefinitionHandle. A default or already invalid handle is
    /// ignored.
    /// </summary>
    public static void ReleaseMapDefinition(AsyncOperationHandle<MapDefinition> handle)
    {
        if (!handle.IsValid())
        {
            return;
        }

        Addressables.Release(handle);
    }

    /// <summary>
    /// Release path for LoadResult.CatalogHandle, which Addressables does not auto-release because
    /// of the false flag at load time.
    /// </summary>
    public static void UnloadExternalCatalog(AsyncOperationHandle catalogHandle)
    {
        if (!catalogHandle.IsValid())
        {
            return;
        }

        Addressables.Release(catalogHandle);
    }

    /// <summary>
    /// Removes the transform without clearing the stored context fields, so a later
    /// InstallTransform must run before the fields matter again.
    /// </summary>
    public static void ResetInternalIdTransform()
    {
        Addressables.InternalIdTransformFunc = null;
        _transformInstalled = false;
    }

    /// <summary>
    /// Rewrites a catalog internal id into a URL under the current map root, trying rules in a
    /// fixed order where the first match wins.
    /// </summary>
    private static string TransformInternalId(
        IResourceLocation location,
        Func<IResourceLocation, string> previousTransform,
        string mapBaseUrl,
        string mapId,
        string buildTarget)
    {
        // The only shown caller passes null for previousTransform, so the location's InternalId is
        // used directly.
        string internalId = previousTransform != null
            ? previousTransform(location)
            : location?.InternalId;

        if (string.IsNullOrWhiteSpace(internalId))
        {
            return internalId;
        }

        // Backslashes become slashes first, so Windows-style build paths match the slash-based
        // tokens below.
        string normalizedInternalId = internalId.Replace('\\', '/');

        string normalizedBase = NormalizeUrlRoot(mapBaseUrl);
        // Example: base "B", mapId "hex", target "WebGL" gives the prefix "B/hex/WebGL/".
        string mapRootPrefix = normalizedBase + "/" + mapId + "/" + buildTarget + "/";

        // The placeholder check runs first, so a placeholder id is rebased even if it also looks
        // like an absolute URL.
        if (normalizedInternalId.Contains(MapBaseUrlPlaceholder, StringComparison.OrdinalIgnoreCase))
        {
            normalizedInternalId = normalizedInternalId.Replace(MapBaseUrlPlaceholder, normalizedBase);
            return normalizedInternalId.Replace('\\', '/');
        }

        // Absolute http(s) ids are left as they are, so content that already points at a server is
        // not rewritten.
        if (normalizedInternalId.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalizedInternalId.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedInternalId;
        }

        // Keeps whatever follows the first "/aa/{target}/". Example:
        // "Library/com.unity.addressables/aa/WebGL/WebGL/x.bundle" becomes
        // "B/hex/WebGL/WebGL/x.bundle".
        string buildTargetToken = "/aa/" + buildTarget + "/";
        int index = normalizedInternalId.IndexOf(buildTargetToken, StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            string relativeTail = normalizedInternalId.Substring(index + buildTargetToken.Length);
            return mapRootPrefix + relativeTail;
        }

        // Ids that are already relative to the base (starting with the map id) only get the base
        // prepended, for example "hex/WebGL/x.bundle" becomes "B/hex/WebGL/x.bundle".
        if (normalizedInternalId.StartsWith(mapId + "/", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedBase + "/" + normalizedInternalId;
        }

        // Ids that start at the build target folder get both base and map id prepended.
        if (normalizedInternalId.StartsWith(buildTarget + "/", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedBase + "/" + mapId + "/" + normalizedInternalId;
        }

        // Catches Library build paths where the target appears without the "aa" segment directly
        // before it, cutting after the first "/{target}/".
        if (normalizedInternalId.StartsWith("Library/com.unity.addressables/aa/", StringComparison.OrdinalIgnoreCase))
        {
            string token = "/" + buildTarget + "/";
            int tokenIndex = normalizedInternalId.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (tokenIndex >= 0)
            {
                string relativeTail = normalizedInternalId.Substring(tokenIndex + token.Length);
                return mapRootPrefix + relativeTail;
            }
        }

        // Other Library paths are returned unchanged, as local editor paths.
        if (normalizedInternalId.StartsWith("Library/", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedInternalId;
        }

        // A bare file name is placed directly under the map root; any other relative path with
        // slashes is returned as is.
        if (!normalizedInternalId.Contains("/"))
        {
            return mapRootPrefix + normalizedInternalId;
        }

        return normalizedInternalId;
    }

    /// <summary>
    /// Null, empty or whitespace input is returned unchanged, which lets callers test
    /// IsNullOrWhiteSpace on the result.
    /// </summary>
    private static string NormalizeUrlRoot(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return url;
        }

        // Trailing slashes are trimmed before backslashes are converted, so "maps\\sub/ " becomes
        // "maps/sub".
        return url
            .Trim()
            .TrimEnd('/')
            .Replace('\\', '/');
    }

    /// <summary>
    /// Everything a successful load produced. The caller owns CatalogHandle and MapDefinitionHandle
    /// and releases them with UnloadExternalCatalog and ReleaseMapDefinition; Scene can be unloaded
    /// with Addressables.UnloadSceneAsync, as FailAttempt does.
    /// </summary>
    public sealed class LoadResult
    {
        /// <summary>
        /// RequestedMapId is the id the caller passed, ContentMapId is the id used for asset
        /// addresses, and MapId mirrors ContentMapId once the metadata has been read.
        /// </summary>
        public string RequestedMapId;
        public string ContentMapId;
        public string MapId;
        public string BuildTarget;
        public string MapRootUrl;
        public string CatalogUrl;
        public string MetaJsonUrl;

        public MapMetaDto Meta;

        public string RequestedSceneAddress;
        public string RequestedSceneName;
        public string ResolvedSceneKeyOrName;

        /// <summary>
        /// Set as soon as the catalog load starts, so it is present even though FailAttempt may
        /// already have released it.
        /// </summary>
        public AsyncOperationHandle CatalogHandle;            // handle на ContentCatalog
        public SceneInstance Scene;                           // стартовая сцена карты
        public AsyncOperationHandle<MapDefinition> MapDefinitionHandle;
        public MapDefinition MapDefinition;
    }
}
