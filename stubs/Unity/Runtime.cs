// Stands in for the rest of UnityEngine that the scripts call: input, time, logging, camera, 2D physics parts,
// sprites and sound (which only hold what is set on them), coroutine waits, scene loading and JsonUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition;
        public static HashSet<string> held = new HashSet<string>();

        public static bool GetKey(string name) => held.Contains(name);

        public static bool GetMouseButton(int button) => held.Contains("mouse" + button);
    }

    public static class Time
    {
        public static float deltaTime => Engine.frameTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static void Quit()
        {
            Engine.SendAll("OnApplicationQuit");
            Engine.quit = true;
        }
    }

    public class Camera : Component
    {
        public static Camera main => Engine.Objects().Where(gameObject => gameObject.tag == "MainCamera")
            .Select(gameObject => gameObject.GetComponent<Camera>()).FirstOrDefault(camera => camera != null);

        // An orthographic camera of size 5 on a 1920x1080 screen: 108 pixels a unit.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // Only the camera's position is used; its rotation is ignored, unlike Unity.
            Vector3 center = this.transform.position;
            return new Vector3((position.x - center.x) * 108 + 960, (position.y - center.y) * 108 + 540, position.z - center.z);
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float gravityScale = 1;
        public bool simulated = true;

        /// <summary>
        /// Empty here, while Unity puts the body to sleep until something wakes it.
        /// </summary>
        public void Sleep()
        {
        }
    }

    public class Collider2D : Component
    {
        public Vector2 size = new Vector2(1, 1);
        public bool isTrigger;
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public class PolygonCollider2D : Collider2D
    {
    }

    public class Sprite : Object
    {
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public AudioClip clip;
        public float volume = 1;

        public void Play()
        {
        }
    }

    public class RangeAttribute : Attribute
    {
        /// <summary>
        /// min and max are discarded, while Unity's RangeAttribute keeps them in its min and max
        /// fields.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    public class HideInInspector : Attribute
    {
    }

    public class WaitForSeconds
    {
        internal float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitUntil
    {
        internal Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; private set; }

        /// <summary>
        /// A handler added after Done has run never fires here, while Unity calls a handler added
        /// to a finished operation at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Done()
        {
            this.isDone = true;
            this.completed?.Invoke(this);
        }
    }

    // Unity's rules: public fields only, and only those whose type is serializable; the object handed in always is.
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);

        class FieldsOnly : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(field => field.FieldType.IsPrimitive || field.FieldType.IsEnum || (field.FieldType.Attributes & TypeAttributes.Serializable) != 0)
                    .Select(field => {
                        var property = this.CreateProperty(field, memberSerialization);
                        property.Readable = property.Writable = true;
                        return property;
                    }).ToList();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName) => Engine.Load(sceneName);
    }
}
