/*
 * Drives the server browser and the hand-off into a match through the Firebase Realtime Database.
 * Start resolves the servers and application-information nodes, fetches the API endpoint, and
 * begins a server list that rebuilds itself every five seconds, with a Join button on each row.
 * Creating or joining a server reads both team lists, writes a new player record on the smaller
 * team, and loads the server's map scene. When loading completes, it copies the team, player key,
 * database references, host flag and endpoint onto the scene's Player component, shows the
 * controls popup and destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Database;
using Firebase.Extensions;
using TMPro;
using UnityEngine.SceneManagement;

public class EventSystem : MonoBehaviour
{
    private DatabaseReference servers;
    private DatabaseReference playerRef;
    private DatabaseReference applicationInfoRef;
    private const double version = 0.03;
    public GameObject serverRowPrefab;
    public GameObject serverScrollViewContent;
    public GameObject createServerMenu;
    public GameObject controlsPopup;
    public bool inGame;
    public string team;
    public int redTeamPlayers;
    public int blueTeamPlayers;
    public string key;
    private GameObject player;
    public GameObject _CreateServerInputName;
    public GameObject _CreateServerInputMap;
    private TMP_InputField CreateServerInputName;
    private TMP_Dropdown CreateServerInputMap;
    /// <summary>
    /// This is set asynchronously by GetAPIEndpoint and stays null until that read succeeds.
    /// </summary>
    private string API_ENDPOINT;
    public class Position
    {
        public float x, y;
    }
    /// <summary>
    /// JsonUtility maps these field names to the keys of one player record, with position stored as
    /// an object holding x and y.
    /// </summary>
    [System.Serializable]
    public class Player
    {
        public string name;
        public Vector2 position;
        public int health;
        public Vector3 rotation;
        public string currentGun;
        public bool dead;
    }
    public class Players
    {
        public List<Player> red, blue;

    }
    /// <summary>
    /// Mirrors one child of the servers node. The browser uses name and key, and Join reads only
    /// map.
    /// </summary>
    public class Server
    {
        public string name, map, key;
        public int blueScore, redScore, time;
        public string phase;
        public Players players;
    }

    public class ApplicationInformation
    {
        public double version;
        public string api;
    }

    public void Quit() {
        Application.Quit();
    }

    private void GetAPIEndpoint() {
        // If the read fails, the endpoint is left unset. Join copies whatever value it holds at
        // the moment the map finishes loading.
        this.applicationInfoRef.GetValueAsync().ContinueWithOnMainThread(task => {
            if (task.IsCompletedSuccessfully) {
                DataSnapshot snap = task.Result;
                ApplicationInformation info = JsonUtility.FromJson<ApplicationInformation>(snap.GetRawJsonValue());
                this.API_ENDPOINT = info.api;
            }
        });
    } 
    void Start()
    {
        this.servers = FirebaseDatabase.DefaultInstance.RootReference.Child("servers");
        this.applicationInfoRef = FirebaseDatabase.DefaultInstance.RootReference.Child("applicationInformation");        
        // An unassigned menu is only logged, so the rest of Start still runs.
        try {
            this.createServerMenu.SetActive(false);
        }
        catch(System.Exception e) {
            Debug.Log(e);
        }
        
        this.CreateServerInputName = this._CreateServerInputName.GetComponent<TMPro.TMP_InputField>();
        this.CreateServerInputMap = this._CreateServerInputMap.GetComponent<TMPro.TMP_Dropdown>();   
        // Both calls start asynchronous reads and return at once, and Start does not wait for
        // either.
        this.GetAPIEndpoint();
        this.LoadServers();
        // Keeping this object across the scene load lets the completion callback in Join still run
        // and configure the new scene.
        DontDestroyOnLoad(this.gameObject);           
    }
    public void OpenCreateServerMenu() {
        this.createServerMenu.SetActive(true);
    }
    public void CloseCreateServerMenu() {
        this.createServerMenu.SetActive(false);
    }
    public void CreateServer() {
        Debug.Log("Creating Server");
        string name = this.CreateServerInputName.text;
        // The selected option's text becomes the map name, which Join later loads as a scene name.
        // An empty option list makes this index throw.
        TMP_Dropdown.OptionData mapObject = this.CreateServerInputMap.options[this.CreateServerInputMap.value];
        string map = mapObject.text;
        // Push().Key creates a new unique child key locally. It is stored inside the record and
        // also used as the server's node name.
        string key = this.servers.Push().Key;

        var entry = new Server() {
            name = name,
            map = map,
            key = key,
            players = new Players() {
                blue = new List<Player>(),
                red = new List<Player>()
            },
            blueScore = 0,
            redScore = 0,
            time = 20,
            phase = "buy"
        };
        
        // The write is started without waiting, and Join begins its own reads straight after. The
        // Server handed to Join matters only for its map, and true marks this client as host.
        this.servers.Child(key).SetRawJsonValueAsync(JsonUtility.ToJson(entry));
        this.Join(new Server() { 
            name = name, 
            map = map,
            key = key,
            players = new Players() {
                blue = new List<Player>(),
                red = new List<Player>()
            } 
        }, key, true);
    }

    /// <summary>
    /// Red is read first, then blue, so both counts are known before a team is picked.
    /// Continuations run on the main thread, where Unity objects may be used. If either read fails,
    /// nothing further happens.
    /// </summary>
    private void Join(Server _server, string serverKey, bool _host = false) {
        
        Debug.Log(serverKey);
        StopAllCoroutines();
        this.servers.Child(serverKey).Child("players").Child("red").GetValueAsync().ContinueWithOnMainThread(task => {
            if (task.IsCompletedSuccessfully) {                
                DataSnapshot redPlayersSnap = task.Result;
                Debug.Log(redPlayersSnap.GetRawJsonValue());
                List<Player> redPlayers = new List<Player>();                
                foreach(DataSnapshot val in redPlayersSnap.Children) {                    
                    Debug.Log(val.GetRawJsonValue());
                    // Each child is one player record stored under its player key, and only the
                    // number of children affects the team choice.
                    redPlayers.Add(JsonUtility.FromJson<Player>(val.GetRawJsonValue()));
                }
                this.servers.Child(serverKey).Child("players").Child("blue").GetValueAsync().ContinueWithOnMainThread(task2 => {
                    if (task2.IsCompletedSuccessfully) {                        
                        DataSnapshot bluePlayersSnap = task2.Result;
                        Debug.Log(bluePlayersSnap.GetRawJsonValue());
                        List<Player> bluePlayers = new List<Player>();
                        foreach(DataSnapshot val in bluePlayersSnap.Children) {
                            Debug.Log(val.GetRawJsonValue());
                            bluePlayers.Add(JsonUtility.FromJson<Player>(val.GetRawJsonValue()));
                        }
                        // These counts are taken before this player is added, so they also give
                        // the zero-based slot the new player takes on its team.
                        this.redTeamPlayers = redPlayers.Count;
                        this.blueTeamPlayers = bluePlayers.Count;
                        // A fresh push key under the server node identifies this player. Only the
                        // key is generated here, and the record is written under the chosen team
                        // below.
                        this.key = this.servers.Child(serverKey).Push().Key;                            
                        this.inGame = true;
                        // The larger team loses the newcomer and a tie goes to red. For example,
                        // red 3 and blue 2 joins blue, while 2 and 2 joins red.
                        if (this.redTeamPlayers > this.blueTeamPlayers) {
                            Debug.Log(JsonUtility.ToJson(new Player() {
                                name = "Player", 
                                position = new Vector2(0,0),                                
                            }));
                            // The stored record carries 100 health, a pistol and zero rotation,
                            // unlike the shorter JSON logged just above.
                            this.servers.Child(serverKey).Child("players").Child("blue").Child(this.key).SetRawJsonValueAsync(JsonUtility.ToJson(new Player() {
                                name = "Player", 
                                position = new Vector2(0,0), 
                                health = 100,   
                                currentGun = "pistol",                   
                                rotation = Vector3.zero,
                                dead = false
                            })); 
                            this.team = "blue";
                        } else {
                            Debug.Log(JsonUtility.ToJson(new Player() {
                                name = "Player", 
                                position = new Vector2(0,0)
                            }));
                            this.servers.Child(serverKey).Child("players").Child("red").Child(this.key).SetRawJsonValueAsync(JsonUtility.ToJson(new Player() {
                                name = "Player", 
                                position = new Vector2(0,0), 
                                health = 100, 
                                currentGun = "pistol",                   
                                rotation = Vector3.zero,
                                dead = false
                            }));  
                            this.team = "red";                                                                                 
                        }
                        this.player = GameObject.Find("Player");
                        try {
                            AsyncOperation operation = SceneManager.LoadSceneAsync(_server.map);                                                                                 
                            // The handler runs once the map scene has loaded, so Find resolves
                            // that scene's Player and Canvas rather than the menu's.
                            operation.completed += (AsyncOperation loadOperation) => {
                                if (loadOperation.isDone) {            
                                    Debug.Log("Loading");                   
                                    this.player = GameObject.Find("Player");
                                    Debug.Log("Loading Done");
                                    if (this.team == "red") {
                                        // global:: selects the scene's Player component type,
                                        // because the nested Player data class hides that name
                                        // here. For example, joining blue with 2 blue players
                                        // gives spawnIndex 2.
                                        this.player.GetComponent<global::Player>().spawnIndex = this.redTeamPlayers;
                                    } else if (this.team == "blue") {
                                        this.player.GetComponent<global::Player>().spawnIndex = this.blueTeamPlayers;
                                    }
                                    Debug.Log(this.team);
                                    this.player.GetComponent<global::Player>().map = _server.map;
                                    this.player.GetComponent<global::Player>().team = this.team;
                                    this.player.GetComponent<global::Player>().key = this.key;
                                    this.player.GetComponent<global::Player>().serverRef = this.servers.Child(serverKey);
                                    this.player.GetComponent<global::Player>().playerRef = this.servers.Child(serverKey).Child("players").Child(this.team).Child(this.key);
                                    this.player.GetComponent<global::Player>().bluePlayersRef = this.servers.Child(serverKey).Child("players").Child("blue");
                                    this.player.GetComponent<global::Player>().redPlayersRef = this.servers.Child(serverKey).Child("players").Child("red");
                                    this.player.GetComponent<global::Player>().host = _host;                                     
                                    // This is the same record path given to the Player component,
                                    // and Disconnect removes it.
                                    this.playerRef = this.servers.Child(serverKey).Child("players").Child(this.team).Child(this.key);
                                    this.player.GetComponent<global::Player>().API_ROUTE = this.API_ENDPOINT;
                                    var popup = Instantiate(this.controlsPopup);                                    
                                    // Passing false keeps the popup's local layout when it is
                                    // placed under the Canvas.
                                    popup.transform.SetParent(GameObject.Find("Canvas").transform, false);
                                    popup.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
                                    this.StopAllCoroutines();               
                                    // Everything the match needs has been copied onto the Player
                                    // component before this object is removed.
                                    Destroy(this.gameObject);                                                             
                                }
                            };
                        } catch(System.Exception e) {
                            // If starting the load or attaching the handler throws, an empty
                            // object is written over the player record just created and the server
                            // list is fetched again.
                            if (this.team == "blue") {
                            this.servers.Child(serverKey).Child("players").Child("blue").Child(this.key).SetRawJsonValueAsync("{}");
                            }
                            if (this.team == "red") {
                            this.servers.Child(serverKey).Child("players").Child("red").Child(this.key).SetRawJsonValueAsync("{}");
                            }
                            this.LoadServers();
                        }   
                    }
                });
            }
        });               
    }
    
    private void LoadServers() {
        
        this.servers.GetValueAsync().ContinueWithOnMainThread(task => {
            Debug.Log("Getting servers");
            // On failure, the current rows stay as they are, and the next scheduled refresh still
            // runs.
            if (task.IsFaulted) {
                Debug.LogError("Error getting servers");
            }
            else if (task.IsCompleted) {
                var snapshot = task.Result;
                // Old rows are cleared first so that each refresh replaces the list instead of
                // appending to it.
                foreach(Transform child in this.serverScrollViewContent.transform) {
                    Destroy(child.gameObject);
                }
                foreach(DataSnapshot data in snapshot.Children)  {
                    Server serverData = JsonUtility.FromJson<Server>(data.GetRawJsonValue());
                    var temp = Instantiate(this.serverRowPrefab, new Vector3(0f, 0f, 0f), Quaternion.identity);
                    // GetComponentsInChildren includes the row itself, and the label and button
                    // are found by the names "ServerName" and "Join".
                    foreach(Transform obj in temp.GetComponentsInChildren<Transform>()) {
                        if(obj.name == "ServerName") {
                            obj.GetComponent<TextMeshProUGUI>().text = serverData.name;
                        }
                        if(obj.name == "Join") {
                            Debug.Log(serverData.key);
                            // serverData is declared inside the loop, so each listener captures
                            // its own server and joins that one.
                            obj.GetComponent<Button>().onClick.AddListener(() => this.Join(serverData, serverData.key));
                        }
                    }
                    Debug.Log("Done getting servers");
                    // Parenting with false keeps the prefab's local layout inside the scroll
                    // content.
                    temp.transform.SetParent(this.serverScrollViewContent.transform, false);
                    temp.transform.localScale = new Vector3(1f, 1f, 1f);
                }
            }
        });
        // The refresh reschedules itself every five seconds whether or not the read succeeded, and
        // keeps doing so while this object exists.
        Invoke("LoadServers", 5.0f);
    }
    void FixedUpdate()
    {        
        
    }
    public void Disconnect(bool onExit = false) {
        if (this.inGame) {
            this.playerRef.RemoveValueAsync();
            // On application exit, only the record removal is started, and no MainMenu load is
            // begun.
            if (!onExit) {
                SceneManager.LoadSceneAsync("MainMenu");                              
            }                                       
        }
        
    }
    void OnApplicationQuit() {
        this.Disconnect(true);                
    }
}
