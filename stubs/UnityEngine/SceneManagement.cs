// Stand-in for UnityEngine.SceneManagement: one active scene at a time; loading another destroys the
// objects not kept across scenes (DontDestroyOnLoad) and raises sceneLoaded.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
    }

    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        private static Scene s_active = new Scene("Main");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) throw new ArgumentException("A scene needs a name", nameof(sceneName));
            foreach (Object obj in Object.AllLive())
                if (obj is GameObject go && go.transform.parent == null && !go.KeptAcrossScenes) Object.DestroyImmediate(go);
            s_active = new Scene(sceneName);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
