/*
 * Runs the main-menu lobby: it lists rooms from a remote table, publishes and removes the host's
 * own room, and supplies the player name. Requests are multipart POSTs run as coroutines on the
 * single Instance. Results come back through callbacks, so each caller yields on the inner
 * coroutine and then reads a local set by its lambda.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Lobby : MonoBehaviour
{
    const string GET_URL = "http://lobby-host.example/GetLobbyEntries.php";
    const string SET_URL = "http://lobby-host.example/SetLobbyEntries.php";

    private static Lobby Instance;

    public InputField input_roomName;
    [Space]
    public Transform lobbyContent;
    public LobbyEntry lobbyEntryPrefab;
    public InputField input_playerName;
    [Space]
    public LobbyRoom lobbyRoom;
    /// <summary>
    /// Static access to the room panel, which Server uses when players join or leave.
    /// </summary>
    public static LobbyRoom LobbyRoom { get { return Instance.lobbyRoom; } }

    void Awake()
    {
        if (!Instance)
            Instance = this;
        else
            Destroy(gameObject);
    }

    void OnEnable()
    {
        RefreshLobbyList();
    }

    public void CreateRoom()
    {
        if (input_roomName.text.Length < 1)
            return;

        // The port is fixed at 3001, the same port Server binds and IEDeleteRoom sends when it
        // removes the listing.
        int lobbyPort = 3001;
        // The server starts and the room is entered only if the publish succeeds. The callback
        // reads input_roomName.text again at that point, so it uses whatever the field holds then.
        StartCoroutine(IECreateRoom(input_roomName.text, lobbyPort, () => 
        {
            NetworkManager.StartServer(lobbyPort);
            lobbyRoom.Enter(input_roomName.text);
        }));
    }

    public static void DeleteRoom()
    {
        Instance.StartCoroutine(IEDeleteRoom(true));
    }

    public static void RefreshLobbyList()
    {
        Debug.Log("Refresh lobby");

        // Clear list
        foreach (Transform t in Instance.lobbyContent)
            Destroy(t.gameObject);
        // Old rows are destroyed first, so each refresh rebuilds the list from scratch.
        Instance.StartCoroutine(Instance.LoadLobbyEntries());
    }

    IEnumerator LoadLobbyEntries()
    {
        // Stays empty when the request fails or returns "0", because the callback is never called
        // then. Splitting an empty string yields no entries, so no rows are built.
        string result = "";
        yield return StartCoroutine(GetDatabaseData(
            "lobbyname, ip, lan, port", 
            "HorrorLobby",
            ctx => 
            { 
                result = ctx;
            }
        ));

        // Records are split on "<|>" and fields on "<:>" in the order name, public IP, LAN IP,
        // port. For example, "A<:>x<:>y<:>3001<|>" gives one record with four fields.
        List<string> entries = new List<string>(result.Split(new string[] { "<|>" }, StringSplitOptions.RemoveEmptyEntries));
        for (int i = 0; i < entries.Count; i++)
        {
            string[] r = entries[i].Split(new string[] { "<:>" }, StringSplitOptions.RemoveEmptyEntries);

            Instantiate(lobbyEntryPrefab, lobbyContent).
                Init(r[0], new Connection(IPAddress.Parse(r[1]), IPAddress.Parse(r[2]), int.Parse(r[3])));

            yield return null;
        }
    }

    // Takes a function parameter for what to do with the "onComplete" data
    IEnumerator GetDatabaseData(string selection, string table, Action<string> action)
    {
        // Form
        List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();

        // Arguments
        wwwForm.Add(new MultipartFormDataSection("sel", selection));
        wwwForm.Add(new MultipartFormDataSection("table", table));

        UnityWebRequest uwr = UnityWebRequest.Post(GET_URL, wwwForm);

        yield return uwr.SendWebRequest();

        if (uwr.isNetworkError || uwr.isHttpError)
        {
            Debug.Log(uwr.error);
            yield break;
        }
        else
        {
            // A body of exactly "0" means no rows, and the callback is skipped just as it is on a
            // network or HTTP error.
            if (uwr.downloadHandler.text == "0")
            {
                Debug.Log("[ERROR] 0 results.");
                yield break;
            }

            action(uwr.downloadHandler.text);
        }
    }

    public static IEnumerator IEGetPublicIP(Action<IPAddress> ipRef)
    {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
        yield return myExtIPWWW.SendWebRequest(); 
        
        string myExtIP = myExtIPWWW.downloadHandler.text;
        
        // Keeps the text after the first colon and before the next '<', then trims it. For "a:
        // b<c" this yields "b".
        myExtIP = myExtIP.Substring(myExtIP.IndexOf(":") + 1);
        myExtIP = myExtIP.Substring(0, myExtIP.IndexOf("<"));

        ipRef(IPAddress.Parse(myExtIP.Trim()));
    }

    public static IEnumerator IEDeleteRoom(bool refreshList)
    {
        Debug.Log("Start delete");
        bool gotSent = false;

        // Find ip
        IPAddress myIp = NetworkManager.GetLANIP();
        // myIp starts as the LAN address and is replaced by the public address when the lookup's
        // callback runs.
        yield return Instance.StartCoroutine(IEGetPublicIP(ctx =>
        {
            myIp = ctx;
        }));

        // Send form
        Dictionary<string, string> room = new Dictionary<string, string> { { "action", "delete" }, { "ip", myIp.ToString() }, { "port", "3001" } };
        // The listing is matched by IP and port 3001, the fixed port that CreateRoom publishes
        // with.
        yield return Instance.StartCoroutine(IESend(room, ctx =>
        {
            gotSent = ctx;
        }));

        Debug.Log(gotSent ? "[Deleted Lobby]" : "[Delete lobby failed]");

        if (refreshList)
            RefreshLobbyList();
    }

    public static IEnumerator IESend(Dictionary<string, string> arguments, Action<bool> gotSent)
    {
        // Form
        List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();

        // Arguments
        foreach (KeyValuePair<string, string> argument in arguments)
            wwwForm.Add(new MultipartFormDataSection(argument.Key, argument.Value));

        UnityWebRequest uwr = UnityWebRequest.Post(SET_URL, wwwForm);
        yield return uwr.SendWebRequest();

        if (uwr.isNetworkError || uwr.isHttpError)
        {
            Debug.Log(uwr.error);
            Debug.Log("Returned NOTHING!");
            gotSent(false);
        }
        else
        {
            // Only a body of exactly "1" counts as success. Any other text, like a network or HTTP
            // error, reports false.
            if (uwr.downloadHandler.text == "1")
                gotSent(true);
            else
                gotSent(false);
        }
    }

    public static IEnumerator IECreateRoom(string roomName, int port, Action onDone)
    {
        bool gotSent = false;
        
        // Find ip
        IPAddress myIp = NetworkManager.GetLANIP();
        yield return Instance.StartCoroutine(IEGetPublicIP(ctx =>
        {
            myIp = ctx;
        }));

        // Send form
        Dictionary<string, string> room = new Dictionary<string, string> { { "action", "insert" }, { "lobbyname", roomName }, 
            { "ip", myIp.ToString() }, { "lan", NetworkManager.GetLANIP().ToString() }, { "port", port.ToString() } };
        // Publishes both the public and the LAN address, which LoadLobbyEntries reads back as
        // fields two and three.
        Debug.Log(string.Join(", ", room));
        yield return Instance.StartCoroutine(IESend(room, ctx => 
        {
            gotSent = ctx;
        }));

        Debug.Log(gotSent ? "[Published Lobby]" : "[Lobby publish failed]");
        if (gotSent)
            onDone();
    }

    /// <summary>
    /// Falls back to a fixed default name when the field is empty. Server sends this name for the
    /// host.
    /// </summary>
    public static string GetPlayerName() { return string.IsNullOrEmpty(Instance.input_playerName.text) ? "Peter" : Instance.input_playerName.text; }

    public void QuitGame()
    {
        Application.Quit();
    }
}
