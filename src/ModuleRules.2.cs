namespace UtilityDrone;

// Pure placement rules keep authority invariants testable independent of BepInEx,
// Netcode, prefab loading, and Unity object identity.
internal static class ModuleRules {
  /// <summary>
  /// Four known module bits (0 to 3); at most four can be fitted.
  /// </summary>
  internal const uint KnownMask = 15;
  internal const int Capacity = 4;

  internal static int Count(uint mask) {
    int count = 0;
    // Counts the set bits, for example 0b1011 gives 3.
    while (mask != 0) { count += (int)(mask & 1); mask >>= 1; }
    return count;
  }

  internal static bool Valid(uint mask)
    => (mask & ~KnownMask) == 0 && Count(mask) <= Capacity;

  internal static bool Has(uint mask, int mode)
    => mode >= 0 && mode < DroneModel.ModeCount && (mask & (1u << mode)) != 0;

  /// <summary>
  /// Keeps the requested mode if it is fitted, else picks the lowest fitted mode; returns -1 when
  /// the mask is empty.
  /// </summary>
  internal static int Select(uint mask, int mode) => Has(mask, mode) ? mode : Next(mask, -1);

  internal static int Next(uint mask, int mode) {
    for (int offset = 1; offset <= DroneModel.ModeCount; offset++) {
      // Wraps around the mode count; starting from -1 the first candidate is 0. Checks every mode
      // once, the current one last.
      int candidate = (mode + offset + DroneModel.ModeCount) % DroneModel.ModeCount;
      if (Has(mask, candidate)) return candidate;
    }
    return -1;
  }

  /// <summary>
  /// Modules can be changed only while the drone is docked, not deployed and not returning.
  /// </summary>
  internal static bool Customizable(bool docked, bool deployed, bool returning)
    => docked && !deployed && !returning;

  // Authored empty sockets remain part of the drone even when a module is
  // unequipped. Provide/restore replacements for exact authored mount names.
  internal static int EmptyMount(string name) => name switch {
    "right-connectors.001" => DroneModel.Lockpicker,
    "right-connectors" => DroneModel.Sprayer,
    _ => -1
  };

  // Part identities are part of the cosmetic wire contract. Keep known mode
  // geometry and embedded no-module detail anchored to the ship station so a
  // retained network body never slides or rotates behind a local mount.
  internal static int Part(string name) => name switch {
    "zap-gun-left" or "zap-gun-right" => DroneModel.ZapGun,
    "Defibrillator pad left" or "Defibrillator pad right" => DroneModel.Defibrillator,
    "Sprayer mounting bracket.001" => DroneModel.Lockpicker,
    "Black nose seal" or "Drive nose" or "Green ready lens"
      or "Lockpick hook" or "Lockpick shaft" or "Lockpicker motor housing"
      or "Lower mounting clip" or "Mounting backplate" or "Olive outer cover"
      or "Pick slide" or "Power connector cap" or "Rear power connector"
      or "Status lamp surround" or "Tension tool" or "Tension tool tip"
      or "Upper mounting clip" => DroneModel.Lockpicker,
    _ when name.StartsWith("Side vent ")
      => DroneModel.Lockpicker,
    _ when name.StartsWith("Paint reservoir")
      || name.StartsWith("Sprayer ") => DroneModel.Sprayer,
    _ => -1
  };
}
