/*
 * Client plugin that lets the server drive what this client sees in started games hosted under the
 * reserved host id. Server RPC 252 on a remote player's network transform either hides that
 * player's renderers and colliders or reveals the player at a given position. While the player is
 * hidden, the ordinary movement updates for it are dropped. Server RPC 251 to the local player
 * carries fog flags and per-room counts that replace the admin map's numbers. The admin map and
 * camera console report their use back to the host through RPC 250. Load installs the meeting
 * patch, every Harmony patch in this assembly and three components.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Hazel;
using HarmonyLib;
using InnerNet;
using NoCheatersAmongUs.Compatibility;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace NoCheatersAmongUs.Information;

[BepInPlugin("com.nocheatersamongus.information","Among Us Verified",Version)]
[BepInIncompatibility("com.nocheatersamongus.meetingcompatibility")]
public sealed class InformationCompatibility:BasePlugin
{
    internal const string Version="0.5.3";
    Harmony? harmony;
    internal static ManualLogSource? Output;
    /// <summary>
    /// Keyed by NetId. An entry exists while that transform is hidden and holds what is needed to
    /// undo the hiding.
    /// </summary>
    internal static readonly Dictionary<uint, HiddenView> Hidden = new();
    internal sealed class HiddenView { internal Renderer[] Renderers; internal Collider2D[] Colliders; internal bool[] Enabled;
        internal CustomNetworkTransform? Transform; internal Vector2? PendingPosition;
      internal void Restore()
      {
         // Unity null checks skip components destroyed while hidden. Colliders get back the
         // enabled state recorded in Hide, while renderers are always switched back on.
         for (int index = 0; index < Renderers.Length; index++)
            if (Renderers[index] != null) Renderers[index].forceRenderingOff = false;
         for (int index = 0; index < Colliders.Length; index++)
            if (Colliders[index] != null) Colliders[index].enabled = Enabled[index];
      } }
    static void Hide(CustomNetworkTransform transform)
    {
        // Nothing happens if this NetId is already hidden, so the collider states recorded first
        // survive repeated calls. Inactive children are included.
        if (Hidden.ContainsKey(transform.NetId)) return; var renderers=transform.GetComponentsInChildren<Renderer>(true).ToArray();var colliders=transform.GetComponentsInChildren<Collider2D>(true).ToArray();
        Hidden[transform.NetId]=new HiddenView{Transform=transform,Renderers=renderers,Colliders=colliders,Enabled=colliders.Select(c=>c.enabled).ToArray()};
        foreach(var renderer in renderers) renderer.forceRenderingOff=true;
        foreach(var collider in colliders) collider.enabled=false;
    }
    internal static void ApplyMovementVisibility(CustomNetworkTransform transform,bool visible,Vector2 position,ushort sid)
    {
        if(!visible)
        {
            Hide(transform);
            // A hide cancels any reveal position still pending.
            Hidden[transform.NetId].PendingPosition=null;
            return;
        }
        Hide(transform);Hidden[transform.NetId].PendingPosition=position;
        // The stored sequence is set one below sid before SnapTo(position, sid). At sid 0 the
        // ushort wraps to 65535.
        transform.lastSequenceId=(ushort)(sid-1);
        transform.SnapTo(position,sid);
        // The view is restored only if the snap left the transform within .03 units of the target.
        // Otherwise it stays hidden and keeps PendingPosition.
        if(Vector2.Distance(transform.transform.position,position)<.03f) { Hidden[transform.NetId].Restore();Hidden.Remove(transform.NetId); }
    }

    [HarmonyPatch(typeof(CustomNetworkTransform),nameof(CustomNetworkTransform.HandleRpc))]
    static class VisibilityMessage
    {
        static bool Prefix(CustomNetworkTransform __instance,byte __0,MessageReader __1)
        {
            // Handles only RPC 252, only in a hosted game and only for transforms this client does
            // not own. Everything else goes to the game's handler.
            if(__0!=252||!Hosted||__instance.AmOwner) return true;
            // The payload is a visibility flag and a sequence id, followed by a Vector2 only when
            // visible.
            bool visible = __1.ReadBoolean();
            var sid = __1.ReadUInt16();
            if(!visible)
            {
                Hide(__instance);Hidden[__instance.NetId].PendingPosition=null;
                // A hidden player also loses its queued positions and velocity, so it does not
                // drift while invisible.
                __instance.ClearPositionQueues();
                if(__instance.body!=null) __instance.body.velocity=Vector2.zero;
                return false;
            }
            var position = NetHelpers.ReadVector2(__1);
            Hide(__instance);Hidden[__instance.NetId].PendingPosition=position;
            __instance.lastSequenceId=(ushort)(sid-1);
            __instance.SnapTo(position,sid);
            if(Vector2.Distance(__instance.transform.position,position)<.03f) { Hidden[__instance.NetId].Restore();Hidden.Remove(__instance.NetId); }
            else { Output?.LogWarning("[NCA fog] Reveal placement deferred for netId "+__instance.NetId);}
            // The message is consumed, so the game's handler never reads this payload.
            return false;
        }
    }
    [HarmonyPatch(typeof(CustomNetworkTransform),nameof(CustomNetworkTransform.Deserialize))]
    static class HiddenMovement
    {
        static bool Prefix(CustomNetworkTransform __instance,bool __1)
        {
            // The original runs when the bool argument is true, outside hosted games, or for owned
            // transforms.
            if(__1||!Hosted||__instance.AmOwner) return true;
            // Movement for hidden transforms is discarded.
            if(Hidden.ContainsKey(__instance.NetId)) return false;
            // Otherwise the original runs only if the transform is more than .05 units from (40,
            // 40) on either axis.
            var p=__instance.transform.position;return Mathf.Abs(p.x-40)>.05f||Mathf.Abs(p.y-40)>.05f;
        }
    }
    /// <summary>
    /// Counts maps a room-type byte to the count the server last reported. LastCountTime is when
    /// that report arrived, in realtimeSinceStartup seconds.
    /// </summary>
    internal static readonly Dictionary<byte,int> Counts=new();internal static float LastCountTime;
    internal static string Truncate(string value,int max)=>value.Length<=max?value:value[..max];
    internal static void SendDiagnostics()
    {
        if(!Hosted)return;
        // The report gives the total plugin count but lists only the first eight plugins, each
        // with a truncated id and version.
        var plugins = IL2CPPChainloader.Instance.Plugins.Values.ToArray();
        var text = "compat=" + Version + "; game=" + Truncate(Application.version, 24)
            + "; os=" + Truncate(SystemInfo.operatingSystem, 70) + "; gpu=" + Truncate(SystemInfo.graphicsDeviceName, 60)
            + "; loaded=" + plugins.Length + "; " + string.Join("; ",
                plugins.Take(8).Select(p => Truncate(p.Metadata.GUID, 48) + "@" + Truncate(p.Metadata.Version.ToString(), 16)));
        var client=AmongUsClient.Instance;var message=client.StartRpcImmediately(PlayerControl.LocalPlayer.NetId,250,Hazel.SendOption.Reliable,client.HostId);
        while(Encoding.UTF8.GetByteCount(text)>680)text=text[..^1];
        // Sent as opcode 5 on RPC 250, reliably and only to the host.
        message.Write((byte)5);message.Write(text);client.FinishRpcImmediately(message);
    }
    /// <summary>
    /// nextAdmin and nextCamera are throttle deadlines in realtimeSinceStartup seconds. lastCamera
    /// is the last camera name reported.
    /// </summary>
    static float nextAdmin,nextCamera;static string lastCamera;
    internal static void ResetInformation(){Counts.Clear();LastCountTime=0;Fog=false;Allowed=false;nextAdmin=0;nextCamera=0;lastCamera=null;}
    internal static bool Hosted => AmongUsClient.Instance != null && AmongUsClient.Instance.HostId == int.MaxValue - 1
        && PlayerControl.LocalPlayer != null && AmongUsClient.Instance.GameState == InnerNetClient.GameStates.Started;
    internal static void Send(byte op,string camera=null)
    {
        if(!Hosted) return;
        var client=AmongUsClient.Instance;var message=client.StartRpcImmediately(PlayerControl.LocalPlayer.NetId,250,Hazel.SendOption.Reliable,client.HostId);
        // The payload is the opcode byte, followed by the camera name only when one is given.
        // Callers here pass 1 from the admin map, 2 with a camera name, and 3 when the camera
        // closes.
        message.Write(op);if(camera!=null)message.Write(camera);client.FinishRpcImmediately(message);
    }
    internal static bool Fog,Allowed;
    [HarmonyPatch(typeof(PlayerControl),nameof(PlayerControl.HandleRpc))]
    static class Incoming
    {
        static bool Prefix(PlayerControl __instance,byte __0,MessageReader __1)
        {
            if(__0!=251||!Hosted||__instance!=PlayerControl.LocalPlayer)return true;
            // A wrong tag still consumes the RPC but changes nothing.
            if(__1.ReadString()!="NCA-info-1")return false;
            Fog=__1.ReadBoolean();Allowed=__1.ReadBoolean();Counts.Clear();byte count=__1.ReadByte();
            // Fog, Allowed and the cleared Counts are applied before the length check. A count
            // above 32 therefore leaves Counts empty and LastCountTime unchanged. Each entry is a
            // room byte followed by a count byte, and a repeated room keeps the last value.
            if(count>32)return false;for(int index=0;index<count;index++)Counts[__1.ReadByte()]=__1.ReadByte();
            LastCountTime=Time.realtimeSinceStartup;return false;
        }
    }
    [HarmonyPatch(typeof(MapCountOverlay),nameof(MapCountOverlay.Update))]
    static class AdminUpdate
    {
        static void Postfix(MapCountOverlay __instance)
        {
            // Reports admin use at most every .25 s while the overlay updates.
            if(!Hosted)return;if(Time.realtimeSinceStartup>=nextAdmin){nextAdmin=Time.realtimeSinceStartup+.25f;Send(1);}
            if(!Fog)return;bool fresh=Allowed&&Time.realtimeSinceStartup-LastCountTime<.8f;
            // With fog on, every area shows the server's count for its room. It shows 0 when
            // counts are not allowed, the report is .8 s old or older, or the report lacks that
            // room.
            foreach(var area in __instance.CountAreas)area.UpdateCount(fresh?Counts.GetValueOrDefault((byte)area.RoomType):0);
        }
    }
    [HarmonyPatch(typeof(MapCountOverlay),nameof(MapCountOverlay.OnDisable))]
    static class AdminClose{static void Postfix(){Counts.Clear();Fog=false;Allowed=false;nextAdmin=0;}}
    [HarmonyPatch(typeof(PlanetSurveillanceMinigame),nameof(PlanetSurveillanceMinigame.Update))]
    static class CameraUpdate
    {
        static void Postfix(PlanetSurveillanceMinigame __instance)
        {
            if(!Hosted)return;int index=__instance.currentCamera;
            if(index<0||index>=__instance.survCameras.Length)return;string camera=__instance.survCameras[index].CamName;
            // A camera is reported again when it changes, and otherwise at most every .25 s.
            if(camera==lastCamera&&Time.realtimeSinceStartup<nextCamera)return;
            lastCamera=camera;nextCamera=Time.realtimeSinceStartup+.25f;Send(2,camera);
        }
    }
    [HarmonyPatch(typeof(PlanetSurveillanceMinigame),nameof(PlanetSurveillanceMinigame.Close))]
    static class CameraClose
    {
        /// <summary>
        /// Resetting lastCamera and the throttle makes the next open report its camera immediately.
        /// </summary>
        static void Prefix(){if(Hosted)Send(3);nextCamera=0;lastCamera=null;}
    }

    internal static ConfigEntry<bool> DetailedLogging;
    public override void Load()
    {
        Output=Log;
        DetailedLogging=Config.Bind("Diagnostics","DetailedVisibilityLogging",false,"Log local visibility state for troubleshooting. Does not change server permissions.");
        harmony = new("com.nocheatersamongus.information");
        // The meeting patch is installed first. If it or any later step fails, every patch under
        // this Harmony id is removed and the exception is rethrown, so the plugin never runs
        // half-patched.
        try { MeetingCompatibility.Install(harmony, Log); harmony.PatchAll(typeof(InformationCompatibility).Assembly);
            AddComponent<FogObserver>(); AddComponent<MovementObserver>(); AddComponent<MainMenuVersion>(); }
        catch { harmony.UnpatchSelf(); throw; }
        Log.LogInfo("Compatibility loaded. Sends loaded plugin IDs/versions (up to 8) to the game server once per round; reports are not proof of integrity.");
    }
}
