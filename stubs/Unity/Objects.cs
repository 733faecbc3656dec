// Stands in for Unity's Object, GameObject, Component, MonoBehaviour and Transform.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int count;
        internal int id = ++count;
        internal bool destroyed;

        public virtual string name { get; set; }

        internal virtual bool Alive => !this.destroyed;

        static bool Live(Object o) => (object)o != null && o.Alive;

        public static bool operator ==(Object a, Object b) => Live(a) ? ReferenceEquals(a, b) : !Live(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Live(o);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        internal Object Clone()
        {
            var copy = (Object)this.MemberwiseClone();
            copy.id = ++count;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject original is copied: Unity also takes a component, copying its
            // GameObject and returning the copy's component, whereas here any other object reaches
            // Engine.Clone as null.
            return Engine.Clone(original as GameObject) as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Engine.Clone(original as GameObject);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy as T;
        }

        public static void Destroy(Object obj)
        {
            // A component passed here throws InvalidCastException, where Unity removes just that
            // component from its GameObject.
            Engine.Destroy((GameObject)obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).kept = true;
        }
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        internal bool kept;
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            this.transform = this.AddComponent<Transform>();
            Engine.roots.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            this.activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            this.components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return this.components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return Engine.Walk(this, false).SelectMany(part => part.components.OfType<T>()).ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return this.GetComponentsInChildren<T>().FirstOrDefault();
        }

        public static GameObject Find(string name)
        {
            return Engine.Objects().FirstOrDefault(gameObject => gameObject.name == name);
        }
    }

    public class Component : Object
    {
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Transform transform => this.gameObject.transform;

        public override string name { get => this.gameObject.name; set => this.gameObject.name = value; }

        internal override bool Alive => this.gameObject.Alive;

        public T GetComponent<T>()
        {
            return this.gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.StartRoutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            Engine.StopRoutines(this);
        }

        public void Invoke(string methodName, float time)
        {
            Engine.Invoke(this, methodName, time);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get => this.parentT; set => this.SetParent(value, true); }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            if (this.parentT != null)
            {
                this.parentT.children.Remove(this);
            }
            else
            {
                Engine.roots.Remove(this.gameObject);
            }
            this.parentT = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else
            {
                Engine.roots.Add(this.gameObject);
            }
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
        }

        public Vector3 position
        {
            // localScale never enters these sums, so a scaled parent places children as an
            // unscaled one would, while Unity scales the offset by the parent's scale. Example:
            // parent at (0,0,0) with scale 2 and child local (1,0,0) gives (1,0,0) here and
            // (2,0,0) in Unity.
            get => this.parentT == null ? this.localPosition : this.parentT.position + this.parentT.rotation * this.localPosition;
            set => this.localPosition = this.parentT == null ? value : Quaternion.Inverse(this.parentT.rotation) * (value - this.parentT.position);
        }

        public Quaternion rotation
        {
            get => this.parentT == null ? this.localRotation : this.parentT.rotation * this.localRotation;
            set => this.localRotation = this.parentT == null ? value : Quaternion.Inverse(this.parentT.rotation) * value;
        }

        public Vector3 eulerAngles => this.rotation.eulerAngles;

        public Vector3 right => this.rotation * new Vector3(1, 0, 0);

        public Vector3 up => this.rotation * new Vector3(0, 1, 0);

        public int childCount => this.children.Count;

        public Transform GetChild(int index)
        {
            return this.children[index];
        }

        public IEnumerator GetEnumerator()
        {
            return this.children.ToList().GetEnumerator();
        }
    }
}
