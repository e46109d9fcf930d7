using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UtilityDrone;

/// <summary>
/// Fills audio buffers from the current speaker and writes silence when no speaker is attached.
/// </summary>
internal sealed class DroneVoiceOutput : MonoBehaviour
{
    internal DroneVoiceSpeaker Reader;

    void OnAudioFilterRead(float[] data, int channels)
    {
        // Reader can change from another thread while this audio callback runs.
        DroneVoiceSpeaker reader = System.Threading.Volatile.Read(ref Reader);
        if (reader != null) reader.Read(data, channels);
        else System.Array.Clear(data, 0, data.Length);
    }
}
