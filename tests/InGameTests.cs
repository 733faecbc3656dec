/*
 * Plays a hosted game end to end. Each InGameTests case hosts a server as the red player through
 * Host, then drives keys, mouse and clicks. It checks both the scene (positions, sprites, HUD
 * text) and what the game writes under the server's record. NonHostTests joins a server written
 * straight into the database, so the round phase and time come from outside. DamageTests also runs
 * the API server and checks that hits are sent as damage and that a kill pays cash.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class InGameTests : Game
{
    readonly Player player;

    public InGameTests()
    {
        this.player = Host();
    }

    /// <summary>
    /// Child 1 is the model whose sprite shows the team and the current gun.
    /// </summary>
    GameObject Model => this.player.transform.GetChild(1).gameObject;

    /// <summary>
    /// Raw JSON of one field of this player's record under the red team.
    /// </summary>
    string Record(string field) => Read("servers/" + ServerKey + "/players/red/" + this.player.key + "/" + field).GetRawJsonValue();

    [Fact]
    public void SpawnsWithTeamModelAmmoAndCash()
    {
        // The red spawn; MainMenuTests expects the same y, 9.9, for a joiner placed on red.
        AssertAt(16, 9.9f, this.player.transform.position);
        Assert.Equal("redPistol", this.Model.GetComponent<SpriteRenderer>().sprite.name);
        Assert.Equal("7|35", Text("Ammo"));
        Assert.Equal("$1000", Text("Cash"));
    }

    [Fact]
    public void MovesWithWasdAndAimsAtTheMouse()
    {
        Wait(3);
        Play("mouse 960 1000");
        // One second of d moves x from 16 to 23, that is 7 units a second.
        Press("d", 1);
        AssertAt(23, 9.9f, this.player.transform.position);
        Assert.Equal(90, this.Model.transform.eulerAngles.z, 1);
        // In relative mode w moves the player upward here; 7 units in 1 s from y 9.9 gives about
        // 16.9, hence the range 16.5 to 17.
        this.player.movementSystem = "relative";
        Press("w", 1);
        Assert.InRange(this.player.transform.position.y, 16.5f, 17);
    }

    [Fact]
    public void StaysInsideTheMap()
    {
        Wait(3);
        // Half a second of s at 7 units a second would reach y 6.4; the player stops at 6.54
        // instead.
        Press("s", 0.5f);
        Wait(0.1f);
        Assert.Equal(6.54f, this.player.transform.position.y, 2);
    }

    [Fact]
    public void ShootsAndReloadsAnEmptyClip()
    {
        Play("mouse 960 1000");
        // One shot in 0.3 s takes the clip from 7 to 6. It writes one bullet record for the
        // pistol, and the bullet object moves upward past y 13.
        Press("mouse0", 0.3f);
        Assert.Equal("6|35", Text("Ammo"));
        var bullet = Read("servers/" + ServerKey + "/bullets").Children.Single();
        Assert.Equal("\"pistol\"", bullet.Child("gun").GetRawJsonValue());
        Assert.True(Object("PistolBullet(Clone)").transform.position.y > 13);
        Wait(1);
        // Within one second the bullet's record is gone from the database.
        Assert.Null(Read("servers/" + ServerKey + "/bullets").Value);
        // Four seconds of firing empties the other 6 rounds; the reload that follows fills the
        // clip to 7 from the reserve of 35, leaving 28.
        Press("mouse0", 4);
        Wait(2);
        Assert.Equal("7|28", Text("Ammo"));
    }

    [Fact]
    public void ReloadsWithR()
    {
        Play("mouse 960 1000");
        Press("mouse0", 0.1f);
        // During the reload the ammo text reads Reloading. Afterwards only the one spent round
        // comes from the reserve: 6|35 becomes 7|34.
        Press("r");
        Assert.Equal("Reloading", Text("Ammo"));
        Wait(2);
        Assert.Equal("7|34", Text("Ammo"));
        // When the reserve is short, all of it goes into the clip: 2 in the clip plus 3 from the
        // reserve gives 5|0.
        this.player.Guns["pistol"].currentAmmo = 2;
        this.player.Guns["pistol"].currentReserveAmmo = 3;
        Press("r", 2.1f);
        Assert.Equal("5|0", Text("Ammo"));
    }

    [Fact]
    public void BuysGunsInTheBuyPhaseAndSwapsThem()
    {
        Press("b");
        // $1000 is not enough for the rifle, so this click changes neither cash nor gun.
        Play("click rifle");
        Assert.Equal("$1000", Text("Cash"));
        Assert.Equal("pistol", this.player.currentGun);
        Play("click knife");
        Wait(0.1f);
        // The knife costs $200 and becomes the secondary gun, with speed 15.
        Assert.Equal("$800", Text("Cash"));
        Assert.Equal(("knife", 15f), (this.player.secondaryGun, this.player.speed));
        this.player.cash = 5000;
        Play("click rifle");
        // With $5000 the rifle becomes the primary and current gun, with a full 30|90, and the
        // model turns into redRifle.
        Assert.Equal(("rifle", "rifle", "30|90"), (this.player.primaryGun, this.player.currentGun, Text("Ammo")));
        Assert.Equal("redRifle", this.Model.GetComponent<SpriteRenderer>().sprite.name);
        // Key 2 selects the secondary gun and key 1 the primary gun; the speed follows the gun, 15
        // for the knife and 7 for the rifle.
        Press("2");
        Assert.Equal(("knife", 15f), (this.player.currentGun, this.player.speed));
        Press("1");
        Assert.Equal(("rifle", 7f), (this.player.currentGun, this.player.speed));
    }

    [Fact]
    public void PauseMenuOpensAndClosesWithEscape()
    {
        Press("escape");
        Assert.NotNull(Object("PauseMenu"));
        Wait(0.3f);
        Press("escape");
        Assert.Null(Object("PauseMenu"));
    }

    [Fact]
    public void RoundGoesFromBuyToFightToEndAndBuyAgain()
    {
        // A living blue player, placed at y 55.8, the blue spawn height that MainMenuTests checks.
        Other("blue", "B", "Enemy", 16, 55.8f);
        // The buy phase lasts 20 s, so after 21 s the phase is fight and the barrier is gone.
        Wait(21);
        Assert.Equal("fight", Read("servers/" + ServerKey + "/phase").Value);
        Assert.Equal("Fight Phase", Text("RoundPhase"));
        Assert.Null(Object("Barrier"));
        Press("b");
        Assert.Null(Object("BuyMenu"));
        Press("d", 1);
        // About 62 s into the round the phase is back to buy. The time is reset near 20 and the
        // player is back at the spawn, even after moving right.
        Wait(40);
        Assert.Equal("buy", Read("servers/" + ServerKey + "/phase").Value);
        Assert.InRange((long)Read("servers/" + ServerKey + "/time").Value, 19, 20);
        Assert.Equal("Buy Phase", Text("RoundPhase"));
        Assert.NotNull(Object("Barrier"));
        AssertAt(16, 9.9f, this.player.transform.position);
    }

    [Fact]
    public void WipedOutTeamGivesTheOtherTeamThePoint()
    {
        Other("blue", "B", "Enemy", 16, 55.8f);
        Wait(21);
        // Rewriting the enemy's record as dead leaves blue with no living player; within 1.5 s red
        // scores 1 and the phase leaves fight.
        Other("blue", "B", "Enemy", 16, 55.8f, dead: true);
        Wait(1.5f);
        Assert.Equal(1L, Read("servers/" + ServerKey + "/redScore").Value);
        Assert.Equal("1", Text("RedScore"));
        Assert.NotEqual("fight", Read("servers/" + ServerKey + "/phase").Value);
    }

    [Fact]
    public void WritesPositionRotationAndGunAndReadsHealthAndDeath()
    {
        Play("mouse 960 1000");
        Wait(3);
        // The game writes its own position, rotation and gun into its record. Health and dead go
        // the other way: after being set from outside they reach the health bar and hide the
        // player.
        Assert.Equal("{\"x\":16.0,\"y\":9.9}", this.Record("position"));
        Assert.Equal(90, float.Parse(Read("servers/" + ServerKey + "/players/red/" + this.player.key + "/rotation/z").Value.ToString()), 1);
        Assert.Equal("\"pistol\"", this.Record("currentGun"));
        Root.Child("servers/" + ServerKey + "/players/red/" + this.player.key + "/health").SetValueAsync(40);
        Root.Child("servers/" + ServerKey + "/players/red/" + this.player.key + "/dead").SetValueAsync(true);
        Wait(0.3f);
        Assert.Equal(40, this.player.healthBar.value);
        Assert.True(this.player.hidden);
        Assert.Null(this.Model.GetComponent<SpriteRenderer>().sprite);
    }

    [Fact]
    public void OtherPlayersAreDrawnAndRemovedWhenDead()
    {
        // z 90 is the other player's rotation about z. The drawn object is placed under
        // OtherPlayers, tagged with its team and given the blue pistol sprite.
        Other("blue", "B", "Enemy", 16, 30, 90);
        Wait(0.2f);
        var other = Object("B");
        Assert.Equal(("OtherPlayers", "blue"), (other.transform.parent.name, other.tag));
        AssertAt(16, 30, other.transform.position);
        Assert.Equal(90, other.transform.eulerAngles.z, 1);
        Assert.Equal("bluePistol", other.GetComponent<SpriteRenderer>().sprite.name);
        // Marking the record dead removes the drawn player.
        Other("blue", "B", "Enemy", 16, 30, 90, dead: true);
        Wait(0.2f);
        Assert.Null(Object("B"));
    }

    [Fact]
    public void OthersBulletsAreDrawn()
    {
        // A bullet from someone else, written as raw JSON, is drawn at its stored position and
        // rotation.
        Root.Child("servers/" + ServerKey + "/bullets/X").SetRawJsonValueAsync("{\"position\":{\"x\":20,\"y\":30,\"z\":0},\"rotation\":{\"x\":0,\"y\":0,\"z\":90},\"gun\":\"pistol\"}");
        Wait(0.1f);
        var bullet = Object("PistolBullet(Clone)");
        AssertAt(20, 30, bullet.transform.position);
        Assert.Equal(90, bullet.transform.eulerAngles.z, 1);
        Root.Child("servers/" + ServerKey + "/bullets/X/position").SetRawJsonValueAsync("{\"x\":20,\"y\":32,\"z\":0}");
        Wait(0.2f);
        // Assert.Single shows that a position update moves the existing bullet object instead of
        // adding a second clone.
        AssertAt(20, 32, Assert.Single(Engine.Objects(), gameObject => gameObject.name == "PistolBullet(Clone)").transform.position);
        // Removing the record destroys the drawn bullet.
        Root.Child("servers/" + ServerKey + "/bullets/X").RemoveValueAsync();
        Wait(0.1f);
        Assert.Null(Object("PistolBullet(Clone)"));
    }

    [Fact]
    public void DisconnectLeadsBackToTheMainMenu()
    {
        Press("escape");
        // Disconnecting as host removes the servers node, which held only this server, and leads
        // back to the server list.
        Play("click Disconnect");
        Wait(0.2f);
        Assert.Null(Read("servers").Value);
        Assert.NotNull(Object("ServerList"));
        Assert.Null(Object("Player"));
    }
}

public class NonHostTests : Game
{
    [Fact]
    public void ShowsThePhaseAndTimeThatTheDatabaseHolds()
    {
        // A server that no local player hosts, in the buy phase with 10 s left.
        Root.Child("servers/S").SetRawJsonValueAsync(JsonUtility.ToJson(new EventSystem.Server { name = "Fight", map = "de_devtest", key = "S", time = 10, phase = "buy" }));
        Wait(0.1f);
        Play("click Join");
        Wait(1.5f);
        Press("b");
        Assert.NotNull(Object("BuyMenu"));
        // Phase and time written from outside show in the HUD and close the open buy menu. After
        // that, b no longer opens it, while shooting still works.
        Root.Child("servers/S/phase").SetValueAsync("fight");
        Root.Child("servers/S/time").SetValueAsync(30);
        Wait(1.5f);
        Assert.Equal("Fight Phase", Text("RoundPhase"));
        Assert.Equal("30", Text("Time"));
        Assert.Null(Object("BuyMenu"));
        Press("b");
        Assert.Null(Object("BuyMenu"));
        Press("mouse0", 0.05f);
        Assert.Equal("6|35", Text("Ammo"));
    }
}

public class DamageTests : Game
{
    public DamageTests() : base(api: true)
    {
    }

    [Fact]
    public void BulletThatHitsAnEnemySendsDamageAndAKillPays()
    {
        var player = Host();
        // Enemy A at (16.5, 15) with 20 health stands roughly straight above the spawn at (16,
        // 9.9). Victim B at (21, 9.4) with 10 health stands to its right.
        Other("blue", "A", "Enemy", 16.5f, 15, health: 20);
        Other("blue", "B", "Victim", 21, 9.4f, health: 10);
        Play("mouse 960 1000");
        Wait(0.2f);
        Press("mouse0", 0.05f);
        // The server writes health as a double, so the pattern is 10.0; a hit takes A from 20 to
        // 10, which does not kill A or pay any cash.
        Until(() => Read("servers/" + ServerKey + "/players/blue/A/health").Value is 10.0);
        Assert.False((bool)Read("servers/" + ServerKey + "/players/blue/A/dead").Value);
        Assert.Equal("$1000", Text("Cash"));
        // Aiming at B's side, one hit takes B from 10 to 0. The answer marks B dead, pays $1000
        // (from $1000 to $2000), shows the kill banner and removes B's object.
        Play("mouse 1500 540");
        Wait(0.5f);
        Press("mouse0", 0.05f);
        Until(() => Text("Cash") == "$2000");
        Assert.Equal(true, Read("servers/" + ServerKey + "/players/blue/B/dead").Value);
        Assert.Equal("Killed Victim", Text("KillBanner"));
        Assert.Null(Object("B"));
    }
}
