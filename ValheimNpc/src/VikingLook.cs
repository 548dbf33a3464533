/*
 * Carries a viking's appearance in a single package layout and applies the viking's look overrides
 * after the game has set up equipment visuals. Write always emits every field. Read accepts
 * shorter packages by reading the trailing gender, tint and look-as blocks only while bytes
 * remain, and it records which of those blocks were present.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

internal sealed class LookState
{
    public int Hair, Beard, Outfit, Hat, ShieldStyle;
    public Vector3 HairColor = Vector3.one, SkinColor = Vector3.one;
    public float Height = 1f, Build = 1f;
    public Vector3[] Tints = new Vector3[4];
    // Предмет, под который выглядит место снаряжения; пусто, где подмены нет.
    public string[] LookAs = { "", "", "", "" };
    // Были ли в пакете пол, оттенки и подмены: в старых пакетах их нет.
    public bool Female, HasGender, HasTints, HasLookAs;

    // Общий облик: найм, перечитывание найма и снимок в дом — одна форма пакета.
    public void Write(ZPackage package)
    {
        package.Write(Hair); package.Write(Beard);
        package.Write(HairColor); package.Write(SkinColor);
        package.Write(Height); package.Write(Build);
        package.Write(Outfit); package.Write(Hat); package.Write(ShieldStyle);
        package.Write(Female);
        package.Write(Tints.Length);
        // The tint and look-as blocks are length-prefixed so Read knows how many entries follow; a
        // null look-as entry is written as an empty string.
        foreach (var t in Tints) package.Write(t);
        package.Write(LookAs.Length);
        foreach (var look in LookAs) package.Write(look ?? "");
    }

    public static LookState Read(ZPackage package)
    {
        var look = new LookState
        {
            Hair = package.ReadInt(), Beard = package.ReadInt(),
            HairColor = package.ReadVector3(), SkinColor = package.ReadVector3(),
            Height = package.ReadSingle(), Build = package.ReadSingle(),
            Outfit = package.ReadInt(), Hat = package.ReadInt(), ShieldStyle = package.ReadInt(),
        };
        // The optional blocks are read strictly in order; a package that ends right after
        // ShieldStyle leaves HasGender, HasTints and HasLookAs false and keeps the defaults.
        if (package.GetPos() < package.Size()) { look.Female = package.ReadBool(); look.HasGender = true; }
        if (package.GetPos() < package.Size())
        {
            int n = package.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var t = package.ReadVector3();
                // Entries beyond the four slots are still read so the stream stays aligned for the
                // next block, then dropped; for example, n = 6 fills four tints and discards two.
                if (i < look.Tints.Length) look.Tints[i] = t;
            }
            look.HasTints = true;
        }
        if (package.GetPos() < package.Size())
        {
            int n = package.ReadInt();
            for (int i = 0; i < n; i++)
            {
                var value = package.ReadString();
                // A string longer than 100 characters is replaced by an empty one, which means no
                // override for that slot.
                if (i < look.LookAs.Length) look.LookAs[i] = value.Length > 100 ? "" : value;
            }
            look.HasLookAs = true;
        }
        return look;
    }
}

// Подмены облика викинга накладываются поверх снаряжения, выставленного игрой.
[HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
internal static class VikingLookPatch
{
    private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
    {
        if (VikingNpc.TryGet(__instance, out var npc)) npc.ApplyLookOverrides(visEq, isRagdoll);
    }
}
