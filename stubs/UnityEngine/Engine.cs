// Stand-in for the Unity engine: the player loop. It builds the scenes registered by the start (example/),
// calls the scripts' messages by name, runs frames and coroutines, and shows the screen as plain text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<GameObject> destroying = new List<GameObject>();
        static readonly Stopwatch clock = new Stopwatch();
        static bool building;
        static string sceneToLoad;
        static AsyncOperation loading;

        public static bool Running { get; private set; }

        // The active objects of the scene, in the order they were made
        public static GameObject[] Objects { get { return objects.Where(o => o.activeInHierarchy).ToArray(); } }

        public static void AddScene(string name, Action build)
        {
            scenes[name] = build;
        }

        // Starts anew: nothing of an earlier run is left
        public static void Start(string scene)
        {
            foreach (GameObject go in objects.ToArray())
                Kill(go);
            coroutines.Clear();
            destroying.Clear();
            sceneToLoad = null;
            Running = true;
            clock.Restart();
            Load(scene);
        }

        internal static AsyncOperation LoadLater(string scene)
        {
            sceneToLoad = scene;
            return loading = new AsyncOperation();
        }

        static void Load(string scene)
        {
            foreach (GameObject go in objects.Where(o => !o.transform.parent && !o.keep).ToArray())
                Kill(go);
            int first = objects.Count;
            building = true;
            scenes[scene]();
            building = false;
            foreach (GameObject go in objects.Skip(first).Where(o => !o.transform.parent).ToArray())
                Activate(go);
        }

        public static void Step()
        {
            Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            if (sceneToLoad != null)
            {
                Load(sceneToLoad);
                sceneToLoad = null;
                loading.isDone = true;
            }

            MonoBehaviour[] live = Live();
            foreach (MonoBehaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live)
                Call(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
                Advance(c);
            foreach (MonoBehaviour b in live)
                Call(b, "LateUpdate");

            foreach (GameObject go in destroying)
                Kill(go);
            destroying.Clear();
        }

        internal static void Quit()
        {
            foreach (MonoBehaviour b in Live())
                Call(b, "OnApplicationQuit");
            Running = false;
        }

        static MonoBehaviour[] Live()
        {
            return Objects.SelectMany(o => o.GetComponents<MonoBehaviour>()).Where(b => b.awoken).ToArray();
        }

        internal static void Activate(GameObject go)
        {
            if (building || !go.activeInHierarchy)
                return;
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                }
                Call(b, "OnEnable");
            }
            foreach (Transform child in go.transform)
                Activate(child.gameObject);
        }

        /// <summary>
        /// Scripts get no OnDisable or OnDestroy when their object is removed, unlike Unity, which
        /// calls both on destruction.
        /// </summary>
        static void Kill(GameObject go)
        {
            foreach (Transform child in go.transform)
                Kill(child.gameObject);
            go.destroyed = true;
            foreach (Component c in go.GetComponents<Component>())
                c.destroyed = true;
            objects.Remove(go);
            go.transform.SetParent(null);
        }

        // A script's message, found by name; what it throws is logged and the frame goes on
        static void Call(MonoBehaviour target, string message)
        {
            // A Start that returns IEnumerator is only called and its iterator dropped, so its
            // body never runs. Unity runs such a Start as a coroutine.
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        /// <summary>
        /// Only a destroyed owner ends a coroutine here. Unity also stops the coroutines of a
        /// behaviour whose object is deactivated.
        /// </summary>
        static void Advance(Coroutine c)
        {
            if (!c.owner)
                c.done = true;
            if (c.done)
                coroutines.Remove(c);
            else if (!(c.waitingFor is AsyncOperation op && !op.isDone) && !(c.waitingFor is Coroutine other && !other.done))
                Run(c);
        }

        // Runs a coroutine to its next yield; an IEnumerator yielded runs nested, other values are waited for
        internal static void Run(Coroutine c)
        {
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool more = false;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                    while (c.stack.Count > 1)
                        c.stack.Pop();
                }
                if (more && top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                if (more)
                {
                    c.waitingFor = top.Current;
                    return;
                }
                c.stack.Pop();
                if (c.stack.Count == 0)
                {
                    c.done = true;
                    coroutines.Remove(c);
                    return;
                }
            }
        }

        // The plain renderer: each active object with what it shows
        public static string Render()
        {
            StringBuilder screen = new StringBuilder();
            foreach (GameObject go in Objects.Where(o => !o.transform.parent))
                Render(go, 0, screen);
            return screen.ToString();
        }

        static void Render(GameObject go, int depth, StringBuilder screen)
        {
            if (!go.activeSelf)
                return;
            screen.Append(' ', depth * 2).Append(go.name);
            foreach (Component c in go.GetComponents<Component>())
                screen.Append(c.Shows());
            screen.AppendLine();
            foreach (Transform child in go.transform)
                Render(child.gameObject, depth + 1, screen);
        }
    }
}
