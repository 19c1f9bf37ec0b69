/*
 * Patches the game's exile wrap-up and its death-based game-over check. While an exile finishes in
 * a started game whose host id is int.MaxValue - 1, the check reports false and the game's own
 * check is skipped. Install resolves the game types by name and attaches the patches. EnterExile
 * sets a per-thread flag before WrapUp, UseServerOutcome reads that flag, and ExitExile restores
 * it afterwards, even when WrapUp throws.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace NoCheatersAmongUs.Compatibility;

/// <summary>
/// Reserved server-round compatibility only. Outside an authoritative server host,
/// every method returns immediately and leaves all gameplay logic unchanged.
/// </summary>
internal static class MeetingCompatibility
{
    /// <summary>
    /// ThreadStatic, so a flag set around one WrapUp call is seen only by game-over checks on the
    /// same thread.
    /// </summary>
    [ThreadStatic] static bool inHostedExile;
    static Type? clientType;
    static ManualLogSource? output;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
        output = log;
        var assembly = Assembly.Load("Assembly-CSharp");
        clientType = assembly.GetType("AmongUsClient", true)!;
        var wrapUp = AccessTools.Method(assembly.GetType("ExileController", true)!, "WrapUp", Type.EmptyTypes);
        // Single throws unless exactly one type has that name, so a missing or an ambiguous type
        // aborts installation.
        var gameEnd = AccessTools.Method(assembly.GetTypes()
            .Single(t => t.Name == "LogicGameFlowNormal"), "IsGameOverDueToDeath", Type.EmptyTypes);
        if (wrapUp is null || gameEnd is null || gameEnd.ReturnType != typeof(bool))
            throw new NotSupportedException("Unsupported client meeting methods; compatibility patch not installed.");
        try
        {
            harmony.Patch(wrapUp,
                prefix: new(typeof(MeetingCompatibility), nameof(EnterExile)),
                finalizer: new(typeof(MeetingCompatibility), nameof(ExitExile)));
            harmony.Patch(gameEnd, prefix: new(typeof(MeetingCompatibility), nameof(UseServerOutcome)));
        }
        catch { harmony.UnpatchSelf(); throw; }
        log.LogInfo("Meeting compatibility loaded. Only the reserved server-host exile flow is affected; roles and end-game packets are unchanged.");
    }

    /// <summary>
    /// Walks from type up through its base types, checking each level's declared property and then
    /// its field. instance is null for static members. The result is null when neither exists at
    /// any level.
    /// </summary>
    static object? Read(object? instance, Type? type, string name)
    {
        for (var t = type; t is not null; t = t.BaseType)
        {
            var property = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (property is not null) return property.GetValue(instance);
            var field = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field is not null) return field.GetValue(instance);
        }
        return null;
    }

    static void EnterExile(out bool __state)
    {
        // __state keeps the outer value, so nested WrapUp calls get it back in ExitExile.
        __state = inHostedExile;
        inHostedExile = false;
        try
        {
            var client = Read(null, clientType, "Instance");
            // GameState is compared by its ToString text. Any reflection error leaves the flag
            // false.
            inHostedExile = client is not null && Read(client, clientType, "HostId") is int host
                && host == int.MaxValue - 1 && Read(client, clientType, "GameState")?.ToString() == "Started";
        }
        catch (Exception ex)
        {
            output!.LogWarning("Could not identify server-hosted exile; leaving vanilla behavior: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs as a Harmony finalizer even when WrapUp throws, and returning __exception rethrows it
    /// unchanged.
    /// </summary>
    static Exception? ExitExile(Exception? __exception, bool __state)
    {
        inHostedExile = __state;
        return __exception;
    }

    static bool UseServerOutcome(ref bool __result)
    {
        if (!inHostedExile) return true;
        // Returning false skips the game's own check, so the forced false result is used.
        __result = false;
        output!.LogInfo("Server-hosted exile: restoring gameplay while awaiting authoritative server outcome.");
        return false;
    }
}
