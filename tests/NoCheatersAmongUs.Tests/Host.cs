using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Hazel;
using InnerNet;
using NoCheatersAmongUs.Information;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NoCheatersAmongUs.Tests;

/// <summary>
/// Plays the host: loads the plug-in once through the stand-in chainloader, with a config file that
/// turns detailed visibility logging on, and starts a new server-hosted game for each test.
/// </summary>
internal static class Host
{
	private static int gameId;

	static Host()
	{
		Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.nocheatersamongus.information.cfg"),
			"[Diagnostics]\nDetailedVisibilityLogging = true\n");
		IL2CPPChainloader.Instance.LoadPlugins(typeof(InformationCompatibility).Assembly);
		LoadLog = ManualLogSource.Lines.ToArray();
	}

	/// <summary>
	/// What the plug-in logged while it loaded; each new game starts with an empty log.
	/// </summary>
	internal static readonly string[] LoadLog;

	internal static AmongUsClient Client => AmongUsClient.Instance!;
	internal static PlayerControl Local => PlayerControl.LocalPlayer!;

	/// <summary>
	/// Starts a started, server-hosted game with the map, a ready local player at (1, 2) and returns
	/// the other player, at (3, 4).
	/// </summary>
	internal static PlayerControl NewGame()
	{
		foreach (var player in PlayerControl.AllPlayerControls) UnityEngine.Object.Destroy(player.gameObject);
		PlayerControl.AllPlayerControls.Clear();
		ManualLogSource.Lines.Clear();
		AmongUsClient.Instance = new AmongUsClient { HostId = int.MaxValue - 1, ClientId = 7, GameId = ++gameId, GameState = InnerNetClient.GameStates.Started };
		ShipStatus.Instance ??= new GameObject("Ship").AddComponent<ShipStatus>();
		var local = PlayerControl.Spawn(0, true, new Vector2(1, 2));
		local.moveable = local.roleAssigned = true;
		return PlayerControl.Spawn(1, false, new Vector2(3, 4));
	}

	internal static void Frames(double seconds)
	{
		for (var frame = 0; frame < Math.Max(1, Math.Round(seconds * 60)); frame++) Engine.Frame(1 / 60.0);
	}

	internal static MessageReader Message(params object[] values)
	{
		var writer = new MessageWriter();
		foreach (var value in values) {
			switch (value) {
				case bool flag: writer.Write(flag); break;
				case byte number: writer.Write(number); break;
				case ushort number: writer.Write(number); break;
				case uint number: writer.Write(number); break;
				case float number: writer.Write(number); break;
				case string text: writer.Write(text); break;
				case Vector2 position: NetHelpers.WriteVector2(position, writer); break;
			}
		}
		return MessageReader.Get(writer.ToByteArray());
	}

	/// <summary>
	/// A reader over each RPC with this call id, and this first payload byte when one is given, that
	/// the plug-in sent in this game.
	/// </summary>
	internal static MessageReader[] Sent(byte callId, byte? first = null) => Client.Sent
		.Where(rpc => rpc.CallId == callId && (first is null || rpc.Payload[0] == first))
		.Select(rpc => MessageReader.Get(rpc.Payload)).ToArray();
}
