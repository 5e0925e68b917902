/*
 * Binds the mod's four keys and seven swing settings from the plugin's config file when the loader
 * wakes it, then applies the Harmony patches. The entries are static fields, so they stay null
 * until Awake has run, and readers take the current Value from them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// The plugin that the loader creates: binds the settings from its config file and applies
/// every patch of this assembly.
[BepInPlugin(Guid, "RopeSwing", "1.0.0")]
public class RopeSwing : BaseUnityPlugin
{
    internal const string Guid = "ropeswing";

    public static ConfigEntry<KeyCode> Forward, Back, Left, Right;
    public static ConfigEntry<float> Acceleration, MaxSpeed, PumpBoost, CoastDamping, SteeringDamping,
        ClimberLoad, JumpAirDrag;

    void Awake()
    {
        Forward = Config.Bind("Keys", "Forward", KeyCode.UpArrow, "Swings the rope towards the look direction.");
        Back = Config.Bind("Keys", "Back", KeyCode.DownArrow, "Swings the rope away from the look direction.");
        Left = Config.Bind("Keys", "Left", KeyCode.LeftArrow, "Swings the rope to the left of the look direction.");
        Right = Config.Bind("Keys", "Right", KeyCode.RightArrow, "Swings the rope to the right of the look direction.");
        // Each default stands for a missing or unparsable line, so a partial config file still
        // gives every setting a value.
        Acceleration = Config.Bind("Swing", "Acceleration", 12f, "Drive of the held keys, in m/s².");
        MaxSpeed = Config.Bind("Swing", "MaxSpeed", 6f, "Swing speed, in m/s, at which the drive fades out.");
        PumpBoost = Config.Bind("Swing", "PumpBoost", 0.5f, "Extra drive, as a fraction, when already moving along it.");
        CoastDamping = Config.Bind("Swing", "CoastDamping", 0.5f, "Damping of the rope's sideways motion, in 1/s.");
        SteeringDamping = Config.Bind("Swing", "SteeringDamping", 2f, "Damping of motion across the drive, in 1/s.");
        ClimberLoad = Config.Bind("Swing", "ClimberLoad", 6f, "Climber's weight on the held segment, in m/s².");
        JumpAirDrag = Config.Bind("Swing", "JumpAirDrag", 0.3f, "Air drag, in 1/s, on the speed kept after jumping off.");
        // Patching comes after every Bind, so a patched method that reads an entry never finds it
        // unset.
        new Harmony(Guid).PatchAll(typeof(RopeSwing).Assembly);
    }

    /// Gives the character one RopeSwingInput, never two.
    internal static void Attach(Character character)
    {
        // The check is by component type, so a RopeSwingInput added by any other path also counts.
        if (!character.TryGetComponent<RopeSwingInput>(out _)) character.gameObject.AddComponent<RopeSwingInput>();
    }
}
