/*
 * Draws a fixed text label with a dark drop shadow at the lower left of the screen's safe area
 * while the main menu is active, using IMGUI. Update polls for the MainMenuManager every half
 * second until it is found.
 */
using UnityEngine;

namespace NoCheatersAmongUs.Information;

public sealed class MainMenuVersion : MonoBehaviour
{
	private static readonly string Label = "Ranked Among Us V 0.5.3 dev";

	private MainMenuManager? menu;
	private GUIStyle? style;
	private float nextLookup;

	public MainMenuVersion(nint pointer) : base(pointer) { }

	public void Update()
	{
		if (menu || Time.unscaledTime < nextLookup) return;
		nextLookup = Time.unscaledTime + 0.5f;
		menu = FindObjectOfType<MainMenuManager>();
	}

	public void OnGUI()
	{
		// Drawing only on Repaint skips layout and input passes of the same event.
		if (!menu || !menu.isActiveAndEnabled || Event.current.type != EventType.Repaint) return;
		style ??= new GUIStyle(GUI.skin.label);
		// Scales with screen height, clamped; at 1080 pixels scale is 1.2, giving font size 19,
		// margin 16.8 and height 36.
		var scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.5f);
		style.fontSize = Mathf.RoundToInt(16 * scale);
		style.alignment = TextAnchor.LowerLeft;
		style.wordWrap = false;
		style.richText = false;
		var safe = Screen.safeArea;
		var margin = 14 * scale;
		var height = 30 * scale;
		var labelRect = new Rect(
			safe.xMin + margin,
			Screen.height - safe.yMin - margin - height,
			Mathf.Max(0, safe.width - margin * 2),
			height);
		var previousColor = GUI.color;
		var previousDepth = GUI.depth;
		try {
			GUI.depth = -100;
			GUI.color = new Color(0, 0, 0, 0.8f);
			// The shadow is the same label drawn one scale unit lower-right in translucent black.
			GUI.Label(new Rect(labelRect.x + scale, labelRect.y + scale, labelRect.width, labelRect.height), Label, style);
			GUI.color = new Color(0.3f, 0.87f, 0.5f, 1);
			GUI.Label(labelRect, Label, style);
		}
		finally {
			// Restored in finally so other OnGUI code keeps its own color and depth.
			GUI.color = previousColor;
			GUI.depth = previousDepth;
		}
	}
}
