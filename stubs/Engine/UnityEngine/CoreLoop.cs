// Stand-in for Unity's player loop, time, application events and scene events (UnityEngine.Time,
// Application, SceneManagement). PlayerLoopStub is the stand-in's own entry: the game stand-in calls it
// once a frame.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public delegate void UnityAction();
        public static event UnityAction onBeforeRender;
        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }

    // One frame: the clocks move on, every active MonoBehaviour gets Start (once), Update, then LateUpdate,
    // then onBeforeRender runs.
    public static class PlayerLoopStub
    {
        public static void RunFrame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup = Time.unscaledTime;
            Each(mb => { if (!mb._started) { mb._started = true; mb.Invoke("Start"); } mb.Invoke("Update"); });
            Each(mb => mb.Invoke("LateUpdate"));
            try { Application.BeforeRender(); }
            catch (Exception e) { Console.WriteLine($"[Error  : Unity] {e}"); }
        }

        private static void Each(Action<MonoBehaviour> step)
        {
            foreach (MonoBehaviour mb in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (mb != null && mb.enabled && mb.gameObject.activeInHierarchy) step(mb);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene { }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
    }
}
