/*
 * Represents one joinable room in the lobby list; joining starts a client on its stored
 * connection, then opens the room panel under its name.
 */
using TMPro;
using UnityEngine;

public class LobbyEntry : MonoBehaviour
{
    [Space]
    public TextMeshProUGUI roomNameText;

    Connection connection;

    public void Init(string roomName, Connection connection)
    {
        roomNameText.text = roomName;
        this.connection = connection;
    }

    public void JoinRoom()
    {
        NetworkManager.StartClient(connection);
        Lobby.LobbyRoom.Enter(roomNameText.text);
    }
}
