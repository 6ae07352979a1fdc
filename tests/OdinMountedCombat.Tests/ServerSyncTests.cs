/*
 * Runs config and seat synchronisation through ServerSync inside one process. It switches the ZNet
 * instance between server and client roles and delivers routed RPCs by hand. Connect adds a peer
 * and feeds it that peer's info, Join plays the client receiving the server's info, and Play
 * switches the role and peer id. The tests cover a joining client taking the server's values,
 * including seat edits, and getting its own back on leaving. They also cover the configuration
 * lock with admin rights and version checks that refuse the join.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using OdinMountedCombat;
using ServerSync;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One process plays the server (peer 1) and then a client (peer 2 or 3), as the network stand-in lets it.</summary>
public class ServerSyncTests : IDisposable
{
    /// <summary>
    /// Created for each test; Dispose, which xUnit calls after each test, shuts it down and
    /// destroys it.
    /// </summary>
    readonly ZNet m_net;
    readonly ConfigEntry<float> m_bonus;

    public ServerSyncTests()
    {
        Host.Reset();
        m_bonus = (ConfigEntry<float>)Host.Plugin.Config["Mounted Combat", "Melee Reach Bonus"];
        m_net = new GameObject("ZNet").AddComponent<ZNet>();
        Play(server: true, 1);
    }

    public void Dispose()
    {
        m_net.Shutdown();
        Object.Destroy(m_net.gameObject);
    }

    /// <summary>
    /// Reads the plug-in's private static configSync field by reflection, for its version settings.
    /// </summary>
    static ConfigSync Sync => (ConfigSync)typeof(OdinMountedCombatPlugin)
        .GetField("configSync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    void Play(bool server, long id)
    {
        m_net.m_isServer = server;
        // The peer list is cleared on every switch, so each role starts without connections; the
        // routed RPC id is the peer id that messages are sent as.
        m_net.m_peers.Clear();
        ZRoutedRpc.instance.m_id = id;
    }

    static ZNetPeer Peer(long uid, string hostName) => new ZNetPeer(new HostSocket(hostName)) { m_uid = uid };

    /// <summary>A peer connects and its info, its uid first, arrives.</summary>
    void Connect(long uid, string hostName)
    {
        // The peer starts with uid 0 and learns its uid only from the info, which is copied into a
        // fresh ZPackage so it is read from the start.
        var peer = Peer(0, hostName);
        m_net.m_peers.Add(peer);
        var info = new ZPackage();
        info.Write(uid);
        m_net.RPC_PeerInfo(peer.m_rpc, new ZPackage(info.GetArray()));
    }

    /// <summary>As the client: the server's info arrives and what was sent is delivered.</summary>
    void Join()
    {
        Connect(1, "server");
        ZRoutedRpc.instance.Deliver();
    }

    [Fact]
    public void A_joining_client_takes_the_servers_values_and_gets_its_own_back_on_leaving()
    {
        var original = File.ReadAllText(Host.SeatsPath);
        var turnSpeed = (ConfigEntry<float>)Host.Plugin.Config["Mounted Combat", "Body Turn Speed"];
        var rider = Host.Rider("Boar(Clone)");
        try
        {
            File.WriteAllText(Host.SeatsPath, original + "\nBoar:\n  SeatHeight: 0\n");
            Assert.True(Host.FramesUntil(() => Host.Mounted(rider), rider));
            m_bonus.Value = 2.5f;
            turnSpeed.Value = 500f;
            Connect(2, "client");

            // As the client, the Boar block is gone from the file and both values are set to the
            // client's own before joining.
            Play(server: false, 2);
            File.WriteAllText(Host.SeatsPath, original);
            Assert.True(Host.FramesUntil(() => !Host.Mounted(rider), rider));
            m_bonus.Value = 1f;
            turnSpeed.Value = 0f;
            Join();
        }
        finally
        {
            File.WriteAllText(Host.SeatsPath, original);
        }

        // The bonus takes the server's 2.5, while Body Turn Speed keeps the client's 0, so that
        // entry is not synced.
        Assert.Equal(2.5f, m_bonus.Value);
        Assert.Equal(0f, turnSpeed.Value);
        // One frame after the join, the server's seats, with the Boar block, apply again.
        Host.Frames(1, rider);
        Assert.True(Host.Mounted(rider));

        // Leaving restores the client's own bonus of 1 and, a frame later, its own seats without
        // Boar.
        m_net.Shutdown();
        Assert.Equal(1f, m_bonus.Value);
        Host.Frames(1, rider);
        Assert.False(Host.Mounted(rider));
    }

    [Fact]
    public void Under_the_lock_a_clients_change_stays_aside_and_an_admins_reaches_the_server()
    {
        m_net.m_adminList.Add("admin");
        Connect(2, "client");
        Connect(3, "admin");

        Play(server: false, 2);
        Join();
        var attributes = m_bonus.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
        // Locked, a non-admin client sees the entry as read-only; its change to 2 stays aside
        // while the value reads 1, and it takes effect once the client leaves.
        Assert.True(attributes.ReadOnly);
        m_bonus.Value = 2f;
        Assert.Equal(1f, m_bonus.Value);
        m_net.Shutdown();
        Assert.Equal(2f, m_bonus.Value);
        Assert.False(attributes.ReadOnly);

        Play(server: false, 3);
        Join();
        // The admin client is not read-only; it receives the server's 1.5 and can set 2.5 itself.
        Assert.False(attributes.ReadOnly);
        Play(server: true, 1);
        m_bonus.Value = 1.5f;
        Play(server: false, 3);
        m_net.m_peers.Add(Peer(1, "server"));
        ZRoutedRpc.instance.Deliver();
        Assert.Equal(1.5f, m_bonus.Value);
        Assert.False(attributes.ReadOnly);
        m_bonus.Value = 2.5f;

        Play(server: true, 1);
        m_net.m_peers.Add(Peer(3, "admin"));
        // Back on the server, the local 1 is overwritten when the admin's 2.5 is delivered.
        m_bonus.Value = 1f;
        ZRoutedRpc.instance.Deliver();
        Assert.Equal(2.5f, m_bonus.Value);
    }

    [Fact]
    public void A_version_mismatch_refuses_the_join_on_either_side()
    {
        var sync = Sync;
        m_bonus.Value = 2.5f;
        Connect(2, "client");
        try
        {
            Play(server: false, 2);
            m_bonus.Value = 1f;
            // With a minimum the current version does not meet, the client keeps its 1 and drops
            // the server peer; as the server, delivering the client's message also drops the peer.
            sync.MinimumRequiredVersion = "1.0.5";
            Join();
            Assert.Equal(1f, m_bonus.Value);
            Assert.Empty(m_net.m_peers);

            Play(server: true, 1);
            m_net.m_peers.Add(Peer(2, "client"));
            ZRoutedRpc.instance.Deliver();
            Assert.Empty(m_net.m_peers);
        }
        finally
        {
            // The ConfigSync is static and shared by later tests, so the requirement is put back
            // in finally.
            sync.MinimumRequiredVersion = sync.CurrentVersion;
        }
    }
}
