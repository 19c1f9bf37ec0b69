/*
 * Replaces the game's native network movement with its own RPC stream once the host agrees. Update
 * opens a session with a random nonce and repeatedly sends a reliable handshake RPC 249 to the
 * host. Acknowledgement marks the session Active when the echo matches, and any accepted sample
 * also refreshes it. While Active, the local transform's native sends are suppressed and its
 * positions go out as RPC 249 samples from FixedUpdate. Incoming RPC 248 messages fill a
 * MovementTimeline per remote NetId. LateUpdate samples that timeline to place each remote and
 * drive its animation, while native playback and duplicate deserialization are skipped for those
 * remotes.
 */
using AmongUsVerified.Movement;
using Hazel;
using HarmonyLib;
using InnerNet;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NoCheatersAmongUs.Information;

public sealed class MovementObserver : MonoBehaviour
{
	/// <summary>
	/// Per-remote playback state keyed by NetId in Remotes; created only on a control message.
	/// </summary>
	internal sealed class Remote
	{
		internal CustomNetworkTransform Transform = null!;
		internal PlayerPhysics? Physics;
		/// <summary>
		/// True only while LateUpdate calls HandleAnimation, which lets the patched call through.
		/// </summary>
		internal bool PresentingAnimation;
		internal readonly MovementTimeline Timeline = new();
	}

