// Plays the Unity player's part: loads MainMenu, turns the typed commands into input and runs the frames.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        SceneManager.LoadSceneAsync("MainMenu");
        string line;
        // Reads one command per line until input ends or Engine.quit turns true; a wait runs all
        // of its frames before the next line is read.
        while (!Engine.quit && (line = Console.ReadLine()) != null)
        {
            try
            {
                Run(line);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("usage: see the README's command list");
            }
        }
        if (!Engine.quit)
        {
            Application.Quit();
        }
    }

    public static void Run(string line)
    {
        // Splits into at most three pieces, so the last piece keeps its spaces: "type Name hello
        // world" gives the args Name and "hello world".
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string[] args = words.Skip(1).ToArray();
        switch (words.FirstOrDefault() ?? "")
        {
            case "":
                break;
            case "press":
                Input.held.Add(args[0]);
                break;
            case "release":
                Input.held.Remove(args[0]);
                break;
            case "mouse":
                Input.mousePosition = new Vector3(Number(args[0]), Number(args[1]), 0);
                break;
            case "wait":
                var clock = Stopwatch.StartNew();
                // Seconds become frames by rounding seconds / frameTime, so "wait 1" runs 50
                // frames; the loop also stops as soon as a frame sets Engine.quit.
                for (int frame = 1; frame <= Math.Round(Number(args[0]) / Engine.frameTime) && !Engine.quit; frame++)
                {
                    Engine.Frame();
                    // Frame n is due n * 20 ms after the wait began, and the sleep covers only the
                    // time left; when behind, it sleeps 0, so late frames run back to back to
                    // catch up.
                    Thread.Sleep(Math.Max(0, (int)(frame * Engine.frameTime * 1000 - clock.ElapsedMilliseconds)));
                }
                break;
            case "type":
                // When nothing matches, Find prints a message and returns null, and ?. then skips
                // the assignment; with no text given, the field is cleared.
                Find<TMP_InputField>(args[0])?.text = args.Length > 1 ? args[1] : "";
                break;
            case "choose":
                Find<TMP_Dropdown>(args[0])?.value = (int)Number(args[1]);
                break;
            case "click":
                // The optional second argument picks the nth Button of that name, counting from 1:
                // "click Join 2" presses the second.
                Find<Button>(args[0], args.Length > 1 ? (int)Number(args[1]) : 1)?.onClick.Invoke();
                break;
            case "show":
                foreach (var gameObject in Engine.Objects())
                {
                    Vector3 position = gameObject.transform.position;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##}, {2:0.##}) {3:0.#}{4}",
                        Path(gameObject.transform), position.x, position.y, gameObject.transform.eulerAngles.z, Describe(gameObject)));
                }
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public static T Find<T>(string name, int nth = 1)
    {
        // Counts only active objects that carry a T, taken depth-first from each root; an nth of 0
        // or less acts as 1, since Skip with a negative count skips nothing.
        var found = Engine.Objects().Where(gameObject => gameObject.name == name).Select(gameObject => gameObject.GetComponent<T>())
            .Where(component => component != null).Skip(nth - 1).FirstOrDefault();
        if (found == null)
        {
            Console.WriteLine("no " + typeof(T).Name + " named " + name + (nth > 1 ? " #" + nth : ""));
        }
        return found;
    }

    static string Path(Transform transform) => transform.parent == null ? transform.name : Path(transform.parent) + "/" + transform.name;

    static string Describe(GameObject gameObject)
    {
        // Only the first match is shown, in this order: TextMeshProUGUI text, else input field
        // text, then the selected dropdown option, the slider value, or the sprite name.
        var text = gameObject.GetComponent<TextMeshProUGUI>()?.text ?? gameObject.GetComponent<TMP_InputField>()?.text;
        var dropdown = gameObject.GetComponent<TMP_Dropdown>();
        var slider = gameObject.GetComponent<Slider>();
        var renderer = gameObject.GetComponent<SpriteRenderer>();
        return text != null ? " \"" + text + "\""
            : dropdown != null ? " " + dropdown.options[dropdown.value].text
            : slider != null ? " " + slider.value
            : renderer != null ? " sprite " + (renderer.sprite ? renderer.sprite.name : "none")
            : "";
    }
}
