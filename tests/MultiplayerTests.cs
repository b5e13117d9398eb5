/*
 * Connects a second NetworkManager as a client to the host started by PluginTest, and sends the
 * plugin's kick and door named messages to the server by hand. It then runs frames until the host
 * relays both messages back. Afterwards it checks that the host played the kick on the sending
 * player only, and that it recorded the door as kicked, so the host's own later kick on it is
 * refused.
 */
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using SpartanKick;
using UnityEngine;
using Xunit;

public class MultiplayerTests : PluginTest
{
    /// <summary>
    /// These names must match the named messages the plugin registers, or the host ignores the
    /// sends.
    /// </summary>
    private const string KickMessage = "com.sampledev.spartankick.anim";
    private const string DoorMessage = "com.sampledev.spartankick.door";

    [Fact]
    public void ClientMessages_AreRelayedByTheHostAndPlayedAndRecordedThere()
    {
        var door = Level.Door(2f);
        var client = new GameObject("ClientPeer").AddComponent<NetworkManager>();
        client.StartClient(Port);
        var messages = client.CustomMessagingManager;
        // -1 and 0 mark "not yet received" for the relayed payloads.
        int relayedKick = -1;
        ulong relayedDoor = 0;
        messages.RegisterNamedMessageHandler(KickMessage, (sender, reader) => reader.ReadValueSafe(out relayedKick));
        messages.RegisterNamedMessageHandler(DoorMessage, (sender, reader) => reader.ReadValueSafe(out relayedDoor));

        using (var writer = new FastBufferWriter(4, Allocator.Temp))
        {
            // The kick payload is the sender's client id as a 4-byte int; the door payload is the
            // door's 8-byte network object id.
            writer.WriteValueSafe((int)client.LocalClientId);
            messages.SendNamedMessage(KickMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        using (var writer = new FastBufferWriter(8, Allocator.Temp))
        {
            writer.WriteValueSafe(door.NetworkObjectId);
            messages.SendNamedMessage(DoorMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        // Messages only move while frames run, so this polls up to 500 times, sleeping briefly
        // between tiny frames, until both relays have arrived.
        for (int i = 0; i < 500 && (relayedKick < 0 || relayedDoor == 0); i++)
        {
            Thread.Sleep(2);
            Engine.Frame(0.0001f);
        }
        Object.Destroy(client.gameObject);

        Assert.Equal(1, relayedKick);
        Assert.Equal(door.NetworkObjectId, relayedDoor);
        Engine.Frame(0.1f);
        // The client's kick bends the thigh of player slot 1 on the host, while the local player's
        // thigh stays at rest.
        Assert.True(Level.ThighAngle(StartOfRound.Instance.allPlayerScripts[1]) > 45f);
        Assert.Equal(0f, Level.ThighAngle(Level.Local));

        // A sure chance still fails, because the relayed door message already marked this door as
        // kicked.
        Plugin.DoorBreachChance.Value = 1f;
        Kick();
        Assert.True(door.isLocked);
        Assert.Contains("This door was already kicked!", Said);
    }
}
