/*
 * Supplies the drone's sound effects as Unity AudioClips, each created on first request and cached
 * in its own static field so later calls return the same clip. Most getters decode an embedded raw
 * PCM resource through LoadPcm, while NeedleShot and HealHum synthesize their samples in code. The
 * cache check uses Unity's object truth test, so a clip that has been destroyed reads as missing
 * and is rebuilt on the next call. A failure while building throws and leaves the field unset, so
 * the following call tries again. Clip is the one path that skips the cache.
 */
using System;
using System.IO;
using UnityEngine;

namespace UtilityDrone
{
    // The drone's sounds, each loaded or synthesized into its own clip at first use.
    internal static class DroneAudio
    {
        /// <summary>
        /// Cache for the motor sound returned by Load; each field below backs the getter of the
        /// matching name and stays null until that getter first succeeds.
        /// </summary>
        private static AudioClip clip;
        private static AudioClip warning;
        private static AudioClip chargeup;
        private static AudioClip defib;
        private static AudioClip dockChime;
        private static AudioClip door;
        private static AudioClip teleport;
        private static AudioClip tabletClick;
        private static AudioClip tabletClose;
        private static AudioClip online;
        private static AudioClip finishedChime;
        private static AudioClip healHum;
        private static AudioClip hackWorking;
        private static AudioClip hackDone;
        private static AudioClip screwdriver;
        private static AudioClip sprayPaint;
        private static AudioClip uiClick;
        private static AudioClip uiClose;
        private static AudioClip listenSwap;
        private static AudioClip closeExplosion;
        private static AudioClip farExplosion;
        private static AudioClip alarm;
        private static AudioClip needleShot;
        private static AudioClip stimEffect;
        private static AudioClip needleReload;
        private static AudioClip grenadeLaunch;
        private static AudioClip grenadeReload;
        private static AudioClip sprayBottle;
        private static AudioClip ping;
        private static AudioClip winch;
        private static AudioClip heartbeat;
        private static AudioClip metal;
        private static AudioClip sonar;

        internal static AudioClip Metal()
        {
            // Only this sound passes a target peak to LoadPcm, so its samples may be rescaled by
            // FlightRules.Gain; the other loaded sounds use the default peak of zero.
            if (!metal) metal = LoadPcm("UtilityDrone.metal.pcm", "Drone wall bump", FlightRules.BumpPeak);
            return metal;
        }

        internal static AudioClip Heartbeat()
        {
            if (!heartbeat) heartbeat = LoadPcm("UtilityDrone.heartbeat.pcm", "Stimulant overdose heartbeat");
            return heartbeat;
        }

        internal static AudioClip Winch()
        {
            if (!winch) winch = LoadPcm("UtilityDrone.winch.pcm", "Grapple winch reeling");
            return winch;
        }

        internal static AudioClip Sonar()
        {
            if (!sonar) sonar = LoadPcm("UtilityDrone.sonar.pcm", "Trap hacker sonar ping");
            return sonar;
        }

        internal static AudioClip Ping()
        {
            if (!ping) ping = LoadPcm("UtilityDrone.ping.pcm", "Drone ping placed");
            return ping;
        }

        internal static AudioClip SprayBottle()
        {
            if (!sprayBottle) sprayBottle = LoadPcm("UtilityDrone.spraybottle.pcm", "Weed killer spray");
            return sprayBottle;
        }

        internal static AudioClip GrenadeLaunch()
        {
            if (!grenadeLaunch) grenadeLaunch = LoadPcm("UtilityDrone.grenade-launch.pcm", "Stun launcher shot");
            return grenadeLaunch;
        }

        internal static AudioClip GrenadeReload()
        {
            if (!grenadeReload) grenadeReload = LoadPcm("UtilityDrone.reload.pcm", "Stun launcher reloaded");
            return grenadeReload;
        }

        internal static AudioClip NeedleReload()
        {
            if (!needleReload) needleReload = LoadPcm("UtilityDrone.click2.pcm", "Drone needle reloaded");
            return needleReload;
        }

        internal static AudioClip StimEffect()
        {
            if (!stimEffect) stimEffect = LoadPcm("UtilityDrone.stim-effect.pcm", "Drone stimulant effect");
            return stimEffect;
        }

