// Stand-in for the DeviousTraps plug-in: its plug-in class and its five turret kinds (network objects the level spawns),
// written from the plug-in's calls; not DeviousTraps' code. Installed only when a test loads it
// (Chainloader.LoadPlugin(typeof(...))).
using BepInEx;
using Unity.Netcode;

namespace DeviousTraps {
    [BepInPlugin("DeviousTraps", "DeviousTraps", "1.0.0")]
    [StandInOnRequest]
    public partial class Plugin : BaseUnityPlugin { }
}

namespace DeviousTraps.src {
    public partial class FlameTurret : NetworkBehaviour { }
    public partial class MortarTurret : NetworkBehaviour { }
    public partial class PlasmaTurret : NetworkBehaviour { }
    public partial class SawTurret : NetworkBehaviour { }
    public partial class LRADTurret : NetworkBehaviour { }
}
