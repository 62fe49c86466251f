using System.Linq;
using System.Net;
using System.Reflection;
using UnityEngine;
using Xunit;

// Listing, publishing and deleting rooms on the lobby service
public class LobbyTests : Game
{
    static GameObject[] Entries()
    {
        return Engine.Objects.Where(o => o.name == "LobbyEntry").ToArray();
    }

    [Fact]
    public void TheMenuListsEachPublishedRoom()
    {
        Program.Start("Menu");
        Until(() => Log.Contains("[ERROR] 0 results."));
        Assert.Empty(Entries());

        Publish("insert", "10.1.2.3", "3001", "Den");
        Publish("insert", "127.0.0.1", "3002", "Attic");
        // The menu is started again so that the list is fetched after both rooms exist.
        Program.Start("Menu");
        Until(() => Entries().Length == 2);
        // The connection field is private, so it is read by reflection.
        Connection den = (Connection)typeof(LobbyEntry).GetField("connection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Entries()[0].GetComponent<LobbyEntry>());
        Assert.Equal("Den", Entries()[0].GetComponent<LobbyEntry>().roomNameText.text);
        // "lan" is always sent by Publish as 127.0.0.1.
        Assert.Equal(new[] { "10.1.2.3", "127.0.0.1", "3001" }, new[] { den.ip.ToString(), den.lan.ToString(), den.port.ToString() });
        Assert.Equal("Attic", Entries()[1].GetComponent<LobbyEntry>().roomNameText.text);
    }

    [Fact]
    public void CreateRoomPublishesItThenOpensTheRoom()
    {
        Program.Start("Menu");
        // A backslash in the name checks that it goes through publishing and listing unchanged.
        Hosting(@"AC\DC");
        Assert.Contains("[Published Lobby]", Log);
        Type("click Lobby RefreshLobbyList");
        Until(() => Entries().Length == 1);
        Assert.Equal(@"AC\DC", Entries()[0].GetComponent<LobbyEntry>().roomNameText.text);
        Assert.Equal(@"AC\DC", Text("Title"));
        // No player name was typed, so "Peter" is the menu's default.
        Assert.Equal("Peter", Text("Name"));
        Assert.True(Find("Start").GetComponent<UnityEngine.UI.Button>().interactable);
        Until(() => Log.Contains("[Server] Waiting for a new connection..."));
    }

    [Fact]
    public void WithTheServiceUnreachableNoRoomOpens()
    {
        IWebProxy proxy = WebRequest.DefaultWebProxy;
        // Nothing is expected to listen on port 9, so every request to the lobby service fails.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            Program.Start("Menu");
            Type("type RoomName Den");
            Type("click Lobby CreateRoom");
            Until(() => Log.Contains("[Lobby publish failed]"));
            Frames(0.2);
            Assert.Null(Find("LobbyRoom"));
            Assert.Empty(Entries());
            Assert.DoesNotContain("My (server) IP", Log);
        }
        finally
        {
            WebRequest.DefaultWebProxy = proxy;
        }
    }

    [Fact]
    public void ExitAsHostDeletesTheRoomAndRefreshesTheList()
    {
        Program.Start("Menu");
        Hosting("Den");
        Type("click LobbyRoom Exit");
        Until(() => Log.Contains("[Deleted Lobby]"));
        int deleted = Log.IndexOf("[Deleted Lobby]");
        // The search starts after the delete, so the "0 results" logged when the menu opened
        // earlier can't end the wait.
        Until(() => Log.IndexOf("[ERROR] 0 results.", deleted) > 0);
        Assert.Null(Find("LobbyRoom"));
        Assert.Empty(Entries());
    }
}
