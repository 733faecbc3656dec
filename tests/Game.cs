/*
 * Base class for the xunit tests, which run the game in this process and drive it from outside.
 * Each test class's constructor runs this constructor, which points the database at a temp file
 * and deletes that file, routes the error stream into log, resets the engine, can start the API
 * server, and loads MainMenu. The helpers then step frames, either for a set time (Wait) or until
 * a condition holds (Until), and send input lines through Program.Run. They also find objects by
 * name, and read or write records under the database root. Parallel runs are turned off because
 * every test shares static engine state, one database file and the console error stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Firebase.Database;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from empty scenes and an empty database file, and plays through the example's scenes and commands.
public abstract class Game
{
    /// <summary>
    /// The process id keeps separate test processes apart; the tests within one process share this
    /// file, which is why the constructor deletes it.
    /// </summary>
    static readonly string file = Path.Combine(Path.GetTempPath(), "program-tests-" + Environment.ProcessId + ".json");
    protected readonly StringWriter log = new StringWriter();

    protected Game(bool api = false)
    {
        Environment.SetEnvironmentVariable("FIREBASE_DATABASE", file);
        File.Delete(file);
        // Tests search log for text the game writes to the error stream, such as the fetched
        // server snapshot.
        Console.SetError(this.log);
        Engine.Reset();
        if (api)
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // so that GameServer can take the port for itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // The thread is a background thread because GameServer.Main loops forever and must not
            // keep the test process alive.
            new Thread(() => GameServer.Main(new[] { port })) { IsBackground = true }.Start();
            // Waits up to 5000 ms for the server to publish its address; SpinUntil returns false
            // on timeout and the constructor goes on either way.
            SpinWait.SpinUntil(() => Read("applicationInformation/api").Value != null, 5000);
        }
        Scenes.Register();
        SceneManager.LoadSceneAsync("MainMenu");
    }

    protected static DatabaseReference Root => FirebaseDatabase.DefaultInstance.RootReference;

    protected static DataSnapshot Read(string path) => Root.Child(path).GetValueAsync().Result;

    protected static string ServerKey => Read("servers").Children.First().Key;

    protected static void Wait(float seconds)
    {
        // The frame count is seconds / frameTime rounded to the nearest whole number, so a time
        // that is not a multiple of frameTime is off by at most half a frame.
        for (int frame = 0; frame < Math.Round(seconds / Engine.frameTime); frame++)
        {
            Engine.Frame();
        }
    }

    // Runs frames until the answers of the API server are in.
    protected static void Until(Func<bool> done)
    {
        // Gives up after 500 frames without failing, and the caller's own asserts then report the
        // miss; the 2 ms sleep per frame gives the server thread real time to answer.
        for (int frame = 0; frame < 500 && !done(); frame++)
        {
            Engine.Frame();
            Thread.Sleep(2);
        }
    }

    protected static void Play(params string[] lines)
    {
        foreach (string line in lines)
        {
            Program.Run(line);
        }
    }

    protected static void Press(string key, float seconds = 0.1f)
    {
        Play("press " + key);
        Wait(seconds);
        Play("release " + key);
    }

    /// <summary>
    /// Returns null when no object has the name; the tests use this to check that an object was
    /// destroyed.
    /// </summary>
    protected static GameObject Object(string name) => Engine.Objects().FirstOrDefault(gameObject => gameObject.name == name);

    /// <summary>
    /// Throws a NullReferenceException if no object has the name.
    /// </summary>
    protected static string Text(string name) => Object(name).GetComponentInChildren<TextMeshProUGUI>().text;

    protected static Player Host()
    {
        Wait(0.1f);
        // Creates a server named Test, whose host joins on the red team.
        Play("click OpenCreateServerMenu", "type Name Test", "click Create");
        Wait(0.2f);
        return Object("Player").GetComponent<Player>();
    }

    // A player's record as EventSystem.Join writes one.
    protected static void Other(string team, string key, string name, float x, float y, float z = 0, int health = 100, bool dead = false)
    {
        // ServerKey takes the first server, so a server must already exist. Writing the same team
        // and key again replaces the whole record, which is how tests mark a player dead.
        Root.Child("servers/" + ServerKey + "/players/" + team + "/" + key).SetRawJsonValueAsync(JsonUtility.ToJson(new EventSystem.Player {
            name = name, position = new Vector2(x, y), health = health, currentGun = "pistol", rotation = new Vector3(0, 0, z), dead = dead
        }));
    }

    protected static void AssertAt(float x, float y, Vector3 position)
    {
        // Precision 1 compares the values rounded to one decimal place.
        Assert.Equal(x, position.x, 1);
        Assert.Equal(y, position.y, 1);
    }
}
