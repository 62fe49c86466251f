using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    [SerializeField] PlayerController playerControllerPrefab;
    [SerializeField] NetworkPlayerController[] networkPlayerPrefabs;
    [SerializeField] Transform[] spawnPoints;

    [Space]
    public PauseMenu pauseMenu;

    void Awake()
    {
        // The first instance becomes the singleton, and any later duplicate destroys its own
        // GameObject.
        if (!Instance) Instance = this;
        else Destroy(gameObject);
    }


    void Start()
    {
        SpawnPlayer();

        if (NetworkManager.IsServer)
        {
            NetworkManager.Server.StartUDPListenThread();
            Debug.Log("THIS MANYE PLAYERS: " + NetworkManager.Server.Clients.Count);

            foreach (ClientConnection item in NetworkManager.Server.Clients.Values) SpawnNetworkPlayer(item.player);
            return;
        }

        NetworkManager.Client.StartUDPListenThread();
        foreach (Player item in NetworkManager.Client.Players.Values) SpawnNetworkPlayer(item);
    }

    void SpawnPlayer()
    {
        // IDs start at 100, so subtracting 100 gives the spawn slot: ID 100 (the server player)
        // uses spawnPoints[0], and ID 101 uses spawnPoints[1].
        int index = NetworkManager.MyID - 100;

        Instantiate(playerControllerPrefab, spawnPoints[index].transform.position, spawnPoints[index].transform.rotation);
    }

    void SpawnNetworkPlayer(Player player)
    {
        int index = player.id - 100;

        NetworkPlayerController controller =
            Instantiate(networkPlayerPrefabs[index], spawnPoints[index].transform.position, spawnPoints[index].transform.rotation).GetComponent<NetworkPlayerController>();
        // The Player keeps the spawned controller so that later movement datagrams for its ID can
        // move it.
        player.SetNetworkPlayer(controller);
    }

}
