/*
 * Shows a lobby room's player list and manages entering and leaving the room. Enter rebuilds the
 * list with only the local player. AddPlayer and RemovePlayer track remote players by id. Exit
 * hides the panel, tears down the room and network connections, and refreshes the lobby list.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class LobbyRoom : MonoBehaviour
{
    public LobbyPlayer lobbyPlayerPrefab;
    [Space]
    public Transform scrollContent;
    public TextMeshProUGUI lobbyRoomName;
    [Space]
    public Button startButton;

    // All the lobby players
    Dictionary<int, LobbyPlayer> lobbyPlayers;

    void Awake()
    {
        lobbyPlayers = new Dictionary<int, LobbyPlayer>();
    }

    public void AddPlayer(Player player)
    {
        LobbyPlayer lp = Instantiate(lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
        lp.Init(player.name);
        // Dictionary.Add throws if the id is already present, so each id can be added only once
        // until it is removed or the dictionary is cleared.
        lobbyPlayers.Add(player.id, lp);
    }

    public void AddLocalPlayer(string myName)
    {
        LobbyPlayer lp = Instantiate(lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
        // The local entry is not stored in lobbyPlayers, so RemovePlayer never finds it; the child
        // cleanup in Enter removes it.
        lp.Init(myName);
    }

    public void Enter(string lobbyRoomName)
    {
        // Attach yourself
        gameObject.SetActive(true);

        // Delete existing player entries
        foreach (Transform t in scrollContent)
            Destroy(t.gameObject);
        this.lobbyRoomName.text = lobbyRoomName;

        AddLocalPlayer(Lobby.GetPlayerName());

        // Only start button when server
        startButton.interactable = NetworkManager.IsServer;
    }

    public void Exit()
    {
        gameObject.SetActive(false);

        // If server
        if (NetworkManager.IsServer)
            Lobby.DeleteRoom();

        NetworkManager.CloseConnections();
        lobbyPlayers.Clear();

        Lobby.RefreshLobbyList();
    }

    public void StartGame()
    {
        NetworkManager.Server.StartGame();
    }

    public void RemovePlayer(int id)
    {
        // An unknown id is logged and ignored rather than throwing.
        if (!lobbyPlayers.ContainsKey(id))
        {
            Debug.Log("Tried remove player that doesn't exist: " + id);
            return;
        }
        LobbyPlayer lp = lobbyPlayers[id];
        lobbyPlayers.Remove(id);
        Destroy(lp.gameObject);
    }
}
