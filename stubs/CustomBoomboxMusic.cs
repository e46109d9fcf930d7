// Stand-in for the CustomBoomboxMusic plug-in (its plug-in class and song list), written from the plug-in's calls; not
// CustomBoomboxMusic's code. Installed only when a test loads it (Chainloader.LoadPlugin(typeof(...))).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CustomBoomboxMusic {
    [BepInPlugin("songmodder.CustomBoomboxMusic", "CustomBoomboxMusic", "1.4.0")]
    [StandInOnRequest]
    public partial class CustomBoomboxMusic : BaseUnityPlugin {
        public static CustomBoomboxMusic Instance { get; private set; }
        // Its config: whether the game's own songs stay on the boombox's playlist.
        public bool IncludeVanilla { get; set; } = true;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; AudioManager.AudioClips.Clear(); }
    }

    // The songs the mod has loaded from its music folder, each with the file it came from.
    public static partial class AudioManager {
        public static List<Song> AudioClips { get; } = new List<Song>();

        public sealed partial class Song {
            public Song(AudioClip clip, string filePath) { AudioClip = clip; FilePath = filePath; }
            public AudioClip AudioClip { get; }
            public string FilePath { get; }
        }
    }
}
