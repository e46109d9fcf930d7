/*
 * Holds the stimulant effect for a single player in static state. Start applies or refreshes a
 * timed speed boost, logs each dose, and starts an overdose once NeedleRules.Overdosed counts
 * enough recent doses. Tick, given the local player, ends an elapsed overdose by killing that
 * player, ends the boost on expiry, player change or death, and softens stamina drain while
 * boosted. Draw paints a blue vignette while boosted and a pulsing white-out during an overdose.
 * Looping stim audio and a one-shot heartbeat play from lazily created objects that survive scene
 * loads.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace UtilityDrone;

internal static class NeedleBuff
{
    internal static readonly Color Blue = new(0.1f, 0.55f, 1);
    internal static bool Active => player && Time.time < until;
    internal static float Remaining => Active ? until - Time.time : 0;
    /// <summary>
    /// Boosts is true only for the stored player while the timer runs.
    /// </summary>
    internal static bool Boosts(PlayerControllerB? who) => who && Active && who == player;
    internal static bool Overdosing => overdoseAt > 0;

    /// <summary>
    /// Returns whether an overdose is running after this dose; a dead or missing target is rejected
    /// without recording a dose.
    /// </summary>
    internal static bool Start(PlayerControllerB target)
    {
        if (!target || target.isPlayerDead)
        {
            return false;
        }

        doses.Add(Time.time);
        // The check runs only while no overdose is active. With doses at 0, 5, 10 and 15 s, the
        // fourth lands inside the 30 s window and triggers one.
        if (!Overdosing && NeedleRules.Overdosed(doses, Time.time))
        {
            BeginOverdose();
        }

        // Switching targets first removes the previous player's speed gain, so only one player
        // carries it.
        if (player != target)
        {
            End();
        }

        // Speed is added only when no player holds the boost, so a repeat dose on the same player
        // refreshes the timer without stacking speed.
        if (!player)
        {
            player = target;
            addedSpeed = NeedleRules.SpeedGain(target.movementSpeed);
            target.movementSpeed += addedSpeed;
            lastStamina = target.sprintMeter;
        }

        until = Time.time + NeedleRules.Seconds;
        PlaySound();
        return Overdosing;
    }

    private static void BeginOverdose()
    {
        overdoseAt = Time.time;
        // Falls back to OverdoseSeconds, then takes the heartbeat clip's length when it exceeds
        // 0.1 s.
        overdoseLength = NeedleRules.OverdoseSeconds;
        try
        {
            if (!heart)
            {
                var ears = new GameObject("Stimulant overdose heartbeat");
                UnityEngine.Object.DontDestroyOnLoad(ears);
                heart = ears.AddComponent<AudioSource>();
                heart.playOnAwake = false;
                heart.spatialBlend = 0;
                heart.loop = false;
            }

            heart.clip = DroneAudio.Heartbeat();
            overdoseLength = NeedleRules.OverdoseLength(heart.clip ? heart.clip.length : 0);
            // The stim loop is stopped so that only the heartbeat plays.
            if (sound)
            {
                sound.Stop();
            }
            heart.Play();
        }
        catch (Exception error)
        {
            // Audio failures are reported and swallowed; overdoseAt is already set, so the
            // overdose still runs.
            Plugin.Instance.Report("Stimulant overdose sound failed", error);
        }
    }

    /// <summary>
    /// Clears dose history and any overdose but leaves an active speed boost for Tick or End to
    /// remove.
    /// </summary>
    internal static void Reset()
    {
        doses.Clear();
        overdoseAt = 0;
        if (heart)
        {
            heart.Stop();
        }
    }

    private static void PlaySound()
    {
        try
        {
            if (!sound)
            {
                var ears = new GameObject("Stimulant sound");
                UnityEngine.Object.DontDestroyOnLoad(ears);
                sound = ears.AddComponent<AudioSource>();
                sound.playOnAwake = false;
                sound.spatialBlend = 0;
                sound.loop = true;
                sound.clip = DroneAudio.StimEffect();
            }

            // The loop does not restart during an overdose, so the heartbeat plays alone.
            if (!sound.isPlaying && !Overdosing)
            {
                sound.Play();
            }
        }
        catch (Exception error)
        {
            Plugin.Instance.Report("Stimulant sound failed", error);
        }
    }

    /// <summary>
    /// Removes exactly the speed that was added, then zeroes the timer so Active turns false.
    /// </summary>
    internal static void End()
    {
        if (player)
        {
            player.movementSpeed -= addedSpeed;
        }

        player = null;
        addedSpeed = 0;
        until = 0;
        if (sound)
        {
            sound.Stop();
        }
    }

    internal static void Tick(PlayerControllerB? local)
    {
        // A dead local player wipes doses and any overdose, so a respawn starts clean.
        if (local != null && local.isPlayerDead)
        {
            if (doses.Count > 0 || Overdosing)
            {
                Reset();
            }
        }
        else if (Overdosing && Time.time - overdoseAt >= overdoseLength)
        {
            // Once the overdose length has passed, the overdose clears and the local player is
            // killed if still controlled; failures are reported, not thrown.
            overdoseAt = 0;
            doses.Clear();
            if (local != null && local.isPlayerControlled)
            {
                try
                {
                    local.KillPlayer(Vector3.zero, true);
                }
                catch (Exception error)
                {
                    Plugin.Instance.Report("Stimulant overdose failed", error);
                }
            }
        }

        if (!player)
        {
            return;
        }

        // Ends the boost on expiry, on death, or when the boosted player is not the one passed in.
        if (Time.time >= until || player != local || player.isPlayerDead)
        {
            End();
            return;
        }

        // Compares with the meter seen at the previous Tick, so only drain since then is halved.
        player.sprintMeter = NeedleRules.Stamina(lastStamina, player.sprintMeter);
        lastStamina = player.sprintMeter;
    }

    internal static void Draw()
    {
        // Draws only on repaint events, not on the layout or input passes.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (Overdosing)
        {
            // Pulse swings between 0.7 and 1.0. The white layer's alpha is cover squared times
            // pulse, so it stays faint early and covers the screen near the end, with its tint
            // moving from the vignette blue to pale blue.
            var cover = NeedleRules.OverdoseCover(Time.time - overdoseAt, overdoseLength);
            var pulse = 0.85f + (0.15f * Mathf.Sin(Time.time * 30));
            if (vignette == null)
            {
                vignette = Vignette();
            }
            white ??= Solid();
            var saved = GUI.color;
            var full = new Rect(0, 0, Screen.width, Screen.height);
            GUI.color = new Color(Blue.r, Blue.g, Blue.b, pulse);
            GUI.DrawTexture(full, vignette);
            GUI.color = new Color(Mathf.Lerp(Blue.r, 0.75f, cover), Mathf.Lerp(Blue.g, 0.92f, cover), 1, cover * cover * pulse);
            GUI.DrawTexture(full, white);
            GUI.color = saved;
            return;
        }

        if (!Active)
        {
            return;
        }

        if (vignette == null)
        {
            vignette = Vignette();
        }
        // The vignette fades out over the last 2 seconds; with 1 s left, its alpha is half the
        // fluctuating 0.6 to 1.0 value.
        var authority = Mathf.Clamp01(Remaining / 2);
        var fluctuation = 0.8f + (0.2f * Mathf.Sin(Time.time * 4));
        var previous = GUI.color;
        GUI.color = new Color(Blue.r, Blue.g, Blue.b, fluctuation * authority);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), vignette);
        GUI.color = previous;
    }

    private static readonly List<float> doses = new();

    private static PlayerControllerB? player;
    private static float until;
    private static float addedSpeed;
    private static float lastStamina;
    private static Texture2D? vignette;
    private static AudioSource? sound;
    private static float overdoseAt;
    private static float overdoseLength;
    private static Texture2D? white;
    private static AudioSource? heart;

    /// <summary>
    /// A 1x1 white texture that GUI.color tints into a full-screen wash.
    /// </summary>
    private static Texture2D Solid()
    {
        var texel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texel.SetPixel(0, 0, Color.white);
        texel.Apply(false);
        return texel;
    }

    /// <summary>
    /// Alpha is zero inside radius 0.62 of the normalised square and rises by smoothstep to full at
    /// 1.24, so the corners (radius about 1.41) are opaque. At radius 0.93, edge is 0.5 and alpha
    /// is 0.5.
    /// </summary>
    internal static Texture2D Vignette()
    {
        const int size = 256;
        var result = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var cx = (x / (float)(size - 1) * 2) - 1;
                var cy = (y / (float)(size - 1) * 2) - 1;
                var edge = Mathf.Clamp01((Mathf.Sqrt((cx * cx) + (cy * cy)) - 0.62f) / 0.62f);
                pixels[(y * size) + x] = new Color(1, 1, 1, edge * edge * (3 - (2 * edge)));
            }
        }
        result.SetPixels(pixels);
        result.Apply(false);
        return result;
    }
}
