/*
 * Builds an outgoing message as a growing byte list, appending each value in call order, so the
 * reader must consume fields in that same order. Ints and floats take four bytes each in
 * BitConverter's machine byte order, and chars take two. Clear lets one writer be reused for the
 * next message.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Text;

public class NetworkWriter
{
    List<byte> data;

    public int Length
    {
        get
        {
            return data.Count;
        }
    }

    public NetworkWriter()
    {
        data = new List<byte>();
    }

    public void Clear()
    {
        data.Clear();
    }

    public void Write(int data)
    {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write(float data)
    {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write(char data)
    {
        this.data.AddRange(System.BitConverter.GetBytes(data));
    }

    public void Write(string data)
    {
        byte[] encoding = System.Text.Encoding.UTF8.GetBytes(data);

        // The length prefix counts UTF-8 bytes, not characters, so the reader knows how many bytes
        // to take.
        Write(encoding.Length);
        this.data.AddRange(encoding);
    }

    /// <summary>
    /// Written as x, y, z: twelve bytes.
    /// </summary>
    public void Write(Vector3 data)
    {
        Write(data.x);
        Write(data.y);
        Write(data.z);
    }

    public byte[] AsArray()
    {
        return data.ToArray();
    }

    public void WriteDatagram_ServerConnection(int id, string name)
    {
        Write(1);// Message Type: Connection
        Write(1);// Message id 1 => New Player | 2 => Reconfirmation

        Write(id);
        Write(name);
    }

    public void WriteDatagram_ServerConnectionConfirmation(int id, int port)
    {
        Write(1);// Message Type: Connection
        Write(2);// Message id 1 => New Player | 2 => Reconfirmation

        Write(id);
        Write(port);
    }

    /// <summary>
    /// Unlike the server messages, this one has no type header, only the length-prefixed name.
    /// </summary>
    public void WriteDatagram_ClientConnection(string name)
    {
        Write(name);
    }

    public void WriteDatagram_ClientDisconnection()
    {
        Write(0);// Message Type: Player Disconnecting
    }

    public void WriteDatagram_ServerDisconnection(int id)
    {
        Write(0);// Message Type: Player Disconnection
        Write(id);
    }

    /// <summary>
    /// Same header as the id overload, but sends 100 in the id slot.
    /// </summary>
    public void WriteDatagram_ServerDisconnection()
    {
        Write(0);// Message Type: Player Disconnection
        Write(100);
    }

    public void WriteUDPDatagram_Movement(Vector3 position, Vector3 lookDirection)
    { 
        Write(1);// Message Type: Movement

        // The message totals 32 bytes: type, sender id, then six floats for position and look
        // direction.
        Write(NetworkManager.MyID);
        Write(position);
        Write(lookDirection);
    }
}
