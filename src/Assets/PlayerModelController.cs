using UnityEngine;

public class PlayerModelController : MonoBehaviour
{
    public GameObject gunHolder;
    /// <summary>
    /// Unity serializes this public field, so a saved Inspector value overrides 1.5f.
    /// </summary>
    public float offset = 1.5f; // Offset a distancia del jugador
    public bool isMainPlayer; // Para evitar errores si el script se usa con otros players

    void Start()
    {
    }

    void Update()
    {
        if (isMainPlayer)
        {
        }
    }
}
