/*
 * Keeps this object inside areas tagged "map". While it overlaps one, its position is recorded
 * every physics step, and when it leaves, it is snapped back to the last recorded position.
 */
using UnityEngine;

public class BoundsColliderController : MonoBehaviour
{
    Vector3 lastPos;
    bool inMap = true;
    public PolygonCollider2D map;
    Vector3[] lastPosArray;
    void OnTriggerStay2D(Collider2D other)
    {
        Debug.Log("Triggered");
        if(other.gameObject.tag == "map") {
            Debug.Log("Object entered the collider area!");
           // This runs on each physics step while the overlap lasts, so the stored position is at
           // most one step old when the exit arrives.
           lastPos = this.transform.position;
        }
        

    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.gameObject.tag == "map") {
            
            inMap = true;
        }
    }
    void OnTriggerExit2D(Collider2D other)
    {
        Debug.Log("Un-Triggered");
        if (other.gameObject.tag == "map") {
            Debug.Log("Object exited the collider area!");
            // If no stay callback ran before this exit, lastPos still holds its default zero
            // vector and the object moves to the origin.
            this.transform.position = lastPos;
            inMap = false;
        }
    }
    void FixedUpdate()
    {

    }
}
