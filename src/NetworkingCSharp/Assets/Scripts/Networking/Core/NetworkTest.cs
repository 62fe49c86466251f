/*
 * Test harness. Start builds a confirmation datagram and a server-connection datagram with
 * NetworkWriter and feeds them straight into ReadMessage, checking the parse without any sockets.
 * StartListening opens a TCP listener and a UDP socket on the port in portInput. SendMessage sends
 * messageInput's text to ipInput:portInput over both protocols. Received payloads are read as one
 * string and printed to messageBoard through a locked job queue that Update drains.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class NetworkTest : MonoBehaviour
{
    public InputField ipInput;
    public InputField portInput;
    public InputField messageInput;
    public InputField myIpInput;
    public InputField myPortInput;
    public TextMeshProUGUI messageBoard;

    byte[] data = new byte[1024];

    bool isConnected;

    /// <summary>
    /// Locked on both sides because listener threads enqueue while Update dequeues.
    /// </summary>
    private Queue<System.Action> JobQueue = new Queue<System.Action>();

    UdpClient udpSocket;
    TcpClient tcpClient;
    Socket tcpSocket;

    Thread tcpListenThread;
    Thread udpListenThread;

    void Start()
    {
        HandleClientConnection();
    }
    void Update()
    {
        // The lock stays held while the jobs run, so enqueuing threads wait until the drain ends.
        lock (JobQueue)
            while (JobQueue.Count > 0)
            {
                JobQueue.Dequeue().Invoke();
            }
    }

    /// <summary>
    /// Same layout as Client.ReadTCPMessage, but it only logs. A sub-ID 1 connection message uses
    /// continue to go straight to the next type code.
    /// </summary>
    void ReadMessage(byte[] data, int dataLength)
    {
        NetworkReader reader = new NetworkReader(data, dataLength);

        while (reader.Length > 0)
        {
            switch (reader.ReadInt32())
            {
                case 0:
                    int playerId = reader.ReadInt32();
                    if (playerId == 100) Debug.Log("Server disconnected");
                    else Debug.Log("Remove player: " + playerId);
                    break;
                case 1:
                    Debug.Log("[MSG] Connection");
                    int messageId = reader.ReadInt32();
                    playerId = reader.ReadInt32();
                    if (messageId == 1)
                    {
                        string clientName = reader.ReadString();
                        Debug.Log("[CLIENT] Player Connected: " + clientName);
                        continue;
                    }

                    Debug.Log("[CLIENT] Server confirmed connection");
                    Debug.Log("My ID is: " + playerId);
                    break;
                case 2:
                    LoadingScreen.Show();
                    break;
            }
        }
    }

    void HandleClientConnection()
    {
        NetworkWriter writer = new NetworkWriter();

        // ID 100 and port 1234 become the player ID and port written into the confirmation
        // datagram.
        Player player = new Player("clientName", 100); // Local player (self)
        writer.WriteDatagram_ServerConnectionConfirmation(player.id, 1234);

        Debug.Log("[SERVER] Connection Confirmation length: " + writer.Length);

        // writer.Length limits the reader to exactly the bytes written.
        ReadMessage(writer.AsArray(), writer.Length);
        // Clearing makes the second datagram parse on its own.
        writer.Clear();

        writer.WriteDatagram_ServerConnection(100, "ServerPlayerName"); // Server Player

        Debug.Log("[SERVER] Add server length: " + writer.Length);
        ReadMessage(writer.AsArray(), writer.Length);
    }

    public void StartListening()
    {
        tcpListenThread = new Thread(() =>
        {
            IPAddress serverIP = NetworkManager.GetLANIP();
            // int.Parse throws on non-numeric input, and the catch below only sees the exception
            // if it is thrown inside this thread.
            IPEndPoint endPoint = new IPEndPoint(serverIP, int.Parse(portInput.text));

            isConnected = true;
            Thread.CurrentThread.IsBackground = true;
            Debug.Log("My (server) IP: " + endPoint);

            try
            {
                tcpSocket = new Socket(serverIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tcpSocket.Bind(endPoint);
                // Up to 10 pending connections can wait in the queue.
                tcpSocket.Listen(10);

                isConnected = true;
                while (isConnected)
                {
                    Debug.Log("[TCP] Waiting for a new connection...");
                    // Each accepted connection gets exactly one receive; the loop then goes back
                    // to Accept.
                    Socket client = tcpSocket.Accept();

                    Debug.Log("[TCP] Accepted");

                    byte[] data = new byte[1024];
                    int recv = client.Receive(data);

                    Debug.Log("[TCP] Message from: " + client.RemoteEndPoint);
                    // This overload reads the whole 1024-byte array as a length-prefixed string,
                    // ignoring recv.
                    ReadMessage(data);
                }
            }
            catch (System.Exception e)
            {
                Debug.Log(e.ToString());
            }
        });

        tcpListenThread.Start();
        StartListeningUDP();
    }

    public void StartListeningUDP()
    {
        // The UDP socket binds the same number as the TCP listener; UDP and TCP ports are
        // separate, so both bindings can coexist.
        udpSocket = new UdpClient(int.Parse(portInput.text));

        udpListenThread = new Thread(() =>
        {
            isConnected = true;
            Thread.CurrentThread.IsBackground = true;

            while (isConnected)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] recv = udpSocket.Receive(ref client);

                Debug.Log("[UDP] + Message from: " + client);
                ReadMessage(recv);
            }
        });

        udpListenThread.Start();
    }

    void OnApplicationQuit()
    {
        // Stops the listener threads and closes the UDP socket if they were created.
        if (udpListenThread != null)
            udpListenThread.Abort();

        if (udpSocket != null)
            udpSocket.Close();

        if (tcpListenThread != null)
            tcpListenThread.Abort();
    }

    public void SendMessage()
    {
        NetworkWriter writer = new NetworkWriter();
        writer.Write(messageInput.text);
        messageInput.text = "";
        byte[] data = writer.AsArray();

        // Sends only when the writer produced more than one byte.
        if (data.Length > 1)
        {
            // Opens a new TCP connection to ipInput:portInput on every send.
            tcpClient = new TcpClient(ipInput.text, int.Parse(portInput.text));
            tcpClient.Client.Send(data);

            // udpSocket exists only after StartListeningUDP has run, which makes that call a
            // precondition here.
            udpSocket.Send(data, data.Length,
                new IPEndPoint(IPAddress.Parse(ipInput.text), int.Parse(portInput.text)));
        }
    }

    void ReadMessage(byte[] data)
    {
        NetworkReader reader = new NetworkReader(data, data.Length);

        // Runs on the listener thread; only the text display goes through the job queue to the
        // main thread.
        AddJob(() => PrintMessage(reader.ReadString()));
    }

    IEnumerator GetPublicIP()
    {
        // Same reply parsing as NetworkManager.IEGetPublicIP, logging the raw reply, the extracted
        // text and the parsed address.
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");

        yield return myExtIPWWW.SendWebRequest();

        string myExtIP = myExtIPWWW.downloadHandler.text;
        Debug.Log(myExtIP);

        myExtIP = myExtIP.Substring(myExtIP.IndexOf(":") + 1);
        myExtIP = myExtIP.Substring(0, myExtIP.IndexOf("<"));

        Debug.Log(myExtIP);

        Debug.Log(IPAddress.Parse(myExtIP.Trim()));
    }


    void AddJob(System.Action job)
    {
        lock (JobQueue)
            JobQueue.Enqueue(job);
    }

    void PrintMessage(string message)
    {
        // New messages are prepended, so the newest appears first.
        messageBoard.text = "[] " + message + "\n" + messageBoard.text;
    }
}
