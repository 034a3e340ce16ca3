// Stand-in for the engine: objects, components and the frame loop, only as far as the plugins and their host use them.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Copies the object's tree, names the copy "name(Clone)" and wakes the copy's components.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = original.Copy();
            copy.name += "(Clone)";
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            {
                component.Wake();
            }

            return copy;
        }

        public static void Destroy(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                MonoBehaviour.s_live.Remove(behaviour);
                behaviour.Call("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private readonly List<GameObject> m_children = new List<GameObject>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Puts this object under the given one.</summary>
        public void SetParent(GameObject parent) => parent.m_children.Add(this);

        /// <summary>Wakes the new component at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            component.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>This object's components of type T, then those of everything under it.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            m_components.OfType<T>().Concat(m_children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal GameObject Copy()
        {
            var copy = new GameObject(name);
            copy.m_components.AddRange(m_components.Select(c => c.Clone(copy)));
            foreach (GameObject child in m_children)
            {
                child.Copy().SetParent(copy);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name => gameObject.name;

        internal Component Clone(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal virtual void Wake()
        {
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private bool m_started;

        /// <summary>One frame: Start on each behaviour that has not had it, then Update on each live behaviour.</summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in s_live.Where(b => !b.m_started).ToArray())
            {
                behaviour.m_started = true;
                behaviour.Call("Start");
            }

            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                behaviour.Call("Update");
            }
        }

        internal override void Wake()
        {
            s_live.Add(this);
            Call("Awake");
        }

        // found by name, private or not, as the engine finds them
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Time
    {
        private static readonly Stopwatch s_watch = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)s_watch.Elapsed.TotalSeconds;
    }
}
