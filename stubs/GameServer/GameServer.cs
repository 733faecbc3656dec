// Stands in for the game's own API server: writes its address into applicationInformation and answers
// POST /send_command; DAMAGE lowers a player's health in the shared database and answers dead and playerName.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Firebase.Database;

public static class GameServer
{
    public static void Main(string[] args)
    {
        string api = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5080");
        var root = FirebaseDatabase.DefaultInstance.RootReference;
        root.Child("applicationInformation").SetValueAsync(new Dictionary<string, object> { ["version"] = 0.03, ["api"] = api });
        var listener = new HttpListener();
        listener.Prefixes.Add(api + "/");
        listener.Start();
        Console.WriteLine("API server on " + api);
        while (true)
        {
            var context = listener.GetContext();
            var headers = context.Request.Headers;
            try
            {
                if (context.Request.Url.AbsolutePath != "/send_command" || headers["command"] != "DAMAGE")
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    var player = root.Child("servers").Child(headers["server"]).Child("players").Child(headers["team"]).Child(headers["key"]);
                    DataSnapshot snapshot = player.GetValueAsync().Result;
                    if (snapshot.Value == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        double health = Convert.ToDouble(snapshot.Child("health").Value) - double.Parse(headers["damage"], CultureInfo.InvariantCulture);
                        player.Child("health").SetValueAsync(health);
                        if (health <= 0)
                        {
                            player.Child("dead").SetValueAsync(true);
                        }
                        context.Response.Headers["dead"] = health <= 0 ? "true" : "false";
                        context.Response.Headers["playerName"] = (string)snapshot.Child("name").Value;
                    }
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                Console.WriteLine(e.Message);
            }
            context.Response.Close();
        }
    }
}
