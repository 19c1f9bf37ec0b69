// The host's part, played by the stand-ins in stubs/: a server-hosted, started game with the map,
// a local player that can move and has a role, and one other player. The plug-in is loaded through
// the stand-in chainloader, about three seconds of frames run, and each RPC it sent is printed.
using BepInEx.Unity.IL2CPP;
using InnerNet;
using NoCheatersAmongUs.Information;
using System;
using System.Linq;
using UnityEngine;

var client = AmongUsClient.Instance = new AmongUsClient { HostId = int.MaxValue - 1, ClientId = 7, GameId = 1234, GameState = InnerNetClient.GameStates.Started };
ShipStatus.Instance = new GameObject("Ship").AddComponent<ShipStatus>();
var local = PlayerControl.Spawn(0, true, new Vector2(1, 2));
local.moveable = local.roleAssigned = true;
PlayerControl.Spawn(1, false, new Vector2(-3, 4));

IL2CPPChainloader.Instance.LoadPlugins(typeof(InformationCompatibility).Assembly);
for (var frame = 0; frame < 180; frame++)
	Engine.Frame(1 / 60.0);

foreach (var rpc in client.Sent) {
	var text = new string(rpc.Payload.Select(value => value is >= 32 and < 127 ? (char)value : '.').ToArray());
	Console.WriteLine($"RPC {rpc.CallId} to net {rpc.TargetNetId}, client {rpc.TargetClientId}, {rpc.Option}: {Convert.ToHexString(rpc.Payload)} |{text}|");
}
