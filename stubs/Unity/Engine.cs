// Stands in for the Unity engine's player loop, scenes and objects. The example and the tests drive the frames through Engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Engine
    {
        public const float frameTime = 0.02f;
        public static bool quit;
        internal static double time;
        internal static long frame;
        internal static List<GameObject> roots = new List<GameObject>();
        static Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static string pendingScene;
        static AsyncOperation pendingLoad;
        static ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
        static List<Routine> routines = new List<Routine>();
        static List<(MonoBehaviour owner, string method, double at)> invokes = new List<(MonoBehaviour, string, double)>();
        static List<GameObject> destroyed = new List<GameObject>();
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();
        static Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public object wait;
            public long frame;
            public double at;
        }

        public static void AddScene(string name, Action builder)
        {
            scenes[name] = builder;
        }

        public static GameObject Prefab(GameObject gameObject)
        {
            roots.Remove(gameObject);
            return gameObject;
        }

        public static void Post(Action action)
        {
            mainThread.Enqueue(action);
        }

        public static void Reset()
        {
            foreach (var root in roots.ToList())
            {
                DestroyNow(root);
            }
            quit = false;
            frame = 0;
            time = 0;
            pendingLoad = null;
            mainThread.Clear();
            routines.Clear();
            invokes.Clear();
            destroyed.Clear();
            touching.Clear();
            Input.held.Clear();
            Input.mousePosition = new Vector3(0, 0, 0);
        }

        public static IEnumerable<GameObject> Objects()
        {
            return roots.ToList().SelectMany(root => Walk(root, true));
        }

        internal static IEnumerable<GameObject> Walk(GameObject gameObject, bool activeOnly)
        {
            if (activeOnly && !gameObject.activeSelf)
            {
                return Enumerable.Empty<GameObject>();
            }
            return new[] { gameObject }.Concat(gameObject.transform.children.ToList().SelectMany(child => Walk(child.gameObject, activeOnly)));
        }

        static List<Component> Components()
        {
            return Objects().SelectMany(gameObject => gameObject.components).ToList();
        }

        public static void Frame()
        {
            if (pendingLoad != null)
            {
                var operation = pendingLoad;
                pendingLoad = null;
                foreach (var root in roots.ToList().Where(root => !root.kept))
                {
                    DestroyNow(root);
                }
                Safe(scenes[pendingScene]);
                Safe(operation.Done);
            }
            foreach (var component in Components().Where(component => !component.started))
            {
                component.started = true;
                Send(component, "Start");
            }
            var components = Components();
            foreach (var component in components.Where(component => component.started))
            {
                // FixedUpdate runs exactly once per frame here; in Unity the number of fixed steps
                // per frame follows elapsed time and can be zero or several.
                Send(component, "FixedUpdate");
            }
            Physics(components);
            foreach (var component in Components().Where(component => component.started && component.Alive))
            {
                Send(component, "Update");
            }
            for (int count = mainThread.Count; count > 0 && mainThread.TryDequeue(out var action); count--)
            {
                Safe(action);
            }
            foreach (var invoke in invokes.Where(invoke => invoke.at <= time + 1e-6).ToList())
            {
                invokes.Remove(invoke);
                if (invoke.owner)
                {
                    Send(invoke.owner, invoke.method);
                }
            }
            foreach (var routine in routines.ToList().Where(Ready))
            {
                Step(routine);
            }
            foreach (var gameObject in destroyed.ToList())
            {
                DestroyNow(gameObject);
            }
            destroyed.Clear();
            frame++;
            time = frame * (double)frameTime;
        }

        internal static void Safe(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // Exceptions are logged as type and message only; Unity logs the exception with
                // its stack trace and, like here, goes on with the frame.
                Debug.LogError(e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void Send(Component component, string message, params object[] args)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (method != null)
            {
                Safe(() => method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, args, null));
            }
        }

        internal static void SendAll(string message)
        {
            foreach (var component in Components())
            {
                Send(component, message);
            }
        }

        internal static AsyncOperation Load(string name)
        {
            if (!scenes.ContainsKey(name))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            pendingScene = name;
            return pendingLoad = new AsyncOperation();
        }

        internal static void Destroy(GameObject gameObject)
        {
            destroyed.Add(gameObject);
        }

        static void DestroyNow(GameObject gameObject)
        {
            if (gameObject.transform.parentT != null)
            {
                gameObject.transform.parentT.children.Remove(gameObject.transform);
            }
            roots.Remove(gameObject);
            foreach (var part in Walk(gameObject, false))
            {
                part.destroyed = true;
            }
        }

        internal static void StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Routine { owner = owner, body = body };
            routines.Add(routine);
            Step(routine);
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            routines.RemoveAll(routine => routine.owner == owner);
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay)
        {
            invokes.Add((owner, method, time + delay));
        }

        static bool Ready(Routine routine)
        {
            // A routine ends only when its owner is destroyed or it is stopped, so it keeps
            // stepping while the owner's object is inactive; Unity stops an object's coroutines
            // when that object is deactivated.
            if (!routine.owner || !routines.Contains(routine))
            {
                routines.Remove(routine);
                return false;
            }
            switch (routine.wait)
            {
                case WaitForSeconds _:
                    return time >= routine.at - 1e-6;
                case WaitUntil until:
                    return until.predicate();
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return frame > routine.frame;
            }
        }

        static void Step(Routine routine)
        {
            bool more = false;
            Safe(() => more = routine.body.MoveNext());
            if (!more)
            {
                routines.Remove(routine);
                return;
            }
            routine.wait = routine.body.Current;
            routine.frame = frame;
            routine.at = time + ((routine.wait as WaitForSeconds)?.seconds ?? 0);
        }

        static void Physics(List<Component> components)
        {
            foreach (var body in components.OfType<Rigidbody2D>().Where(body => body.simulated))
            {
                // Bodies only move by velocity times frameTime: no gravity, mass, drag or
                // collision response, whereas a Unity Rigidbody2D falls under gravity by default
                // and is stopped by solid colliders.
                body.transform.position += (Vector3)(body.velocity * frameTime);
            }
            // Boxes are sorted into cells of 4 units, so that only boxes sharing a cell are compared.
            var cells = new Dictionary<(int, int), List<(Collider2D collider, bool body, Vector3 position)>>();
            foreach (var collider in components.OfType<Collider2D>())
            {
                var body = collider.GetComponent<Rigidbody2D>();
                if (body == null || body.simulated)
                {
                    var box = (collider, body != null, collider.transform.position);
                    for (int x = Cell(box.position.x - collider.size.x / 2); x <= Cell(box.position.x + collider.size.x / 2); x++)
                    {
                        for (int y = Cell(box.position.y - collider.size.y / 2); y <= Cell(box.position.y + collider.size.y / 2); y++)
                        {
                            cells.TryAdd((x, y), new List<(Collider2D, bool, Vector3)>());
                            cells[(x, y)].Add(box);
                        }
                    }
                }
            }
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (var cell in cells.Values)
            {
                for (int i = 0; i < cell.Count; i++)
                {
                    for (int j = i + 1; j < cell.Count; j++)
                    {
                        var (a, b) = (cell[i], cell[j]);
                        // Each collider counts as an upright box of its size centred on its
                        // position, whatever its shape or rotation, and only trigger messages are
                        // sent; Unity also sends OnCollisionEnter2D and its kin when solid
                        // colliders with a body meet.
                        if ((a.collider.isTrigger || b.collider.isTrigger) && (a.body || b.body)
                            && Math.Abs(a.position.x - b.position.x) * 2 < a.collider.size.x + b.collider.size.x
                            && Math.Abs(a.position.y - b.position.y) * 2 < a.collider.size.y + b.collider.size.y)
                        {
                            now.Add(a.collider.id < b.collider.id ? (a.collider, b.collider) : (b.collider, a.collider));
                        }
                    }
                }
            }
            foreach (var pair in now)
            {
                Touch(pair, touching.Contains(pair) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
            }
            foreach (var pair in touching.Where(pair => !now.Contains(pair)))
            {
                Touch(pair, "OnTriggerExit2D");
            }
            touching = now;
        }

        static int Cell(float coordinate) => (int)Math.Floor(coordinate / 4);

        static void Touch((Collider2D a, Collider2D b) pair, string message)
        {
            foreach (var (self, other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
            {
                if (self && other)
                {
                    foreach (var component in self.gameObject.components.OfType<MonoBehaviour>().ToList())
                    {
                        Send(component, message, other);
                    }
                }
            }
        }

        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, null, map);
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(component);
                        if (value is Object reference && map.TryGetValue(reference, out var inClone))
                        {
                            field.SetValue(component, inClone);
                        }
                        else if (value is UnityEvent unityEvent)
                        {
                            field.SetValue(component, unityEvent.Copy(map));
                        }
                    }
                }
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { tag = original.tag };
            copy.SetActive(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            if (parent != null)
            {
                copy.transform.SetParent(parent, false);
            }
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components.Where(component => !(component is Transform)))
            {
                var clone = (Component)component.Clone();
                clone.gameObject = copy;
                clone.started = false;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform)
            {
                Copy(child.gameObject, copy.transform, map);
            }
            return copy;
        }
    }
}