	[HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.HandleAnimation))]
	private static class RenderAlignedAnimation
	{
		private static bool Prefix(PlayerPhysics __instance)
		{
			// Inactive sessions, the local player and players without a PlayerControl keep native
			// animation.
			if (!Active || __instance.AmOwner || !__instance.myPlayer) return true;
			var transform = __instance.myPlayer.NetTransform;
			// For a playable remote with a buffer, native HandleAnimation runs only when
			// LateUpdate presents it, so the animation follows the sampled position.
			return !CanPlay(transform) || !Remotes.TryGetValue(transform.NetId, out var remote) || remote.PresentingAnimation;
		}
	}

	internal static readonly Dictionary<uint, Remote> Remotes = new();
	/// <summary>
	/// Zero means no session; Update draws it from 1 to int.MaxValue - 1, so it is never zero once
	/// set.
	/// </summary>
	private static uint nonce;
	/// <summary>
	/// Time of the last matching echo or accepted sample; Active lapses 12 seconds after it.
	/// </summary>
	private static double acknowledged;
	private static double nextHello;
	private static double nextSample;
	private static double nextStats;
	private static int gameId;
	private static int clientId;
	private static int phase = -1;
	private static int sent;
	private static int received;
	private static Vector2 lastSent;
	private static double sentAt;
	private static double maxSendGap;
	private static bool moving;

	public MovementObserver(nint pointer) : base(pointer) { }

	/// <summary>
	/// Requires a joined or started game whose host id equals int.MaxValue - 1.
	/// </summary>
	private static bool Session => AmongUsClient.Instance != null &&
		PlayerControl.LocalPlayer != null && AmongUsClient.Instance.HostId == int.MaxValue - 1 &&
		(AmongUsClient.Instance.GameState == InnerNetClient.GameStates.Joined ||
		 AmongUsClient.Instance.GameState == InnerNetClient.GameStates.Started);

	internal static bool Active => Session && nonce != 0 && acknowledged > 0 &&
		Time.realtimeSinceStartupAsDouble - acknowledged < 12;

	private static void Reset()
	{
		// Clears native queues and velocity so remotes do not replay stale native data once
		// buffering stops.
		foreach (var remote in Remotes.Values)
			if (remote.Transform) {
				remote.Transform.ClearPositionQueues();
				if (remote.Transform.body) remote.Transform.body.velocity = Vector2.zero;
			}
		Remotes.Clear();
		nonce = 0;
		// gameId, clientId and phase are kept; Update overwrites them when it starts the next
		// session.
		nextStats = nextSample = nextHello = acknowledged = 0;
		sent = received = 0;
		sentAt = maxSendGap = 0;
		moving = false;
	}

	public void OnDestroy() => Reset();

	public void Update()
	{
		if (!Session) {
			if (nonce != 0) Reset();
			return;
		}
		var client = AmongUsClient.Instance;
		var state = (int)client.GameState;
		// Moving from Joined to Started also counts as a new session, so the handshake and
		// acknowledgement start over.
		if (nonce == 0 || gameId != client.GameId || clientId != client.ClientId || phase != state) {
			Reset();
			gameId = client.GameId;
			clientId = client.ClientId;
			phase = state;
			nonce = (uint)System.Random.Shared.Next(1, int.MaxValue);
		}
		var now = Time.realtimeSinceStartupAsDouble;
		if (now >= nextHello) {
			// The handshake repeats every second until acknowledged, then every four seconds to
			// keep the acknowledgement fresh.
			nextHello = now + (Active ? 4 : 1);
			var negotiation = client.StartRpcImmediately(PlayerControl.LocalPlayer.NetId, 249, SendOption.Reliable, client.HostId);
			negotiation.Write((byte)0);
			negotiation.Write(nonce);
			negotiation.Write((byte)1);
			client.FinishRpcImmediately(negotiation);
		}
		if (now >= nextStats && Active) {
			nextStats = now + 10;
			InformationCompatibility.Output.LogInfo($"Movement v1: sent={sent}, received={received}, maxSendGapMs={maxSendGap * 1000:F1}, physicsMs={Time.fixedDeltaTime * 1000:F1}, nativeSendMs={client.MinSendInterval * 1000:F1}, buffers={Remotes.Count}");
			// The gap is reported per ten-second window.
			maxSendGap = 0;
		}
	}

	public void LateUpdate()
	{
		if (!Active) return;
		var now = Time.realtimeSinceStartupAsDouble;
		foreach (var remote in Remotes.Values) {
			var transform = remote.Transform;
			// Remotes that cannot play or have no sample yet keep their current position.
			if (!CanPlay(transform) || !remote.Timeline.TrySample(now, out var sample, out var sampledVelocityX, out var sampledVelocityY)) continue;
			var position = new Vector2(sample.X, sample.Y);
			transform.body.position = position;
			// Keeps the existing z so depth sorting is unchanged.
			transform.transform.position = new Vector3(position.x, position.y, transform.transform.position.z);
			if (!remote.Physics) remote.Physics = transform.GetComponent<PlayerPhysics>();
			if (!remote.Physics) continue;
			// Keep Unity animators on the same rendered clock as the body.
			remote.PresentingAnimation = true;
			try {
				// The sampled velocity, capped at 12, is on the body only for the duration of the
				// HandleAnimation call.
				transform.body.velocity = Vector2.ClampMagnitude(new Vector2(sampledVelocityX, sampledVelocityY), 12f);
				var data = remote.Physics.myPlayer.Data;
				remote.Physics.HandleAnimation(data != null && data.IsDead);
			}
			finally {
				// Zeroed in finally so physics never moves the body itself, even if animation
				// throws.
				transform.body.velocity = Vector2.zero;
				remote.PresentingAnimation = false;
			}
		}
	}

	/// <summary>
	/// Any false condition hands the transform back to native playback: own player, pause,
	/// invisible or scripted animation, a meeting, or hidden by fog.
	/// </summary>
	private static bool CanPlay(CustomNetworkTransform transform) =>
		transform && transform.body && !transform.AmOwner && !transform.isPaused &&
		!transform.IsInMiddleOfAnimationThatMakesPlayerInvisible() &&
		!MeetingHud.Instance && !InformationCompatibility.Hidden.ContainsKey(transform.NetId) &&
		!IsScriptedAnimation(transform);

	private static bool IsScriptedAnimation(CustomNetworkTransform transform)
	{
		var physics = transform.GetComponent<PlayerPhysics>();
		return physics && (physics.DoingCustomAnimation ||
			(physics.Animations && physics.Animations.IsPlayingSpawnAnimation()));
	}

	[HarmonyPatch(typeof(PlayerControl), nameof(PlayerControl.HandleRpc))]
	private static class Acknowledgement
	{
		private static bool Prefix(PlayerControl __instance, byte __0, MessageReader __1)
		{
			// Only RPC 249 on the local player is handled; the exact 6-byte echo of 0, nonce, 1
			// refreshes the acknowledgement, and any other 249 is swallowed.
			if (__0 != 249 || !Session || __instance != PlayerControl.LocalPlayer) return true;
			if (__1.Length - __1.Position != 6) return false;
			if (__1.ReadByte() == 0 && __1.ReadUInt32() == nonce && __1.ReadByte() == 1)
				acknowledged = Time.realtimeSinceStartupAsDouble;
			return false;
		}
	}

	[HarmonyPatch(typeof(CustomNetworkTransform), nameof(CustomNetworkTransform.HandleRpc))]
	private static class Incoming
	{
		private static bool Prefix(CustomNetworkTransform __instance, byte __0, MessageReader __1)
		{
			// The host's stream arrives as RPC 248 on each remote transform; the owner's own
			// transform is left alone.
			if (__0 != 248 || !Session || __instance.AmOwner) return true;
			// Header is nonce, kind, epoch, sequence and visibility, 12 bytes; a visible payload
			// adds 8 more bytes holding the sample time and the position.
			if (__1.Length - __1.Position < 12 || __1.ReadUInt32() != nonce) return false;
			var kind = __1.ReadByte();
			var epoch = __1.ReadUInt32();
			var sequence = __1.ReadUInt16();
			var visible = __1.ReadBoolean();
			// Kind 0 is control and kind 1 a sample; samples must be visible, and the byte count
			// must match exactly, so a visible message totals 20 bytes.
			if (kind > 1 || __1.Length - __1.Position != (visible ? 8 : 0) || (!visible && kind != 0)) return false;
			var time = visible ? __1.ReadSingle() : 0;
			var position = visible ? NetHelpers.ReadVector2(__1) : Vector2.zero;
			if (!Remotes.TryGetValue(__instance.NetId, out var remote)) {
				if (kind != 0) return false; // Missed the baseline; wait rather than invent a neighbor.
				remote = new Remote { Transform = __instance };
				Remotes[__instance.NetId] = remote;
			}
			var sample = new MovementTimeline.Sample(time, position.x, position.y);
			var nowSeconds = Time.realtimeSinceStartupAsDouble;
			if (kind == 0) {
				// A control message the timeline rejects is dropped; an accepted one clears native
				// queues, stops the body and updates fog visibility.
				if (!remote.Timeline.Control(epoch, sequence, visible, sample, nowSeconds)) return false;
				__instance.ClearPositionQueues();
				if (__instance.body) __instance.body.velocity = Vector2.zero;
				InformationCompatibility.ApplyMovementVisibility(__instance, visible, position, sequence);
			}
			else if (remote.Timeline.Push(epoch, sequence, sample, nowSeconds)) {
				received++;
				// Accepted samples keep the session Active even between handshake echoes.
				acknowledged = nowSeconds;
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(CustomNetworkTransform), nameof(CustomNetworkTransform.Deserialize))]
	private static class IgnoreDuplicateStream
	{
		/// <summary>
		/// While Active, skips only non-initial deserialization, for remotes already buffered, so
		/// native data does not fight the timeline.
		/// </summary>
		private static bool Prefix(CustomNetworkTransform __instance, bool __1) =>
			__1 || !Active || __instance.AmOwner || !Remotes.ContainsKey(__instance.NetId);
	}

	[HarmonyPatch(typeof(CustomNetworkTransform), nameof(CustomNetworkTransform.Serialize))]
	private static class SuppressNativeSend
	{
		private static bool Prefix(CustomNetworkTransform __instance, bool __1, ref bool __result)
		{
			if (__1 || !Active || !__instance.AmOwner) return true;
			// The native queue is emptied and nothing is reported dirty, so only the custom stream
			// carries the owner's movement.
			__instance.sendQueue.Clear();
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(CustomNetworkTransform), nameof(CustomNetworkTransform.FixedUpdate))]
	private static class PlaybackAndSend
	{
		private static bool Prefix(CustomNetworkTransform __instance)
		{
			// Skips native interpolation only for buffered remotes that can play; LateUpdate
			// places them instead.
			if (!Active || __instance.AmOwner || !CanPlay(__instance) || !Remotes.TryGetValue(__instance.NetId, out _)) return true;
			__instance.ClearPositionQueues();
			__instance.body.velocity = Vector2.zero;
			return false;
		}

		private static void Postfix(CustomNetworkTransform __instance)
		{
			if (!Active || !__instance.AmOwner || !__instance.body) return;
			// Cleared before the pause checks so the native queue never builds up while Active.
			__instance.sendQueue.Clear();
			if (__instance.isPaused || MeetingHud.Instance || __instance.IsInMiddleOfAnimationThatMakesPlayerInvisible()) return;
			var now = Time.realtimeSinceStartupAsDouble;
			if (now < nextSample) return;
			var desired = __instance.body.position;
			var changed = (desired - lastSent).sqrMagnitude > 1e-6f;
			// Moves above 0.001 units count as changes; while still, a sample goes out every 0.1
			// seconds, plus one more right after stopping because moving is still true.
			if (!changed && !moving && now - sentAt < 0.1) return;
			// The spacing is at least 18 ms; with a 0.04 s physics step it is 36 ms.
			nextSample = now + Math.Max(0.018, Time.fixedDeltaTime * 0.9);
			if (sentAt > 0) maxSendGap = Math.Max(maxSendGap, now - sentAt);
			sentAt = now;
			lastSent = desired;
			moving = changed;
			// The sequence wraps from 65535 to 0, and the millisecond timestamp wraps through
			// unchecked as well.
			__instance.lastSequenceId = unchecked((ushort)(__instance.lastSequenceId + 1));
			var client = AmongUsClient.Instance;
			// Samples are sent unreliable as kind 1, nonce, sequence, timestamp and position.
			var message = client.StartRpcImmediately(PlayerControl.LocalPlayer.NetId, 249, SendOption.None, client.HostId);
			message.Write((byte)1);
			message.Write(nonce);
			message.Write(__instance.lastSequenceId);
			message.Write(unchecked((uint)(now * 1000)));
			NetHelpers.WriteVector2(desired, message);
			client.FinishRpcImmediately(message);
			sent++;
		}
	}
}
