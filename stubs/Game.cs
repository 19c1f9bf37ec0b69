// Stand-in for the game's own types (Assembly-CSharp): the client, players and their network
// transforms, the map overlays and the exile flow, each only as far as the plug-in uses it. They
// record what they were handed and apply it plainly; there is no game loop or server behind them.
using Hazel;
using InnerNet;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace InnerNet
{
	public readonly record struct SentRpc(uint TargetNetId, byte CallId, SendOption Option, int TargetClientId, byte[] Payload);

	public class InnerNetClient
	{
		public enum GameStates { NotJoined, Joined, Started, Ended }

		public int HostId;
		public int ClientId;
		public int GameId;
		public GameStates GameState;
		public float MinSendInterval = 0.1f;
		/// <summary>
		/// Each RPC sent, in order, for the host to read in place of a server.
		/// </summary>
		public readonly List<SentRpc> Sent = new();
		private (uint NetId, byte CallId, SendOption Option, int ClientId) started;

		public MessageWriter StartRpcImmediately(uint targetNetId, byte callId, SendOption option, int targetClientId = -1)
		{
			started = (targetNetId, callId, option, targetClientId);
			return new MessageWriter();
		}

		public void FinishRpcImmediately(MessageWriter message) =>
			Sent.Add(new SentRpc(started.NetId, started.CallId, started.Option, started.ClientId, message.ToByteArray()));
	}

	public class InnerNetObject : MonoBehaviour
	{
		public uint NetId;
		public bool AmOwner;
	}
}

public sealed class AmongUsClient : InnerNetClient
{
	public static AmongUsClient? Instance;
}

public sealed class NetworkedPlayerInfo
{
	public bool IsDead;
}

public sealed class PlayerControl : InnerNetObject
{
	public static PlayerControl? LocalPlayer;
	public static readonly List<PlayerControl> AllPlayerControls = new();
	private static uint nextNetId = 1;

	public byte PlayerId;
	public bool moveable;
	public bool roleAssigned;
	public NetworkedPlayerInfo? Data;
	public CustomNetworkTransform NetTransform = null!;
	/// <summary>
	/// The call ids that reached the game's own HandleRpc.
	/// </summary>
	public readonly List<byte> HandledRpcs = new();

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void HandleRpc(byte callId, MessageReader reader) => HandledRpcs.Add(callId);

	/// <summary>
	/// Spawns a player as the game does: one object with its control, network transform, body,
	/// physics, animations, renderer and collider.
	/// </summary>
	public static PlayerControl Spawn(byte playerId, bool local, Vector2 position)
	{
		var gameObject = new GameObject("Player " + playerId);
		var player = gameObject.AddComponent<PlayerControl>();
		var transform = gameObject.AddComponent<CustomNetworkTransform>();
		var physics = gameObject.AddComponent<PlayerPhysics>();
		transform.body = gameObject.AddComponent<Rigidbody2D>();
		transform.body.position = position;
		physics.Animations = gameObject.AddComponent<PlayerAnimations>();
		physics.myPlayer = player;
		gameObject.AddComponent<Renderer>();
		gameObject.AddComponent<Collider2D>();
		player.PlayerId = playerId;
		player.Data = new NetworkedPlayerInfo();
		player.NetTransform = transform;
		foreach (var netObject in new InnerNetObject[] { player, physics, transform }) {
			netObject.NetId = nextNetId++;
			netObject.AmOwner = local;
		}
		AllPlayerControls.Add(player);
		if (local) LocalPlayer = player;
		return player;
	}
}

public sealed class CustomNetworkTransform : InnerNetObject
{
	public Rigidbody2D body = null!;
	public ushort lastSequenceId;
	public bool isPaused;
	/// <summary>
	/// The owner's positions waiting for Serialize.
	/// </summary>
	public readonly Queue<Vector2> sendQueue = new();
	/// <summary>
	/// Received positions waiting for FixedUpdate.
	/// </summary>
	public readonly Queue<Vector2> incomingPosQueue = new();
	public readonly List<byte> HandledRpcs = new();

	private static bool Newer(ushort value, ushort previous) => unchecked((ushort)(value - previous)) is > 0 and < 0x8000;