        internal static AudioClip NeedleShot()
        {
            if (needleShot) return needleShot;
            // A fixed seed makes the noise sequence, and so the whole clip, identical on every
            // build, including when a destroyed clip is recreated.
            var random = new System.Random(11);
            // 24000 * 3 / 20 is 3600 samples, which at 24000 samples per second is 0.15 seconds.
            var samples = new float[24000 * 3 / 20];
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / 24000f;
                // White noise in -1..1 fading with exp(-40t); by the last sample t is about 0.15,
                // so the envelope is exp(-6), roughly 0.0025 of its start.
                float noise = ((float)random.NextDouble() * 2f - 1f) * Mathf.Exp(-time * 40f);
                // A 140 Hz sine body that fades faster than the noise, at exp(-60t).
                float body = Mathf.Sin(time * 2f * Mathf.PI * 140f) * Mathf.Exp(-time * 60f);
                // The two weights sum to 1.3, so the mix can exceed full scale near the start; the
                // clamp keeps every sample inside -1..1.
                samples[i] = Mathf.Clamp(noise * 0.6f + body * 0.7f, -1f, 1f);
            }

            // Mono, 24000 Hz and not streamed, the same format LoadPcm produces.
            needleShot = AudioClip.Create("Drone needle gun", samples.Length, 1, 24000, false);
            if (!needleShot.SetData(samples, 0)) throw new InvalidOperationException("Could not initialize drone sound.");
            return needleShot;
        }

        internal static AudioClip Alarm()
        {
            if (!alarm) alarm = LoadPcm("UtilityDrone.alarm.pcm", "Drone self destruct alarm");
            return alarm;
        }

        internal static AudioClip CloseExplosion()
        {
            if (!closeExplosion) closeExplosion = LoadPcm("UtilityDrone.closeexplosion.pcm", "Drone self destruct, close");
            return closeExplosion;
        }

        internal static AudioClip FarExplosion()
        {
            if (!farExplosion) farExplosion = LoadPcm("UtilityDrone.farawayexplosion.pcm", "Drone self destruct, far away");
            return farExplosion;
        }

        internal static AudioClip UiClick()
        {
            if (!uiClick) uiClick = LoadPcm("UtilityDrone.ui2.pcm", "Drone management click");
            return uiClick;
        }

        internal static AudioClip ListenSwap()
        {
            if (!listenSwap) listenSwap = LoadPcm("UtilityDrone.buttonpress2.pcm", "Drone listening swap");
            return listenSwap;
        }

        internal static AudioClip UiClose()
        {
            if (!uiClose) uiClose = LoadPcm("UtilityDrone.ui3.pcm", "Drone management close");
            return uiClose;
        }

        internal static AudioClip Screwdriver()
        {
            if (!screwdriver) screwdriver = LoadPcm("UtilityDrone.screwdriver.pcm", "Drone modules installed");
            return screwdriver;
        }

        internal static AudioClip SprayPaint()
        {
            if (!sprayPaint) sprayPaint = LoadPcm("UtilityDrone.spraypaint.pcm", "Drone painted");
            return sprayPaint;
        }

        internal static AudioClip FinishedChime()
        {
            if (!finishedChime) finishedChime = LoadPcm("UtilityDrone.finished-chime.pcm", "Drone charging complete");
            return finishedChime;
        }

        internal static AudioClip Teleport()
        {
            if (!teleport) teleport = LoadPcm("UtilityDrone.teleport2.pcm", "Pilot tablet returned");
            return teleport;
        }

        internal static AudioClip Online()
        {
            if (!online) online = LoadPcm("UtilityDrone.drone-online.pcm", "Drone station online");
            return online;
        }

        internal static AudioClip TabletClick()
        {
            if (!tabletClick) tabletClick = LoadPcm("UtilityDrone.click.pcm", "Pilot tablet click");
            return tabletClick;
        }

        internal static AudioClip TabletClose()
        {
            if (!tabletClose) tabletClose = LoadPcm("UtilityDrone.tablet-close.pcm", "Pilot tablet closed");
            return tabletClose;
        }

        internal static AudioClip Door()
        {
            if (!door) door = LoadPcm("UtilityDrone.door.pcm", "Station storage hatch");
            return door;
        }

        internal static AudioClip DockChime()
        {
            if (!dockChime) dockChime = LoadPcm("UtilityDrone.chime.pcm", "Drone docking complete");
            return dockChime;
        }

        internal static AudioClip HackWorking()
        {
            if (!hackWorking) hackWorking = LoadPcm("UtilityDrone.computer.pcm", "Drone trap hack");
            return hackWorking;
        }

