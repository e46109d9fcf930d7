/*
 * Keeps one weed-killer helper per drone marker. On first use it copies the game's weed-killer
 * spray-bottle jet, strips the copy's networking, colliders and stray renderers, and stretches it
 * to reach WeedRules.JetReach. Spray aims and restarts that jet for half a second. BeginTreatment
 * resolves the sprayed plant to a slot in a batched-instance matrix list. Tick then re-aims the
 * jet and shrinks that plant's matrix each call until the server reports it finished or the
 * treatment window lapses. Spray and BeginTreatment set up the state that Tick later reads and
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UtilityDrone;

// Owns the vanilla handheld sprayer's child-collider-free particle and audio assets plus
// the server growth treatment for the already-instantiated terrain plant.
internal sealed class DroneWeedKiller
{
    internal const int Mode = ModuleRules.WeedMode;
    private readonly DroneMarker marker;
    private GameObject effects;
    private ParticleSystem particles;
    private AudioSource audio;
    /// <summary>
    /// Unscaled time at which the jet stops emitting; each Spray call moves it 0.5 s ahead, so
    /// repeated sprays keep the jet running.
    /// </summary>
    private float sprayUntil;
    /// <summary>
    /// Deadline for shrinking the current plant; each BeginTreatment call moves it 0.5 s ahead.
    /// </summary>
    private float treatUntil;
    private bool emitting;
    /// <summary>
    /// A null value means no plant is being treated; Treat and Stop clear it to end treatment.
    /// </summary>
    private BatchAllMeshChildren targetBatch;
    private int batchIndex;
    private int plantIndex;
    /// <summary>
    /// Snapshot of the plant's matrix position, which Treat compares against so it can tell when
    /// the slot now holds a different plant.
    /// </summary>
    private Vector3 plantPosition;
    /// <summary>
    /// The client id from the event, handed back to FinishWeedTreatment.
    /// </summary>
    private ulong growth;
    private bool inside;

    private DroneWeedKiller(DroneMarker marker)
    {
        this.marker = marker;
    }

    internal static DroneWeedKiller For(DroneMarker marker)
    {
        // The instance is cached on the marker, so later calls return the same object and its
        // effects.
        return marker.WeedModule ??= new DroneWeedKiller(marker);
    }

    private bool EnsureReady()
    {
        // Fast path once both objects exist. If Unity destroyed either one, both are rebuilt.
        if (effects && particles) return true;
        try
        {
            // A root whose particle clone was lost is destroyed first, so a second root is not
            // parented beside it.
            if (effects) UnityEngine.Object.Destroy(effects);
            SprayPaintItem sprayer = StartOfRound.Instance.allItemsList.itemsList
                .Where(i => i && i.spawnPrefab)
                .Select(i => i.spawnPrefab.GetComponent<SprayPaintItem>())
                .FirstOrDefault(c => c && c.isWeedKillerSprayBottle);
            if (!sprayer || !sprayer.sprayParticle)
                throw new InvalidOperationException("Native weed-killer jet particle asset is missing.");

            effects = new GameObject("Weed-killer native jet");
            effects.transform.SetParent(marker.transform, false);
            // The root stays inactive while the clone is stripped and reconfigured, and is turned
            // on only after setup succeeds.
            effects.SetActive(false);

            // The audio child is separate from the effects root, so it survives a rebuild and is
            // only created once: fully 3D, with linear falloff between 2 m and 30 m.
            if (!audio)
            {
                GameObject soundObject = new GameObject("Weed-killer audio") { layer = marker.gameObject.layer };
                soundObject.transform.SetParent(marker.transform, false);
                audio = soundObject.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                audio.spatialBlend = 1f;
                audio.dopplerLevel = 0f;
                audio.minDistance = 2f;
                audio.maxDistance = 30f;
                audio.rolloffMode = AudioRolloffMode.Linear;
            }

            ParticleSystem sourceJet = sprayer.sprayParticle;
            // When the jet's hierarchy carries a GrabbableObject, the clone brings item meshes
            // along; those non-particle renderers are hidden below.
            bool removeSharedRenderers = sourceJet.GetComponentInChildren<GrabbableObject>(true);
            particles = UnityEngine.Object.Instantiate(sourceJet, effects.transform, false);
            // DestroyImmediate removes the network components and colliders at once, before the
            // root is activated.
            foreach (Unity.Netcode.NetworkBehaviour network in particles.GetComponentsInChildren<Unity.Netcode.NetworkBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(network);
            foreach (Unity.Netcode.NetworkObject network in particles.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true))
                UnityEngine.Object.DestroyImmediate(network);
            foreach (Collider collider in particles.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in particles.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; }
            foreach (AudioSource jetAudio in particles.GetComponentsInChildren<AudioSource>(true)) { jetAudio.playOnAwake = false; jetAudio.enabled = false; }
            foreach (Transform transform in particles.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 0;
            foreach (Renderer renderer in particles.GetComponentsInChildren<Renderer>(true))
                if (renderer is ParticleSystemRenderer or TrailRenderer) renderer.enabled = true;
                else if (removeSharedRenderers) renderer.enabled = false;
            particles.transform.localPosition = Vector3.zero;
            particles.transform.localRotation = Quaternion.identity;
            // The source's world scale is used as the local scale, so the clone keeps the jet's
            // visible size under the drone.
            particles.transform.localScale = sourceJet.transform.lossyScale;
            foreach (ParticleSystem jet in particles.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = jet.main;
                main.playOnAwake = false;
                main.startDelay = 0f;
                main.loop = true;
                // Leftover particles are cleared so the first Spray starts from an empty system.
                jet.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                StretchJet(jet);
            }
            effects.SetActive(true);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure discards the partial build and returns false. The next call retries,
            // because effects is null again.
            if (effects) UnityEngine.Object.Destroy(effects);
            effects = null;
            particles = null;
            Plugin.Instance.Report("Weed-killer native jet failed", ex);
            return false;
        }
    }

    private static float Peak(ParticleSystem.MinMaxCurve curve)
    {
        // For curve modes the multiplier is used as the peak. For constant modes it is
        // constantMax, the upper end of a random-between-two-constants range.
        return curve.mode == ParticleSystemCurveMode.Curve || curve.mode == ParticleSystemCurveMode.TwoCurves
            ? curve.curveMultiplier
            : curve.constantMax;
    }

    private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float factor)
    {
        // All three fields are scaled, so the result is right whichever curve mode is active.
        curve.constantMin *= factor;
        curve.constantMax *= factor;
        curve.curveMultiplier *= factor;
        return curve;
    }

    private static void StretchJet(ParticleSystem system)
    {
        ParticleSystem.MainModule main = system.main;
        float lifetime = Peak(main.startLifetime);
        float speed = Peak(main.startSpeed);
        // Only hierarchy scaling multiplies travel by the transform. The 0.01 floor keeps the
        // divisor above zero.
        float scale = main.scalingMode == ParticleSystemScalingMode.Hierarchy
            ? Mathf.Max(0.01f, system.transform.lossyScale.z)
            : 1f;
        // The factor makes lifetime × scale × speed cover the jet reach. For example, a lifetime
        // of 0.5 s, speed 2 and scale 1 travel 1 unit, so the factor equals the reach, clamped to
        // 1–12. Jets are never shortened. A non-positive lifetime or speed falls back to 3.
        float factor = lifetime > 0f && speed > 0f
            ? Mathf.Clamp(WeedRules.JetReach / (lifetime * scale * speed), 1f, 12f)
            : 3f;
        Plugin.Instance.Info($"Weed-killer jet {system.name}: lifetime {lifetime:0.###}, speed {speed:0.###}, scaling {main.scalingMode}, space {main.simulationSpace}, gravity {main.gravityModifierMultiplier:0.###}, stretch x{factor:0.##}.");
        main.startSpeed = Scaled(main.startSpeed, factor);
        // World-space particles remain at the spray point and never inherit the drone's rising velocity.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifierMultiplier = 0f;

        ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
        if (velocity.enabled) velocity.speedModifierMultiplier *= factor;
        // Disable the vanilla cap so the stretched speed is not clamped.
        ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
        limit.enabled = false;
        // Raising emission keeps the stretched cone solid.
        ParticleSystem.EmissionModule emission = system.emission;
        // Emission grows by at most 4×; a stretch of 12 raises the rate by 4.
        emission.rateOverTimeMultiplier *= Mathf.Min(factor, 4f);
    }

    private void PositionJet(Vector3 position, float yaw, float pitch)
    {
        if (!effects) return;
        // The jet runs from the nozzle, which is rotated by yaw only, toward a point JetReach
        // beyond the camera along the full look direction. The stream therefore converges on the
        // crosshair instead of running parallel to it.
        Vector3 lookDirection = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
        Vector3 camera = position + Vector3.up * DroneModel.CameraHeight + lookDirection * DroneModel.CameraForward;
        Vector3 nozzle = position + Quaternion.Euler(0f, yaw, 0f) * marker.SprayNozzle;
        Vector3 target = camera + lookDirection * WeedRules.JetReach;
        effects.transform.SetPositionAndRotation(nozzle, Quaternion.LookRotation(target - nozzle, Vector3.up));
    }

    internal void Spray(Vector3 position, float yaw, float pitch)
    {
        if (!EnsureReady()) return;
        PositionJet(position, yaw, pitch);
        sprayUntil = Time.unscaledTime + 0.5f;
        emitting = true;
        // Each call clears and restarts the jet, so overlapping sprays restart the burst rather
        // than stacking it.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        particles.Play(true);
        if (audio) audio.PlayOneShot(DroneAudio.SprayBottle());
        if (RoundManager.Instance)
            RoundManager.Instance.PlayAudibleNoise(position, 10f, 0.65f);
    }

    internal void BeginTreatment(Plugin plugin, GameEvent e)
    {
        // This is cleared first, so every early return below leaves no treatment active.
        targetBatch = null;
        BatchAllMeshChildren batch = null;
        if (e.Inside)
        {
            CadaverGrowthAI growth = plugin.WeedGrowth(e.Client);
            // Epoch is treated as a 1-based index into plantBatchers; an Epoch of 0 gives −1 and
            // is rejected.
            int index = (int)e.Epoch - 1;
            if (!growth || growth.plantBatchers == null || index < 0 || index >= growth.plantBatchers.Length) return;
            batch = growth.plantBatchers[index];
        }
        else
        {
            MoldSpreadManager mold = UnityEngine.Object.FindObjectOfType<MoldSpreadManager>();
            if (mold) batch = mold.grassInstancer;
        }
        if (!batch || batch.batchedPositions == null) return;
        // Matches the first batched position within 0.01 m, which is a squared distance of 0.0001.
        int planted = batch.batchedPositions.FindIndex(p => (p - e.Position).sqrMagnitude < 0.0001f);
        if (planted < 0) return;
        var coordinate = batch.GetWeedPositionInMatrixList(planted);
        batchIndex = coordinate.Item1;
        plantIndex = coordinate.Item2;
        // Guards against a lookup that points past the current batch lists.
        if (batchIndex >= batch.Batches.Count || plantIndex >= batch.Batches[batchIndex].Count) return;
        plantPosition = batch.Batches[batchIndex][plantIndex].GetPosition();
        growth = e.Client;
        inside = e.Inside;
        // Keep treatment alive briefly after the client position predicate. A weak spray must
        // keep shrinking; the server decides when the vanilla destroy threshold is reached.
        treatUntil = Time.unscaledTime + 0.5f;
        targetBatch = batch;
    }

    internal void Tick(Plugin plugin, DroneState state, Vector3 position, float yaw, float pitch)
    {
        // When the module cannot be used, the method stops only if a jet or treatment is active,
        // so idle ticks do nothing.
        if (!WeedRules.CanUse(plugin.Appearance.Modules, state.Mode, state.Deployed, state.Returning, state.Busy, state.Charge))
        {
            if (emitting || targetBatch) Stop();
            return;
        }
        if (emitting)
        {
            PositionJet(position, yaw, pitch);
            if (Time.unscaledTime >= sprayUntil)
            {
                emitting = false;
                // StopEmitting lets particles already in flight finish instead of clearing them.
                if (particles) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        if (targetBatch) Treat(plugin);
    }

    private void Treat(Plugin plugin)
    {
        List<List<Matrix4x4>> batches = targetBatch.Batches;
        // The slot is checked again on every tick, because the batch lists can change between
        // ticks. A missing slot, or a different plant at that index, ends the treatment.
        if (batches == null || batchIndex >= batches.Count || plantIndex >= batches[batchIndex].Count ||
            (batches[batchIndex][plantIndex].GetPosition() - plantPosition).sqrMagnitude > 0.0001f)
        {
            targetBatch = null;
            return;
        }
        // The shrunk matrix is written back into the shared list, which is what shrinks the plant.
        Matrix4x4 transform = SprayPaintItem.ResizeMatrix(batches[batchIndex][plantIndex], WeedRules.ShrinkSpeed(inside), true);
        batches[batchIndex][plantIndex] = transform;
        // Only the server decides when the plant is finished. Clients keep shrinking until
        // treatUntil lapses.
        if (plugin.Server && WeedRules.Finished(SprayPaintItem.ExtractScaleFromMatrix(transform).x, inside))
        {
            targetBatch = null;
            plugin.FinishWeedTreatment(growth, plantPosition, inside);
        }
        else if (Time.unscaledTime >= treatUntil) { targetBatch = null; }
    }

    internal void Stop()
    {
        // Only the jet's emission and audio stop; the effect objects are kept for the next Spray.
        targetBatch = null;
        emitting = false;
        if (particles) particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        if (audio) audio.Stop();
    }
}
