// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: the object model (objects, game objects, components, behaviours).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;

        // A destroyed object reads as false and equals null, as the mod expects.
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            if (x is null || y is null) return !x && !y;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>
        /// Equals compares references only, so a destroyed object never equals null through Equals
        /// here, though == reports it as null. Unity's Equals uses the same destroyed-aware
        /// comparison as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj) Scene.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) Scene.DestroyNow(obj);
        }

        /// <summary>Keeps the object's root when another scene loads (what the mod loader does with its plugins).</summary>
        public static void DontDestroyOnLoad(Object target) => Scene.TransformOf(target).root.gameObject.keptOnLoad = true;

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = Scene.Clone(original);
            Scene.TransformOf(copy)?.CopyWorldPose(Scene.TransformOf(original));
            return Scene.Wake(copy);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Scene.Clone(original);
            Transform transform = Scene.TransformOf(copy);
            if (worldPositionStays) transform.CopyWorldPose(Scene.TransformOf(original));
            transform.SetParent(parent, worldPositionStays);
            return Scene.Wake(copy);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Scene.Clone(original);
            Scene.TransformOf(copy).SetPositionAndRotation(position, rotation);
            return Scene.Wake(copy);
        }

        // Components on active game objects, as the engine finds them.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.gameObjects.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is built through its constructor alone. Unity's CreateInstance also calls
        /// the new object's Awake and OnEnable, which nothing here does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool keptOnLoad;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.gameObjects.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(type => type != typeof(RectTransform) && type != typeof(Transform)))
                AddComponent(type);
        }

        // A bare game object for Instantiate, which adds the copied components itself.
        internal GameObject()
        {
            Scene.gameObjects.Add(this);
        }

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Scene.Refresh(this);
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Scene.Register(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(type) && !(transform is RectTransform)) Scene.MakeRect(this);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) Scene.Refresh(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                if (!node.gameObject.activeInHierarchy) continue;
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // The type argument is ignored and a cube is always built. With Cube as the only value
            // of the enum, this matches Unity's cube, which is named Cube and has a mesh filter, a
            // renderer and a box collider.
            var cube = new GameObject("Cube");
            cube.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            cube.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            cube.AddComponent<BoxCollider>();
            return cube;
        }
    }

    public enum PrimitiveType
    {
        Cube,
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour behaviour) Scene.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Engine state: Awake ran, OnEnable ran without a later OnDisable, Start ran.
        internal bool awoken, live, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Coroutines.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => Coroutines.Cancel(this, methodName);
        public bool IsInvoking(string methodName) => Coroutines.IsInvoking(this, methodName);
    }
}
