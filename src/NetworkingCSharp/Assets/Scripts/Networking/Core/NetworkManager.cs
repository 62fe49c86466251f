/*
 * Persistent singleton that holds at most one Server or Client and exposes both statically. Its
 * job queue lets listener threads enqueue work that Update drains on the main thread. Awake also
 * fetches the public IP and pairs it with a port derived from the LAN address to form MyIP.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.Networking;

public class NetworkManager : MonoBehaviour
{
	static NetworkManager Instance;

	public static bool IsServer
	{
		get
		{
			return Instance.server != null;
		}
	}

	public static Server Server
	{
		get
		{
			return Instance.server;
		}
	}

	public static Client Client
	{
		get
		{
			return Instance.client;
		}
	}

	/// <summary>
	/// 100 on the server; a client takes its ID from the server's confirmation.
	/// </summary>
	public static int MyID;
	public static bool isLAN = false;

	public static IPEndPoint MyIP { get; private set; }

	Server server;
	Client client;

	ConcurrentQueue<System.Action> jobQueue = new ConcurrentQueue<System.Action>();

	void Awake()
	{
		if (!Instance) Instance = this;
		else Destroy(gameObject);

		// MyIP stays null until the web request completes, so anything reading it earlier gets
		// null.
		StartCoroutine(IEGetPublicIP((IPAddress ctx) => MyIP = new IPEndPoint(ctx, GetCustomPort())));

		DontDestroyOnLoad(gameObject);
	}

	void Update()
	{
		try
		{
			while (jobQueue.TryDequeue(out System.Action job)) job.Invoke();
		}
		catch (System.ObjectDisposedException e)
		{
			Debug.Log(e);
		}
	}

	public static void StartServer(int port)
	{
		Instance.server = new Server(port, Instance);

		MyID = 100; // Server player, so the base port is given to him
	}

	public static void StartClient(Connection connection)
	{
		Instance.client = new Client(connection);
	}

	public static void AddJob(System.Action job)
	{
		Instance.jobQueue.Enqueue(job);
	}

	public static void SendUDPMessage(byte[] data)
	{
		// The server broadcasts to all clients, while a client sends only to its server.
		if (IsServer)   Server.SendUDPAll(data);
		else            Client.SendUDP(data);
	}

	// Port should be calculated based on my IP address
	public static int GetCustomPort()
    {
		string[] ipSplit = GetLANIP().ToString().Split('.');
		return int.Parse(ipSplit[ipSplit.Length - 1]) + 3000;
    }

	public static IEnumerator IEGetPublicIP(System.Action<IPAddress> ipRef)
	{
		UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");

		yield return myExtIPWWW.SendWebRequest();

		string myExtIP = myExtIPWWW.downloadHandler.text;

		// Keeps the text after the first colon up to the next "<", then trims it to get the
		// address.
		myExtIP = myExtIP.Substring(myExtIP.IndexOf(":") + 1);
		myExtIP = myExtIP.Substring(0, myExtIP.IndexOf("<"));

		ipRef.Invoke(IPAddress.Parse(myExtIP.Trim()));
	}

	public static IPAddress GetLANIP()
	{
		IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());

		// Returns the first IPv4 address of this host, or loopback if there is none.
		foreach (IPAddress ip in ips)
		{
			if (ip.AddressFamily == AddressFamily.InterNetwork)
			{
				return ip;
			}
		}

		return IPAddress.Parse("127.0.0.1");
	}

	public static void CloseConnections()
    {
		if (Instance.server != null) Instance.server.Close();
		if (Instance.client != null) Instance.client.Close();

		// Clearing both fields makes IsServer false again afterwards.
		Instance.client = null;
		Instance.server = null;
	}

	public static bool CompareIP(IPEndPoint first, IPEndPoint second)
    {
		// Compares only the addresses, as strings; ports are ignored.
		return first.Address.ToString().Equals(second.Address.ToString());
    }

	void OnApplicationQuit()
	{
		CloseConnections();
	}
}
