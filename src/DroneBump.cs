/*
 * Plays a metal thud on a child audio source of the drone, created on first use and found by name
 * afterwards, with pitch falling and volume rising as the hit strength goes from 0 to 1.
 */
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// A metal thud from the drone when it is hit, lower and louder the harder the hit.
/// </summary>
internal static class DroneBump
{
    internal static void Play(DroneMarker marker, float strength)
    {
        var audio = DroneAudio.Metal();
        if (!audio)
        {
            return;
        }
        var existing = marker.transform.Find("Drone bump audio");
        AudioSource source;
        if (existing)
        {
            source = existing.GetComponent<AudioSource>();
        }
        else
        {
            var child = new GameObject("Drone bump audio") { layer = marker.gameObject.layer };
            child.transform.SetParent(marker.transform, false);
            source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 2f;
            source.maxDistance = 30f;
            source.rolloffMode = AudioRolloffMode.Linear;
        }
        if (!source)
        {
            return;
        }
        // Lerp clamps strength to the range 0 to 1. Strength 0 gives a pitch near 1.15 and 0.45 of
        // BumpVolume; strength 1 gives a pitch near 0.85 and full BumpVolume. The pitch also
        // varies randomly by up to 5% either way.
        source.pitch = Mathf.Lerp(1.15f, 0.85f, strength) * Random.Range(0.95f, 1.05f);
        source.PlayOneShot(audio, Mathf.Lerp(0.45f, 1f, strength) * FlightRules.BumpVolume);
    }
}
