// Stands in for the Firebase Realtime Database: one JSON tree in a file that every process of a game shares
// (FIREBASE_DATABASE, else firebase-database.json in the working directory), read and written under an exclusive lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static FirebaseDatabase DefaultInstance => new FirebaseDatabase();

        public DatabaseReference RootReference => new DatabaseReference(Path.GetFullPath(Environment.GetEnvironmentVariable("FIREBASE_DATABASE") ?? "firebase-database.json"), new string[0]);
    }

    public class DatabaseReference
    {
        const string pushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        readonly string file;
        readonly string[] path;

        internal DatabaseReference(string file, string[] path)
        {
            this.file = file;
            this.path = path;
        }

        public string Key => this.path.LastOrDefault();

        public DatabaseReference Child(string pathString)
        {
            return new DatabaseReference(this.file, this.path.Concat(pathString.Split('/', StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        // A key of the time in 100 ns steps, then random characters; the alphabet is in ASCII order, so keys sort in time order.
        public DatabaseReference Push()
        {
            // Firebase push keys put milliseconds in the first 8 characters and randomness in the
            // last 12; here 10 characters hold 100 ns ticks and 10 are random, so keys made in the
            // same tick fall in random order.
            var key = new char[20];
            long ticks = DateTime.UtcNow.Ticks;
            for (int i = 9; i >= 0; i--, ticks /= 64)
            {
                key[i] = pushChars[(int)(ticks % 64)];
            }
            for (int i = 10; i < 20; i++)
            {
                key[i] = pushChars[Random.Shared.Next(64)];
            }
            return this.Child(new string(key));
        }

        public Task<DataSnapshot> GetValueAsync()
        {
            return this.Locked(root => new DataSnapshot(this.Key, this.path.Aggregate((JToken)root, (node, key) => (node as JObject)?[key])?.DeepClone()), false);
        }

        public Task SetValueAsync(object value)
        {
            return this.Set(value == null ? null : JToken.FromObject(value));
        }

        public Task SetRawJsonValueAsync(string jsonValue)
        {
            return this.Set(JToken.Parse(jsonValue));
        }

        public Task RemoveValueAsync()
        {
            return this.Set(null);
        }

        public override string ToString()
        {
            return this.file + "/" + string.Join("/", this.path);
        }

        Task Set(JToken value)
        {
            return this.Locked(root => Put(root, this.path, 0, Clean(value)), true);
        }

        static bool Put(JObject node, string[] path, int depth, JToken value)
        {
            string key = path[depth];
            if (depth == path.Length - 1)
            {
                if (value == null)
                {
                    node.Remove(key);
                }
                else
                {
                    node[key] = value;
                }
                return true;
            }
            var child = node[key] as JObject;
            if (child == null)
            {
                if (value == null)
                {
                    return true;
                }
                node[key] = child = new JObject();
            }
            Put(child, path, depth + 1, value);
            if (!child.HasValues)
            {
                node.Remove(key);
            }
            return true;
        }

        // A node with no value (null, {} or no children left) does not exist.
        static JToken Clean(JToken value)
        {
            if (value is JObject node)
            {
                foreach (var property in node.Properties().ToList())
                {
                    var child = Clean(property.Value);
                    if (child == null)
                    {
                        property.Remove();
                    }
                    else
                    {
                        property.Value = child;
                    }
                }
                return node.HasValues ? node : null;
            }
            return value == null || value.Type == JTokenType.Null ? null : value;
        }

        Task<T> Locked<T>(Func<JObject, T> work, bool write)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        using (var stream = new FileStream(this.file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                        {
                            string text = new StreamReader(stream).ReadToEnd();
                            var root = text.Trim() == "" ? new JObject() : JObject.Parse(text);
                            T result = work(root);
                            if (write)
                            {
                                stream.SetLength(0);
                                using (var writer = new StreamWriter(stream))
                                {
                                    writer.Write(root.ToString(Formatting.None));
                                }
                            }
                            // The task is already finished when it is returned, and faults come
                            // back as a faulted task; Firebase's tasks finish only later, once the
                            // server answers.
                            return Task.FromResult(result);
                        }
                    }
                    catch (IOException e) when (e.GetType() == typeof(IOException))
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }

    public class DataSnapshot
    {
        readonly JToken token;

        internal DataSnapshot(string key, JToken token)
        {
            this.Key = key;
            this.token = token;
        }

        public string Key { get; }

        public object Value => Plain(this.token);

        public IEnumerable<DataSnapshot> Children => this.token is JObject node
            ? node.Properties().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property => new DataSnapshot(property.Name, property.Value))
            : Enumerable.Empty<DataSnapshot>();

        public DataSnapshot Child(string path)
        {
            var keys = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return new DataSnapshot(keys.Last(), keys.Aggregate(this.token, (node, key) => (node as JObject)?[key]));
        }

        public string GetRawJsonValue()
        {
            return this.token?.ToString(Formatting.None);
        }

        public override string ToString()
        {
            return "DataSnapshot { key = " + this.Key + ", value = " + this.GetRawJsonValue() + " }";
        }

        static object Plain(JToken token)
        {
            return token is JObject node ? node.Properties().ToDictionary(property => property.Name, property => Plain(property.Value)) : (token as JValue)?.Value;
        }
    }
}
