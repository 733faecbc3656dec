using UnityEngine;

public class ControlsPopup : MonoBehaviour
{
    public GameObject controlsPopup;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Destroys the referenced popup object, not the object holding this component.
    /// </summary>
    public void DestroyPopup() {
        Destroy(this.controlsPopup);
    }
}
