/*
 * Loads embedded raw audio resources into AudioClips on first use and caches each in its own
 * static field, so later calls return the same clip. If loading throws, the field stays empty and
 * the next call tries again.
 */
using System;
using System.IO;
using UnityEngine;
namespace UtilityDrone;
internal static class DroneAudio
{
    static AudioClip clip, warning, chargeup, defib, dockChime, finishedChime;
    internal static AudioClip FinishedChime() => finishedChime ? finishedChime :
        finishedChime = LoadPcm("UtilityDrone.finished-chime.pcm", "Drone charging complete");
    internal static AudioClip DockChime() => dockChime ? dockChime : dockChime = LoadPcm("UtilityDrone.chime.pcm", "Drone docking complete");
    internal static AudioClip Chargeup() => chargeup ? chargeup : chargeup = LoadPcm("UtilityDrone.chargeup.pcm", "Drone defibrillator charging");
    internal static AudioClip Defib() => defib ? defib : defib = LoadPcm("UtilityDrone.defib.pcm", "Drone revival successful");
    internal static AudioClip Load() => clip ? clip : clip = LoadPcm("UtilityDrone.motor.pcm", "Utility drone motor");
    internal static AudioClip Warning() => warning ? warning : warning = LoadPcm("UtilityDrone.warning.pcm", "Utility drone low battery warning");
    private static AudioClip LoadPcm(string resource, string name)
    {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Drone sound resource missing.");
        // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
        // full; a zero-byte read means the resource ended early.
        byte[] bytes = new byte[stream.Length];
        for (int i = 0; i < bytes.Length;)
        {
            int read = stream.Read(bytes, i, bytes.Length - i);
            if (read == 0) throw new InvalidOperationException("Incomplete drone sound resource.");
            i += read;
        }
        if (bytes.Length == 0 || bytes.Length % 2 != 0) throw new InvalidOperationException("Invalid drone PCM sound.");
        float[] samples = new float[bytes.Length / 2];
        // Each pair of bytes is a little-endian signed 16-bit sample scaled to the range -1 to 1;
        // the bytes 0x00, 0x80 give -32768 and so -1.0.
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
        // Samples play as one channel at 24000 Hz, so 48000 bytes last one second.
        AudioClip result = AudioClip.Create(name, samples.Length, 1, 24000, false);
        if (!result.SetData(samples, 0)) throw new InvalidOperationException("Could not initialize drone sound.");
        return result;
    }
}
