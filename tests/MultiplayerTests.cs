/*
 * Runs the plugin in a room beside a test peer, as client or as host, and checks its event
 * protocol by counting what each side receives. As client, a squat while holding the item spends
 * stamina at once, sends a request naming the item's view id, and waits for a receipt whose second
 * value is the percent added, where zero means a refund. As host, it charges the named item,
 * answers only the requester, sends hellos and answers probes. The Multiplayer config keys switch
 * these rules and move the codes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

// Default codes: request 140, receipt 141, probe 142, hello 143.
public class MultiplayerTests : PluginTest
{
    [Fact]
    public void ClientSquatSendsARequestAndAZeroReceiptRefundsTheCost()
    {
        List<EventData> host = Room(pluginIsHost: false);
        // The hello from actor 1 marks the host as running the plugin; without it the client only
        // probes, as a later test shows.
        Send(143, ReceiverGroup.Others, 1);
        Pump(0f);
        Play(0f, "grab", "crouch");
        Pump(0f, () => Count(host, 140) == 1);
        Assert.Equal(new object[] { Game.ItemViewID }, (object[])host.First(e => e.Code == 140).CustomData);
        Assert.Equal(90f, Game.Player.EnergyCurrent);
        Send(141, ReceiverGroup.Others, Game.ItemViewID, 0f);
        Pump(0f, () => Game.Player.EnergyCurrent == 100f);

        Play(1f, "stand", "crouch");
        Pump(1f, () => Count(host, 140) == 2);
        // A nonzero receipt keeps the spend, so no refund and no further request follow through 5
        // s.
        Send(141, ReceiverGroup.Others, Game.ItemViewID, 16.7f);
        Pump(1f);
        Pump(3f);
        Pump(5f);
        Assert.Equal(90f, Game.Player.EnergyCurrent);
        Assert.Equal(2, Count(host, 140));
    }

    [Fact]
    public void ClientWithAllowClientChargeOffSendsNoRequestAndKeepsItsStamina()
    {
        List<EventData> host = Room(false, "[Multiplayer]\nAllow Client Charge = false\n");
        Send(143, ReceiverGroup.Others, 1);
        Pump(0f);
        Play(0f, "grab", "crouch");
        Pump(0f);
        Assert.Equal(0, Count(host, 140));
        Assert.Equal(100f, Game.Player.EnergyCurrent);
    }

    [Fact]
    public void ALostReceiptIsRetriedOnceThenRefundedAndALateOneRefundsNothing()
    {
        List<EventData> host = Room(pluginIsHost: false);
        Send(143, ReceiverGroup.Others, 1);
        Pump(0f);
        Play(1f, "grab", "crouch");
        // With no receipt, there is one request at 2.4 s and a single retry by 2.6 s, and the
        // refund lands between 4.0 and 4.2 s.
        Pump(2.4f);
        Assert.Equal(1, Count(host, 140));
        Pump(2.6f, () => Count(host, 140) == 2);
        Pump(4f);
        Assert.Equal(90f, Game.Player.EnergyCurrent);
        Pump(4.2f);
        Assert.Equal(100f, Game.Player.EnergyCurrent);
        Assert.Equal(2, Count(host, 140));

        Play(5f, "stand", "crouch");
        Pump(5f, () => Count(host, 140) == 3);
        Send(141, ReceiverGroup.Others, Game.ItemViewID, 0f);
        // The pause lets the receipt arrive before a single frame at 7.2 s, which is 2.2 s after
        // the request, and there the zero receipt refunds nothing.
        Thread.Sleep(100);
        Game.Frame(7.2f);
        Assert.Equal(90f, Game.Player.EnergyCurrent);
    }

    [Fact]
    public void HostChargesARequestedItemAndRepliesToTheRequesterOnly()
    {
        List<EventData> client = Room(pluginIsHost: true);
        List<EventData> other = JoinPeer();
        Send(140, ReceiverGroup.MasterClient, Game.ItemViewID);
        Pump(1f, () => Count(client, 141) == 1);
        // One bar of six is 100/6 percent, which is the amount the receipt reports.
        Assert.Equal(100f / 6, Game.Battery.batteryLife);

        Send(140, ReceiverGroup.MasterClient, Game.ItemViewID);
        // A second request 0.1 s later and a request for the unknown id 999 both get zero, and
        // each receipt echoes the id that was asked for.
        Send(140, ReceiverGroup.MasterClient, 999);
        Pump(1.1f, () => Count(client, 141) == 3);
        Game.Battery.batteryLife = 100f;
        Send(140, ReceiverGroup.MasterClient, Game.ItemViewID);
        Pump(2f, () => Count(client, 141) == 4);

        object[][] expected = { new object[] { Game.ItemViewID, 100f / 6 }, new object[] { Game.ItemViewID, 0f }, new object[] { 999, 0f }, new object[] { Game.ItemViewID, 0f } };
        Assert.Equal(expected, client.Where(e => e.Code == 141).Select(e => (object[])e.CustomData));
        Assert.Equal(0, Count(other, 141));
    }

    [Fact]
    public void HostSendsAHelloEveryTwoSecondsAndAnswersAProbeAtOnce()
    {
        // A hello comes by 1 s, then none until 3 s, and a probe at 3.5 s is answered in the same
        // pump.
        List<EventData> client = Room(pluginIsHost: true);
        Pump(1f, () => Count(client, 143) == 1);
        Pump(2.9f);
        Assert.Equal(1, Count(client, 143));
        Pump(3f, () => Count(client, 143) == 2);
        Send(142, ReceiverGroup.MasterClient, 1);
        Pump(3.5f, () => Count(client, 143) == 3);
    }

    [Fact]
    public void ClientWithoutAHelloProbesThreeTimesThenGoesSilentUntilItLeavesOrAHelloComes()
    {
        List<EventData> host = Room(pluginIsHost: false);
        // Probes go at 0, 3 and 6 s and the warning comes with the third; after that, squats send
        // and spend nothing, and leaving and rejoining restarts the probes.
        Pump(0f, () => Count(host, 142) == 1);
        Pump(2.9f);
        Assert.Equal(1, Count(host, 142));
        Pump(3f, () => Count(host, 142) == 2);
        Assert.Equal(0, Warnings());
        Pump(6f, () => Count(host, 142) == 3);
        Assert.Equal(1, Warnings());
        Play(9f, "grab", "crouch");
        Pump(12f);
        Assert.Equal(3, Count(host, 142));
        Assert.Equal(0, Count(host, 140));
        Assert.Equal(100f, Game.Player.EnergyCurrent);

        PhotonNetwork.NetworkingClient.Disconnect();
        Game.Frame(13f);
        JoinPlugin();
        Pump(13f, () => Count(host, 142) == 4);

        Send(143, ReceiverGroup.Others, 1);
        Pump(13f);
        Play(13f, "stand", "crouch");
        Pump(13f, () => Count(host, 140) == 1);
        Assert.Equal(90f, Game.Player.EnergyCurrent);
    }

    [Fact]
    public void ClientWithRequireHostInstalledOffChargesWithoutAHello()
    {
        List<EventData> host = Room(false, "[Multiplayer]\nRequire Host Installed = false\n");
        Play(1f, "grab", "crouch");
        Pump(1f, () => Count(host, 140) == 1);
        Assert.Equal(0, Count(host, 142));
    }

    [Theory]
    [InlineData(150, 150, 0)]
    [InlineData(123, 140, 1)]
    public void EventCodeComesFromTheConfigAndAConflictFallsBackTo140WithAWarning(int configured, int code, int warnings)
    {
        // The codes run request, receipt, probe, hello from the configured base, so 150 gives 150
        // to 153, while 123 is refused and 140 used, with one warning.
        List<EventData> client = Room(true, "[Multiplayer]\nEvent Code = " + configured + "\n");
        Pump(1f, () => Count(client, code + 3) == 1);
        Send((byte)(code + 2), ReceiverGroup.MasterClient, 1);
        Pump(1f, () => Count(client, code + 3) == 2);
        Send((byte)code, ReceiverGroup.MasterClient, Game.ItemViewID);
        Pump(1f, () => Count(client, code + 1) == 1);
        Assert.Equal(warnings, Warnings());
    }
}
