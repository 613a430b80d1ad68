// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: the engine's own bookkeeping of the scene: what exists, the
// messages (Awake, OnEnable, ...) sent by reflection, destroying and copying objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    internal static class Scene
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviours.Add(behaviour);
            else if (component is Collider collider) colliders.Add(collider);
            else if (component is Rigidbody body) bodies.Add(body);
            else if (component is Camera camera) cameras.Add(camera);
        }

        private static void Unregister(Component component)
        {
            component.destroyed = true;
            if (component is MonoBehaviour behaviour) behaviours.Remove(behaviour);
            else if (component is Collider collider) colliders.Remove(collider);
            else if (component is Rigidbody body) bodies.Remove(body);
            else if (component is Camera camera) cameras.Remove(camera);
        }

        // Messages: a method of that name and parameter count, public or private, on the behaviour's
        // class or a base class of it written outside the engine.
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour behaviour, string message, params object[] arguments)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type level = type; method == null && level != typeof(MonoBehaviour); level = level.BaseType)
                    method = level.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(candidate => candidate.Name == message && candidate.GetParameters().Length == arguments.Length);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Report(type.Name + "." + message, exception.InnerException);
            }
        }

        // As the engine does, an exception in a message is logged and the frame goes on.
        internal static void Report(string where, Exception exception) => Console.WriteLine($"[Engine] Exception in {where}: {exception}");

        // Brings a behaviour's Awake/OnEnable/OnDisable up to date with its object's active state
        // and its enabled flag.
        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (behaviour.destroyed) return;
            if (!behaviour.awoken && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
                if (behaviour.destroyed) return;
            }
            bool live = behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
            if (live == behaviour.live) return;
            behaviour.live = live;
            Send(behaviour, live ? "OnEnable" : "OnDisable");
        }

        internal static void Refresh(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray()) Refresh(behaviour);
            foreach (Transform child in gameObject.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static T Wake<T>(T copy) where T : Object
        {
            if (TransformOf(copy) is Transform transform) Refresh(transform.gameObject);
            return copy;
        }

        internal static Transform TransformOf(Object obj) => (obj as GameObject)?.transform ?? (obj as Component)?.transform;

        /// <summary>
        /// Destroying a lone Transform component does nothing here and reports nothing, unlike
        /// Unity, which refuses it and logs an error.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                var tree = gameObject.GetComponentsInChildren<Transform>(true).Select(node => node.gameObject).ToList();
                var scripts = tree.SelectMany(node => node.components.OfType<MonoBehaviour>()).ToList();
                foreach (MonoBehaviour behaviour in scripts.Where(behaviour => behaviour.live))
                {
                    behaviour.live = false;
                    Send(behaviour, "OnDisable");
                }
                foreach (MonoBehaviour behaviour in scripts.Where(behaviour => behaviour.awoken)) Send(behaviour, "OnDestroy");
                foreach (GameObject node in tree)
                {
                    node.destroyed = true;
                    gameObjects.Remove(node);
                    foreach (Component component in node.components) Unregister(component);
                }
                gameObject.transform.parent?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component && !(component is Transform))
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.live) Send(behaviour, "OnDisable");
                    if (behaviour.awoken) Send(behaviour, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
                Unregister(component);
            }
            else if (!(obj is Component))
            {
                // A ScriptableObject or other plain Object only gets its destroyed flag here,
                // unlike Unity, which also sends it OnDisable and OnDestroy.
                obj.destroyed = true;
            }
        }

        internal static void DestroyPending()
        {
            Object[] due = pendingDestroys.ToArray();
            pendingDestroys.Clear();
            foreach (Object obj in due) DestroyNow(obj);
        }

        // Replaces a plain Transform with a RectTransform, as UI components need one.
        internal static void MakeRect(GameObject gameObject)
        {
            Transform old = gameObject.transform;
            var rect = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rect.parentNode = old.parentNode;
            if (old.parentNode != null) old.parentNode.children[old.parentNode.children.IndexOf(old)] = rect;
            rect.children.AddRange(old.children);
            foreach (Transform child in rect.children) child.parentNode = rect;
            gameObject.components[gameObject.components.IndexOf(old)] = rect;
            Unregister(old);
            rect.gameObject = gameObject;
            gameObject.transform = rect;
        }

        // Instantiate: a copy of the whole hierarchy below the original's game object, each component
        // copied field by field; references into the copied hierarchy point at the copies. The copy
        // is not woken yet (see Wake). Another object (a ScriptableObject) is copied field by field.
        internal static T Clone<T>(T original) where T : Object
        {
            var map = new Dictionary<object, object>(Identity.Instance);
            GameObject root = (original as GameObject) ?? (original as Component)?.gameObject;
            if (root == null)
            {
                var plain = (Object)New(original.GetType());
                CopyFields(original, plain, typeof(Object), map);
                plain.name = original.name + "(Clone)";
                return (T)plain;
            }
            var pairs = new List<(GameObject from, GameObject to)>();
            CreateCopies(root.transform, null, map, pairs);
            foreach (var (from, to) in pairs)
            {
                to.name = from.name;
                to.layer = from.layer;
                to.active = from.activeSelf;
                for (int i = 0; i < from.components.Count; i++) CopyFields(from.components[i], to.components[i], typeof(Component), map);
            }
            pairs[0].to.name = root.name + "(Clone)";
            return (T)map[original];
        }

        private static void CreateCopies(Transform from, Transform parent, Dictionary<object, object> map, List<(GameObject, GameObject)> pairs)
        {
            var gameObject = new GameObject();
            map[from.gameObject] = gameObject;
            pairs.Add((from.gameObject, gameObject));
            foreach (Component component in from.gameObject.components)
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                map[component] = copy;
                if (copy is Transform transform) gameObject.transform = transform;
                gameObject.Attach(copy);
            }
            gameObject.transform.parentNode = parent;
            parent?.children.Add(gameObject.transform);
            foreach (Transform child in from.children) CreateCopies(child, gameObject.transform, map, pairs);
        }

        // Copies the instance fields declared below `stop`. The engine's own links (a component's game
        // object, a transform's parent and children, a behaviour's message state) are not copied.
        private static void CopyFields(object from, object to, Type stop, Dictionary<object, object> map)
        {
            // Every instance field is copied here, including private fields without
            // [SerializeField] and fields marked [NonSerialized]. Unity's Instantiate copies only
            // serialized fields and leaves the others as the new instance's field initializers set
            // them.
            for (Type level = from.GetType(); level != stop && level != null; level = level.BaseType)
            {
                if (level == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo field in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (level == typeof(Transform) && !field.FieldType.IsValueType) continue;
                    if (TryCopy(field.GetValue(from), map, out object copy)) field.SetValue(to, copy);
                }
            }
        }

        // A field's value in the copy: engine objects inside the hierarchy become their copies, other
        // engine objects are shared; arrays, lists and [Serializable] classes of the mod or the game
        // are copied deeply. Other values the engine does not copy (delegates, dictionaries, ...) stay
        // as the copy's constructor left them (false).
        private static bool TryCopy(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string) return true;
            if (value is Object obj)
            {
                if (map.TryGetValue(obj, out object mapped)) copy = mapped;
                return true;
            }
            Type type = value.GetType();
            if (type.IsValueType)
            {
                if (!HoldsReferences(type)) return true;
                CopyFields(value, copy, typeof(ValueType), map);
                return true;
            }
            if (map.TryGetValue(value, out object done))
            {
                copy = done;
                return true;
            }
            if (value is Array array)
            {
                var elements = (Array)array.Clone();
                if (HoldsReferences(type.GetElementType()))
                    for (int i = 0; i < elements.Length; i++)
                        if (TryCopy(array.GetValue(i), map, out object element)) elements.SetValue(element, i);
                copy = map[value] = elements;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value) list.Add(TryCopy(item, map, out object element) ? element : item);
                copy = list;
                return true;
            }
            if (type.IsSerializable && !(value is Delegate) && !IsFramework(type))
            {
                copy = map[value] = New(type);
                CopyFields(value, copy, typeof(object), map);
                return true;
            }
            return false;
        }

        // A new instance through the parameterless constructor where there is one.
        private static object New(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : FormatterServices.GetUninitializedObject(type);

        private static bool IsFramework(Type type)
        {
            string assembly = type.Assembly.GetName().Name;
            return assembly == "mscorlib" || assembly == "netstandard" || assembly.StartsWith("System");
        }

        private static readonly Dictionary<Type, bool> holdsReferences = new Dictionary<Type, bool>();

        private static bool HoldsReferences(Type type)
        {
            if (type.IsPrimitive || type.IsEnum) return false;
            if (!type.IsValueType) return true;
            if (!holdsReferences.TryGetValue(type, out bool holds))
            {
                holdsReferences[type] = false;
                holds = holdsReferences[type] = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(field => HoldsReferences(field.FieldType));
            }
            return holds;
        }

        private sealed class Identity : IEqualityComparer<object>
        {
            internal static readonly Identity Instance = new Identity();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
