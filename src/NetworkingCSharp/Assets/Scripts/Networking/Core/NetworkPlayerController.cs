/*
 * A network object for a player that can set its own position and facing.
 */
using UnityEngine;

public class NetworkPlayerController : NetworkObject
{
    public Player player { get; private set; }

    void LateUpdate()
    {

    }

    public void SetPositionRotation(Vector3 position, Vector3 lookRotation)
    {
        transform.position = position;
        transform.rotation = Quaternion.LookRotation(lookRotation);
    }

    public void SetPlayer(Player player)
    {
        this.player = player;
        // The object's network id is copied from the player, so the two ids match.
        id = player.id;
    }
}
