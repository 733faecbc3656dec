/*
 * Runs the local player's side of a two-team online shooter, keeping state in sync through a
 * Firebase Realtime Database. Start builds the four weapons and launches loadGame, which waits
 * until map, team and spawnIndex have values, then creates the player model, fills the spawn
 * points and starts a set of polling coroutines. Those loops push this player's position, rotation
 * and held gun, and pull the other players, remote bullets, health and the dead flag. The host
 * counts down the round and writes time, phase and scores, while other clients read them back.
 * Damage goes to an HTTP endpoint under API_ROUTE, not to the database. Coroutines and
 * ContinueWithOnMainThread callbacks all run on the main thread, so the shared dictionaries,
 * counters and phase fields are changed from that thread.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Database;
using Firebase.Extensions;
using UnityEngine.Networking;
using System.Linq;
using TMPro;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public class Player : MonoBehaviour
{
	/// <summary>
	/// Prefab used for the local player when team is anything but "blue", and for every living
	/// remote player read from redPlayersRef.
	/// </summary>
	public GameObject redPlayer;

	public GameObject bluePlayer;
	/// <summary>
	/// Team prefab instance made in loadGame. SwapGun shows the held weapon by changing its
	/// SpriteRenderer sprite.
	/// </summary>
	private GameObject _player;

	/// <summary>
	/// Set by GetHealth from this player's "health" node.
	/// </summary>
	public Slider healthBar;

	/// <summary>
	/// loadGame waits while this is null. de_devtest, de_outdoors and de_indoors fill the spawn
	/// lists. Any other value leaves them empty, and Respawn's index into them then throws
	/// ArgumentOutOfRangeException.
	/// </summary>
	public string map;

	/// <summary>
	/// Used as a database path segment, a key into spawns and the suffix of gunModels keys. Only
	/// "red" and "blue" match those keys.
	/// </summary>
	public string team;

	/// <summary>
	/// This player's database key. The render loops skip the child with this key, so the local
	/// player is never drawn as a remote one.
	/// </summary>
	public string key;

	/// <summary>
	/// The eight sprites below are copied into gunModels under "gun/team" keys such as
	/// "pistol/blue".
	/// </summary>
	public Sprite bluePistol;

	public Sprite redPistol;
	
	public Sprite blueRifle;
	
	public Sprite redRifle;
	
	public Sprite blueShotgun;
	
	public Sprite redShotgun;
	
	public Sprite blueKnife;
	
	public Sprite redKnife;
	/// <summary>
	/// Holds one weapon's stats and ammo. Gun is not a component, so its reload coroutine runs on
	/// one hidden MonoBehaviour shared by every Gun.
	/// </summary>
	public class Gun
	{
		public string name;

		public float damage;

		public float fireRate;

		public float reloadTime;

		public float bulletSpeed;

		public float bulletSpread;

		/// <summary>
		/// The constructor fills the clip to this size.
		/// </summary>
		public int clipSize;

		/// <summary>
		/// The constructor fills the reserve to this amount, and BuyGun refills it.
		/// </summary>
		public int maxAmmo;
		
		public GameObject bulletPrefab;

		/// <summary>
		/// Seconds that shooting stays blocked after SwapGun changes to this weapon, applied
		/// through shootDelay.
		/// </summary>
		public float drawTime;

		/// <summary>
		/// Price that BuyGun takes from cash.
		/// </summary>
		public int cost;

		/// <summary>
		/// BuyGun puts "primary" weapons into primaryGun and any other value into secondaryGun.
		/// </summary>
		public string slot;

		public int currentAmmo;

		public int currentReserveAmmo;

		/// <summary>
		/// Shared by all Gun instances and created lazily by Init.
		/// </summary>
		private static MyStaticMB myStaticMB;
		
		public Gun(string name, string slot, int cost, float damage, float fireRate, float reloadTime, float bulletSpeed, float bulletSpread, int clipSize, int maxAmmo, float drawTime, GameObject bulletPrefab)
		{
			this.name = name;
			
			this.damage = damage;
			
			this.fireRate = fireRate;
			
			this.reloadTime = reloadTime;
			
			this.bulletSpeed = bulletSpeed;
			
			this.bulletSpread = bulletSpread;
			
			this.clipSize = clipSize;
			
			this.maxAmmo = maxAmmo;

			this.bulletPrefab = bulletPrefab;

			this.drawTime = drawTime;

			this.cost = cost;

			this.slot = slot;
			
			// A new Gun starts with a full clip and a full reserve.
			this.currentAmmo = this.clipSize;

			
			this.currentReserveAmmo = this.maxAmmo;
			
			// Init runs in the constructor so the coroutine host exists before any Reload call.
			Init();
		}

		private static void Init()
		{
			// Only the first Gun creates the "MyStatic" GameObject. Unity's overloaded == also
			// returns true for a destroyed object, so a later Gun makes a new one after that
			// happens.
			if(myStaticMB == null)
			{
				myStaticMB = new GameObject("MyStatic").AddComponent<MyStaticMB>();
			}
		}

		/// <summary>
		/// True while a reload is waiting. Reload, Shoot and updateAmmoText all check it.
		/// </summary>
		public bool reloading;
		
		/// <summary>
		/// Waits reloadTime seconds, then takes the missing rounds from the reserve and fills the
		/// clip. If the reserve goes negative, the shortfall comes back off the clip. Example with
		/// the pistol: clip 0 and reserve 4 gives reserve 4-7=-3 and clip 7, then clip 7-3=4 and
		/// reserve 0. With clip 3 and reserve 35, the result is reserve 31 and clip 7. When the
		/// reserve is 0, nothing changes and reloading is never set.
		/// </summary>
		public System.Collections.IEnumerator reload()
		{
			if(currentReserveAmmo != 0)
			{
				if(currentReserveAmmo < this.clipSize && currentAmmo < this.clipSize - this.maxAmmo)
				{
					this.reloading = true;
					yield return new WaitForSeconds(this.reloadTime);
					currentReserveAmmo -= (clipSize - currentAmmo);
				}
				else
				{
					this.reloading = true;
					yield return new WaitForSeconds(this.reloadTime);
					currentReserveAmmo -= (clipSize - currentAmmo);
					currentAmmo = this.clipSize;
					this.reloading = false;
				}

			}
			// Runs after the wait, so this correction applies to the amounts taken above.
			if(currentReserveAmmo<0)
			{
				currentAmmo += currentReserveAmmo;
				currentReserveAmmo = 0;
			}
			yield break;
		}

		/// <summary>
		/// The reloading guard stops several reload coroutines from running at once. The coroutine
		/// runs on myStaticMB, so Player's StopAllCoroutines does not stop it.
		/// </summary>
		public void Reload()
		{
			if(!this.reloading)
			{
				myStaticMB.StartCoroutine(reload());
			}
		}

		public class MyStaticMB : MonoBehaviour { } 
	}

	/// <summary>
	/// Bullet payload written by SetBulletPosition. renderBullets reads child nodes named position,
	/// rotation and gun, which match these field names.
	/// </summary>
	public class bulletPosition
	{
		public Vector3 position;
		public Vector3 rotation;
		public string gun;

		public bulletPosition(Vector3 position, Vector3 rotation, string gun)
		{
			this.position = position;
			this.rotation = rotation;
			this.gun = gun;
		}
	}

	/// <summary>
	/// Setup that needs values assigned from outside. It polls every 0.1 s until map, a non-empty
	/// team and spawnIndex are set. The order below matters: gunModels and _player must exist
	/// before Respawn calls SwapGun, and spawns must be filled before Respawn indexes it.
	/// </summary>
	private System.Collections.IEnumerator loadGame()
	{
		while(map == null || team == null || team == "" || spawnIndex == -1)
		{
			yield return new WaitForSeconds(0.1f);
		}

		spawns["blue"] = new List<Position>();

		spawns["red"] = new List<Position>();

		// Keys follow the "gun/team" pattern that SwapGun builds from new_gun + "/" + team.
		gunModels["pistol/blue"] = this.bluePistol;
		gunModels["pistol/red"] = this.redPistol;
		gunModels["rifle/blue"] = this.blueRifle;
		gunModels["rifle/red"] = this.redRifle;
		gunModels["shotgun/blue"] = this.blueShotgun;
		gunModels["shotgun/red"] = this.redShotgun;
		gunModels["knife/blue"] = this.blueKnife;
		gunModels["knife/red"] = this.redKnife;

		if(team == "blue")
		{
			_player = Instantiate(this.bluePlayer, new Vector3(0, 0, 0), Quaternion.identity);
		}
		else
		{
			_player = Instantiate(this.redPlayer, new Vector3(0, 0, 0), Quaternion.identity);
		}

		this.PlayerModelController = _player.GetComponent<PlayerModelController>();
		this.PlayerModelController.isMainPlayer = true;
		
		// Making _player a child means it moves with this object, and Update's aim loop also
		// rotates it to face the mouse.
		_player.transform.parent = this.gameObject.transform;


		// All three maps use the same five spawn points. Red is at y 9.9 and blue at y 55.8, so
		// spawnIndex must be 0 to 4.
		if(map == "de_devtest")
		{
			spawns["red"].Add(new Position(16.0f, 9.9f));
			spawns["red"].Add(new Position(13.0f, 9.9f));
			spawns["red"].Add(new Position(10.0f, 9.9f));
			spawns["red"].Add(new Position(19.0f, 9.9f));
			spawns["red"].Add(new Position(21.9f, 9.9f));


			spawns["blue"].Add(new Position(16.0f, 55.8f));
			spawns["blue"].Add(new Position(13.0f, 55.8f));
			spawns["blue"].Add(new Position(10.0f, 55.8f));
			spawns["blue"].Add(new Position(19.0f, 55.8f));
			spawns["blue"].Add(new Position(21.9f, 55.8f));
		}
		else if(map == "de_outdoors")
		{
			spawns["red"].Add(new Position(16.0f, 9.9f));
			spawns["red"].Add(new Position(13.0f, 9.9f));
			spawns["red"].Add(new Position(10.0f, 9.9f));
			spawns["red"].Add(new Position(19.0f, 9.9f));
			spawns["red"].Add(new Position(21.9f, 9.9f));


			spawns["blue"].Add(new Position(16.0f, 55.8f));
			spawns["blue"].Add(new Position(13.0f, 55.8f));
			spawns["blue"].Add(new Position(10.0f, 55.8f));
			spawns["blue"].Add(new Position(19.0f, 55.8f));
			spawns["blue"].Add(new Position(21.9f, 55.8f));
		}
		else if(map == "de_indoors")
		{
			spawns["red"].Add(new Position(16.0f, 9.9f));
			spawns["red"].Add(new Position(13.0f, 9.9f));
			spawns["red"].Add(new Position(10.0f, 9.9f));
			spawns["red"].Add(new Position(19.0f, 9.9f));
			spawns["red"].Add(new Position(21.9f, 9.9f));


			spawns["blue"].Add(new Position(16.0f, 55.8f));
			spawns["blue"].Add(new Position(13.0f, 55.8f));
			spawns["blue"].Add(new Position(10.0f, 55.8f));
			spawns["blue"].Add(new Position(19.0f, 55.8f));
			spawns["blue"].Add(new Position(21.9f, 55.8f));
		}
		
		Respawn();

		// These text components are cached for UpdateGamePhaseText and setKillBanner.
		roundPhaseText = roundPhasePopup.GetComponentInChildren<TextMeshProUGUI>();

		killBannerText = killBannerPopup.GetComponentInChildren<TextMeshProUGUI>();

		killBannerPopup.SetActive(false);


		pauseMenu.SetActive(false);

		
		// Shoot plays this AudioSource on each shot, so it must exist before shooting is possible.
		this.gameObject.AddComponent<AudioSource>();
		this.gameObject.GetComponent<AudioSource>().playOnAwake = false;
		this.gameObject.GetComponent<AudioSource>().clip = GunShotSound;
		this.gameObject.GetComponent<AudioSource>().volume = 1.0f;
		
		// Every loop started here runs until StopAllCoroutines, either in Disconnect or in a new
		// Start call.
		StartCoroutine(updatePos());
		StartCoroutine(renderBluePlayers());
		StartCoroutine(renderRedPlayers());
		StartCoroutine(updateGun());
		StartCoroutine(roundTimer());
		// gameStart=true redraws the gun sprite even though currentGun is not changing.
		SwapGun(currentGun, true);
		updateAmmoText();
		StartCoroutine(_updateAmmoText());
		StartCoroutine(setCashText());
		StartCoroutine(getDead());
		StartCoroutine(setDead());
		StartCoroutine(renderBullets());
		StartCoroutine(checkServerAlive());
		StartCoroutine(GetHealth());
		yield break;
	}

	/// <summary>
	/// Only non-host clients keep looping. They read the server's "name" once a second and discard
	/// the value; only a faulted read is logged.
	/// </summary>
	private System.Collections.IEnumerator checkServerAlive()
	{
		while(true)
		{
			if(host == true)
			{
				break;
			}
			serverRef.Child("name").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsFaulted) {
					Debug.Log("Error getting data");
				}
				else if (task.IsCompleted) {
					DataSnapshot snapshot = task.Result;
					_ = snapshot.Value;
				}
			});
			yield return new WaitForSeconds(1f);
		}
	}

	/// <summary>
	/// The value is parsed from its string form, so both integer and float values stored in the
	/// database can be read.
	/// </summary>
	private System.Collections.IEnumerator GetHealth()
	{
		while(true)
		{
			playerRef.Child("health").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					healthBar.value = float.Parse(snapshot.Value.ToString());
				}
			});
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Sets this player alive with health 100 in the database, switches back to the secondary
	/// weapon and moves this object to spawns[team][spawnIndex] with z 0.
	/// </summary>
	private void Respawn()
	{
		serverRef.Child("players").Child(team).Child(key).Child("dead").SetValueAsync(false);
		serverRef.Child("players").Child(team).Child(key).Child("health").SetValueAsync(100);
		SwapGun(secondaryGun, true);
		this.gameObject.transform.position = new Vector3(spawns[team][spawnIndex].x, spawns[team][spawnIndex].y, 0.0f);
	}

	/// <summary>
	/// Remote clients read this string through GetRawJsonValue, where it arrives quoted. That is
	/// why the render loops swap quote characters for '|'.
	/// </summary>
	private System.Collections.IEnumerator updateGun()
	{
		while(true)
		{
			playerRef.Child("currentGun").SetValueAsync(this.currentGun);
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Waits of 0.01 s resume on the next frame at any frame rate under 100 fps, so the ammo text
	/// refreshes about once per frame.
	/// </summary>
	private System.Collections.IEnumerator _updateAmmoText()
	{
		while(true)
		{
			updateAmmoText();
			yield return new WaitForSeconds(0.01f);
		}
	}

	private System.Collections.IEnumerator updatePos()
	{
		while(true)
		{
			// The cast to Vector2 drops z, so only x and y are stored. The render loops read this
			// back as a Vector2.
			playerRef.Child("position").SetRawJsonValueAsync(JsonUtility.ToJson((Vector2)this.gameObject.transform.position));
			if(this.model != null)
			{
				playerRef.Child("rotation").SetRawJsonValueAsync(JsonUtility.ToJson(this.model.transform.eulerAngles));
			}
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Mirrors other players' bullets. Each poll first destroys local copies whose key has gone
	/// from the database. Then, for each bullet not made here (not in bulletKeys), it moves the
	/// existing copy or creates one. Only the gun values pistol and rifle create an object; other
	/// gun names are skipped.
	/// </summary>
	private System.Collections.IEnumerator renderBullets()
	{
		while(true)
		{
			if(serverRef.Child("bullets") != null)
			{
				serverRef.Child("bullets").GetValueAsync().ContinueWithOnMainThread(task => {
					if (task.IsCompletedSuccessfully) {
						DataSnapshot snapshot = task.Result;
						// ToList copies the stale keys first, so entries can be removed from
						// otherBullets without changing the dictionary while it is being
						// enumerated.
						foreach (string bulletKey in otherBullets.Keys.Where(bulletKey => snapshot.Child(bulletKey).GetRawJsonValue() == null).ToList())
						{
							Destroy(otherBullets[bulletKey]);
							otherBullets.Remove(bulletKey);
						}
						foreach (DataSnapshot child in snapshot.Children)
						{
							if(child.Key != this.key && !this.bulletKeys.Contains(child.Key))
							{
								Vector3 position = JsonUtility.FromJson<Vector3>(child.Child("position").GetRawJsonValue());
								Vector3 rotation = JsonUtility.FromJson<Vector3>(child.Child("rotation").GetRawJsonValue());
								// The raw JSON of a string node includes its quotes, for example
								// "pistol", and the Replace turns that into |pistol| for the
								// checks below.
								string gun = child.Child("gun").GetRawJsonValue().Replace('"', '|');
								if(otherBullets.ContainsKey(child.Key))
								{
									otherBullets[child.Key].transform.position = position;
									otherBullets[child.Key].transform.rotation = Quaternion.Euler(rotation);
								}
								else if(gun == "|pistol|")
								{
									otherBullets[child.Key] = Instantiate(pistolBullet, position, Quaternion.Euler(rotation));
								}
								else if(gun == "|rifle|")
								{
									otherBullets[child.Key] = Instantiate(rifleBullet, position, Quaternion.Euler(rotation));
								}
							}
						}
					}
				});
			}
			yield return new WaitForSeconds(updateDelay);
		}
	}



	/// <summary>
	/// Rebuilds the blue-team view. totalPlayers counts every child, including this player.
	/// totalDead counts only other players, because it is incremented inside the key check. Living
	/// remote players are moved, rotated and given a gun sprite, or created under "OtherPlayers"
	/// and named by key if new. A new object only gets its position on this poll and picks up
	/// rotation and sprite on the next. Dead players already shown are collected and destroyed
	/// after the loop.
	/// </summary>
	private System.Collections.IEnumerator renderBluePlayers()
	{
		while(true)
		{
			bluePlayersRef.GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					List<string> players = new List<string>();
					List<GameObject> _deadBluePlayers = new List<GameObject>();
					List<string> _deadBluePlayersKeys = new List<string>();
					int totalPlayers = 0;
					int totalDead = 0;
					foreach (DataSnapshot child in snapshot.Children)
					{
						totalPlayers++;
						if(child.Key != this.key)
						{
							Vector2 position = JsonUtility.FromJson<Vector2>(child.Child("position").GetRawJsonValue());
							Quaternion rotation = Quaternion.Euler(JsonUtility.FromJson<Vector3>(child.Child("rotation").GetRawJsonValue()));
							// bool.Parse accepts the raw JSON values true and false.
							bool dead = bool.Parse(child.Child("dead").GetRawJsonValue());
							string currentGunPlayer = child.Child("currentGun").GetRawJsonValue().Replace('"', '|');
							players.Add(child.Key);
							if(dead == false)
							{
								if(otherPlayers.ContainsKey(child.Key))
								{
									otherPlayers[child.Key].transform.position = new Vector3(position.x, position.y, 0.0f);

									otherPlayers[child.Key].transform.rotation = rotation;

									if(currentGunPlayer == "|pistol|")
									{
										otherPlayers[child.Key].GetComponent<SpriteRenderer>().sprite = gunModels["pistol/blue"];
									}
									if(currentGunPlayer == "|rifle|")
									{
										otherPlayers[child.Key].GetComponent<SpriteRenderer>().sprite = gunModels["rifle/blue"];
									}
								}
								else
								{
									GameObject current = Instantiate(bluePlayer, new Vector3(position.x, position.y, 0.0f), Quaternion.identity);
									current.transform.parent = GameObject.Find("OtherPlayers").transform;
									current.name = child.Key;
									current.tag = "blue";
									otherPlayers[child.Key] = current;
								}
							}
							else
							{
								totalDead++;
								if(otherPlayers.ContainsKey(child.Key))
								{
									_deadBluePlayers.Add(otherPlayers[child.Key]);
									_deadBluePlayersKeys.Add(child.Key);
								}
							}
						}
					}
					// roundTimer compares these totals. A team of 3 with this player and one
					// teammate dead gives bluePlayersAmt 3 and deadBluePlayersAmt 1.
					this.bluePlayers = totalPlayers;
					this._bluePlayers = players;
					this.deadBluePlayers = _deadBluePlayers;
					bluePlayersAmt = totalPlayers;
					deadBluePlayersAmt = totalDead;
					// Destruction waits until the loop ends, so otherPlayers is not changed while
					// snapshot children are still being read.
					for(int i = 0; i < this.deadBluePlayers.Count; i++)
					{
						Destroy(this.deadBluePlayers[i]);
						this.otherPlayers.Remove(_deadBluePlayersKeys[i]);
					}
				}
			});
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Works the same way as renderBluePlayers for the red team, with the red prefab, tag and
	/// sprites.
	/// </summary>
	private System.Collections.IEnumerator renderRedPlayers()
	{
		while(true)
		{
			redPlayersRef.GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					List<string> players = new List<string>();
					List<GameObject> _deadRedPlayers = new List<GameObject>();
					List<string> _deadRedPlayersKeys = new List<string>();
					int totalPlayers = 0;
					int totalDead = 0;
					foreach (DataSnapshot child in snapshot.Children)
					{
						totalPlayers++;
						if(child.Key != this.key)
						{
							Debug.Log("Player");
							Vector2 position = JsonUtility.FromJson<Vector2>(child.Child("position").GetRawJsonValue());
							Quaternion rotation = Quaternion.Euler(JsonUtility.FromJson<Vector3>(child.Child("rotation").GetRawJsonValue()));
							string currentGunPlayer = child.Child("currentGun").GetRawJsonValue().Replace('"', '|');
							bool dead = bool.Parse(child.Child("dead").GetRawJsonValue());
							Debug.Log(currentGunPlayer);
							players.Add(child.Key);
							if(dead == false)
							{
								if(otherPlayers.ContainsKey(child.Key))
								{
									otherPlayers[child.Key].transform.position = new Vector3(position.x, position.y, 0.0f);

									otherPlayers[child.Key].transform.rotation = rotation;

									if(currentGunPlayer == "|pistol|")
									{
										otherPlayers[child.Key].GetComponent<SpriteRenderer>().sprite = gunModels["pistol/red"];
										Debug.Log("Pistol");
									}
									if(currentGunPlayer == "|rifle|")
									{
										otherPlayers[child.Key].GetComponent<SpriteRenderer>().sprite = gunModels["rifle/red"];
									}
								}
								else
								{
									GameObject current = Instantiate(redPlayer, new Vector3(position.x, position.y, 0.0f), Quaternion.identity);
									current.transform.parent = GameObject.Find("OtherPlayers").transform;
									current.name = child.Key;
									current.tag = "red";
									otherPlayers[child.Key] = current;
								}
							}
							else
							{
								totalDead++;
								if(otherPlayers.ContainsKey(child.Key))
								{
									_deadRedPlayers.Add(otherPlayers[child.Key]);
									_deadRedPlayersKeys.Add(child.Key);
								}
							}
						}
					}
					this.redPlayers = totalPlayers;
					this._redPlayers = players;
					this.deadRedPlayers = _deadRedPlayers;
					redPlayersAmt = totalPlayers;
					deadRedPlayersAmt = totalDead;
					for(int i = 0; i < this.deadRedPlayers.Count; i++)
					{
						Destroy(this.deadRedPlayers[i]);
						this.otherPlayers.Remove(_deadRedPlayersKeys[i]);
					}
				}
			});
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Non-host side of the round clock. time and phase are fetched in two separate reads, so for
	/// one poll one can be newer than the other.
	/// </summary>
	private System.Collections.IEnumerator getTimer()
	{
		while(true)
		{
			serverRef.Child("time").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					this.time = int.Parse(snapshot.Value.ToString());
				}
			});
			serverRef.Child("phase").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					this.phase = snapshot.Value.ToString();
				}
			});
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Host side. It pushes its local time and phase every updateDelay.
	/// </summary>
	private System.Collections.IEnumerator setTimer()
	{
		while(true)
		{
			serverRef.Child("time").SetValueAsync(this.time);
			serverRef.Child("phase").SetValueAsync(this.phase);
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Reads this player's dead flag. setDead, roundTimer and, through hidden, Update all use it.
	/// </summary>
	private System.Collections.IEnumerator getDead()
	{
		while(true)
		{
			playerRef.Child("dead").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					this.dead = bool.Parse(snapshot.Value.ToString());
				}
			});
			yield return new WaitForSeconds(0.1f);
		}
	}

	/// <summary>
	/// When dead, it clears the model sprite, turns off physics and sets hidden so Update ignores
	/// combat input. The alive branch turns physics back on and clears hidden, but does not set a
	/// sprite.
	/// </summary>
	private System.Collections.IEnumerator setDead()
	{
		while(true)
		{
			if(dead == true)
			{
				this.model.GetComponent<SpriteRenderer>().sprite = null;
				this.gameObject.GetComponent<Rigidbody2D>().simulated = false;
				hidden = true;
			}
			else
			{
				this.gameObject.GetComponent<Rigidbody2D>().simulated = true;
				hidden = false;
			}
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Both branches hide the popup after time seconds. If a banner is already showing, the text is
	/// replaced, and whichever banner coroutine finishes first hides it.
	/// </summary>
	private System.Collections.IEnumerator setKillBanner(string name, float time)
	{
		killBannerText.text = "Killed " + name;
		if(!killBannerPopup.activeSelf)
		{
			killBannerPopup.SetActive(true	);
			yield return new WaitForSeconds(time);
			killBannerPopup.SetActive(false);
		}
		else
		{
			yield return new WaitForSeconds(time);
			killBannerPopup.SetActive(false);
		}
		yield break;
	}

	/// <summary>
	/// Sends a POST with an empty body and puts every argument in request headers. The server id is
	/// the last '/'-separated segment of serverRef's string form. If the response header "dead" is
	/// exactly "true", the target is hidden, cash goes up by 1000 and a 5-second kill banner
	/// appears. A failed request is only logged.
	/// </summary>
	public System.Collections.IEnumerator _doDamage(string key, string team, float damage, GameObject otherPlayer)
	{
		UnityWebRequest www = UnityWebRequest.Post(API_ROUTE + "/send_command", "");
		www.SetRequestHeader("command", "DAMAGE");
		www.SetRequestHeader("key", key);
		www.SetRequestHeader("team", team);
		www.SetRequestHeader("damage", damage.ToString());
		www.SetRequestHeader("server", serverRef.ToString().Split("/")[serverRef.ToString().Split("/").Length-1]);
		yield return www.SendWebRequest();

		if (www.result != UnityWebRequest.Result.Success)
			Debug.Log(www.error);
		else
		{
			string isDeadString = www.GetResponseHeader("dead");
			string playerName = www.GetResponseHeader("playerName");
			Debug.Log(isDeadString);
			bool isDead = isDeadString == "true" ? true : false;
			if(isDead)
			{
				otherPlayer.SetActive(false);
				this.cash += 1000;
				StartCoroutine(this.setKillBanner(playerName, 5.0f));
			}
		}

		
	}

	/// <summary>
	/// Lets non-coroutine callers start the damage request on this component.
	/// </summary>
	public void doDamage(string key, string team, float damage, GameObject otherPlayer)
	{
		StartCoroutine(_doDamage(key, team, damage, otherPlayer));
	}

	private void UpdateGamePhaseText(string text)
	{
		roundPhaseText.text = text;
	}

	/// <summary>
	/// Shows the phase popup with new text. Nothing here hides it again.
	/// </summary>
	private System.Collections.IEnumerator _UpdateGamePhase(string phase, float time=10.0f)
	{
		roundPhasePopup.SetActive(true);
		UpdateGamePhaseText(phase);
		yield return new WaitForSeconds(0);
	}

	private void UpdateGamePhase(string phase, float time=10.0f)
	{
		StartCoroutine(_UpdateGamePhase(phase, time));
	}

	/// <summary>
	/// Host only. Writes the local scores so that getScore on other clients can read them.
	/// </summary>
	private System.Collections.IEnumerator setScore()
	{
		while(true)
		{
			serverRef.Child("redScore").SetValueAsync(redTeamScore);
			serverRef.Child("blueScore").SetValueAsync(blueTeamScore);
			yield return new WaitForSeconds(updateDelay);
		}
	}
	private System.Collections.IEnumerator getScore()
	{
		while(true)
		{
			serverRef.Child("redScore").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					this.redTeamScore = int.Parse(snapshot.Value.ToString());
				}
			});
			serverRef.Child("blueScore").GetValueAsync().ContinueWithOnMainThread(task => {
				if (task.IsCompletedSuccessfully) {
					DataSnapshot snapshot = task.Result;
					this.blueTeamScore = int.Parse(snapshot.Value.ToString());
				}
			});
			yield return new WaitForSeconds(updateDelay);
		}
	}

	private System.Collections.IEnumerator setScoreText()
	{
		while(true)
		{
			redScoreText.GetComponent<TextMeshProUGUI>().text = redTeamScore.ToString();
			blueScoreText.GetComponent<TextMeshProUGUI>().text = blueTeamScore.ToString();
			yield return new WaitForSeconds(updateDelay);
		}
	}

	/// <summary>
	/// Round state machine, run about every 0.1 s. The host waits 0.9 s plus the 0.1 s at the end,
	/// so time drops by 1 about once a second. The cycle is: buy for 20 ticks, fight for 40, then
	/// end, which lasts the 1 s wait, then buy again. Other clients only react to the phase they
	/// read.
	/// </summary>
	private System.Collections.IEnumerator roundTimer()
	{
		StartCoroutine(setScoreText());
		if(host == true)
		{
			time = 20; // seconds
			phase = "buy";
			StartCoroutine(setTimer());
			StartCoroutine(setScore());
		}
		else
		{
			StartCoroutine(getTimer());
			StartCoroutine(getScore());
		}

		// For non-host clients, phase may still be null here, because getTimer's first read has
		// not returned yet.
		if(this.phase == "buy")
		{
			Debug.Log("buy");
			canBuy = true;
		}
		while(true)
		{
			timeObject.GetComponent<TextMeshProUGUI>().text = time.ToString();
			if(host == true)
			{
				yield return new WaitForSeconds(0.9f);
				time--;
				if(this.phase == "buy")
				{
					UpdateGamePhase("Buy Phase", 1);
					canBuy = true;
					if(time <= 0)
					{
						canBuy = false;
						canShoot = true;
						buyMenu.SetActive(false);
						time = 40;
						phase = "fight";
					}
					// time is decremented before this check, so Respawn runs at 19 and 18, which
					// is twice per buy phase.
					if(time > 17 && time <= 20)
					{
						Respawn();
					}
				}
				if(this.phase == "fight")
				{
					UpdateGamePhase("Fight Phase", 1);
					canShoot = true;
					if(time <= 0)
					{
						time = 5;
						phase = "end";
						canBuy = true;
					}
					// Own-team totals include this player but its dead count does not, so the
					// own-team check adds 1. Example: blue team of 3 with everyone dead gives
					// deadBluePlayersAmt 2, and 2+1==3, so red scores. Both checks can pass on the
					// same tick, and then both teams score.
					if(this.dead == true)
					{
						if(team == "blue")
						{
							if(deadRedPlayersAmt == redPlayersAmt)
							{
								Debug.Log(deadRedPlayers.Count);
								Debug.Log(redPlayers);
								this.blueTeamScore += 1;
								phase = "end";
							}
							if(deadBluePlayersAmt + 1 == bluePlayersAmt)
							{
								this.redTeamScore += 1;
								phase = "end";
							}
						}
						else
						{
							if(deadRedPlayersAmt + 1 == redPlayersAmt)
							{
								Debug.Log(deadRedPlayers.Count);
								Debug.Log(redPlayers);
								this.blueTeamScore += 1;
								phase = "end";
							}
							if(deadBluePlayersAmt == bluePlayersAmt)
							{
								this.redTeamScore += 1;
								phase = "end";
							}
						}
					}
					else
					{
						// While this player is alive, its own team's dead count stays below the
						// total. An opposing team with no entries gives 0 == 0 and scores at once.
						if(deadRedPlayersAmt == redPlayersAmt)
						{
							Debug.Log("Red Win");
							Debug.Log(deadRedPlayers.Count);
							Debug.Log(_redPlayers.Count);
							this.blueTeamScore += 1;
							phase = "end";
						}
						if(deadBluePlayersAmt == bluePlayersAmt)
						{
							Debug.Log("Blue Win");
							Debug.Log(deadBluePlayers.Count);
							Debug.Log(_bluePlayers.Count);
							this.redTeamScore += 1;
							phase = "end";
						}
					}
				}
				// This runs in the same pass that set phase to "end", so a round ends without an
				// extra tick and each team scores at most once per round.
				if(this.phase == "end")
				{
					Respawn();
					UpdateGamePhase("End Phase", 1);
					yield return new WaitForSeconds(1f);
					phase = "buy";
					time = 20;
				}
			}
			else
			{
				// Leaving the buy phase closes the buy menu. canShoot is given back only if the
				// menu was open, because opening it had set canShoot to false.
				if(this.phase != "buy")
				{
					if(this.buyMenu.activeSelf)
						this.canShoot = true;
					this.buyMenu.SetActive(false);
					this.canBuy = false;
				}
				if(this.phase == "fight")
				{
					UpdateGamePhase("Fight Phase", 1);
				}
				if(this.phase == "buy")
				{
					UpdateGamePhase("Buy Phase", 1);
					canBuy = true;
					playerRef.Child("dead").SetValueAsync(false);
					// This branch loops every 0.1 s, so Respawn runs every pass while the received
					// time is 18 to 20, about 30 times.
					if(time > 17 && time <= 20)
					{
						Respawn();
					}
				}
				if(this.phase == "end")
				{
					UpdateGamePhase("End Phase", 1);
				}
			}
			// Barriers are active during buy and end and inactive during fight.
			if(phase == "buy")
			{
				for(int i = 0; i < barriers.Count; i++)
				{
					barriers[i].SetActive(true);
				}
			}
			else if(phase == "fight")
			{
				for(int i = 0; i < barriers.Count; i++)
				{
					barriers[i].SetActive(false);
				}
			}
			else if(phase == "end")
			{
				for(int i = 0; i < barriers.Count; i++)
				{
					barriers[i].SetActive(true);
				}
			}
			yield return new WaitForSeconds(0.1f);
		}
	}

	/// <summary>
	/// Debounce for the B key. Input.GetKey is true on every frame the key is held, so without this
	/// the menu would toggle every frame.
	/// </summary>
	private System.Collections.IEnumerator setInteractWithBuy()
	{
		canInteractWithBuy = false;
		yield return new WaitForSeconds(0.5f);
		canInteractWithBuy = true;
	}


	private System.Collections.IEnumerator setCashText()
	{
		while(true)
		{
			cashText.GetComponent<TextMeshProUGUI>().text = "$" + cash.ToString();
			yield return new WaitForSeconds(0.1f);
		}
	}

	/// <summary>
	/// Toggles the buy menu when buying is allowed. Shooting is blocked while it is open.
	/// </summary>
	void BuyMenu()
	{
		if(canBuy && canInteractWithBuy)
		{
			if(buyMenu.activeSelf)
			{
				buyMenu.SetActive(false);
				canShoot = true;
			}
			else
			{
				canShoot = false;
				buyMenu.SetActive(true);
			}
			StartCoroutine(setInteractWithBuy());
		}
	}

	/// <summary>
	/// Clears old coroutines, runs the aim pass once so model is set, registers the weapons and
	/// starts loadGame. model takes the first non-camera child here, but Update later sets it to
	/// the last one.
	/// </summary>
	void Start()
	{
		StopAllCoroutines();
		cam = Camera.main;
		for(int i = 0; i < transform.childCount; i++)
		{
			var currentChild = transform.GetChild(i).gameObject;
			if(currentChild.GetComponent<Camera>() == null) // so that camera don't get affected
			{
				Vector3 diference = Input.mousePosition;
				diference.z = 10.0f;
				var pos = Camera.main.WorldToScreenPoint(currentChild.transform.position);
				diference.x = diference.x - pos.x;
				diference.y = diference.y - pos.y;
				float angle = Mathf.Atan2(diference.y, diference.x) * Mathf.Rad2Deg;
				this.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, angle));
				currentChild.transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, angle));
				Vector3 camPosition = cam.transform.localPosition;
				camPosition.x = 0.0f;
				camPosition.y = 0.0f;
				cam.transform.localPosition = camPosition;
				currentChild.transform.localPosition = Vector3.zero;
				if(model == null)
					model = currentChild;
			}
		}
		// Arguments are name, slot, cost, damage, fireRate, reloadTime, bulletSpeed, bulletSpread,
		// clipSize, maxAmmo, drawTime, prefab. The rifle's fireRate of 7 gives 1/7 ≈ 0.143 s
		// between shots in Shoot.
		Pistol = new Gun("pistol", "secondary", 0, 10.0f, 2f, 2f, 10.0f, 10.0f, 7, 35, 0.5f, pistolBullet);
		Rifle = new Gun("rifle", "primary", 2700, 20.0f, 7f, 4f, 20.0f, 10.0f, 30, 90, 1f, rifleBullet);
		Shotgun = new Gun("shotgun", "primary", 4500, 10.0f, 3f, 5f, 20.0f, 10.0f, 5, 25, 3f, shotgunBullet);
		Knife = new Gun("knife", "secondary", 200, 0.0f, 0f, 0f, 0.0f, 0.0f, 0, 0, 0f, pistolBullet);
		// addGun uses Dictionary.Add, so each name can be registered only once.
		this.addGun(Pistol);
		this.addGun(Rifle);
		this.addGun(Shotgun);
		this.addGun(Knife);
		StartCoroutine(loadGame());
		
		this.buyMenu.SetActive(false);
		this.cash = 1000;
		
		// _player is set at this point only if loadGame ran straight through on its first step,
		// which requires map, team and spawnIndex to be set before Start.
		this._player.GetComponent<SpriteRenderer>().sprite = gunModels["pistol/" + team];


	}

	/// <summary>
	/// Looks up gun in Guns, so an unknown name throws KeyNotFoundException. Buying refills the
	/// clip and reserve and equips the weapon at once with no draw delay. Example: with 1000 cash,
	/// the knife (cost 200, slot "secondary") leaves 800 and replaces the pistol in key 2.
	/// </summary>
	public void BuyGun(string gun)
	{
		Debug.Log(gun);
		if(this.Guns[gun].cost <= cash)
		{
			this.cash -= this.Guns[gun].cost;
			if(this.Guns[gun].slot == "primary")
			{
				this.primaryGun = gun;
			}
			else
			{
				this.secondaryGun = gun;
			}
			this.Guns[gun].currentAmmo = this.Guns[gun].clipSize;
			this.Guns[gun].currentReserveAmmo = this.Guns[gun].maxAmmo;
			SwapGun(gun, true);
			updateAmmoText();
		}
	}

	/// <summary>
	/// Shows "clip|reserve", for example "7|35" for a full pistol, or "Reloading" while a reload is
	/// waiting.
	/// </summary>
	private void updateAmmoText()
	{
		if(!Guns[currentGun].reloading)
		{
			currentAmmoText.GetComponent<TextMeshProUGUI>().text = Guns[currentGun].currentAmmo.ToString() + "|" + Guns[currentGun].currentReserveAmmo.ToString();
		}
		else
		{
			currentAmmoText.GetComponent<TextMeshProUGUI>().text = "Reloading";
		}
	}

	/// <summary>
	/// Update starts this on each frame that the button is held and canShoot is true. Setting
	/// canShoot to false first stops more shots until 1/fireRate seconds have passed. Push().Key is
	/// made on the client, so the WaitUntil passes at once. The bullet spawns at the model, 2 units
	/// forward and 0.5 down along its own axes. An empty clip, or a reload in progress, asks for a
	/// reload instead.
	/// </summary>
	private System.Collections.IEnumerator Shoot()
	{
		

		Debug.Log("shoot");
		if(Guns[currentGun].currentAmmo != 0 && !Guns[currentGun].reloading)
		{
			canShoot = false;
			this.gameObject.GetComponent<AudioSource>().Play();
			Guns[currentGun].currentAmmo--;
			updateAmmoText();
			string bulletKey = serverRef.Child("bullets").Push().Key;
			yield return new WaitUntil(() => { return bulletKey != null; });
			var b = Instantiate(Guns[currentGun].bulletPrefab, model.transform.position, model.transform.rotation);
			b.GetComponent<Bullet>().player = this.gameObject.GetComponent<Player>();
			b.GetComponent<Bullet>().team = this.team;
			b.GetComponent<Bullet>().key = bulletKey;
			b.GetComponent<Bullet>().gun = this.currentGun;
			b.GetComponent<Bullet>().damage = Guns[currentGun].damage;
			// Recording the key lets renderBullets skip this player's bullets and lets
			// _removeBullet delete them.
			bulletKeys.Add(b.GetComponent<Bullet>().key);
			b.GetComponent<Rigidbody2D>().velocity = model.transform.right * Guns[currentGun].bulletSpeed;
			b.transform.position += b.transform.right*2.0f;
			b.transform.position += b.transform.up*-0.5f;
			yield return new WaitForSeconds(1.0f/Guns[currentGun].fireRate);
			canShoot = true;
		}
		else
		{
			Guns[currentGun].Reload();
		}
	}

	/// <summary>
	/// Overwrites the bullets/_key node with the full position, rotation and gun payload.
	/// </summary>
	public void SetBulletPosition(string _key, Vector3 pos, Vector3 rot, string gun)
	{
		serverRef.Child("bullets").Child(_key).SetRawJsonValueAsync(JsonUtility.ToJson(new bulletPosition(pos, rot, gun)));
	}

	/// <summary>
	/// Only deletes bullets whose keys are in bulletKeys, which Shoot fills. It removes the key
	/// from the database and from the local list.
	/// </summary>
	private System.Collections.IEnumerator _removeBullet(string _key)
	{
		if(this.bulletKeys.Contains(_key))
		{
			serverRef.Child("bullets").Child(_key).RemoveValueAsync();
			
			this.bulletKeys.Remove(_key);
			yield return new WaitForSeconds(0f);
		}
	}

	public void removeBullet(string key)
	{
		StartCoroutine(_removeBullet(key));
	}

	/// <summary>
	/// Remote players' objects keyed by database key. Only living players stay in it, because the
	/// render loops destroy and remove dead ones on each poll.
	/// </summary>
	public Dictionary<string, GameObject> otherPlayers = new Dictionary<string, GameObject>();

	/// <summary>
	/// Local copies of remote bullets, keyed by bullet key and cleared by renderBullets when a key
	/// leaves the database.
	/// </summary>
	private Dictionary<string, GameObject> otherBullets = new Dictionary<string, GameObject>();

	/// <summary>
	/// 0.033 s gives about 30 reads or writes per second for each polling loop.
	/// </summary>
	private float updateDelay = 0.033f;

	public List<string> bulletKeys = new List<string>();


	/// <summary>
	/// SwapGun overwrites this with 15 for the knife and 7 for any other weapon.
	/// </summary>
	[Range(0, 100)]
	public float speed = 0.5f;

	[Range(0, 100)]
	public float max_speed = 1f;

	public int timeLeft = -1;
	/// <summary>
	/// -1 means not yet assigned, and loadGame waits on it.
	/// </summary>
	public int spawnIndex = -1;
	public string currentGun = "pistol";
	/// <summary>
	/// Stays empty until a primary weapon is bought. SwapGun returns early on "", so key 1 does
	/// nothing until then.
	/// </summary>
	public string primaryGun = "";
	public string secondaryGun = "pistol";
	public List<GameObject> deadBluePlayers = new List<GameObject>();
	public List<GameObject> deadRedPlayers = new List<GameObject>();
	private List<string> _bluePlayers = new List<string>();
	private List<string> _redPlayers = new List<string>();

   	/// <summary>
   	/// Keyed by "red" and "blue" and filled by loadGame.
   	/// </summary>
   	private Dictionary<string, List<Position>> spawns = new Dictionary<string, List<Position>>();

	/// <summary>
	/// Base URL for _doDamage, with "/send_command" added after it.
	/// </summary>
	public string API_ROUTE = "";


	private class Position
	{
		public float x;
		public float y;

		public Position(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	/// <summary>
	/// Keyed by Gun.name. currentGun, primaryGun and secondaryGun hold keys into it.
	/// </summary>
	public Dictionary<string, Gun> Guns = new Dictionary<string, Gun>();

	private Dictionary<string, Sprite> gunModels = new Dictionary<string, Sprite>();
	
	/// <summary>
	/// The host runs the authoritative round clock and scores and, on Disconnect, deletes the whole
	/// server node. Other clients read the clock and scores and run checkServerAlive.
	/// </summary>
	[HideInInspector]
	public bool host = true;
	public bool canShoot = true;
	public bool canBuy = true;

	public bool canPause = true;

	public bool canInteractWithBuy = true;

	/// <summary>
	/// These references must be set before loadGame passes its wait, because the loops it starts
	/// poll through them.
	/// </summary>
	public DatabaseReference playerRef;

	public DatabaseReference serverRef;

	public DatabaseReference redPlayersRef;

	public DatabaseReference bluePlayersRef;

	/// <summary>
	/// "relative" drives the Rigidbody2D velocity from the model's facing. "absolute" moves the
	/// transform directly. Any other value gives no movement.
	/// </summary>
	public string movementSystem = "absolute";

	public PlayerModelController PlayerModelController;
	
	private Quaternion rotation;
	/// <summary>
	/// The non-camera child last handled by the aim loop. Bullets spawn from it, and its rotation
	/// is written to the database.
	/// </summary>
	private GameObject model;
	private Camera cam;


	public int currentAmmo;

	public int time;
	public string phase;

	/// <summary>
	/// True while dead. Update then skips fire, reload and swap input and puts the body to sleep.
	/// </summary>
	public bool hidden = false;


	public GameObject cashText;
	public GameObject roundPhasePopup;
	private TextMeshProUGUI roundPhaseText;

	public GameObject killBannerPopup;
	private TextMeshProUGUI killBannerText;
	

	/// <summary>
	/// Per-team totals from the last poll, including this player's own entry.
	/// </summary>
	public int redPlayers = 0;
	public int bluePlayers = 0;


	public Gun Pistol;
	public Gun Rifle;
	public Gun Shotgun;
	public Gun Knife;

	public Gun currentGunStats;

	public GameObject pistolBullet;
	public GameObject rifleBullet;
	public GameObject shotgunBullet;

	

	public GameObject currentAmmoText;

	public GameObject buyMenu;

	public int cash;

	public bool dead;

	/// <summary>
	/// Totals include this player's entry, but the dead counts never include it. roundTimer makes
	/// up for that with its +1 checks.
	/// </summary>
	private int deadBluePlayersAmt = 0;
	private int deadRedPlayersAmt = 0;
	private int redPlayersAmt = 0;
	private int bluePlayersAmt = 0;
	private int redTeamScore = 0;
	private int blueTeamScore = 0;

	public GameObject redScoreText;
	public GameObject blueScoreText;

	public GameObject pauseMenu;

	public GameObject timeObject;

	public List<GameObject> barriers;

	public AudioClip GunShotSound;

	/// <summary>
	/// Stops only this component's coroutines; reloads on the shared host keep running. Removes
	/// this player's node, and for the host the whole server node. onExit skips loading the main
	/// menu.
	/// </summary>
	public void Disconnect(bool onExit=false)
	{
    	StopAllCoroutines();
		playerRef.RemoveValueAsync();
		if(host == true)
		{
			serverRef.RemoveValueAsync();
		}
		if(!onExit)
		{
			SceneManager.LoadSceneAsync("MainMenu");
		}
	}

	/// <summary>
	/// Ignores an empty name and names not in Guns. Choosing the current gun again does nothing
	/// unless gameStart is true. gameStart also skips the draw delay, which is why loadGame,
	/// Respawn and BuyGun pass it.
	/// </summary>
	private void SwapGun(string new_gun, bool gameStart=false)
	{
		if(new_gun == "")
		{
			Debug.Log("no gun");
			return;
		}
		// Guns.ContainsKey(new_gun) would be the direct form of this key check.
		if(Guns.Keys.ToArray().Contains(new_gun) && (currentGun != new_gun || gameStart))
		{
			if(new_gun == "knife")
			{
				speed = 15.0f;
			}
			else
			{
				speed = 7.0f;
			}
			currentGun = new_gun;
			this._player.GetComponent<SpriteRenderer>().sprite = gunModels[new_gun + "/" + team];
			if(!gameStart)
				shootDelay(Guns[currentGun].drawTime);
		}
	}
	private void addGun(Gun new_gun)
	{
		Guns.Add(new_gun.name, new_gun);
	}
	private void removeGun(Gun old_gun)
	{
		Guns.Remove(old_gun.name);
	}

	/// <summary>
	/// Blocks shooting for s seconds. Any other coroutine that sets canShoot during that time can
	/// end the block early.
	/// </summary>
	private System.Collections.IEnumerator _shootDelay(float s)
	{
		canShoot = false;
		yield return new WaitForSeconds(s);
		canShoot = true;
		yield break;
	}

	private void shootDelay(float s)
	{
		StartCoroutine(_shootDelay(s));
	}

    /// <summary>
    /// Toggles the pause menu, then ignores escape and blocks shooting for 0.2 s, because GetKey is
    /// true on every frame the key is held.
    /// </summary>
    private System.Collections.IEnumerator _PauseMenu()
	{
		if(canPause)
		{
			if(pauseMenu.activeSelf == false)
			{
				pauseMenu.SetActive(true);
			}
			else
			{
			pauseMenu.SetActive(false);
			}
			canPause = false;
			canShoot = false;
			yield return new WaitForSeconds(0.2f);
			canPause = true;
			canShoot = true;
		}
	}

	private void PauseMenu()
	{
		StartCoroutine(_PauseMenu());
	}
	
	
	/// <summary>
	/// Movement and input are read every frame, and then each non-camera child is turned toward the
	/// mouse.
	/// </summary>
	void Update()
	{
		if(movementSystem == "relative")
		{
			// Only one key counts per frame, in the order w, s, a, d. For a and d, the strafe
			// direction flips when the model's z angle is 180 or more, so strafing stays on the
			// same screen side.
			if (Input.GetKey("w"))
        		GetComponent<Rigidbody2D>().velocity = model.transform.right * speed;
			else if(Input.GetKey("s"))
				GetComponent<Rigidbody2D>().velocity = -model.transform.right * speed;
			else if(Input.GetKey("a"))
			{
				if(model.transform.rotation.eulerAngles.z < 180.0f)
				{
					GetComponent<Rigidbody2D>().velocity = model.transform.up * speed;
				}
				else
				{
					GetComponent<Rigidbody2D>().velocity = -model.transform.up * speed;
				}
			}
			else if(Input.GetKey("d"))
			{
				if(model.transform.rotation.eulerAngles.z < 180.0f)
				{
					GetComponent<Rigidbody2D>().velocity = -model.transform.up * speed;
				}
				else
				{
					GetComponent<Rigidbody2D>().velocity = model.transform.up * speed;
				}
			}
			else
			{
				GetComponent<Rigidbody2D>().velocity = new Vector2(0, 0);
			}
		}

		else if(movementSystem == "absolute")
		{
			// Keys add together, and each moves speed * deltaTime along this object's own axes. At
			// speed 7 and 60 fps that is about 0.117 units per frame.
			if(Input.GetKey("w"))
				transform.position = Vector2.MoveTowards(transform.position, transform.position + transform.up, speed * Time.deltaTime);
			if(Input.GetKey("s"))
				transform.position = Vector2.MoveTowards(transform.position, transform.position - transform.up, speed * Time.deltaTime);
			if(Input.GetKey("a"))
				transform.position = Vector2.MoveTowards(transform.position, transform.position - transform.right, speed * Time.deltaTime);
			if(Input.GetKey("d"))
				transform.position = Vector2.MoveTowards(transform.position, transform.position + transform.right, speed * Time.deltaTime);
		}
		if(hidden == false)
		{
			if(Input.GetMouseButton(0) && canShoot)
				StartCoroutine(Shoot());
			if(Input.GetKey("r"))
				this.Guns[currentGun].Reload();
			if(Input.GetKey("1"))
				SwapGun(this.primaryGun);
			if(Input.GetKey("2"))
				SwapGun(this.secondaryGun);
		}
		else
		{
			this.GetComponent<Rigidbody2D>().Sleep();
		}
		// BuyMenu and PauseMenu each check their own timed flag, so a held key does not toggle
		// them on every frame.
		if(Input.GetKey("b"))
		{
			BuyMenu();
		}
		if(Input.GetKey("escape"))
		{
			PauseMenu();
		}
		

		
		// Each child's angle comes from the screen-space offset from the child to the mouse. An
		// offset 100 px right and 100 px up gives atan2(100,100) = 45°. The camera and each child
		// are re-centred on this object every frame.
		for(int i = 0; i < transform.childCount; i++)
		{
			var currentChild = transform.GetChild(i).gameObject;
			if(currentChild.GetComponent<Camera>() == null) // so that camera don't get affected
			{
				Vector3 diference = Input.mousePosition;
				diference.z = 10.0f;
				var pos = Camera.main.WorldToScreenPoint(currentChild.transform.position);
				diference.x = diference.x - pos.x;
				diference.y = diference.y - pos.y;
				float angle = Mathf.Atan2(diference.y, diference.x) * Mathf.Rad2Deg;
				this.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, angle));
				currentChild.transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, angle));
				Vector3 camPosition = cam.transform.localPosition;
				camPosition.x = 0;
				camPosition.y = 0;
				cam.transform.localPosition = camPosition;
				currentChild.transform.localPosition = Vector3.zero;
				this.model = currentChild;
			}
		}

	}
}
