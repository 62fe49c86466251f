/*
 * Runs the client side of a session. It connects to a server over TCP and announces the player
 * name, then reads lobby messages: disconnections, new players and game start. A second thread
 * receives UDP movement updates. Neither listener thread parses anything itself; each passes raw
 * bytes to NetworkManager.AddJob, so message handling, the Players dictionary and scene loads all
 * run on the main thread. StartUDPListenThread binds to NetworkManager.MyIP.Port, which
 * HandleConnectionMessage overwrites with the port from the server's confirmation, so the port
 * used depends on that message having been handled first.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using System;

public class Client
{
    /// <summary>
    /// Both listener loops test this flag, so clearing it ends them once their current blocking
    /// receive returns.
    /// </summary>
    public bool isConnected;
    /// <summary>
    /// Holds remote players keyed by ID. Connection messages add entries and disconnection messages
    /// remove them, and UDP movement handling indexes into it directly.
    /// </summary>
    public Dictionary<int, Player> Players { get; private set; } = new Dictionary<int, Player>();

    Thread tcpThread;
    Socket tcpSocket;

    Thread udpThread;
    UdpClient udpSocket;

    /// <summary>
    /// Set in ConnectToServer. It is the TCP connect target and the destination of every SendUDP.
    /// </summary>
    IPEndPoint server;

    public Client(Connection connection)
    {
        ConnectToServer(connection);
    }

    void StartTCPListenThread(IPEndPoint endPoint)
    {


        tcpThread = new Thread(() =>
        {
            // The flag is set inside the thread, so the UDP loop sees it only after this thread
            // has started running.
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;

            try
            {
                tcpSocket = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                Debug.Log("Server IP: " + server);
                try
                {
                    Debug.Log("Client tries to connect...");
                    tcpSocket.Connect(server);

                    Debug.Log("Socket connected to " + tcpSocket.RemoteEndPoint);

                    // The first TCP message carries the player name. The server's confirmation
                    // reply supplies this client's ID and port.
                    NetworkWriter writer = new NetworkWriter();
                    writer.WriteDatagram_ClientConnection(Lobby.GetPlayerName());
                    SendTCP(writer.AsArray());

                    Debug.Log("[CLIENT] Sent message to connect to server: " + server);

                    while (isConnected)
                    {
                        // A fresh 1024-byte buffer each pass, together with the clone and recv,
                        // means each queued job parses only its own received bytes.
                        byte[] data = new byte[1024];
                        int recv = tcpSocket.Receive(data);
                        if (recv == 0) return; // The server closed the connection; Close() closes the socket

                        NetworkManager.AddJob(() => ReadTCPMessage((byte[])data.Clone(), recv));

                        Debug.Log("[CLIENT] Recieved message! Length: " + recv);
                    }

                    // Reached only when isConnected turns false between receives; a server-side
                    // close returns above instead.
                    tcpSocket.Shutdown(SocketShutdown.Both);
                    tcpSocket.Close();
                }
                catch (ArgumentNullException ane)
                {
                    Debug.Log("ArgumentNullException : " + ane.ToString());
                }
                catch (SocketException se)
                {
                    Debug.Log("SocketException : " + se.ToString());
                }
                catch (Exception e)
                {
                    Debug.Log("Unexpected exception : " + e.ToString());
                }

            }
            catch (System.Exception e)
            {
                Debug.Log(e.ToString());
            }
        });

        tcpThread.Start();
    }

    public void StartUDPListenThread()
    {
        // Binds the local UDP port to MyIP.Port, which the server's confirmation set.
        udpSocket = new UdpClient(NetworkManager.MyIP.Port);

        Debug.Log("Start udp port: " + NetworkManager.MyIP.Port);

        Debug.Log("[Starting UDP] " + "\nServer: " + server + "\nMyIP: " + NetworkManager.MyIP);

        udpThread = new Thread(() =>
        {
            Thread.CurrentThread.IsBackground = true;

            while (isConnected)
            {
                try
                {
                    // Accepts a datagram from any sender; the sender endpoint is not checked.
                    IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedBytes = udpSocket.Receive(ref serverEndPoint);
                    // UdpClient.Receive returns a new array each call, so the closure can capture
                    // it without copying.
                    NetworkManager.AddJob(() => ReadUDPMessage(receivedBytes, receivedBytes.Length));
                }
                catch (System.Exception e)
                {
                    Debug.Log("[Client failed UDP reception] " + e.ToString());
                }
            }
        });

        udpThread.Start();
    }

    void ReadTCPMessage(byte[] data, int dataLength)
    {
        NetworkReader reader = new NetworkReader(data, dataLength);

        // One receive can hold several messages, so type codes are read until every received byte
        // is consumed.
        while (reader.Length > 0)
        {
            switch (reader.ReadInt32())
            {
                case 0:
                    Debug.Log("[MSG] Disconnection");
                    int playerId = reader.ReadInt32();

                    // ID 100 is the server's own player (see NetworkManager.StartServer). Its
                    // departure means the host is gone, so the whole lobby is exited instead of
                    // removing one player.
                    if (playerId == 100)
                    {
                        Lobby.LobbyRoom.Exit();
                    }
                    else RemovePlayer(playerId);
                    break;
                case 1:
                    Debug.Log("[MSG] Connection");
                    HandleConnectionMessage(ref reader);
                    break;
                case 2:
                    StartGame();
                    break;
            }
        }
    }

    void ReadUDPMessage(byte[] data, int dataLength)
    {
        NetworkReader reader = new NetworkReader(data, dataLength);

        while (reader.Length > 0)
        {
            switch (reader.ReadInt32())
            {
                case 0:
                    Debug.Log("[MSG] UNDEFINED");
                    break;
                case 1:
                    // A type 1 datagram is a movement update: player ID, then a position vector
                    // and a look vector.
                    int playerId = reader.ReadInt32();
                    if (playerId == NetworkManager.MyID)
                    {
                        // Own echoes are still read through so that the reader stays aligned with
                        // any following datagram; continue goes straight back to the length test.
                        reader.ReadVector3(); // My own position
                        reader.ReadVector3(); // and look direction
                        continue;
                    }

                    // An ID missing from Players makes the dictionary indexer throw
                    // KeyNotFoundException.
                    NetworkPlayerController networkPlayerController = Players[playerId].networkPlayerController;
                    reader.ReadDatagram_Movement(networkPlayerController);
                    break;
            }
        }
    }

    void StartGame()
    {
        LoadingScreen.LoadScene("Level 1");
    }

    /// <summary>
    /// Sub-ID 1 announces another player and is followed by that player's name. Any other sub-ID is
    /// the server's confirmation for this client, carrying its ID and UDP port.
    /// </summary>
    void HandleConnectionMessage(ref NetworkReader reader)
    {
        int messageId = reader.ReadInt32();
        int playerId = reader.ReadInt32();
        if (messageId == 1)// Recieved new player
        {
            string clientName = reader.ReadString();
            Debug.Log("[CLIENT] Player Connected: " + clientName);

            AddPlayer(playerId, clientName);
            return;
        }

        Debug.Log("[CLIENT] Server confirmed connection");

        // GameManager later turns this ID into the local spawn slot (ID minus 100).
        NetworkManager.MyID = playerId;
        NetworkManager.MyIP.Port = reader.ReadInt32();

        Debug.Log("My ID is: " + playerId + " and my port is: " + NetworkManager.MyIP.Port);
    }

    void ConnectToServer(Connection connection)
    {
        // The addresses are compared as strings. If the server's public address equals ours, both
        // sit behind the same public address, so the LAN address is dialled instead.
        if (connection.ip.ToString().Equals(NetworkManager.MyIP.Address.ToString()))
        {
            server = new IPEndPoint(connection.lan, connection.port);
            NetworkManager.isLAN = true;
            Debug.Log("Connecting to a LAN server: " + connection.lan + ":" + connection.port);
        }
        else
        {
            server = new IPEndPoint(connection.ip, connection.port);
            NetworkManager.isLAN = false;
            Debug.Log("Connecting to an internet server. " + connection.ip.ToString() + ":" + connection.port + " | " + NetworkManager.MyIP.Address.ToString());
        }

        StartTCPListenThread(server);
    }

    void SendTCP(byte[] data)
    {
        tcpSocket.Send(data);
    }

    public void SendUDP(byte[] data)
    {
        udpSocket.Send(data, data.Length, new IPEndPoint(server.Address, server.Port));
    }

    void AddPlayer(int id, string name)
    {
        Player player = new Player(name, id);

        Debug.Log("Try adding player: " + id + ", " + name);
        // Dictionary.Add throws if the same ID is announced twice.
        Players.Add(id, player);
        Lobby.LobbyRoom.AddPlayer(player);
    }
    void RemovePlayer(int id)
    {
        Lobby.LobbyRoom.RemovePlayer(id);
        Players.Remove(id);
    }

    public void Close()
    {
        // The disconnection datagram is sent while the TCP socket is still open, before the flag
        // is cleared and the threads are aborted.
        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ClientDisconnection();
        SendTCP(writer.AsArray());

        isConnected = false;
        tcpThread.Abort();
        tcpSocket.Close();

        // The UDP thread and socket exist only if StartUDPListenThread ran, hence the null checks.
        if (udpThread != null) udpThread.Abort();
        if (udpSocket != null) udpSocket.Close();
    }
}
