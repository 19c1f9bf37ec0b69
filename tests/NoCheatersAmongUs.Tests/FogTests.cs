/*
 * Tests the fog feature. A server message under RPC 252, carrying a visible flag, a ushort
 * sequence and, when visible, a position, hides or reveals another player's network transform, and
 * the tests check rendering, colliders, queued movement and velocity on each side of that switch.
 * Position updates for a hidden player or one far off are dropped. The observer announces itself
 * under RPC 250 once the local player can move, then keeps hidden players hidden every frame until
 * the game ends. The diagnostics string it sends caps its plugin list at eight and its size at 680
 * UTF-8 bytes.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using InnerNet;
using System.Text;
using UnityEngine;
using Xunit;

namespace NoCheatersAmongUs.Tests;

public sealed class FogTests
{
	[Fact]
	public void VisibilityMessageHidesThenRevealsAnotherPlayer()
	{
		var other = Host.NewGame();
		var transform = other.NetTransform;
		var (renderer, collider) = (other.GetComponent<Renderer>()!, other.GetComponent<Collider2D>()!);
		// A collider that starts disabled checks that revealing restores only what hiding turned
		// off: it must still be off at the end.
		var wasOff = other.gameObject.AddComponent<Collider2D>();
		wasOff.enabled = false;
		transform.body.velocity = new Vector2(1, 1);
		transform.incomingPosQueue.Enqueue(new Vector2(9, 9));
		// Hiding with sequence 5 must force rendering off, disable the collider, empty the queued
		// positions and zero the velocity set just above.
		transform.HandleRpc(252, Host.Message(false, (ushort)5));
		Assert.True(renderer.forceRenderingOff);
		Assert.False(collider.enabled);
		Assert.Empty(transform.incomingPosQueue);
		Assert.Equal(Vector2.zero, transform.body.velocity);

		// The reveal carries a position, and the body must land within 0.03 of it; an empty
		// HandledRpcs means neither 252 message reached the native handler.
		transform.HandleRpc(252, Host.Message(true, (ushort)6, new Vector2(5, 6)));
		Assert.True(Vector2.Distance(transform.body.position, new Vector2(5, 6)) < 0.03f);
		Assert.False(renderer.forceRenderingOff);
		Assert.True(collider.enabled);
		Assert.False(wasOff.enabled);
		Assert.Empty(transform.HandledRpcs);

		// On the local player's own transform, 252 is passed through to the native handler and
		// hides nothing.
		Host.Local.NetTransform.HandleRpc(252, Host.Message(false, (ushort)7));
		Assert.Equal([252], Host.Local.NetTransform.HandledRpcs);
		// Once the client state is Joined rather than a running game, a 252 on another player is
		// passed through as well and leaves rendering on.
		Host.Client.GameState = InnerNetClient.GameStates.Joined;
		transform.HandleRpc(252, Host.Message(false, (ushort)7));
		Assert.Equal([252], transform.HandledRpcs);
		Assert.False(renderer.forceRenderingOff || Host.Local.GetComponent<Renderer>()!.forceRenderingOff);
	}

	[Fact]
	public void MovementOfHiddenOrParkedPlayersIsDropped()
	{
		var other = Host.NewGame();
		var parked = PlayerControl.Spawn(2, false, new Vector2(40, 40)).NetTransform;
		var visible = PlayerControl.Spawn(3, false, new Vector2(0, 0)).NetTransform;
		// Hides other with sequence 1. The same update with sequence 2 then goes to all three, and
		// only the visible nearby player takes it; the hidden one and the one spawned at (40, 40)
		// keep lastSequenceId 0.
		other.NetTransform.HandleRpc(252, Host.Message(false, (ushort)1));
		foreach (var transform in new[] { other.NetTransform, parked, visible })
			transform.Deserialize(Host.Message((ushort)2, new Vector2(7, 7)), false);
		Assert.Equal(0, other.NetTransform.lastSequenceId);
		Assert.Equal(0, parked.lastSequenceId);
		Assert.Equal(2, visible.lastSequenceId);

		// With its second argument true, the update is applied even to the hidden player.
		other.NetTransform.Deserialize(Host.Message((ushort)3, new Vector2(7, 7)), true);
		Assert.Equal(3, other.NetTransform.lastSequenceId);
	}

	[Fact]
	public void ObserverAnnouncesOnceReadyAndKeepsHiddenPlayersHidden()
	{
		var other = Host.NewGame();
		// While the local player cannot move, nothing is announced under RPC 250.
		Host.Local.moveable = false;
		Host.Frames(0.5);
		Assert.Empty(Host.Sent(250));

		Host.Local.moveable = true;
		Host.Frames(0.5);
		Host.Frames(2);
		var sent = Host.Sent(250);
		// First bytes expected in order: 4, then 5 with the diagnostics string, then 4 again
		// within the following two seconds.
		Assert.Equal([4, 5, 4], sent.Select(message => message.ReadByte()));
		Assert.StartsWith("compat=0.5.3; game=", sent[1].ReadString());
		Assert.Contains(ManualLogSource.Lines, line => line.Contains("Explicit visibility observer active"));

		var renderer = other.GetComponent<Renderer>()!;
		other.NetTransform.HandleRpc(252, Host.Message(false, (ushort)1));
		// Undoes the hide by hand; the observer's next frames must force rendering off again and
		// zero the velocity.
		renderer.forceRenderingOff = false;
		other.NetTransform.body.velocity = new Vector2(2, 0);
		Host.Frames(2);
		Assert.True(renderer.forceRenderingOff);
		Assert.Equal(Vector2.zero, other.NetTransform.body.velocity);
		Assert.Contains(ManualLogSource.Lines, line => line.Contains("Fog state:") && line.Contains("p1:pos=(3.00, 4.00, 0.00),sid=0,hidden=True"));

		// When the game ends, a single frame restores rendering and colliders for hidden players.
		Host.Client.GameState = InnerNetClient.GameStates.Ended;
		Host.Frames(1 / 60.0);
		Assert.False(renderer.forceRenderingOff);
		Assert.True(other.GetComponent<Collider2D>()!.enabled);
	}

	[Fact]
	public void DiagnosticsListAtMostEightPluginsWithin680Bytes()
	{
		Host.NewGame();
		var plugins = IL2CPPChainloader.Instance.Plugins;
		// Registers nine fake plugins with the given id prefix, starts a new game so the
		// diagnostics go out, removes the fakes, and returns the string from the second RPC 250
		// message after its op byte.
		string Diagnostics(string guid)
		{
			for (var index = 0; index < 9; index++)
				plugins[guid + index] = new PluginInfo { Metadata = new BepInPlugin(guid + index, "Other", "1.0") };
			Host.NewGame();
			Host.Frames(1 / 60.0);
			foreach (var key in plugins.Keys.Where(key => key.StartsWith(guid))) plugins.Remove(key);
			var message = Host.Sent(250)[1];
			message.ReadByte();
			return message.ReadString();
		}

		var listed = Diagnostics("other.plugin.");
		// loaded=10 counts the nine fakes plus this plugin, which is listed right after the count.
		Assert.Contains("; loaded=10; com.nocheatersamongus.information@0.5.3; ", listed);
		Assert.Equal(8, listed.Count(character => character == '@'));
		// Each 'é' takes two bytes in UTF-8, so each fake id is about 121 bytes and nine of them
		// would be about 1089; the string must still fit in 680.
		Assert.True(Encoding.UTF8.GetByteCount(Diagnostics(new string('é', 60))) <= 680);
	}
}
