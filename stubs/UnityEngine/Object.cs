// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and their messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace UnityEngine {
    public class Object {
        // Every live object in creation order: Resources, Physics and Frame walk it.
        internal static readonly List<Object> live = new List<Object>();
        static int lastId;
        int id = ++lastId;
        internal bool dying, destroyed;
        string objName = "";

        public Object() { live.Add(this); }
        public virtual string name { get => objName; set => objName = value; }
        public int GetInstanceID() => id;

        // Destroyed objects compare equal to null and test false, as in Unity.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        public static T Instantiate<T>(T original) where T : Object {
            // MemberwiseClone copies only references, and GameObject does not override CopyFrom. A
            // cloned GameObject therefore shares the original's component list and Transform, and
            // its components still point at the original. The clone also gets no Awake or
            // OnEnable. Unity instead copies the whole hierarchy with new components and wakes the
            // active ones.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++lastId;
            copy.CopyFrom();
            copy.name = original.name + "(Clone)";
            live.Add(copy);
            return copy;
        }
        // Gives a fresh clone its own copies of mutable state.
        internal virtual void CopyFrom() { }

        // Immediate: OnDisable, then OnDestroy, then the object is gone.
        public static void Destroy(Object o) {
            if (!o || o.dying) return;
            // Unity only marks the object here and destroys it after the current Update loop, so
            // within that frame it still tests true. In this stub it compares equal to null as
            // soon as Destroy returns.
            o.dying = true;
            o.Kill();
        }
        internal virtual void Kill() { Gone(); }
        internal void Gone() { destroyed = true; live.Remove(this); }

        // Unity messages: instance methods of any visibility on the runtime type or its bases.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static void Send(Object target, string message) {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m)) {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            // As in Unity, an exception in a message is logged and the frame goes on.
            try { m.Invoke(target, null); } catch (TargetInvocationException e) {
                Debug.LogError(type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> comps = new List<Component>();
        bool activeSelfFlag = true;
        public Transform transform { get; }
        public int layer;

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { go = this };
            comps.Add(transform);
        }

        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && !destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            if (value == activeSelfFlag) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (activeInHierarchy != was) Flip(this, !was);
        }

        // Runs Awake/OnEnable or OnDisable down the part of the tree whose activeInHierarchy just changed.
        internal static void Flip(GameObject g, bool on) {
            foreach (Component c in g.comps.ToArray()) if (c is Behaviour b && !b.destroyed) b.Activated(on);
            foreach (Transform k in g.transform.kids.ToArray()) if (k.gameObject.activeSelf) Flip(k.gameObject, on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Activated(true);
            return c;
        }

        public T GetComponent<T>() {
            foreach (Component c in comps) if (c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

        internal void Collect<T>(List<T> into, bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in comps) if (c is T t) into.Add(t);
            foreach (Transform k in transform.kids) k.gameObject.Collect(into, includeInactive);
        }

        internal override void Kill() {
            if (activeInHierarchy) Flip(this, false);
            Bury();
            Transform p = transform.parent;
            if (p) p.kids.Remove(transform);
        }

        void Bury() {
            foreach (Transform k in transform.kids.ToArray()) k.gameObject.Bury();
            Component[] all = comps.ToArray();
            for (int i = all.Length - 1; i >= 0; i--) {
                if (all[i].destroyed) continue;
                if (all[i] is Behaviour b && b.awoken) Send(b, "OnDestroy");
                all[i].Gone();
            }
            comps.Clear();
            Gone();
        }
    }

    public class Component : Object {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.comps.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var into = new List<T>();
            go.Collect(into, includeInactive);
            return into.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false) {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false) {
            var into = new List<T>();
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.comps) if (c is T x) into.Add(x);
            return into.ToArray();
        }

        internal override void Kill() {
            if (this is Transform) { dying = false; return; }   // Unity refuses to destroy a Transform
            if (this is Behaviour b) {
                if (b.enabled && go.activeInHierarchy) Send(b, "OnDisable");
                if (b.awoken) Send(b, "OnDestroy");
            }
            go.comps.Remove(this);
            Gone();
        }
    }

    public class Behaviour : Component {
        bool enabledFlag = true;
        internal bool awoken, started;

        public bool enabled {
            get => enabledFlag;
            set {
                if (value == enabledFlag) return;
                enabledFlag = value;
                if (go && go.activeInHierarchy && awoken) Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && go && go.activeInHierarchy;

        // The GameObject became active (Awake once, then OnEnable) or inactive (OnDisable).
        internal void Activated(bool on) {
            if (on) {
                if (!awoken) { awoken = true; Send(this, "Awake"); }
                if (enabledFlag && !destroyed && !dying) Send(this, "OnEnable");
            } else if (enabledFlag && awoken) Send(this, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour { }

    // The LateUpdate order of Frame.Step (lower first, default 0).
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
