/*
 * Transpiles PlayerControllerB.PlayerLookInput to call GyroLook.Add on the vector just read from
 * the look action, so gyro motion adds to normal look input. The result goes into
 * GyroState.LookHookInstalled, which GyroController checks before it sets Live. On no match,
 * several matches or an exception, it returns the unchanged IL.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using DualSenseHaptics.Core.Imu;
using GameNetcodeStuff;
using HarmonyLib;
using Lc.Common;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DualSenseHaptics.Gyro
{
/// <summary>
/// Single-anchor transpiler on PlayerControllerB.PlayerLookInput: right after
/// <c>lookVector = playerLookAction.ReadValue&lt;Vector2&gt;()</c> insert
/// <c>v = GyroLook.Add(v, this)</c>. The plan (exact 1-of-1 match, original IL kept
/// otherwise) lives in core.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class GyroLookPatch
{
    /// <summary>
    /// If this is null, inserted is false and the hook stays off.
    /// </summary>
    private static readonly MethodInfo AddMethod = typeof(GyroLook).GetMethod(
        nameof(GyroLook.Add), BindingFlags.Public | BindingFlags.Static);

    [HarmonyPatch("PlayerLookInput")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> InsertGyroLook(IEnumerable<CodeInstruction> instructions)
    {
        // The untouched copy is what gets returned on any failure.
        var original = new List<CodeInstruction>(instructions);
        try
        {
            var list = new List<CodeInstruction>(original);
            int matches = 0;
            // After ReadValue leaves the Vector2 on the stack, ldarg.0 pushes this. Add then
            // consumes both and leaves the new Vector2 where the original value was.
            var inserted = AddMethod != null && LookHookPlan.Insert(
                list,
                IsAnchor,
                new CodeInstruction[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, AddMethod) },
                out matches);
            if (!inserted)
            {
                GyroState.LookHookInstalled = false;
                // The key includes the match count, so each different count warns once.
                Log.WarnOnce("gyro.anchor." + matches,
                    "[DualSenseHaptics] gyro: expected exactly 1 InputAction.ReadValue<Vector2> in PlayerLookInput, found "
                    + matches + "; look hook NOT installed, gyro aim off");
                return original;
            }

            GyroState.LookHookInstalled = true;
            // MarkOnce logs the success only the first time.
            if (Log.MarkOnce("gyro.anchor.ok"))
            {
                Log.Info("[DualSenseHaptics] gyro: look hook installed (1 match)");
            }
            return list;
        }
        catch (Exception e)
        {
            GyroState.LookHookInstalled = false;
            Log.Error("[DualSenseHaptics] gyro: look transpiler failed, original IL kept: " + e);
            return original;
        }
    }

    // `playerLookAction.ReadValue<Vector2>()` in PlayerLookInput: the only generic
    // InputAction.ReadValue<Vector2> call in that method.
    internal static bool IsAnchor(CodeInstruction ci)
    {
        // Accepts both call forms, since the call may be compiled as either.
        if (ci.opcode != OpCodes.Callvirt && ci.opcode != OpCodes.Call)
        {
            return false;
        }
        var m = ci.operand as MethodInfo;
        // Matches only the generic InputAction.ReadValue instantiated with Vector2.
        if (m == null || m.Name != "ReadValue" || m.DeclaringType != typeof(InputAction) || !m.IsGenericMethod)
        {
            return false;
        }
        var args = m.GetGenericArguments();
        return args.Length == 1 && args[0] == typeof(Vector2);
    }
}
}
