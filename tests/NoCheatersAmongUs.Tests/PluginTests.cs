/*
 * Tests plugin loading and game hooks. Loading adds the fog, movement and version components to
 * the loader's object. An exile wrap-up in a server-hosted game must not end the game locally,
 * though it does end when another host id is set. The main menu draws a version label with a
 * shadow inside the screen's safe area.
 */
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using InnerNet;
using NoCheatersAmongUs.Information;
using UnityEngine;
using Xunit;

namespace NoCheatersAmongUs.Tests;

public sealed class PluginTests
{
	[Fact]
	public void LoadingAddsTheThreeComponentsToTheLoaderObject()
	{
		Host.NewGame();
		var loader = IL2CPPChainloader.Instance.ManagerObject;
		Assert.True(loader.GetComponent<FogObserver>());
		Assert.True(loader.GetComponent<MovementObserver>());
		Assert.True(loader.GetComponent<MainMenuVersion>());
		Assert.Contains(Host.LoadLog, line => line.Contains("Meeting compatibility loaded"));
		Assert.Contains(Host.LoadLog, line => line.Contains("] Compatibility loaded"));
	}

	[Fact]
	public void HostedExileLeavesTheGameOverToTheServer()
	{
		var other = Host.NewGame();
		// With the other player dead, the default host id counts as server-hosted, so WrapUp
		// leaves the game Started and logs it.
		other.Data!.IsDead = true;
		new ExileController().WrapUp();
		Assert.Equal(InnerNetClient.GameStates.Started, Host.Client.GameState);
		Assert.Contains(ManualLogSource.Lines, line => line.Contains("Server-hosted exile"));

		Host.Client.HostId = 1;
		new ExileController().WrapUp();
		Assert.Equal(InnerNetClient.GameStates.Ended, Host.Client.GameState);

		Host.Client.HostId = int.MaxValue - 1;
		Host.Client.GameState = InnerNetClient.GameStates.Started;
		// A null LogicFlow must make WrapUp throw, and IsGameOverDueToDeath must still report
		// true.
		Assert.Throws<NullReferenceException>(() => new ExileController { LogicFlow = null! }.WrapUp());
		Assert.True(new LogicGameFlowNormal().IsGameOverDueToDeath());
	}

	[Fact]
	public void MainMenuShowsTheLabelWithItsShadow()
	{
		Host.NewGame();
		Screen.height = 1080;
		Screen.safeArea = new Rect(40, 20, 1840, 1060);
		var menu = new GameObject("Menu").AddComponent<MainMenuManager>();
		// After 0.6 seconds, a single further frame must draw the shadow first, then the label.
		Host.Frames(0.6);
		GUI.Drawn.Clear();
		Host.Frames(1 / 60.0);
		Assert.Equal(2, GUI.Drawn.Count);
		var (shadow, label) = (GUI.Drawn[0], GUI.Drawn[1]);
		Assert.Equal(new Color(0, 0, 0, 0.8f), shadow.Color);
		Assert.Equal(new Color(0.3f, 0.87f, 0.5f, 1), label.Color);
		Assert.Equal(19, label.FontSize);
		// The shadow sits 1.2 right of and 1.2 below the label.
		Assert.Equal(label.Position.x + 1.2f, shadow.Position.x, 3);
		Assert.Equal(label.Position.y + 1.2f, shadow.Position.y, 3);
		// The label stays inside the safe area as measured here: left edge at least 40, bottom at
		// most 1080 - 20 = 1060.
		Assert.True(label.Position.x >= 40 && label.Position.y + label.Position.height <= 1080 - 20);
		// Drawing must put GUI.color and GUI.depth back as it found them.
		Assert.Equal(new Color(1, 1, 1, 1), GUI.color);
		Assert.Equal(0, GUI.depth);

		// A disabled menu draws nothing.
		menu.enabled = false;
		GUI.Drawn.Clear();
		Host.Frames(1 / 60.0);
		Assert.Empty(GUI.Drawn);
		UnityEngine.Object.Destroy(menu.gameObject);
	}
}
