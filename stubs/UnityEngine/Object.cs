// Stand-in for the Unity engine: its object model (Object, GameObject, Component, Transform,
// MonoBehaviour, coroutines). Player.cs runs the frame loop over these objects.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model over the lists kept by Player. A GameObject registers itself
    /// and its components there when created. SetActive, AddComponent and enabled run Awake,
    /// OnEnable and OnDisable through Player. Destroy only queues an object for the end of the
    /// frame.
    /// </summary>
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>An object is false when null or destroyed.</summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent) => Player.Clone(original, parent);

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Player.destroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? ((Component)target).gameObject;
            Player.kept.Add(gameObject.transform.root.gameObject);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Player.components.OfType<T>().Where(o => includeInactive || (o as Component).gameObject.activeInHierarchy).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;
        internal readonly int id = ++Player.lastId;

        public GameObject(string name)
        {
            this.name = name;
            // Unity gives a new GameObject a plain Transform.
            transform = new RectTransform();
            Attach(transform);
            Player.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Awake and OnEnable, or OnDisable, for each object whose activeInHierarchy changes.</summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            if (value)
            {
                active = true;
                Player.Wake(this);
                return;
            }
            var wasActive = Player.Subtree(this).Where(g => g.activeInHierarchy).ToList();
            active = false;
            foreach (var gameObject in wasActive) Player.Sleep(gameObject);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            if (activeInHierarchy && !Player.loading) Player.Wake(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Player.components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Player.Subtree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>What the display shows of this component on the `screen` command; null for nothing.</summary>
        internal virtual string Describe() => null;
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) Player.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent)
        {
            // Reparenting leaves localPosition as it is and calls no OnEnable or OnDisable.
            // Unity's SetParent keeps the world position and calls them when activeInHierarchy
            // changes.
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>Every GameObject has one; a rect's size is its sizeDelta.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        /// <summary>
        /// x and y are fixed at 0 here, while Unity offsets the rect by the pivot, for example to
        /// -width/2 for the default centre pivot.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> routines = new();
        internal object waitingFor;
        internal float resumeAt;
        internal int lastFrame;
        internal bool done;
    }
}
