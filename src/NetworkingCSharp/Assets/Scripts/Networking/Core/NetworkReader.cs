/*
 * Parses received bytes in sequence by dequeuing them: 32-bit ints and floats, a Vector3 as three
 * floats, and strings as an int length followed by UTF-8 bytes. Length counts the unread bytes out
 * of dataLength, so callers loop while it is positive. Every byte read is also kept until
 * DequeueReadBuffer returns it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class NetworkReader
{
    private List<byte> recentDatagram = new List<byte>();

    Queue<byte> data;
    public int Length{ get; private set; }

    public byte[] Data
    {
        get
        {
            return data.ToArray();
        }
    }

    public NetworkReader(byte[] data, int dataLength)
    {
        // The queue holds the whole array, including any tail past dataLength; only Length limits
        // how far reads go.
        this.data = new Queue<byte>(data);
        Length = dataLength;
    }

    public int ReadInt32()
    {
        return System.BitConverter.ToInt32(Dequeue(4), 0);
    }

    public float ReadFloat()
    {
        return System.BitConverter.ToSingle(Dequeue(4), 0);
    }

    public Vector3 ReadVector3()
    {
        return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
    }

    public string ReadString()
    {
        int length = ReadInt32();

        return System.Text.Encoding.UTF8.GetString(Dequeue(length));
    }

    private byte[] Dequeue(int range)
    {
        byte[] returnValue = new byte[range];

        for (int i = 0; i < range; i++)
        {
            // When bytes run out, the rest of returnValue stays zero. For example, ReadInt32 with
            // two bytes left converts those two bytes followed by two zero bytes.
            if (Length < 1)
            {
                Debug.Log("Out of bytes!");
                break;
            }

            returnValue[i] = data.Dequeue();
            Length -= 1;
        }

        recentDatagram.AddRange(returnValue);
        return returnValue;
    }

    public byte[] DequeueReadBuffer()
    {
        byte[] returnValue = recentDatagram.ToArray();
        // Clearing here starts a fresh capture for the next datagram.
        recentDatagram.Clear();

        return returnValue;
    }

    public void ReadDatagram_Movement(NetworkPlayerController networkPlayerController)
    {
        Vector3 position = ReadVector3();
        Vector3 lookDirection = ReadVector3();

        networkPlayerController.SetPositionRotation(position, lookDirection);
    }
}