        internal static AudioClip HackDone()
        {
            if (!hackDone) hackDone = LoadPcm("UtilityDrone.ui.pcm", "Drone trap hack complete");
            return hackDone;
        }

        internal static AudioClip HealHum()
        {
            if (healHum) return healHum;

            // 24000 samples at 24000 Hz is exactly one second of sound.
            var samples = new float[24000];
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / 24000f;
                // time * 440π is 2π·220·t and time * 660π is 2π·330·t, so the tone mixes 220 Hz
                // and 330 Hz with weights 0.6 and 0.4, peaking at 1.0. Over the one-second clip
                // both complete whole cycles, so the last sample leads back into the first without
                // a jump.
                float tone = Mathf.Sin(time * 440f * Mathf.PI) * 0.6f + Mathf.Sin(time * 660f * Mathf.PI) * 0.4f;
                // The amplitude swells at 4 Hz between 0.4 and 1.0 times the tone, and its four
                // whole cycles per second also end where they start.
                samples[i] = tone * (0.7f + 0.3f * Mathf.Sin(time * 8f * Mathf.PI));
            }

            healHum = AudioClip.Create("Drone healing beam", samples.Length, 1, 24000, false);
            if (!healHum.SetData(samples, 0)) throw new InvalidOperationException("Could not initialize drone sound.");
            return healHum;
        }

        internal static AudioClip Chargeup()
        {
            // The same lazy caching as the getters above, written as a conditional expression: the
            // cached clip if it is still alive, otherwise a freshly loaded one stored in the
            // field.
            return chargeup ? chargeup : chargeup = LoadPcm("UtilityDrone.chargeup.pcm", "Drone defibrillator charging");
        }

        internal static AudioClip Defib()
        {
            return defib ? defib : defib = LoadPcm("UtilityDrone.defib.pcm", "Drone revival successful");
        }

        internal static AudioClip Load()
        {
            return clip ? clip : clip = LoadPcm("UtilityDrone.motor.pcm", "Utility drone motor");
        }

        internal static AudioClip Warning()
        {
            return warning ? warning : warning = LoadPcm("UtilityDrone.warning.pcm", "Utility drone low battery warning");
        }

        /// <summary>
        /// Unlike the other getters, this loads a new clip on every call with no caching, so
        /// repeated calls for the same resource produce separate AudioClip objects.
        /// </summary>
        internal static AudioClip Clip(string resource, string name)
        {
            return LoadPcm(resource, name);
        }

        // Embedded sounds are 24 kHz mono 16-bit little-endian PCM.
        private static AudioClip LoadPcm(string resource, string name, float peak = 0f)
        {
            // GetManifestResourceStream yields null when the assembly has no resource of that
            // name, and that is turned into an exception here; the using declaration disposes the
            // stream whether the method returns or throws.
            using var source = typeof(Plugin).Assembly.GetManifestResourceStream(resource)
                               ?? throw new InvalidOperationException("Drone sound resource missing.");
            var bytes = new byte[source.Length];
            int position = 0;
            // Stream.Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full; a zero return before then means the stream ended early.
            while (position < bytes.Length)
            {
                int read = source.Read(bytes, position, bytes.Length - position);
                if (read == 0) throw new InvalidOperationException("Incomplete drone sound resource.");
                position += read;
            }

            // Each sample takes two bytes, so an empty or odd-length resource cannot hold whole
            // 16-bit samples.
            if (bytes.Length == 0 || bytes.Length % 2 != 0) throw new InvalidOperationException("Invalid drone PCM sound.");
            var samples = new float[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // Low byte first, then the high byte shifted up, and the short cast restores the
                // sign. For example, bytes 0x00,0x80 give -32768 and become -1.0, while 0xFF,0x7F
                // give 32767 and become just under 1.0.
                short value = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8);
                samples[i] = value / 32768f;
            }

            // The multiply pass runs only when FlightRules.Gain returns something other than
            // exactly 1.
            float gain = FlightRules.Gain(samples, peak);
            if (gain != 1f)
            {
                for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
            }

            // The clip takes the caller's name, one channel and 24000 Hz; if SetData fails, the
            // exception leaves the caller's cache field empty.
            var clip = AudioClip.Create(name, samples.Length, 1, 24000, false);
            if (!clip.SetData(samples, 0)) throw new InvalidOperationException("Could not initialize drone sound.");
            return clip;
        }
    }
}
