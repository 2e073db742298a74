// Stand-in for Unity's engine: the base classes of objects, components and behaviours.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(string methodName)
        {
            var method = GetType().GetMethod(methodName, FrameLoop.Methods, null, System.Type.EmptyTypes, null);
            FrameLoop.StartCoroutine((System.Collections.IEnumerator)method.Invoke(this, null), this);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            FrameLoop.Add(this);
        }

        public bool activeSelf { get; private set; }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity calls Awake on a new component of an active object here; this stub calls
            // nothing until the next frame's Start.
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Sprite : Object
    {
    }

    public class WaitForSeconds
    {
        internal readonly System.DateTime until;

        public WaitForSeconds(float seconds)
        {
            // This counts wall-clock time, unlike Unity's WaitForSeconds, which waits in scaled
            // game time.
            until = System.DateTime.Now.AddSeconds(seconds);
        }
    }
}
