// Stand-in for the Unity engine (UnityEngine), which can't be had here: only the members that the
// plug-in, the other stand-ins and the example call, doing the plain work that the game's code
// rests on. No rendering, no physics, no frame loop: the host plays the frames itself.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        /// <summary>
        /// Copies the object with its components and children, as the engine does. Only the
        /// copy's own name gets "(Clone)".
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject clone = Copy(original);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject Copy(GameObject original)
        {
            GameObject copy = new GameObject(original.name) { tag = original.tag };
            foreach (Component component in original.components)
            {
                Component copied = (Component)component.MemberwiseClone();
                copied.gameObject = copy;
                copy.components.Add(copied);
            }
            for (int i = 0; i < original.transform.childCount; i++)
            {
                Copy(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform);
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Adds the component and runs its Awake at once, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(component => component is T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex()
        {
            return parent == null ? 0 : parent.children.IndexOf(this);
        }
    }

    public enum KeyCode
    {
        None,
        E,
        Q,
        T
    }

    /// <summary>
    /// The keyboard's stand-in: the host holds a key down for one frame in Pressed.
    /// </summary>
    public static class Input
    {
        public static KeyCode Pressed;

        public static bool GetKeyDown(KeyCode key)
        {
            return key != KeyCode.None && key == Pressed;
        }
    }

    public class Sprite : Object
    {
    }
}
