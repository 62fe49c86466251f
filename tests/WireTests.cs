/*
 * Tests NetworkWriter and NetworkReader without the engine. One test checks that server datagrams
 * read back in the order and layout they were written, including a non-ASCII name. The other
 * checks that a reader stops at the length it is given, even when its buffer is longer.
 */
using Xunit;

// The rules the networked jobs rest on, through the project's own NetworkWriter and NetworkReader
public class WireTests
{
    [Fact]
    public void WhatTheServerWritesReadsBackInOrderAsTheClientReadsIt()
    {
        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerConnectionConfirmation(101, 40000);
        writer.WriteDatagram_ServerConnection(100, "Host");
        writer.WriteDatagram_ServerConnection(102, "Ånn");

        NetworkReader reader = new NetworkReader(writer.AsArray(), writer.Length);
        Assert.Equal(new[] { 1, 2, 101, 40000 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
        Assert.Equal(new[] { 1, 1, 100 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
        Assert.Equal("Host", reader.ReadString());
        Assert.Equal(new[] { 1, 1, 102 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
        Assert.Equal("Ånn", reader.ReadString());
        // Length counts the bytes still unread, so it reaches 0 once everything has been read.
        Assert.Equal(0, reader.Length);
    }

    [Fact]
    public void AReaderStopsAtItsLength()
    {
        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnection(105);
        byte[] buffer = new byte[1024];
        writer.AsArray().CopyTo(buffer, 0);

        // The buffer has 1024 bytes, but only writer.Length of them count.
        NetworkReader reader = new NetworkReader(buffer, writer.Length);
        Assert.Equal(0, reader.ReadInt32());
        Assert.Equal(105, reader.ReadInt32());
        Assert.Equal(0, reader.Length);
        // DequeueReadBuffer gives back exactly the bytes that were written.
        Assert.Equal(writer.AsArray(), reader.DequeueReadBuffer());
    }
}
