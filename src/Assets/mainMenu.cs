/*
 * Looks up the database servers node on start, clears the rows under the scroll view, and logs the
 * fetched snapshot once. It builds no rows from that snapshot.
 */
using UnityEngine;
using Firebase.Database;
using Firebase.Extensions;
using UnityEngine.SceneManagement;

public class mainMenu : MonoBehaviour
{
    private DatabaseReference servers;
    public GameObject serverScrollViewContent;
    // Start is called before the first frame update
    void Start()
    {
        this.servers = FirebaseDatabase.DefaultInstance.RootReference.Child("servers");
        this.LoadServers();
            

    }
    private void LoadServers() {
        // Clearing happens before the read starts, so the view stays empty whether the read
        // succeeds or fails.
        foreach(Transform child in this.serverScrollViewContent.transform) {
            Destroy(child.gameObject);
        }
        this.servers.GetValueAsync().ContinueWithOnMainThread(task => {
            if(!task.IsFaulted && task.IsCompleted) {
                Debug.Log(task.Result);
            }
        });
        
    }
    void FixedUpdate()
    {
        
    }
}
