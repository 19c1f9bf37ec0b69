/*
 * Keeps fog-of-war hiding in force while InformationCompatibility.Hosted holds. Once the local
 * player is in a ship, can move and has a role, it sends diagnostics once and then a Hello message
 * every two seconds. Each frame it walks the shared InformationCompatibility.Hidden map, which
 * MovementObserver also reads. It forces those players' renderers off, pins them in place, and
 * restores them once they reach their pending position. All of this session state is reset when
 * hosting ends, the game or client id changes, or the component is destroyed.
 */
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using InnerNet;
using System.Linq;
using UnityEngine;

namespace NoCheatersAmongUs.Information;

public sealed class FogObserver : MonoBehaviour
{
	private float nextHello;
	private bool announced;
	/// <summary>
	/// Shared throttle for both exception logging and detailed state logging, so one can delay the
	/// other by up to two seconds.
	/// </summary>
	private float nextDiagnostic;
	private int samples;
	public FogObserver(nint pointer) : base(pointer) { }

	public void OnDestroy() => ResetSession();

	private void ResetSession()
	{
		foreach (var saved in InformationCompatibility.Hidden.Values)
			saved.Restore();
		InformationCompatibility.Hidden.Clear();
		InformationCompatibility.ResetInformation();
		nextHello = 0;
		announced = false;
		samples = 0;
		nextDiagnostic = 0;
	}

	public void Update()
	{
		try { Observe(); } catch (System.Exception e) {
			// A failing Observe runs every frame, so errors are logged at most once per two
			// seconds.
			if (Time.realtimeSinceStartup >= nextDiagnostic) {
				nextDiagnostic = Time.realtimeSinceStartup + 2;
				InformationCompatibility.Output.LogError(e);
			}
		}
	}

	private int observedGame;
	private int observedClient;

	private void Observe()
	{
		// Runs every frame while not hosted, so any hidden players are restored at once.
		if (!InformationCompatibility.Hosted) { ResetSession(); return; }
		var client = AmongUsClient.Instance;
		if (observedGame != client.GameId || observedClient != client.ClientId) {
			ResetSession();
			observedGame = client.GameId;
			observedClient = client.ClientId;
		}
		// After the first announcement only the two-second timer gates Hello; before it, the ship,
		// local movement and role assignment must all be ready.
		var ready = Time.realtimeSinceStartup >= nextHello && (announced ||
			(ShipStatus.Instance && PlayerControl.LocalPlayer.moveable && PlayerControl.LocalPlayer.roleAssigned));
		if (ready) {
			nextHello = Time.realtimeSinceStartup + 2;
			InformationCompatibility.Send(MessageType.Hello);
			if (!announced) {
				InformationCompatibility.SendDiagnostics();
				InformationCompatibility.Output.LogInfo("[NCA fog] Explicit visibility observer active; capability sent.");
				announced = true;
			}
		}
		// samples++ is evaluated only when the earlier conditions pass, so at most 30 state lines
		// are logged per session.
		if (InformationCompatibility.DetailedLogging.Value && Time.realtimeSinceStartup >= nextDiagnostic && samples++ < 30) {
			nextDiagnostic = Time.realtimeSinceStartup + 2;
			var players = PlayerControl.AllPlayerControls.ToArray().Where(p => p != PlayerControl.LocalPlayer).Select(p => {
				var transform = p.NetTransform;
				var renderers = p.GetComponentsInChildren<Renderer>(true).ToArray();
				var held = InformationCompatibility.Hidden.TryGetValue(transform.NetId, out var view);
				return $"p{p.PlayerId}:pos={transform.transform.position},sid={transform.lastSequenceId},hidden={held},pending={view?.PendingPosition}," +
					$"render={renderers.Count(r => r.enabled)}/{renderers.Length},forced={renderers.Count(r => r.forceRenderingOff)},paused={transform.isPaused}";
			});
			InformationCompatibility.Output.LogInfo($"Fog state: ready={announced} local={PlayerControl.LocalPlayer.transform.position} {string.Join(";", players)}");
		}

		// Iterates a copy because entries are removed inside the loop.
		foreach (var entry in InformationCompatibility.Hidden.ToArray()) {
			var saved = entry.Value;
			if (!saved.Transform) {
				InformationCompatibility.Hidden.Remove(entry.Key);
				continue;
			}
			// With no pending position the player is held still, so physics cannot drift them
			// while hidden.
			if (!saved.PendingPosition.HasValue && saved.Transform.body)
				saved.Transform.body.velocity = Vector2.zero;
			// Within 0.03 units of the pending position the player is shown again and dropped from
			// the map.
			if (saved.PendingPosition is { } target && Vector2.Distance(saved.Transform.transform.position, target) < 0.03f) {
				saved.Restore();
				InformationCompatibility.Hidden.Remove(entry.Key);
				continue;
			}
			// Reapplied every frame so other code that re-enables renderers cannot reveal the
			// player.
			foreach (var renderer in saved.Renderers)
				if (renderer) renderer.forceRenderingOff = true;
		}
	}
}
