/*
 * Tests the movement stream. The local player sends negotiation op 0 under RPC 249 with a nonce,
 * repeating it until an acknowledgement with the same nonce arrives, then sends position samples
 * as op 1 in place of native sync. A new game id starts a fresh negotiation. Other players'
 * samples under RPC 248 are played back between samples, and native updates for them are dropped.
 */
using BepInEx.Logging;
using Hazel;
using UnityEngine;
using Xunit;

namespace NoCheatersAmongUs.Tests;

public sealed class MovementTests
{
	/// <summary>
	/// Starts a game and returns the nonce of its first negotiation, acknowledged when asked.
	/// </summary>
	private static uint Negotiate(bool acknowledge)
	{
		Host.Frames(1 / 60.0);
		var negotiation = Host.Sent(249, 0)[0];
		// Six bytes: one op byte, a four-byte nonce, and a trailing byte that must read 1.
		Assert.Equal(6, negotiation.Length);
		Assert.Equal(0, negotiation.ReadByte());
		var nonce = negotiation.ReadUInt32();
		Assert.Equal(1, negotiation.ReadByte());
		if (acknowledge) Host.Local.HandleRpc(249, Host.Message((byte)0, nonce, (byte)1));
		return nonce;
	}

	[Fact]
	public void NegotiationRepeatsUntilAcknowledged()
	{
		Host.NewGame();
		var nonce = Negotiate(false);
		Assert.NotEqual(0u, nonce);
		// Neither a wrong nonce nor a correct one with an extra trailing byte counts as an
		// acknowledgement, so over 2.2 seconds the negotiation goes out three times in all and
		// nothing reaches the native handler.
		Host.Local.HandleRpc(249, Host.Message((byte)0, nonce + 1, (byte)1));
		Host.Local.HandleRpc(249, Host.Message((byte)0, nonce, (byte)1, (byte)0));
		Host.Frames(2.2);
		Assert.Equal(3, Host.Sent(249, 0).Length);
		Assert.Empty(Host.Local.HandledRpcs);

		// After a valid acknowledgement the count stops at four and samples start.
		Host.Local.HandleRpc(249, Host.Message((byte)0, nonce, (byte)1));
		Host.Frames(1);
		Assert.Equal(4, Host.Sent(249, 0).Length);
		Host.Frames(3.5);
		Assert.Equal(4, Host.Sent(249, 0).Length);
		Assert.True(Host.Sent(249, 1).Length > 0);
		Assert.Contains(ManualLogSource.Lines, line => line.Contains("Movement v1: sent="));

		// A new game id must renew the nonce, and samples stop until that nonce is acknowledged.
		Host.Client.GameId += 100;
		Host.Frames(1 / 60.0);
		var renewed = Host.Sent(249, 0)[^1];
		Assert.Equal(0, renewed.ReadByte());
		Assert.NotEqual(nonce, renewed.ReadUInt32());
		var samples = Host.Sent(249, 1).Length;
		Host.Frames(0.5);
		Assert.Equal(samples, Host.Sent(249, 1).Length);
	}

	[Fact]
	public void StreamedPlayersArePlayedBackBetweenSamples()
	{
		var other = Host.NewGame();
		var nonce = Negotiate(true);
		var transform = other.NetTransform;
		var animations = other.GetComponent<PlayerAnimations>()!;
		// Builds an RPC 248 message in which kind 0 is a control and 1 a sample, followed by
		// sequence, sender time and x.
		MessageReader Stream(uint withNonce, byte kind, ushort sequence, float time, float x) =>
			Host.Message(withNonce, kind, 1u, sequence, true, time, new Vector2(x, 0));

		// A control with the wrong nonce is ignored, so the sample after it is refused too and the
		// body stays at its start (3, 4).
		transform.HandleRpc(248, Stream(nonce + 1, 0, 1, 10, 5));
		transform.HandleRpc(248, Stream(nonce, 1, 1, 10, 5));
		Host.Frames(0.1);
		Assert.Equal(new Vector2(3, 4), transform.body.position);

		// An accepted control moves the body at once.
		transform.HandleRpc(248, Stream(nonce, 0, 1, 10, 0));
		Assert.Equal(0, transform.body.position.x, 2);
		Host.Frames(0.1);
		transform.HandleRpc(248, Stream(nonce, 1, 2, 10.1f, 1));
		Host.Frames(0.1);
		transform.HandleRpc(248, Stream(nonce, 1, 3, 10.2f, 2));
		// Native position updates and queued positions must be discarded while the stream drives
		// the body.
		transform.Deserialize(Host.Message((ushort)100, new Vector2(9, 9)), false);
		transform.incomingPosQueue.Enqueue(new Vector2(9, 9));
		Host.Frames(1 / 60.0);
		// Samples at x 1 and 2 are played back behind their arrival, so x lies strictly between
		// them.
		Assert.InRange(transform.body.position.x, 1.01f, 1.99f);
		Assert.Equal(0, transform.body.position.y, 2);
		Assert.Equal("Walk", animations.Playing);
		Assert.Equal(Vector2.zero, transform.body.velocity);
		Assert.Empty(transform.HandledRpcs);
		Assert.Empty(transform.incomingPosQueue);

		// With zero velocity, HandleAnimation(false) must not replace the Walk played back from
		// the stream.
		transform.body.velocity = Vector2.zero;
		other.GetComponent<PlayerPhysics>()!.HandleAnimation(false);
		Assert.Equal("Walk", animations.Playing);
	}

	[Fact]
	public void OwnerSendsItsPositionInPlaceOfNativeSync()
	{
		Host.NewGame();
		var transform = Host.Local.NetTransform;
		var nonce = Negotiate(false);
		Host.Frames(1 / 60.0);
		// Until acknowledged, native sync still runs.
		Assert.True(transform.Serialize(new MessageWriter(), false));
		Host.Local.HandleRpc(249, Host.Message((byte)0, nonce, (byte)1));

		var before = Host.Sent(249, 1).Length;
		Host.Frames(1);
		// Standing still, about ten samples a second go out.
		Assert.InRange(Host.Sent(249, 1).Length - before, 8, 11);
		var sample = Host.Sent(249, 1)[^1];
		// 15 bytes: op 1, nonce 4, sequence 2, four more bytes, then the position in the last
		// four.
		Assert.Equal(15, sample.Length);
		sample.ReadByte();
		sample.ReadUInt32();
		Assert.Equal(transform.lastSequenceId, sample.ReadUInt16());
		sample.ReadUInt32();
		Assert.True(Vector2.Distance(new Vector2(1, 2), NetHelpers.ReadVector2(sample)) < 0.01f);

		var standing = Host.Sent(249, 1).Length;
		for (var frame = 0; frame < 60; frame++) {
			transform.body.position = new Vector2(frame * 0.05f, 0);
			Engine.Frame(1 / 60.0);
		}
		// Moving 0.05 per frame raises the rate to about thirty samples a second, while native
		// Serialize writes nothing and queues nothing.
		Assert.InRange(Host.Sent(249, 1).Length - standing, 29, 31);
		var writer = new MessageWriter();
		Assert.False(transform.Serialize(writer, false));
		Assert.Empty(writer.ToByteArray());
		Assert.Empty(transform.sendQueue);
	}
}
