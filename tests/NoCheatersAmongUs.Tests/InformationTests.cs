/*
 * Tests the information feature. While the admin map overlay is open, it polls with op 1 under RPC
 * 250 and shows the counts from RPC 251 replies in place of its own. It falls back to zeros when
 * replies stop and to the native counts once disabled. The camera console reports the viewed
 * camera's name with op 2 and its close with op 3.
 */
using InnerNet;
using UnityEngine;
using Xunit;

namespace NoCheatersAmongUs.Tests;

public sealed class InformationTests
{
	/// <summary>
	/// The admin and camera reports sent in this game, beside Hello and the diagnostics.
	/// </summary>
	private static string[] Reports() => Host.Sent(250)
		.Select(message => message.ReadByte() switch { 2 => "view " + message.ReadString(), var op => "op " + op })
		.Where(report => report is not ("op 4" or "op 5")).ToArray();

	[Fact]
	public void AdminMapPollsAndShowsTheServerCounts()
	{
		var other = Host.NewGame();
		var (admin, storage) = (new CounterArea { RoomType = SystemTypes.Admin }, new CounterArea { RoomType = SystemTypes.Storage });
		var overlay = new GameObject("Map").AddComponent<MapCountOverlay>();
		overlay.CountAreas = [admin, storage];
		storage.UpdateCount(9);
		Host.Frames(0.5);
		// Half a second of frames yields two polls, and the overlay's own count of 9 stays until a
		// reply arrives.
		Assert.Equal(["op 1", "op 1"], Reports());
		Assert.Equal(9, storage.Count);

		// A reply tagged "NCA-info-1" with one entry (Admin, 3) sets Admin to 3 and every room not
		// listed, here Storage, to 0.
		Host.Local.HandleRpc(251, Host.Message("NCA-info-1", true, true, (byte)1, (byte)SystemTypes.Admin, (byte)3));
		Host.Frames(1 / 60.0);
		Assert.Equal((3, 0), (admin.Count, storage.Count));
		// A reply with another tag is ignored, so Admin keeps 3 until a further second without a
		// valid reply drops it to 0.
		Host.Local.HandleRpc(251, Host.Message("other", true, false, (byte)0));
		Host.Frames(1 / 60.0);
		Assert.Equal(3, admin.Count);
		Host.Frames(1);
		Assert.Equal(0, admin.Count);

		Host.Local.HandleRpc(251, Host.Message("NCA-info-1", true, true, (byte)1, (byte)SystemTypes.Admin, (byte)3));
		// After a valid reply, one announcing 33 entries with none following leaves Admin at 0,
		// and neither reply reaches the native handler.
		Host.Local.HandleRpc(251, Host.Message("NCA-info-1", true, true, (byte)33));
		Host.Frames(1 / 60.0);
		Assert.Equal(0, admin.Count);
		Assert.Empty(Host.Local.HandledRpcs);
		// On a player other than the local one, 251 is passed through untouched.
		other.HandleRpc(251, Host.Message("NCA-info-1", true, true, (byte)0));
		Assert.Equal([251], other.HandledRpcs);

		Host.Local.HandleRpc(251, Host.Message("NCA-info-1", true, true, (byte)1, (byte)SystemTypes.Admin, (byte)3));
		// Once disabled, the overlay stops overriding, and the native count of 5 shows.
		overlay.OnDisable();
		admin.UpdateCount(5);
		Host.Frames(1 / 60.0);
		Assert.Equal(5, admin.Count);
		UnityEngine.Object.Destroy(overlay.gameObject);
	}

	[Fact]
	public void CamerasReportTheViewAndTheClose()
	{
		Host.NewGame();
		SurvCamera[] cameras = [new SurvCamera { CamName = "Hall" }, new SurvCamera { CamName = "Lab" }];
		var console = new GameObject("Cameras").AddComponent<PlanetSurveillanceMinigame>();
		console.survCameras = cameras;
		// Camera index 0 and then 1 give the Hall and Lab reports.
		Host.Frames(0.1);
		console.currentCamera = 1;
		Host.Frames(0.3);
		console.currentCamera = 2;
		Host.Frames(0.5);
		Assert.Equal(["view Hall", "view Lab", "view Lab"], Reports());

		console.currentCamera = 1;
		// Close sends op 3 and destroys the console; a new console reports its current view, Lab,
		// on its first frame.
		console.Close();
		Assert.False(console);
		var again = new GameObject("Cameras").AddComponent<PlanetSurveillanceMinigame>();
		(again.survCameras, again.currentCamera) = (cameras, 1);
		Host.Frames(1 / 60.0);
		Assert.Equal(["view Hall", "view Lab", "view Lab", "op 3", "view Lab"], Reports());
		UnityEngine.Object.Destroy(again.gameObject);
	}
}
