/*
 * Tests the start's own screens: the menu, the level's pause menu, the custom toggle and quitting.
 * InLevel1 hosts "Den", starts the game and waits for the level's PauseMenu, so the pause menu and
 * toggle tests run inside a level.
 */
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The jobs of the start's own screens: menu, pause menu, custom toggle, quit
public class ScreenTests : Game
{
    void InLevel1()
    {
        Program.Start("Menu");
        Hosting("Den");
        Type("click LobbyRoom StartGame");
        Until(() => Find("PauseMenu"));
    }

    [Fact]
    public void TheMenuOpensWithItsPanelsHiddenAndAnEmptyRoomNameCreatesNothing()
    {
        Program.Start("Menu");
        Assert.Null(Find("LobbyRoom"));
        Assert.Null(Find("LoadingPanel"));
        Type("click Lobby CreateRoom");
        Frames(0.5);
        Assert.Null(Find("LobbyRoom"));
        // An empty room name publishes nothing, so no INSERT shows up in the log.
        Assert.DoesNotContain("INSERT", Log);
    }

    [Fact]
    public void ThePauseMenuTogglesItsPanel()
    {
        InLevel1();
        Assert.Null(Find("PausePanel"));
        Type("click PauseMenu Toggle true");
        Assert.NotNull(Find("PausePanel"));
        Type("click PauseMenu Toggle false");
        Assert.Null(Find("PausePanel"));
    }

    [Fact]
    public void TheCustomToggleHoversAndFlips()
    {
        InLevel1();
        Frames(0.1);
        Assert.Equal("Off", Text("Label"));
        // Off is red, hovering while off makes it darker, and on is green.
        Assert.Equal(new Color(1, 0, 0), Find("Graphic").GetComponent<Image>().color);
        Type("pointer enter CustomToggle");
        Assert.Equal(new Color(0.5f, 0, 0), Find("Graphic").GetComponent<Image>().color);
        Type("pointer click CustomToggle");
        Assert.Equal("On", Text("Label"));
        Assert.Equal(new Color(0, 1, 0), Find("Graphic").GetComponent<Image>().color);
        Type("pointer exit CustomToggle");
        // Leaving the toggle while it is on keeps the green.
        Assert.Equal(new Color(0, 1, 0), Find("Graphic").GetComponent<Image>().color);
    }

    [Fact]
    public void QuitEndsTheProgramAndClosesItsConnections()
    {
        Program.Start("Menu");
        Hosting("Den");
        new TcpClient("127.0.0.1", 3001).Close();
        Type("click Lobby QuitGame");
        // Quitting stops the engine at once, with no frame needed.
        Assert.False(Engine.Running);
        // After the quit, port 3001 refuses connections because the server's listener is closed.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 3001));
    }
}
