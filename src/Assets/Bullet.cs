/*
 * Represents one projectile in the shared match. Each frame it reports its position, rotation and
 * gun under its key through the owning Player. On touching anything not tagged "map", it applies
 * damage once to an opposing-team object, unregisters itself and destroys its GameObject.
 */
using UnityEngine;

public class Bullet : MonoBehaviour
{
    public string team;
    public Player player;
    public bool hasAttacked;
    public string key;
    public string gun;
    public float damage;
    // Start is called before the first frame update
    void Start()
    {
        GetComponent<Rigidbody2D>().gravityScale = 0;
    }

    // Update is called once per frame
    void Update()
    {
        if (this.key != null) {
            Vector3 pos = this.gameObject.transform.position;
            Vector3 rot = this.gameObject.transform.rotation.eulerAngles;
            try {
                this.player.SetBulletPosition(this.key, pos, rot, this.gun);
            }
            catch(System.Exception e) {
                // If reporting throws, the bullet is destroyed locally without calling
                // removeBullet.
                Destroy(this.gameObject);
            }
        }
        
    }

    void OnTriggerEnter2D(Collider2D col) {
        string enemyTeam;
        // Any team value other than "blue" is treated as red, so for "red" or an unset team the
        // enemy is "blue".
        if (team == "blue") {
            enemyTeam = "red";
        }
        else {
            enemyTeam = "blue";
        }
        if (col.gameObject.tag == enemyTeam && hasAttacked == false) {
            this.hasAttacked = true;
            Debug.Log("Doing Damage");
            player.doDamage(col.gameObject.name, enemyTeam, damage, col.gameObject);
        }
        // This check follows the damage check, so hitting an enemy both damages and removes the
        // bullet. Clearing key stops Update from reporting it again before the deferred Destroy
        // takes effect.
        if (col.gameObject.tag != "map") {
            player.removeBullet(this.key);
            this.key = null;
            Destroy(this.gameObject);
        }
    }
}
