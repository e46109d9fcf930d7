// Stand-in for the CullFactory plug-in, which replaces the game's facility culling; only its plug-in entry is looked
// up (by GUID). Not CullFactory's code. Installed only when a test loads it (Chainloader.LoadPlugin(typeof(...))).
using BepInEx;

namespace CullFactory {
    [BepInPlugin("com.fumiko.CullFactory", "CullFactory", "1.0.0")]
    [StandInOnRequest]
    public partial class Plugin : BaseUnityPlugin { }
}