	public bool IsInMiddleOfAnimationThatMakesPlayerInvisible() =>
		GetComponent<PlayerPhysics>() is { } physics && physics.Animations.Playing is "EnterVent" or "ExitVent";

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void HandleRpc(byte callId, MessageReader reader) => HandledRpcs.Add(callId);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void FixedUpdate()
	{
		if (AmOwner) sendQueue.Enqueue(body.position);
		else if (incomingPosQueue.TryDequeue(out var next)) body.position = next;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Serialize(MessageWriter writer, bool initialState)
	{
		if (sendQueue.Count == 0) return false;
		while (sendQueue.TryDequeue(out var position)) {
			writer.Write(++lastSequenceId);
			NetHelpers.WriteVector2(position, writer);
		}
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Deserialize(MessageReader reader, bool initialState)
	{
		var sequenceId = reader.ReadUInt16();
		var position = NetHelpers.ReadVector2(reader);
		if (!initialState && !Newer(sequenceId, lastSequenceId)) return;
		lastSequenceId = sequenceId;
		incomingPosQueue.Enqueue(position);
	}

	public void SnapTo(Vector2 position, ushort sid)
	{
		if (!Newer(sid, lastSequenceId)) return;
		body.position = position;
		lastSequenceId = sid;
	}

	public void ClearPositionQueues() => incomingPosQueue.Clear();
}

public sealed class PlayerAnimations : MonoBehaviour
{
	/// <summary>
	/// The animation playing: Idle, Walk, Spawn, EnterVent or ExitVent.
	/// </summary>
	public string Playing = "Idle";

	public bool IsPlayingSpawnAnimation() => Playing == "Spawn";
}

public sealed class PlayerPhysics : InnerNetObject
{
	public PlayerControl myPlayer = null!;
	public PlayerAnimations Animations = null!;
	public bool DoingCustomAnimation;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void HandleAnimation(bool amDead) =>
		Animations.Playing = myPlayer.NetTransform.body.velocity.sqrMagnitude > 0.01f ? "Walk" : "Idle";
}

public static class NetHelpers
{
	// A position goes over the network as two ushorts spanning -50..50.
	private const float Minimum = -50, Range = 100;

	public static void WriteVector2(Vector2 vector, MessageWriter writer)
	{
		writer.Write(Pack(vector.x));
		writer.Write(Pack(vector.y));
	}

	public static Vector2 ReadVector2(MessageReader reader) => new(Unpack(reader.ReadUInt16()), Unpack(reader.ReadUInt16()));

	private static ushort Pack(float value) => (ushort)Math.Round(Math.Clamp((value - Minimum) / Range, 0, 1) * ushort.MaxValue);

	private static float Unpack(ushort value) => Minimum + Range * value / ushort.MaxValue;
}

public sealed class ShipStatus : MonoBehaviour
{
	public static ShipStatus? Instance;
}

public sealed class MeetingHud : MonoBehaviour
{
	public static MeetingHud? Instance;
}

public sealed class MainMenuManager : MonoBehaviour { }

public enum SystemTypes : byte { Hallway, Storage, Cafeteria, Admin, Electrical }

public sealed class CounterArea
{
	public SystemTypes RoomType;
	/// <summary>
	/// The count the area shows.
	/// </summary>
	public int Count { get; private set; }

	public void UpdateCount(int count) => Count = count;
}

public sealed class MapCountOverlay : MonoBehaviour
{
	public CounterArea[] CountAreas = [];

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDisable() { }
}

public sealed class SurvCamera
{
	public string CamName = "";
}

public sealed class PlanetSurveillanceMinigame : MonoBehaviour
{
	public int currentCamera;
	public SurvCamera[] survCameras = [];

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Update() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Close() => Destroy(gameObject);
}

public sealed class LogicGameFlowNormal
{
	/// <summary>
	/// Over when fewer than two players live.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool IsGameOverDueToDeath() => PlayerControl.AllPlayerControls.Count(player => player.Data is { IsDead: false }) < 2;
}

public sealed class ExileController
{
	public LogicGameFlowNormal LogicFlow = new();

	/// <summary>
	/// Ends the exile, and the game when the game-over check says so.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void WrapUp()
	{
		if (LogicFlow.IsGameOverDueToDeath()) AmongUsClient.Instance!.GameState = InnerNetClient.GameStates.Ended;
	}
}
