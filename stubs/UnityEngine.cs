// Stands in for the engine core (UnityEngine): Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, ScriptableObject, coroutines, Time, Debug, and the
// player loop, which a host drives through HostLoop (stand-in only) instead of the engine's own.
//
// Rules kept from the engine:
// - A destroyed object compares equal to null and is false; Destroy takes effect at the end of
//   the frame (HostLoop.Step), DestroyImmediate at once.
// - Behaviours get Awake and OnEnable once their GameObject is active in the hierarchy, Start
//   before their first FixedUpdate or Update, OnDisable and OnDestroy when torn down. Messages are
//   found by name on the type and its bases, public or not.
// - Instantiate copies a GameObject hierarchy: every instance field of every component that is
//   neither readonly nor [NonSerialized] nor a delegate, public or private, base classes included.
//   Arrays, List<T>, structs and [Serializable] classes are copied; references to objects inside
//   the copied hierarchy point at their copies, references to anything else stay shared. The copy
//   is parented before anything wakes, so a copy made under HostLoop.PrefabRoot never wakes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in plain C#. Every GameObject registers itself in
    /// HostLoop's lists. Behaviour.Sync turns active and enabled state into Awake, OnEnable and
    /// OnDisable calls, which Send finds by reflection. HostLoop.Step runs one frame: Start, the
    /// updates, coroutines and due destroys. Instantiate goes through Cloner, which builds the
    /// copied hierarchy asleep, copies fields with references re-pointed through a map, places the
    /// copy, and only then lets Refresh wake it.
    /// </summary>
    public class Object
    {
        [NonSerialized] string m_Name = "";
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DontDestroy;

        public virtual string name { get => m_Name; set => m_Name = value; }

        public static implicit operator bool(Object o) => o is not null && !o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_Destroyed, yNull = y is null || y.m_Destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>
        /// Compares references only, so a destroyed object's Equals(null) is false; in the engine,
        /// Equals treats a destroyed object as null, just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        // Torn down at the end of the frame in which t seconds have passed.
        public static void Destroy(Object obj, float t)
        {
            if (obj) HostLoop.doomed.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: HostLoop.Teardown(go); break;
                case Transform: Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject instead."); break;
                case Component component: HostLoop.Teardown(component); break;
                default: obj.m_Destroyed = true; break;
            }
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_DontDestroy = true;
        }

        // The components of that type on every active scene object; prefabs are inactive, so left out.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            HostLoop.objects.Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);

        // Assets (meshes, materials, textures...) are copied field by field; Material overrides
        // this to copy its properties.
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            Cloner.CopyFields(this, copy, typeof(Object), null);
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;

        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            HostLoop.objects.Add(this);
        }

        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent is null || transform.m_Parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            HostLoop.Refresh(this);
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            components.Add(component);
            component.OnAttach();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            // Awake and OnEnable at once when the object is live; otherwise when it activates.
            if (component is Behaviour behaviour) behaviour.Sync();
            return component;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // Depth first, this object first; without includeInactive, objects switched off (and
        // everything under them) are skipped.
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !m_ActiveSelf) return null;
            Component own = GetComponent(type);
            if (own) return own;
            foreach (Transform child in transform.m_Children)
            {
                Component found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (found) return found;
            }
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !m_ActiveSelf) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.m_Children) child.gameObject.Collect(found, includeInactive);
        }

        // This object first, then up through its parents.
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.m_ActiveSelf) continue;
                Component found = t.gameObject.GetComponent(type);
                if (found) return found;
            }
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        // Called when the component joins or leaves its GameObject (physics keeps its lists here).
        internal virtual void OnAttach() { }
        internal virtual void OnDetach() { }

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool m_Awoken, m_Live, m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Sync();
            }
        }

        // Brings the messages in line with the object's state: Awake once it is first active in
        // the hierarchy, then OnEnable or OnDisable whenever enabled-and-active changes.
        internal void Sync()
        {
            if (m_Destroyed || m_GameObject is null) return;
            if (!m_Awoken && m_GameObject.activeInHierarchy)
            {
                m_Awoken = true;
                HostLoop.Send(this, "Awake");
            }
            bool live = m_Awoken && m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy;
            if (live == m_Live) return;
            m_Live = live;
            if (live)
            {
                HostLoop.live.Add(this);
                HostLoop.Send(this, "OnEnable");
            }
            else
            {
                HostLoop.live.Remove(this);
                HostLoop.Send(this, "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs to the first yield at once, like the engine, then on later steps.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            coroutine.Advance();
            if (!coroutine.done) HostLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            HostLoop.Send(instance, "Awake");
            HostLoop.Send(instance, "OnEnable");
            return instance;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent is null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent is null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent, worldPositionStays);
            HostLoop.Refresh(gameObject);
        }
        // Parenting alone, with no messages: Instantiate wakes the copy only once it is placed.
        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && (parent.m_Destroyed || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot parent " + name + " under " + parent.name + ".");
                return;
            }
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }
        static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent is not null) t = t.m_Parent;
                return t;
            }
        }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_Children.FirstOrDefault(child => child.name == part);
                if (t is null) return null;
            }
            return t;
        }
        // True for this transform itself too, as in the engine.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class YieldInstruction { }

    // Something a coroutine can wait on that finishes by itself (an asset load handle).
    internal interface IPendingYield
    {
        bool IsDone { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>
        /// Only another Coroutine or an IPendingYield holds a coroutine back; anything else
        /// yielded, a YieldInstruction included, lets it resume on the next Step, whereas the
        /// engine waits on instructions such as WaitForSeconds.
        /// </summary>
        internal bool Ready => waiting switch
        {
            Coroutine other => other.done,
            IPendingYield pending => pending.IsDone,
            _ => true,
        };

        // Runs until the routine yields something to wait for; a yielded enumerator runs nested.
        internal void Advance()
        {
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                waiting = top.Current;
                if (waiting is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = HostLoop.StepSeconds;
        /// <summary>
        /// Fixed at 0.02 and read-only here; in the engine fixedDeltaTime can be set, and deltaTime
        /// follows the real frame time instead of staying at one step.
        /// </summary>
        public static float fixedDeltaTime => HostLoop.StepSeconds;
    }

    // Unity log lines, in the console format of the plug-in loader's logger.
    public static class Debug
    {
        public static void LogError(object message) => Console.Out.WriteLine("[Error:Unity Log] " + message);
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Error:Unity Log] " + exception);
    }

    // Stand-in only: the player loop, stepped by the host.
    public static class HostLoop
    {
        internal const float StepSeconds = 0.02f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> live = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static GameObject prefabRoot;

        // Inactive, never destroyed: whatever sits under it is a prefab and gets no messages.
        public static GameObject PrefabRoot
        {
            get
            {
                if (!prefabRoot)
                {
                    prefabRoot = new GameObject("PrefabRoot");
                    prefabRoot.SetActive(false);
                    Object.DontDestroyOnLoad(prefabRoot);
                }
                return prefabRoot;
            }
        }

        // One frame of exactly 0.02 s.
        public static void Step()
        {
            Time.deltaTime = StepSeconds;
            Time.time += StepSeconds;
            foreach (Behaviour behaviour in live.ToArray())
            {
                if (!behaviour.m_Live || behaviour.m_Started) continue;
                behaviour.m_Started = true;
                Send(behaviour, "Start");
            }
            // FixedUpdate runs exactly once per Step, right before Update; the engine runs it zero
            // or more times per frame, depending on the time that has passed.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.done) continue;
                // Coroutines stop with their object, as in the engine.
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) coroutine.done = true;
                else if (coroutine.Ready) coroutine.Advance();
            }
            coroutines.RemoveAll(coroutine => coroutine.done);
            Broadcast("LateUpdate");
            // OnGUI gets a single Repaint event per step; the engine calls OnGUI several times per
            // frame, with a Layout event before Repaint and one call per input event.
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            Event.current = null;
            // Teardown can doom more (OnDestroy destroying what the object made), so repeat.
            while (true)
            {
                var due = doomed.Where(entry => entry.at <= Time.time + 1e-4f).ToList();
                if (due.Count == 0) break;
                doomed.RemoveAll(entry => due.Contains(entry));
                foreach (var entry in due) Object.DestroyImmediate(entry.target);
            }
        }

        // Destroys every scene object except the prefabs and those kept by DontDestroyOnLoad.
        public static void ClearScene()
        {
            foreach (GameObject go in objects.Where(go => go.transform.m_Parent is null && !go.m_DontDestroy).ToList())
                Object.DestroyImmediate(go);
        }

        static void Broadcast(string message)
        {
            foreach (Behaviour behaviour in live.ToArray())
                if (behaviour.m_Live && behaviour.m_Started) Send(behaviour, message);
        }

        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(Object); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // Only parameterless methods are looked up, and their return value is dropped, so an
            // IEnumerator Start is not run as a coroutine here, while the engine starts it as one.
            if (method == null) return;
            // A failing message is logged and the loop goes on, as in the engine.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Re-sends the active state to every behaviour under go after it changed.
        internal static void Refresh(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Component component in go.components.ToArray())
                if (component is Behaviour behaviour) behaviour.Sync();
            foreach (Transform child in go.transform.m_Children.ToArray()) Refresh(child.gameObject);
        }

        // OnDisable for the whole subtree, then OnDestroy, then it is gone.
        internal static void Teardown(GameObject go)
        {
            var all = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            foreach (GameObject each in all) foreach (Component component in each.components.ToArray()) Disable(component);
            foreach (GameObject each in all) foreach (Component component in each.components.ToArray()) Finish(component);
            foreach (GameObject each in all)
            {
                each.m_Destroyed = true;
                objects.Remove(each);
            }
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
        }
        internal static void Teardown(Component component)
        {
            Disable(component);
            Finish(component);
            component.m_GameObject.components.Remove(component);
        }
        static void Disable(Component component)
        {
            if (component is not Behaviour behaviour || !behaviour.m_Live) return;
            behaviour.m_Live = false;
            live.Remove(behaviour);
            Send(behaviour, "OnDisable");
        }
        static void Finish(Component component)
        {
            if (component.m_Destroyed) return;
            if (component is Behaviour { m_Awoken: true }) Send(component, "OnDestroy");
            component.m_Destroyed = true;
            component.OnDetach();
        }
    }

    // Instantiate's deep copy.
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> plainCache = new Dictionary<Type, bool>();
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component component) CopyFields(component, pair.Value, typeof(Component), map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (parent is null || worldPositionStays)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
            }
            if (parent is not null) t.Reparent(parent, worldPositionStays);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            HostLoop.Refresh(copy);
            return original is GameObject ? copy : map[original];
        }

        // The objects and empty components, unparented and asleep; fields are copied afterwards.
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform) { layer = source.layer };
            copy.m_ActiveSelf = source.m_ActiveSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.m_Children)
                CopyTree(child.gameObject, map).transform.Reparent(copy.transform, false);
            return copy;
        }

        // Copies the fields declared below stopAt; map re-points references (null: none).
        internal static void CopyFields(object source, object target, Type stopAt, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in Fields(source.GetType(), stopAt))
                field.SetValue(target, Remap(field.GetValue(source), map));
        }

        /// <summary>
        /// Takes private fields without [SerializeField] as well, of any type; the engine's
        /// Instantiate goes through serialization, which copies only public or [SerializeField]
        /// fields and leaves the rest as the constructor made them.
        /// </summary>
        static FieldInfo[] Fields(Type type, Type stopAt)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != stopAt && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(field.FieldType)) list.Add(field);
            return fieldCache[type] = list.ToArray();
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                case string:
                    return value;
                case Object o:
                    return map != null && map.TryGetValue(o, out Object copy) ? copy : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    if (!IsPlain(array.GetType().GetElementType()))
                        for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            if (IsPlain(type)) return value;
            if (type.IsValueType)
            {
                // value is a fresh box, so its fields can be rewritten in place.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(value, Remap(field.GetValue(value), map));
                return value;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly)
            {
                object copy = memberwiseClone.Invoke(value, null);
                CopyFields(value, copy, typeof(object), map);
                return copy;
            }
            // Any other reference, such as a Dictionary or an instance of a class without
            // [Serializable], stays shared between the original and the copy; the engine does not
            // serialize such fields, so its copy never shares them.
            return value;
        }

        // Values with no references inside, which a plain copy duplicates.
        static bool IsPlain(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (!type.IsValueType) return false;
            if (plainCache.TryGetValue(type, out bool plain)) return plain;
            plainCache[type] = true;
            plain = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).All(f => IsPlain(f.FieldType));
            return plainCache[type] = plain;
        }
    }
}
