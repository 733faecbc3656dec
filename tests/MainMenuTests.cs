/*
 * Drives the main menu scene. Server writes server records straight into the database, with time
 * 20 and phase buy, the values CreatedServerIsJoinedByItsHost expects for a created server. The
 * tests then check the listed rows, the create-server flow, joining a listed server, and quitting.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MainMenuTests : Game
{
    static void Server(string key, string name, string map)
    {
        Root.Child("servers/" + key).SetRawJsonValueAsync(JsonUtility.ToJson(new EventSystem.Server { name = name, map = map, key = key, time = 20, phase = "buy" }));
    }

    /// <summary>
    /// One row clone per listed server.
    /// </summary>
    static int Rows => Engine.Objects().Count(gameObject => gameObject.name == "ServerRow(Clone)");

    [Fact]
    public void ServerListComesFromTheDatabaseEveryFiveSeconds()
    {
        // The first list shows within 0.1 s, and the fetched snapshot is written to the error
        // stream that log captures.
        Server("A", "Alpha", "de_devtest");
        Wait(0.1f);
        Assert.Equal(1, Rows);
        Assert.Equal("Alpha", Text("ServerName"));
        Assert.Contains("DataSnapshot { key = servers, value = {\"A\":{\"name\":\"Alpha\"", this.log.ToString());
        // Server B appears only after the next refresh, 5 s later.
        Server("B", "Beta", "de_indoors");
        Wait(5);
        Assert.Equal(2, Rows);
    }

    [Fact]
    public void CreateServerMenuOpensAndCloses()
    {
        Wait(0.1f);
        Play("click OpenCreateServerMenu");
        Assert.True(Object("CreateServerMenu").activeSelf);
        Play("click Close");
        Assert.Null(Object("CreateServerMenu"));
    }

    [Fact]
    public void CreatedServerIsJoinedByItsHost()
    {
        Wait(0.1f);
        // Choosing Map 1 gives the map de_outdoors.
        Play("click OpenCreateServerMenu", "type Name My Server", "choose Map 1", "click Create");
        Wait(0.2f);
        var server = Read("servers/" + ServerKey);
        Assert.Equal("My Server", server.Child("name").Value);
        Assert.Equal("de_outdoors", server.Child("map").Value);
        // Numbers come back from the database as long, so the expected value is 20L.
        Assert.Equal(20L, server.Child("time").Value);
        Assert.Equal("buy", server.Child("phase").Value);
        var player = Object("Player").GetComponent<Player>();
        Assert.True(player.host);
        Assert.Equal("de_outdoors", player.map);
        // The host's record is written under the red team with the name Player.
        Assert.Equal("Player", Read("servers/" + ServerKey + "/players/red/" + player.key + "/name").Value);
    }

    [Theory]
    [InlineData(2, 1, "blue", 13, 55.8f)]
    [InlineData(1, 1, "red", 13, 9.9f)]
    public void JoinPutsThePlayerInTheSmallerTeam(int red, int blue, string team, float x, float y)
    {
        Server("S", "Listed", "de_devtest");
        for (int i = 0; i < red + blue; i++)
        {
            Other(i < red ? "red" : "blue", "P" + i, "Other", 0, 0);
        }
        Wait(0.1f);
        Play("click Join");
        Wait(0.2f);
        var player = Object("Player").GetComponent<Player>();
        Assert.Equal(team, player.team);
        Assert.False(player.host);
        Assert.Equal("de_devtest", player.map);
        Assert.EndsWith("servers/S/players/" + team + "/" + player.key, player.playerRef.ToString());
        Assert.Equal(100L, Read("servers/S/players/" + team + "/" + player.key + "/health").Value);
        AssertAt(x, y, player.transform.position);
        Assert.NotNull(Object("ControlsPopup(Clone)"));
        // The menu's EventSystem object no longer exists after the switch to the game scene.
        Assert.Null(Object("EventSystem"));
    }

    [Fact]
    public void JoinOfAMapWithNoSceneTakesTheRecordAwayAndReloadsTheList()
    {
        Server("S", "Broken", "de_missing");
        Wait(0.1f);
        Play("click Join");
        Wait(0.2f);
        Assert.Null(Read("servers/S/players").Value);
        // Getting servers is logged twice, once on load and once on the reload after the failed
        // join; there is still only 1 row.
        Assert.Equal(2, this.log.ToString().Split("Getting servers").Length - 1);
        Assert.Equal(1, Rows);
    }

    [Fact]
    public void ControlsPopupCloses()
    {
        Host();
        Play("click OK");
        Wait(0.1f);
        Assert.Null(Object("ControlsPopup(Clone)"));
    }

    [Fact]
    public void QuitEndsTheGame()
    {
        Wait(0.1f);
        Play("click Quit");
        Assert.True(Engine.quit);
    }
}
