// The scenes that Unity would load from scene files, built in code: MainMenu and the maps de_devtest, de_outdoors, de_indoors.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>
    /// Used both to register one scene per name and, in the same order, as the Map dropdown
    /// options, so dropdown value i stands for maps[i].
    /// </summary>
    public static readonly string[] maps = { "de_devtest", "de_outdoors", "de_indoors" };

    public static void Register()
    {
        // Register must run before any load, since Engine.Load logs an error and returns null for
        // a name that has no builder.
        Engine.AddScene("MainMenu", MainMenu);
        foreach (string map in maps)
        {
            // Every map name gets the same builder, so all three maps build the same layout.
            Engine.AddScene(map, Map);
        }
    }

    static GameObject Make(string name, GameObject parent, float x = 0, float y = 0)
    {
        var gameObject = new GameObject(name);
        if (parent != null)
        {
            gameObject.transform.SetParent(parent.transform, false);
        }
        // The position is set after parenting; objects made without coordinates sit at 0, 0.
        gameObject.transform.position = new Vector3(x, y, 0);
        return gameObject;
    }

    static GameObject Text(string name, GameObject parent, string text = "")
    {
        var gameObject = Make(name, parent);
        gameObject.AddComponent<TextMeshProUGUI>().text = text;
        return gameObject;
    }

    static GameObject Button(string name, GameObject parent, UnityAction click)
    {
        var gameObject = Make(name, parent);
        gameObject.AddComponent<Button>().onClick.AddListener(click);
        return gameObject;
    }

    static GameObject Box(string name, GameObject parent, float x, float y, float width, float height)
    {
        var gameObject = Make(name, parent, x, y);
        // Width and height are full sizes centred on x and y: a wall at (2, 33) sized 2 by 56
        // spans x 1 to 3 and y 5 to 61.
        gameObject.AddComponent<BoxCollider2D>().size = new Vector2(width, height);
        return gameObject;
    }

    static void MainMenu()
    {
        var system = Make("EventSystem", null);
        var events = system.AddComponent<EventSystem>();
        var menu = system.AddComponent<mainMenu>();
        var canvas = Make("Canvas", null);
        // Both components get the same ServerList object.
        events.serverScrollViewContent = menu.serverScrollViewContent = Make("ServerList", canvas);
        Button("OpenCreateServerMenu", canvas, events.OpenCreateServerMenu);
        Button("Quit", canvas, events.Quit);
        events.createServerMenu = Make("CreateServerMenu", canvas);
        events._CreateServerInputName = Make("Name", events.createServerMenu);
        events._CreateServerInputName.AddComponent<TMP_InputField>();
        events._CreateServerInputMap = Make("Map", events.createServerMenu);
        events._CreateServerInputMap.AddComponent<TMP_Dropdown>().options = maps.Select(map => new TMP_Dropdown.OptionData(map)).ToList();
        Button("Create", events.createServerMenu, events.CreateServer);
        Button("Close", events.createServerMenu, events.CloseCreateServerMenu);

        // Engine.Prefab takes the row out of the scene roots, so it gets no Start or Update and is
        // not walked by show or click; the children made next go with it.
        events.serverRowPrefab = Engine.Prefab(Make("ServerRow", null));
        Text("ServerName", events.serverRowPrefab);
        // The Join button gets no listener here.
        Make("Join", events.serverRowPrefab).AddComponent<Button>();

        events.controlsPopup = Engine.Prefab(Make("ControlsPopup", null));
        var popup = events.controlsPopup.AddComponent<ControlsPopup>();
        popup.controlsPopup = events.controlsPopup;
        Text("Controls", events.controlsPopup, "w a s d: move, mouse: aim, mouse0: shoot, r: reload, b: buy, 1 2: guns, escape: pause");
        Button("OK", events.controlsPopup, popup.DestroyPopup);
    }

    static void Map()
    {
        var gameObject = Make("Player", null);
        var player = gameObject.AddComponent<Player>();
        gameObject.AddComponent<Rigidbody2D>();
        gameObject.AddComponent<BoxCollider2D>();
        var bounds = gameObject.AddComponent<BoundsColliderController>();
        var camera = Make("Main Camera", gameObject);
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();

        var canvas = Make("Canvas", null);
        player.healthBar = Make("HealthBar", canvas).AddComponent<Slider>();
        player.cashText = Text("Cash", canvas);
        player.currentAmmoText = Text("Ammo", canvas);
        player.timeObject = Text("Time", canvas);
        player.redScoreText = Text("RedScore", canvas);
        player.blueScoreText = Text("BlueScore", canvas);
        player.roundPhasePopup = Make("RoundPhase", canvas);
        Text("Text", player.roundPhasePopup);
        player.killBannerPopup = Make("KillBanner", canvas);
        Text("Text", player.killBannerPopup);
        player.buyMenu = Make("BuyMenu", canvas);
        foreach (string gun in new[] { "pistol", "rifle", "shotgun", "knife" })
        {
            // Each pass of foreach has its own gun variable, so every lambda buys its own gun
            // rather than the last one.
            Button(gun, player.buyMenu, () => player.BuyGun(gun));
        }
        player.pauseMenu = Make("PauseMenu", canvas);
        Button("Disconnect", player.pauseMenu, () => player.Disconnect());
        Make("OtherPlayers", null);

        // The map trigger, 26 by 52 and centred at (16, 33), spans x 3 to 29 and y 7 to 59,
        // exactly the inner faces of the four walls below.
        var map = Make("Map", null, 16, 33);
        map.tag = "map";
        bounds.map = map.AddComponent<PolygonCollider2D>();
        bounds.map.isTrigger = true;
        bounds.map.size = new Vector2(26, 52);
        Box("Wall", null, 2, 33, 2, 56);
        Box("Wall", null, 30, 33, 2, 56);
        Box("Wall", null, 16, 6, 30, 2);
        Box("Wall", null, 16, 60, 30, 2);
        // Each barrier is 26 wide and centred at x 16, so it spans the whole map from x 3 to 29,
        // one at y 20 and one at y 45.
        player.barriers = new List<GameObject> { Box("Barrier", null, 16, 20, 26, 1), Box("Barrier", null, 16, 45, 26, 1) };

        player.redPlayer = Model("RedPlayer");
        player.bluePlayer = Model("BluePlayer");
        player.pistolBullet = Bullet("PistolBullet");
        player.rifleBullet = Bullet("RifleBullet");
        player.shotgunBullet = Bullet("ShotgunBullet");
        // GetFields with no flags gives only public fields, so every public Sprite field of
        // Player, static ones too, gets a Sprite named after the field, and show then prints that
        // name.
        foreach (var field in typeof(Player).GetFields().Where(field => field.FieldType == typeof(Sprite)))
        {
            field.SetValue(player, new Sprite { name = field.Name });
        }
        player.GunShotSound = new AudioClip { name = "GunShot" };
    }

    static GameObject Model(string name)
    {
        // A 1 by 1 solid box with no Rigidbody2D, kept out of the scene roots.
        var model = Engine.Prefab(Box(name, null, 0, 0, 1, 1));
        model.AddComponent<SpriteRenderer>();
        model.AddComponent<PlayerModelController>();
        return model;
    }

    static GameObject Bullet(string name)
    {
        var bullet = Engine.Prefab(Box(name, null, 0, 0, 0.2f, 0.2f));
        // Bullets are 0.2 by 0.2 triggers with their own Rigidbody2D; Engine's Physics needs a
        // trigger and a body in each pair, so while simulated a bullet is reported touching any
        // collider, walls included.
        bullet.GetComponent<BoxCollider2D>().isTrigger = true;
        bullet.AddComponent<Bullet>();
        bullet.AddComponent<Rigidbody2D>();
        return bullet;
    }
}
