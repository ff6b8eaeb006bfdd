// Stand-in for Unity's object model: Object, GameObject, Component, Transform, MonoBehaviour,
// ScriptableObject, and the engine loop (Engine.Step) that the host drives frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// Only GameObjects can be copied here, and copied components keep their field values as
        /// they are, so a field that pointed into the original tree still points there. Unity can
        /// also clone from a component, and it remaps such references to the copy.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Copy(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.name = original.name + "(Clone)";
            // ZNetView and others that set DefaultExecutionOrder wake before the rest.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0))
            {
                Engine.Wake(behaviour);
            }
            return (T)(Object)copy;
        }

        /// <summary>
        /// Destruction happens at once and a Component argument is ignored, unlike Unity, which
        /// destroys at the end of the frame and can remove a single component.
        /// </summary>
        public static void Destroy(Object obj) => (obj as GameObject)?.DestroyTree();

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).m_keep = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_asset;
        internal bool m_keep;

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)m_components[0];
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_asset = asset;
            Attach(new Transform());
            if (!asset) Engine.s_sceneObjects.Add(this);
        }

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable runs. A behaviour woken while inactive
        /// never gets its Awake later, as it would in Unity on first activation.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public static GameObject Find(string name) => Engine.s_sceneObjects.FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType));
            // UI graphics need a RectTransform in place of the plain Transform.
            if (component is UI.Graphic && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
            if (!m_asset && component is MonoBehaviour behaviour) Engine.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            if (!activeSelf) return new T[0];
            return m_components.OfType<T>()
                .Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            T found = GetComponent<T>();
            return found != null || transform.parent == null ? found : transform.parent.gameObject.GetComponentInParent<T>();
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = transform;
            m_components[0] = replacement;
            replacement.gameObject = this;
            replacement.m_children.AddRange(old.m_children);
            old.m_children.ForEach(c => c.m_parent = replacement);
            replacement.localPosition = old.localPosition;
            if (old.parent != null) replacement.SetParent(old.parent, false);
            old.SetParent(null, false);
        }

        // A scene copy of this tree: components copied field by field, none woken yet.
        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name, false) { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.rotation = transform.rotation;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component component in m_components.Skip(1)) copy.Attach(component.Clone());
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal void DestroyTree()
        {
            // A scene object is live while it is listed; destroying it unlists it.
            if (!Engine.s_sceneObjects.Remove(this)) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (MonoBehaviour behaviour in m_components.OfType<MonoBehaviour>()) Engine.Sleep(behaviour);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Transform m_parent;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent => m_parent;

        /// <summary>
        /// World position adds only the parents' positions, ignoring their rotation and scale,
        /// whereas Unity applies the full parent transform.
        /// </summary>
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent == null ? value : value - m_parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found?.m_children.FirstOrDefault(c => c.name == part);
            }
            return found;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.MoveNext()) Engine.s_coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            _stack.Push(routine);
        }

        // Runs to the next yield; a nested IEnumerator (or a wait) runs before its parent resumes.
        internal bool MoveNext()
        {
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                return true;
            }
            return false;
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) => _until = Time.unscaledTime + time;
        public override bool keepWaiting => Time.unscaledTime < _until;
    }

    /// <summary>
    /// The stand-in's own engine loop: the host calls Step once a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_sceneObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static void Wake(MonoBehaviour behaviour)
        {
            s_live.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) behaviour.Call("Awake");
        }

        internal static void Sleep(MonoBehaviour behaviour)
        {
            if (!s_live.Remove(behaviour)) return;
            s_coroutines.RemoveAll(c => c.m_owner == behaviour);
            // Only OnDestroy runs; Unity calls OnDisable first on an enabled behaviour.
            behaviour.Call("OnDestroy");
        }

        /// <summary>
        /// Advances the clocks by dt, runs Update then LateUpdate of every live behaviour, then
        /// steps the coroutines. The keys given count as pressed and held for this frame only.
        /// </summary>
        public static void Step(float dt, params KeyCode[] pressed)
        {
            // No Start, OnEnable or FixedUpdate is ever called here, and coroutines resume after
            // LateUpdate, unlike Unity, which resumes yield-null coroutines between Update and
            // LateUpdate.
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.s_pressed.UnionWith(pressed);
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in s_live.ToList())
                {
                    if (s_live.Contains(behaviour) && behaviour.gameObject.activeInHierarchy) behaviour.Call(method);
                }
            }
            foreach (Coroutine coroutine in s_coroutines.ToList())
            {
                if (s_coroutines.Contains(coroutine) && !coroutine.MoveNext()) s_coroutines.Remove(coroutine);
            }
            Input.s_pressed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// Destroys every scene object but those kept with DontDestroyOnLoad; the caller builds the
        /// new scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Engine.s_sceneObjects.ToList())
            {
                if (go.transform.parent == null && !go.m_keep) go.DestroyTree();
            }
        }
    }
}
