// Stand-in for UnityEngine.SceneManagement: Unity keeps scenes as asset files; here the start (player/)
// registers a builder for each scene name, and loading a scene runs its builder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.Data(this)?.Name;
        public bool isLoaded => SceneManager.Data(this)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Data(this) != null;
        public GameObject[] GetRootGameObjects() =>
            Engine.s_Roots.TryGetValue(m_Handle, out var list) ? list.Where(g => g).ToArray() : new GameObject[0];
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public bool Loaded;
        }

        private static readonly Dictionary<string, Action<Scene>> s_Builders = new Dictionary<string, Action<Scene>>();
        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static int s_NextHandle = 2;
        private static SceneData s_DontDestroy = new SceneData { Handle = 1, Name = "DontDestroyOnLoad", Loaded = true };
        private static SceneData s_Active;

        // The start registers what each scene holds: the builder creates its objects and sets their inspector values.
        public static void RegisterScene(string sceneName, Action<Scene> builder) => s_Builders[sceneName] = builder;
        public static bool IsRegistered(string sceneName) => s_Builders.ContainsKey(sceneName);

        internal static Scene DontDestroyOnLoadScene => new Scene(s_DontDestroy.Handle);

        internal static SceneData Data(Scene s)
        {
            if (s.m_Handle == s_DontDestroy.Handle) return s_DontDestroy;
            return s_Scenes.FirstOrDefault(d => d.Handle == s.m_Handle);
        }

        internal static IEnumerable<Scene> LoadedScenesWithDontDestroy()
        {
            foreach (SceneData d in s_Scenes.ToArray()) yield return new Scene(d.Handle);
            yield return DontDestroyOnLoadScene;
        }

        public static Scene GetActiveScene()
        {
            // Unity always has an active scene; here one named Untitled is created on the first
            // request when none is active.
            if (s_Active == null)
            {
                s_Active = new SceneData { Handle = s_NextHandle++, Name = "Untitled", Loaded = true };
                s_Scenes.Add(s_Active);
            }
            return new Scene(s_Active.Handle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = Data(scene);
            if (d == null || !d.Loaded || d == s_DontDestroy) return false;
            s_Active = d;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            SceneData d = s_Scenes.LastOrDefault(s => s.Name == name);
            return new Scene(d?.Handle ?? 0);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Unity completes LoadScene in the next frame.
            if (!s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            var op = new AsyncOperation();
            Engine.Later(() => { Load(sceneName, mode); op.Complete(); });
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            Engine.Later(() => { Load(sceneName, mode); op.Complete(); });
            return op;
        }

        // Loads a registered scene now; used by the loads above and by Addressables.
        internal static Scene Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in s_Scenes.ToList()) Unload(d);
            }
            var data = new SceneData { Handle = s_NextHandle++, Name = sceneName, Loaded = true };
            s_Scenes.Add(data);
            var scene = new Scene(data.Handle);
            SceneData previousActive = s_Active;
            s_Active = data;
            Engine.s_SuspendLifecycle++;
            try { s_Builders[sceneName](scene); }
            finally { Engine.s_SuspendLifecycle--; }
            if (mode == LoadSceneMode.Additive && previousActive != null && s_Scenes.Contains(previousActive)) s_Active = previousActive;
            foreach (GameObject root in scene.GetRootGameObjects()) Engine.AwakenHierarchy(root);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = Data(scene);
            // Unlike Unity, which refuses to unload the last loaded scene, this unloads any loaded
            // scene, after which GetActiveScene makes a new empty Untitled scene.
            if (d == null || d == s_DontDestroy) return null;
            var op = new AsyncOperation();
            Engine.Later(() => { Unload(d); op.Complete(); });
            return op;
        }

        internal static void Unload(SceneData d)
        {
            var scene = new Scene(d.Handle);
            foreach (GameObject root in scene.GetRootGameObjects()) Engine.DestroyNow(root);
            Engine.s_Roots.Remove(d.Handle);
            d.Loaded = false;
            s_Scenes.Remove(d);
            if (s_Active == d) s_Active = s_Scenes.LastOrDefault();
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_Active = null;
        }
    }
}
