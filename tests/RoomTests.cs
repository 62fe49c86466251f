/*
 * Tests a room with two or more players on the fixed port 3001. The other player is either a Peer,
 * a second process of the start that is driven through its standard input, or raw TcpClient and
 * UdpClient sockets that write the wire format directly. Joined sets up the common case: a Peer
 * hosts "Den", and this process joins it as Guest. Ids follow join order, so the host is 100, the
 * first joiner 101 and the next 102.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Join, leave, start and move: the other player is another process of the start, or played on the wire
public class RoomTests : Game
{
    /// <summary>
    /// Collects the text of every "Name" object in scene order, which is the order the room panel
    /// lists its players.
    /// </summary>
    static string[] Names()
    {
        return Engine.Objects.Where(o => o.name == "Name").Select(o => o.GetComponent<TextMeshProUGUI>().text).ToArray();
    }

    // A host in another process publishes "Den"; this player, Guest, joins it
    static Peer Joined()
    {
        Peer host = new Peer("type PlayerName Host", "type RoomName Den", "click Lobby CreateRoom");
        // Joining starts only once the host's server is accepting connections.
        host.Writes(s => s.Contains("[Server] Waiting for a new connection..."));
        Program.Start("Menu");
        Type("type PlayerName Guest");
        // The join is clicked only after a lobby entry exists and the player's own address is
        // known.
        Until(() => Find("LobbyEntry") && NetworkManager.MyIP != null);
        Type("click Den JoinRoom");
        Until(() => Names().Contains("Host"));
        return host;
    }

    /// <summary>
    /// Waits until bytes are available, then takes one Receive of up to 1024 bytes. The reader is
    /// bounded by the count that was actually received.
    /// </summary>
    static NetworkReader Received(Socket socket)
    {
        Until(() => socket.Available > 0);
        byte[] data = new byte[1024];
        return new NetworkReader(data, socket.Receive(data));
    }

    [Fact]
    public void AJoinerSeesTheRoomWithEveryoneInItAndTheHostSeesTheJoiner()
    {
        using (Peer host = Joined())
        {
            Assert.Equal("Den", Text("Title"));
            Assert.Equal(new[] { "Guest", "Host" }, Names());
            // Only the host's Start button is enabled.
            Assert.False(Find("Start").GetComponent<Button>().interactable);
            // Shows types "show" on every tenth polled frame and checks the output written since
            // then.
            host.Shows(s => s.Contains("Name \"Guest\""));
        }
    }

    [Fact]
    public void LeavingClosesTheJoinersPanelAndTheHostsExitClosesTheRoom()
    {
        using (Peer host = Joined())
        {
            Type("click LobbyRoom Exit");
            Assert.Null(Find("LobbyRoom"));
            // IndexOf equals LastIndexOf only when the guest's message appears at most once.
            host.Writes(s => s.Contains("[Client Disconnected]") && s.IndexOf("Recieved message from: Guest") == s.LastIndexOf("Recieved message from: Guest"));
            host.Shows(s => s.Contains("Start (enabled)") && !s.Contains("Guest"));

            // The same guest then rejoins the same room.
            Until(() => Find("LobbyEntry"));
            Type("click Den JoinRoom");
            host.Shows(s => s.Contains("Name \"Guest\""));
            host.Type("click LobbyRoom Exit");
            // When the host exits, the guest's room panel closes and the guest returns to the room
            // list.
            Until(() => !Find("LobbyRoom") && Find("Rooms"));
            Assert.DoesNotContain("Recieved message! Length: 0", Log);
            host.Writes(s => s.Contains("[Deleted Lobby]"));

            host.Type("click Lobby CreateRoom");
            // The host can publish a new room, and its server listens again.
            host.Writes(s => s.Contains("[Server] Waiting for a new connection..."));
        }
    }

    [Fact]
    public void StartingLoadsLevel1WithEachPlayerAtItsSpawnPoint()
    {
        using (Peer host = Joined())
        {
            host.Type("click LobbyRoom StartGame");
            Until(() => Find("LoadingPanel"));
            Until(() => !Find("LoadingPanel") && Find("Player 100"));
            // The guest, named "Player" locally, stands at the first spawn point, and the host, as
            // Player 100, stands at the second.
            Assert.Equal("(-1.00, 0.00, 0.00)", Find("Player").transform.position.ToString());
            Assert.Equal("(-3.00, 0.00, 0.00)", Find("Player 100").transform.position.ToString());
            host.Writes(s => s.Contains("[Deleted Lobby]"));
            host.Shows(s => s.Contains("Player at (-3.00, 0.00, 0.00)") && s.Contains("Player 101 at (-1.00, 0.00, 0.00)"));
        }
    }

    [Fact]
    public void MovesAndLooksReachTheOtherPlayer()
    {
        using (Peer host = Joined())
        {
            host.Type("click LobbyRoom StartGame");
            Until(() => Find("Player 100"));
            Type("input Move 0 1");
            Frames(0.5);
            Type("input Move 0 0");
            // A large pitch input turns the camera's forward vector almost straight up.
            Type("input CameraMove 0 1000");
            Frames(0.2);
            Type("input CameraMove 0 0");
            Type("input Interact");
            Frames(0.1);

            Vector3 position = Find("Player").transform.position;
            Assert.True(position.z > 0.5);
            Assert.Equal("(0.00, 0.98, 0.17)", Find("Camera").transform.forward.ToString());
            Assert.Contains("Interact!", Log);
            // No message of an unknown type reached the guest.
            Assert.DoesNotContain("[MSG] UNDEFINED", Log);
            // The host sees id 101 at exactly the guest's position and facing.
            host.Shows(s => s.Contains("Player 101 at " + position + " facing (0.00, 0.98, 0.17)"));

            host.Type("input Move 1 0");
            // The host moves right from x -3, and the guest sees Player 100 pass -2.5.
            Until(() => Find("Player 100").transform.position.x > -2.5);
        }
    }

    // Ann's movement datagram, as a client writes it
    static byte[] AnnMoved(float x)
    {
        // Fields are written in order: type 1, Ann's id 101, her position, then her forward
        // direction.
        NetworkWriter writer = new NetworkWriter();
        writer.Write(1);
        writer.Write(101);
        writer.Write(new Vector3(x, 0, 2));
        writer.Write(new Vector3(1, 0, 0));
        return writer.AsArray();
    }

    [Fact]
    public void TheHostTellsEachJoinerOfEveryoneAndForwardsWholeMovements()
    {
        Program.Start("Menu");
        Type("type PlayerName Host");
        Hosting("Den");
        using (TcpClient ann = new TcpClient("127.0.0.1", 3001), bob = new TcpClient("127.0.0.1", 3001))
        using (UdpClient annUdp = new UdpClient(((IPEndPoint)ann.Client.LocalEndPoint).Port), bobUdp = new UdpClient(((IPEndPoint)bob.Client.LocalEndPoint).Port), stranger = new UdpClient())
        {
            NetworkWriter writer = new NetworkWriter();
            writer.WriteDatagram_ClientConnection("Ann");
            ann.Client.Send(writer.AsArray());
            Until(() => Names().Contains("Ann"));
            writer.Clear();
            writer.WriteDatagram_ClientConnection("Bob");
            bob.Client.Send(writer.AsArray());

            NetworkReader toBob = Received(bob.Client);
            // Bob first receives a confirmation with his id 102 and his own port. After that comes
            // one connection message for each player already in the room, in join order.
            Assert.Equal(new[] { 1, 2, 102, ((IPEndPoint)bob.Client.LocalEndPoint).Port }, new[] { toBob.ReadInt32(), toBob.ReadInt32(), toBob.ReadInt32(), toBob.ReadInt32() });
            Assert.Equal(new[] { 1, 1, 100 }, new[] { toBob.ReadInt32(), toBob.ReadInt32(), toBob.ReadInt32() });
            Assert.Equal("Host", toBob.ReadString());
            Assert.Equal(new[] { 1, 1, 101 }, new[] { toBob.ReadInt32(), toBob.ReadInt32(), toBob.ReadInt32() });
            Assert.Equal("Ann", toBob.ReadString());
            Assert.Equal(new[] { "Host", "Ann", "Bob" }, Names());

            Type("click LobbyRoom StartGame");
            Until(() => Find("Player 102"));
            annUdp.Send(AnnMoved(4), 28, "127.0.0.1", 3001);
            // The host applies Ann's movement to Player 101, and the x value is compared exactly.
            Until(() => Find("Player 101").transform.position.x == 4);
            Assert.Equal("(1.00, 0.00, 0.00)", Find("Player 101").transform.forward.ToString());

            // The host's own movement comes too; the first other datagram is Ann's, whole
            while (true)
            {
                Until(() => bobUdp.Available > 0);
                IPEndPoint from = null;
                byte[] datagram = bobUdp.Receive(ref from);
                NetworkReader reader = new NetworkReader(datagram, datagram.Length);
                int type = reader.ReadInt32(), id = reader.ReadInt32();
                // Datagrams that carry the host's own movement, id 100, are skipped.
                if (type == 1 && id == 100)
                    continue;
                Assert.Equal(new[] { 1, 101 }, new[] { type, id });
                // The forwarded datagram still holds Ann's full position, so it was passed on
                // whole.
                Assert.Equal("(4.00, 0.00, 2.00)", reader.ReadVector3().ToString());
                break;
            }

            // A datagram from an unknown sender is logged; the game goes on
            stranger.Send(AnnMoved(4), 28, "127.0.0.1", 3001);
            Until(() => Log.Contains("KeyNotFoundException"));
            annUdp.Send(AnnMoved(5), 28, "127.0.0.1", 3001);
            Until(() => Find("Player 101").transform.position.x == 5);
            Application.Quit();
        }
    }

    [Fact]
    public void AJoinerLogsADisconnectForAnIdNotInTheRoom()
    {
        // This process plays the host directly: a listener on 3001 and a published room that
        // points to it.
        TcpListener server = new TcpListener(IPAddress.Loopback, 3001);
        server.Start();
        Publish("insert", "127.0.0.1", "3001", "Den");
        Program.Start("Menu");
        Until(() => Find("LobbyEntry") && NetworkManager.MyIP != null);
        Type("click Den JoinRoom");
        Until(() => server.Pending());
        using (Socket guest = server.AcceptSocket())
        {
            NetworkWriter writer = new NetworkWriter();
            // The guest is given id 101 and its own port as the confirmation.
            writer.WriteDatagram_ServerConnectionConfirmation(101, ((IPEndPoint)guest.RemoteEndPoint).Port);
            writer.WriteDatagram_ServerConnection(100, "Host");
            // Id 105 is not in the room, so the guest only logs it, and its list stays as it was.
            writer.WriteDatagram_ServerDisconnection(105);
            guest.Send(writer.AsArray());
            Until(() => Log.Contains("Tried remove player that doesn't exist: 105"));
            Assert.Equal(new[] { "Peter", "Host" }, Names());
            Application.Quit();
        }
        server.Stop();
    }
}
