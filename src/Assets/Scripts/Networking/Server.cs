/*
 * Hosts the game. A TCP listener thread accepts joining clients and a UDP thread receives
 * datagrams, both on port 3001. Each thread hands its parsing to NetworkManager.AddJob, and the
 * queued handlers maintain Clients, which maps each remote endpoint to its connection and Player.
 * Joins and leaves are broadcast to the other clients over TCP, and movement datagrams are relayed
 * over UDP. StartGame tells clients to begin, removes the lobby listing and loads the first level.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net.NetworkInformation;

public class Server
{
    /// <summary>
    /// Set true by the TCP thread once the socket is listening. Both receive loops run while it
    /// holds.
    /// </summary>
    public bool isConnected ;

    Thread tcpThread;
    Thread udpThread;
    Socket tcpSocket;
    UdpClient udpSocket;
    public Dictionary<EndPoint, ClientConnection> Clients { get; private set; } = new Dictionary<EndPoint, ClientConnection>();

    NetworkManager networkManager;

    public Server(int serverPort, NetworkManager networkManager)
    {
        StartTCPListenThread();
        this.networkManager = networkManager;
    }

    public void StartGame()
    {
        Debug.Log("Start game!");
        networkManager.StartCoroutine(IEStartGame());
    }

    IEnumerator IEStartGame()
    {
        NetworkWriter w = new NetworkWriter();
        // Message type 2 is sent to every client before the lobby listing is removed.
        w.Write(2);
        SendTCPAll(w.AsArray());
        // Passing false skips rebuilding the menu's room list, since the scene is about to change.
        yield return networkManager.StartCoroutine(Lobby.IEDeleteRoom(false));
        yield return LoadingScreen.IELoadScene("Level 1");
    }

    void StartTCPListenThread()
    {
        tcpThread = new Thread(
            delegate ()
            {
                IPAddress localIP = NetworkManager.GetLANIP();
                IPEndPoint localEP = new IPEndPoint(localIP, 3001);
                Debug.Log("My (server) IP: " + localEP);

                try
                {
                    // Socket
                    tcpSocket = new Socket(localIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    tcpSocket.Bind(localEP);
                    tcpSocket.Listen(10);

                    // Become open for connections
                    isConnected = true;
                    
                    // Loop while able to be connected
                    while (isConnected)
                    {
                        Debug.Log("[Server] Waiting for a new connection...");
                        // Blocks until a client connects. That client's first message, up to 1024
                        // bytes, is then read right here on the listener thread.
                        Socket handler = tcpSocket.Accept();
                        
                        byte[] data = new byte[1024];
                        int dataLength = handler.Receive(data);
                        Debug.Log($"Length {dataLength}, {data.Length}");
                        // The join is handed to NetworkManager.AddJob rather than handled on this
                        // thread. The byte count goes with it so the reader ignores the unused
                        // buffer space.
                        NetworkManager.AddJob(() => HandleClientConnection(handler, data, dataLength));

                        Debug.Log("[Server] Made a connection with: " + handler.RemoteEndPoint);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.ToString());
                }
            }
        );
        tcpThread.Start();
    }

    public void StartUDPListenThread()
    {
        udpSocket = new UdpClient(3001);
        Debug.Log("[Server Starting UDP] \nUDP socket: " + udpSocket + "\nMyIP: " + NetworkManager.MyIP);

        udpThread = new Thread(
            delegate ()
            {
                Thread.CurrentThread.IsBackground = true;
                while (isConnected)
                {
                    IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedBytes = udpSocket.Receive(ref remoteIpEndPoint);

                    Debug.Log($"OJOJOJ GOT FROM {remoteIpEndPoint}");
                    
                    // Parsing is queued as a job, like TCP joins. Each closure captures that
                    // iteration's buffer and endpoint, which are declared inside the loop.
                    NetworkManager.AddJob(() => ReadUDPMessage(receivedBytes, remoteIpEndPoint ));
                }
            }
        );
        udpThread.Start();
    }

    void SendTCPAll(byte[] data)
    {
        foreach (ClientConnection handler in Clients.Values)
        {
            handler.TCPSend(data);
        }
    }

    void SendTCPAll(byte[] data, int exceptionID)
    {
        if (data.Length < 0) return;

        // Skips the client whose player id equals exceptionID, so a joiner is not told about
        // itself.
        foreach (IPEndPoint IPEP in Clients.Keys)
        {
            if (Clients[IPEP].player.id == exceptionID)
                continue;

            Clients[IPEP].TCPSend(data);
        }
    }

    public void SendUDPAll(byte[] data)
    {
        if (data.Length < 0) return;

        foreach (IPEndPoint ipep in Clients.Keys)
        {
            udpSocket.Send(data, data.Length, ipep);
        }
    }

    public void ReadTCPMessage(byte[] data, int dataLength, EndPoint sender)
    {
        NetworkReader reader = new NetworkReader(data, dataLength);
        Debug.Log("[MESSAGE] Lenght: " + data.Length);
        // Reads one type code per pass until the buffer is used up. Code 0 means the sender
        // disconnected.
        while (reader.Length > 0)
        {
            switch (reader.ReadInt32())
            {
                case 0:
                    Debug.Log("[Client Disconnected]");
                    HandleClientDisconnection((IPEndPoint)sender);
                    break;
                case 1:
                    Debug.Log("[Undefined message]");
                    break;
            }
        }
    }

    public void ReadUDPMessage(byte[] data, EndPoint sender)
    {
        Debug.Log("[UDP MESSAGE] Lenght: " + data.Length);
        NetworkReader reader = new NetworkReader(data, data.Length);
        while (reader.Length > 0)
        {
            switch (reader.ReadInt32())
            {
                case 0:
                    Debug.Log("[Undefined message]");
                    break;
                
                case 1:
                    Debug.Log("[MSG] Movement Datagram");

                    // The player id is read and discarded; the player is found from the sender's
                    // endpoint instead.
                    reader.ReadInt32(); // Player id
                    reader.ReadDatagram_Movement(Clients[sender].player.networkPlayerController);

                    // The bytes returned by DequeueReadBuffer are relayed to every client, the
                    // sender included.
                    byte[] fwddata = reader.DequeueReadBuffer();
                    SendUDPAll(fwddata);
                    break;
            }
        }
    }

    void HandleClientConnection(Socket handler, byte[] data, int dataLength)
    {
        // A second join from an endpoint already in Clients is ignored.
        if (Clients.ContainsKey(handler.RemoteEndPoint))
            return;

        NetworkWriter writer = new NetworkWriter();

        NetworkReader reader = new NetworkReader(data, dataLength);
        string playerName = reader.ReadString();

        // Add to clients
        Player player = new Player(playerName, GetFreeID());
        ClientConnection client = new ClientConnection(handler, this, player);
        Clients.Add(handler.RemoteEndPoint, client);

        // Write back to THIS client with them and the other clients
        writer.WriteDatagram_ServerConnectionConfirmation(player.id, ((IPEndPoint)client.endPoint).Port);

        // The host first
        writer.WriteDatagram_ServerConnection(100, Lobby.GetPlayerName());

        // Now all others
        foreach (IPEndPoint ipep in Clients.Keys)
        {
            if (ipep.Equals(handler.RemoteEndPoint))
                continue;

            writer.WriteDatagram_ServerConnection(Clients[ipep].player.id, Clients[ipep].player.name);
        }

        // The joiner gets one TCP message: its confirmation with id and port, then the host as id
        // 100 with the lobby's player name, then every other client.
        client.TCPSend(writer.AsArray());
        Debug.Log("Done all clients");

        // To all OTHER clients
        writer.Clear();
        // Doesnt include writing ip and port 
        writer.WriteDatagram_ServerConnection(player.id, player.name);
        // The others get only the joiner's id and name, and the joiner is left out by its id.
        SendTCPAll(writer.AsArray(), player.id);

        Lobby.LobbyRoom.AddPlayer(player);

        Debug.Log("Sent connection confirmation");
    }

    void HandleClientDisconnection(IPEndPoint sender)
    {
        // The id is read before the entry is removed, so the disconnection broadcast can still
        // name it.
        int id = Clients[sender].player.id;
        Clients[sender].Disconnect();
        Lobby.LobbyRoom.RemovePlayer(id);
        Clients.Remove(sender);

        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnection(id);
        SendTCPAll(writer.AsArray());
    }

    int GetFreeID()
    {
        // Client ids start at 101, above the host's 100, and the search counts up until no client
        // holds the id. With 101 and 102 taken it returns 103; if 101 has left, it returns 101
        // again.
        int id = 101;

        bool containsID;
        while (true)
        {
            containsID = false;
            foreach (var ipep in Clients.Keys)
            {
                if (Clients.ContainsKey(ipep) && Clients[ipep].player.id == id)
                {
                    containsID = true;
                    break;
                }
            }

            if (!containsID)
                return id;

            id++;
        }
    }

    public void Close()
    {
        isConnected = false;
        foreach (var client in Clients.Values)
            client.Disconnect();

        // Clearing isConnected does not end a thread blocked in Accept or Receive, so both threads
        // are aborted and their sockets closed.
        tcpThread.Abort();
        tcpSocket.Close();

        // The UDP members are null when StartUDPListenThread was never called.
        if (udpThread != null)
            udpThread.Abort();

        if (udpSocket != null)
            udpSocket.Close();
    }
}
