// Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement). Plain: only what src/
// calls, plus LoadScene for tests and the example: it switches the active scene at once.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static int handles = 2;
        internal static Scene active = new() { handle = 1, name = "" };
        internal static readonly Scene persistent = new() { handle = -1, name = "DontDestroyOnLoad" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            var old = active.handle;
            foreach (var go in Object.live.OfType<GameObject>().Where(g => !g.transform.parent && g.home.handle == old).ToList())
                Object.Destroy(go);
            active = new Scene { handle = handles++, name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
