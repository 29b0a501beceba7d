// Stand-in for UnityEngine.SceneManagement.SceneManager: the open scene; the host names it (the game's "main" when a world runs).
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static Scene s_active = new Scene("main", 1);

        public static int sceneCount => 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;

        public static Scene GetSceneAt(int index) => s_active;

        /// <summary>Opens the named scene in place of the current one and tells the sceneLoaded listeners.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            s_active = new Scene(sceneName, s_active.buildIndex + 1);
            sceneLoaded?.Invoke(s_active, mode);
        }
    }
}
