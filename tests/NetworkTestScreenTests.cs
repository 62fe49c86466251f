/*
 * Tests the NetworkTest screen, which checks itself on start and can send messages to itself, and
 * tests the round trip of a movement datagram between two objects.
 */
using UnityEngine;
using Xunit;

public class NetworkTestScreenTests : Game
{
    [Fact]
    public void OnStartItsSelfCheckIsLogged()
    {
        Program.Start("NetworkTest");
        // One frame is enough for the whole self-check to be logged.
        Engine.Step();
        Assert.Contains("[SERVER] Connection Confirmation length: 16", Log);
        Assert.Contains("[CLIENT] Server confirmed connection", Log);
        Assert.Contains("My ID is: 100", Log);
        Assert.Contains("[CLIENT] Player Connected: ServerPlayerName", Log);
    }

    [Fact]
    public void AMessageSentToItselfShowsOnTheBoardNewestFirst()
    {
        Program.Start("NetworkTest");
        Type("type Address 127.0.0.1");
        Type("type Port 5000");
        Type("click NetworkTest StartListening");
        Until(() => Log.Contains("[TCP] Waiting for a new connection..."));
        Type("type Message hello there");
        Type("click NetworkTest SendMessage");
        // The board holds each message twice, and a later message goes above the earlier ones.
        Until(() => Text("MessageBoard") == "[] hello there\n[] hello there\n");
        Type("type Message world");
        Type("click NetworkTest SendMessage");
        Until(() => Text("MessageBoard") == "[] world\n[] world\n[] hello there\n[] hello there\n");
    }

    [Fact]
    public void MovementDatagramUnpackSetsWhatPackWrote()
    {
        NetworkObject from = new GameObject("From").AddComponent<NetworkObject>();
        NetworkObject to = new GameObject("To").AddComponent<NetworkObject>();
        from.SetPosition(new Vector3(1, 2, 3));
        NetworkWriter writer = new NetworkWriter();

        MovementDatagram.Pack(from, writer);
        // The reader gets the writer's length, so it reads only the bytes that were written.
        MovementDatagram.Unpack(to, new NetworkReader(writer.AsArray(), writer.Length));

        // Vector3.ToString rounds to two decimals, so the position is compared as text.
        Assert.Equal("(1.00, 2.00, 3.00)", to.transform.position.ToString());
    }
}
