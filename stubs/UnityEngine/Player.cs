// Stand-in for the Unity player: the frame loop, scene loading and Instantiate, and the display and
// input stand-in, which reads commands from stdin (screen, click, type, set, hover, leave, key, wait,
// quit) and prints what the screen shows.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine
{
    public static class Player
    {
        /// <summary>Scene builders, registered by the host under the scene's name.</summary>
        public static readonly Dictionary<string, Action> Scenes = new();

        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Component> components = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly HashSet<GameObject> kept = new();
        internal static readonly List<string> guiLabels = new();
        internal static readonly HashSet<KeyCode> keysDown = new();
        internal static string activeScene = "";
        internal static bool loading, quitting;
        internal static int lastId, frameCount;
        internal static int mainThread = Environment.CurrentManagedThreadId;

        private static readonly List<Coroutine> coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private static readonly HashSet<KeyCode> keysPressed = new();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static string[] lastGuiLabels = Array.Empty<string>();
        private static string pendingScene;
        private static double lastFrameTime;

        /// <summary>Loads the first scene, then runs frames, with the commands read from input between them, until quit or end of input.</summary>
        public static void Run(string firstScene, TextReader input)
        {
            var commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) commands.Enqueue(line);
                commands.Enqueue(null);
            }) { IsBackground = true }.Start();

            Load(firstScene);
            var waitUntil = 0.0;
            while (true)
            {
                while (!quitting && clock.Elapsed.TotalSeconds >= waitUntil && commands.TryDequeue(out var command))
                {
                    if (command == null) Application.Quit();
                    else waitUntil = Execute(command) ?? waitUntil;
                }
                var frameStart = clock.Elapsed.TotalSeconds;
                Frame();
                if (quitting) return;
                var rest = 1 / 60.0 - (clock.Elapsed.TotalSeconds - frameStart);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        /// <summary>Destroys every object that is not kept, then builds the scene and wakes its objects.</summary>
        public static void Load(string scene)
        {
            mainThread = Environment.CurrentManagedThreadId;
            foreach (var root in Roots().Where(r => !kept.Contains(r)).ToList()) DestroyNow(root);
            var before = objects.Count;
            activeScene = scene;
            loading = true;
            try { Scenes[scene](); }
            finally { loading = false; }
            foreach (var root in objects.Skip(before).Where(o => o.transform.parent == null).ToList()) Wake(root);
        }

        /// <summary>One frame: Start, Update, coroutines, OnGUI, then destroys, scene load and quit.</summary>
        public static void Frame()
        {
            frameCount++;
            var now = clock.Elapsed.TotalSeconds;
            // Unity clamps deltaTime to Time.maximumDeltaTime; here a long pause or a slow command
            // between frames gives one large delta.
            Time.deltaTime = lastFrameTime == 0 ? 1 / 60f : (float)(now - lastFrameTime);
            Time.time = (float)now;
            lastFrameTime = now;
            keysDown.Clear();
            keysDown.UnionWith(keysPressed);
            keysPressed.Clear();

            foreach (var component in Live())
            {
                if (component.started) continue;
                component.started = true;
                if (Call(component, "Start") is IEnumerator routine) StartCoroutine((MonoBehaviour)component, routine);
            }
            // There is no FixedUpdate or LateUpdate pass here, unlike Unity's frame.
            foreach (var component in Live())
                if (component.started) Call(component, "Update");

            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.done) continue;
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) coroutine.done = true;
                else if (coroutine.lastFrame < frameCount && Ready(coroutine)) Step(coroutine);
            }
            coroutines.RemoveAll(c => c.done);

            guiLabels.Clear();
            foreach (var component in Live()) Call(component, "OnGUI");
            lastGuiLabels = guiLabels.ToArray();

            foreach (var obj in destroyQueue.ToList()) DestroyNow(obj);
            destroyQueue.Clear();
            if (pendingScene != null)
            {
                var scene = pendingScene;
                pendingScene = null;
                Load(scene);
            }
            if (quitting)
                foreach (var component in Live()) Call(component, "OnApplicationQuit");
        }

        internal static void LoadAtEndOfFrame(string scene) => pendingScene = scene;

        private static IEnumerable<Component> Live() =>
            components.ToList().Where(c => !c.destroyed && c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled));

        internal static IEnumerable<GameObject> Roots() => objects.Where(o => o.transform.parent == null).ToList();

        internal static IEnumerable<GameObject> Subtree(GameObject root) =>
            new[] { root }.Concat(root.transform.children.ToList().SelectMany(c => Subtree(c.gameObject)));

        /// <summary>Calls a message such as Awake or Update; an exception is logged and ends only this call.</summary>
        internal static object Call(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = component.GetType(); method == null && type != typeof(Component); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[key] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>Awake (once) and OnEnable for the active objects of a subtree.</summary>
        internal static void Wake(GameObject root)
        {
            if (loading) return;
            foreach (var gameObject in Subtree(root).Where(g => g.activeInHierarchy).ToList())
                foreach (var component in gameObject.components.ToList()) Wake(component);
        }

        internal static void Wake(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Call(component, "Awake");
            }
            if (component is Behaviour { enabled: true }) Call(component, "OnEnable");
        }

        internal static void Sleep(GameObject gameObject)
        {
            foreach (var component in gameObject.components.ToList())
                if (component.awoken && component is Behaviour { enabled: true }) Call(component, "OnDisable");
        }

        /// <summary>
        /// Destroying calls OnDisable but never OnDestroy, which Unity calls on each destroyed
        /// component. A Transform can also be destroyed on its own here, which Unity refuses.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is Component component)
            {
                if (component.awoken && component is Behaviour { enabled: true } && component.gameObject.activeInHierarchy) Call(component, "OnDisable");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                components.Remove(component);
                return;
            }
            var root = (GameObject)obj;
            var subtree = Subtree(root).ToList();
            foreach (var gameObject in subtree.Where(g => g.activeInHierarchy)) Sleep(gameObject);
            foreach (var gameObject in subtree)
            {
                gameObject.destroyed = true;
                objects.Remove(gameObject);
                kept.Remove(gameObject);
                foreach (var c in gameObject.components)
                {
                    c.destroyed = true;
                    components.Remove(c);
                }
            }
            root.transform.SetParent(null);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { owner = owner };
            coroutine.routines.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static bool Ready(Coroutine coroutine) => coroutine.waitingFor switch
        {
            WaitForSeconds => Time.time >= coroutine.resumeAt,
            AsyncOperation operation => operation.isDone,
            Coroutine other => other.done,
            _ => true,
        };

        /// <summary>Runs a coroutine to its next yield; a nested IEnumerator runs inside it.</summary>
        private static void Step(Coroutine coroutine)
        {
            coroutine.lastFrame = frameCount;
            while (true)
            {
                var routine = coroutine.routines.Peek();
                bool moved;
                try { moved = routine.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.done = true;
                    return;
                }
                if (!moved)
                {
                    coroutine.routines.Pop();
                    if (coroutine.routines.Count > 0) continue;
                    coroutine.done = true;
                    return;
                }
                if (routine.Current is IEnumerator nested)
                {
                    coroutine.routines.Push(nested);
                    continue;
                }
                coroutine.waitingFor = routine.Current;
                if (routine.Current is WaitForSeconds wait) coroutine.resumeAt = Time.time + wait.seconds;
                return;
            }
        }

        /// <summary>Clones the whole hierarchy; references inside the clone point at the clone.</summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = CloneTree(original, parent, map, original.name + "(Clone)");
            // A host-built prefab is kept inactive; its instances are active, as a prefab asset's are.
            clone.active = true;
            foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var type = component.GetType(); type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(component, Remap(field.GetValue(component), map));
            Wake(clone);
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map, string name)
        {
            var clone = new GameObject(name) { active = source.active };
            var from = (RectTransform)source.transform;
            var to = (RectTransform)clone.transform;
            to.sizeDelta = from.sizeDelta;
            to.anchoredPosition = from.anchoredPosition;
            to.localPosition = from.localPosition;
            to.localScale = from.localScale;
            to.SetParent(parent);
            map[source] = clone;
            map[from] = to;
            foreach (var component in source.components.Where(c => c is not Transform))
            {
                // The copy duplicates every field, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields.
                var copy = (Component)component.Copy();
                copy.awoken = copy.started = false;
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (var child in source.transform.children.ToList()) CloneTree(child.gameObject, to, map, child.name);
            return clone;
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var mapped) ? mapped : obj;
                case UnityEventBase unityEvent:
                    return unityEvent.Remapped(d => d.Target != null && map.TryGetValue(d.Target, out var target) ? Delegate.CreateDelegate(d.GetType(), target, d.Method) : d);
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when list.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                case IDictionary dictionary when dictionary.GetType().IsGenericType:
                    return Activator.CreateInstance(dictionary.GetType(), dictionary);
                default:
                    return value;
            }
        }

        /// <summary>Stacks the children of each VerticalLayoutGroup top-down by their heights and its spacing.</summary>
        internal static void Layout()
        {
            // Unlike Unity's layout group, this ignores padding, child alignment and preferred or
            // flexible sizes; only sizeDelta and spacing count.
            foreach (var group in Live().OfType<VerticalLayoutGroup>())
            {
                var top = 0f;
                foreach (RectTransform child in group.transform)
                {
                    if (!child.gameObject.activeInHierarchy) continue;
                    child.localPosition = new Vector3(child.localPosition.x, -(top + child.sizeDelta.y / 2), 0);
                    top += child.sizeDelta.y + group.spacing;
                }
            }
        }

        /// <summary>Runs one display or input command; returns the time until which commands wait, for `wait`.</summary>
        private static double? Execute(string command)
        {
            var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            var argument = parts.Length > 1 ? parts[1] : "";
            var rest = parts.Length > 2 ? parts[2] : "";
            try
            {
                switch (parts[0])
                {
                    case "screen":
                        Console.Out.Write(Screen());
                        return null;
                    case "wait":
                        return clock.Elapsed.TotalSeconds + double.Parse(argument, CultureInfo.InvariantCulture);
                    case "quit":
                        Application.Quit();
                        return null;
                    case "key":
                        keysPressed.Add(Enum.Parse<KeyCode>(argument));
                        return null;
                }
                var target = Find(argument);
                if (target == null)
                {
                    Console.WriteLine($"[Player] no active object '{argument}'");
                    return null;
                }
                switch (parts[0])
                {
                    case "click":
                        var button = target.GetComponent<Button>();
                        if (button && button.interactable) button.onClick.Invoke();
                        break;
                    case "type":
                        target.GetComponent<TMP_InputField>().text = rest;
                        break;
                    case "set":
                        if (target.GetComponent<Slider>() is { } slider) slider.value = float.Parse(rest, CultureInfo.InvariantCulture);
                        else if (target.GetComponent<Toggle>() is { } toggle) toggle.isOn = bool.Parse(rest);
                        else if (target.GetComponent<TMP_Dropdown>() is { } dropdown) dropdown.value = int.Parse(rest);
                        else target.GetComponent<TMP_InputField>().text = rest;
                        break;
                    case "hover":
                        foreach (var handler in target.components.OfType<IPointerEnterHandler>().ToList()) handler.OnPointerEnter(new PointerEventData());
                        break;
                    case "leave":
                        foreach (var handler in target.components.OfType<IPointerExitHandler>().ToList()) handler.OnPointerExit(new PointerEventData());
                        break;
                    default:
                        Console.WriteLine($"[Player] unknown command '{parts[0]}'");
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        /// <summary>`#id`, or a name or a path of names such as `Login/Submit`: the first active object whose path ends so.</summary>
        private static GameObject Find(string target)
        {
            var active = Roots().SelectMany(Subtree).Where(o => o.activeInHierarchy);
            if (target.StartsWith('#')) return active.FirstOrDefault(o => "#" + o.id == target);
            var names = target.Split('/');
            return active.FirstOrDefault(o =>
            {
                var t = o.transform;
                for (var i = names.Length - 1; i >= 0; i--, t = t.parent)
                    if (t == null || t.name != names[i]) return false;
                return true;
            });
        }

        /// <summary>Each active object, indented by depth, with what it shows, then the GUI labels of the last frame.</summary>
        private static string Screen()
        {
            var text = new StringBuilder($"== screen {activeScene} ==\n");
            void Print(GameObject gameObject, int depth)
            {
                if (!gameObject.activeInHierarchy) return;
                text.Append(' ', depth * 2).Append($"#{gameObject.id} {gameObject.name}");
                foreach (var shown in gameObject.components.Select(c => c.Describe()).Where(d => d != null)) text.Append(" | ").Append(shown);
                text.Append('\n');
                foreach (var child in gameObject.transform.children.ToList()) Print(child.gameObject, depth + 1);
            }
            foreach (var root in Roots()) Print(root, 0);
            foreach (var label in lastGuiLabels)
                foreach (var line in label.Split('\n')) text.Append("GUI| ").Append(line).Append('\n');
            return text.Append("== end ==\n").ToString();
        }

        internal static string Hex(Color c) =>
            "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Mathf.Clamp01(v) * 255)).ToString("X2")));

        internal static string Size(Vector2 size) => FormattableString.Invariant($"{size.x:0.#}x{size.y:0.#}");
    }
}
