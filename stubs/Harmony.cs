/*
 * Two members that the add-on calls on Harmony and that Lib.Harmony does not have, as extension
 * methods that hand on to Lib.Harmony itself.
 */
using System;
using HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Applies the patches that the attributes of one patch class describe.</summary>
    public static void PatchAll(this Harmony harmony, Type patchClass) => harmony.CreateClassProcessor(patchClass).Patch();

    /// <summary>Removes every patch that this instance's id applied.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
