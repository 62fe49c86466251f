/*
 * Server-side handle for one accepted TCP client. It owns the socket and receives on its own
 * thread, queueing each buffer to the main thread as a Server.ReadTCPMessage call tagged with the
 * client's remote endpoint. Disconnect sends a server-disconnection datagram first, then shuts
 * down and closes the socket and aborts the thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ClientConnection
{
    public bool isConnected;
    Thread thread;
    Socket tcpSocket;
    Server server;

    public EndPoint endPoint;
    public Player player;

    public ClientConnection(Socket handler, Server server, Player player)
    {
        tcpSocket = handler;
        this.server = server;
        this.player = player;
        // Captured once here so that every queued job names the same sender.
        endPoint = handler.RemoteEndPoint;

        StartTCPListenThread();
    }

    void StartTCPListenThread()
    {
        byte[] data = null;
        isConnected = true;
        thread = new Thread(() =>
        {
            Debug.Log("Server started a new ClientConnection thread");
            try
            {
                while (isConnected)
                {
                    // A new array each pass keeps an already-queued job's bytes from being
                    // overwritten by the next receive.
                    data = new byte[1024];

                    Debug.Log("Waiting to recieve message from " + player.name);

                    int dataLength = tcpSocket.Receive(data);
                    // A zero-byte receive means the peer closed, so the loop ends without queueing
                    // anything.
                    if (dataLength == 0) break; // The client closed the connection
                    Debug.Log("Recieved message from: " + player.name);

                    byte[] received = data;
                    NetworkManager.AddJob(() => server.ReadTCPMessage(received, dataLength, endPoint));
                }
            }
            catch (System.Exception e)
            {
                Debug.Log(e);
            }
        });

        thread.Start();
    }

    public void TCPSend(byte[] data)
    {
        // Empty arrays are never sent.
        if (data.Length == 0) return;

        if (tcpSocket != null)
            tcpSocket.Send(data);
    }

    public void Disconnect()
    {
        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnection();
        TCPSend(writer.AsArray());

        tcpSocket.Shutdown(SocketShutdown.Both);
        tcpSocket.Close();

        thread.Abort();
        isConnected = false;
    }
}
