/*
 * Holds a player's name and numeric id, plus a NetworkPlayerController that only SetNetworkPlayer
 * can assign.
 */
using UnityEngine;

public class Player
{
    public NetworkPlayerController networkPlayerController { get; private set; }

    public string name;
    public int id;

    public Player(string name, int id)
    {
        this.name = name;
        this.id = id;
    }

    public void SetNetworkPlayer(NetworkPlayerController networkPlayerController)
    {
        this.networkPlayerController = networkPlayerController;
    }
}
