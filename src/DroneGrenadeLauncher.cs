/*
 * Builds a stun-grenade launcher model on a drone marker and flies launched grenades as
 * self-simulated projectiles. DroneGrenadeLauncher builds its model lazily on the first Show, Tick
 * or Fire. After a failed build it waits 5 s of unscaled time before trying again. Tick compares
 * the grenade count and readiness with the previous frame's values to decide when to play the
 * reload sound, and Fire plays the launch sound and hides the round. LaunchedGrenade finds the
 * game's plain stun grenade once and caches it. Launch copies that grenade's meshes into a new
 * object whose Update advances the shared Step integration each frame until the fuse runs out, and
 * Explode then triggers the game's stun effects; Path runs the same Step at a fixed step to build
 * a preview arc.
 */
using System.Linq;
using UnityEngine;

namespace UtilityDrone;

/// <summary>
/// Stun-grenade launcher module model on the drone: shows the loaded round and plays the
/// reload and launch sounds.
/// </summary>
internal sealed class DroneGrenadeLauncher {
    internal const int Mode = ModuleRules.GrenadeMode;
    internal static readonly Color Olive = new(0.55f, 0.62f, 0.3f);
    private readonly DroneMarker marker;
    /// <summary>
    /// loaded is the chambered-round child that Tick and Fire switch on and off.
    /// </summary>
    private GameObject model, loaded;
    private AudioSource audio;
    private bool shownLoaded;
    /// <summary>
    /// Earliest unscaled time at which EnsureReady may attempt another build.
    /// </summary>
    private float nextBuild;
    /// <summary>
    /// -1 means there is no previous reading, so the first Tick after install or uninstall stays
    /// silent.
    /// </summary>
    private int shownGrenades = -1;
    private DroneGrenadeLauncher(DroneMarker marker) { this.marker = marker; }
    /// <summary>
    /// One instance per marker, stored on the marker and created on the first call.
    /// </summary>
    internal static DroneGrenadeLauncher For(DroneMarker marker) => marker.GrenadeModule ??= new(marker);

    /// <summary>
    /// _BaseColor is always set, while smoothness and metallic are set only when the shader has
    /// those properties.
    /// </summary>
    private static Material Lit(Shader shader, Color color, float smoothness, float metallic) {
        Material material = new(shader);
        material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
        return material;
    }

    /// <summary>
    /// Returns true at once if the model exists. The Unity null check also treats a destroyed model
    /// as missing, so it gets rebuilt. nextBuild is advanced before the attempt, so a failing build
    /// is retried and reported at most once every 5 s rather than every frame.
    /// </summary>
    private bool EnsureReady() {
        if (model) return true;
        if (Time.unscaledTime < nextBuild) return false;
        nextBuild = Time.unscaledTime + 5f;
        try {
            model = new GameObject("Stun launcher module");
            model.layer = marker.gameObject.layer;
            // worldPositionStays is false, so the local offsets of the parts below are relative to
            // the drone.
            model.transform.SetParent(marker.transform, false);
            Shader lit = Shader.Find("HDRP/Lit") ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
            Material body = Lit(lit, new(0.24f, 0.26f, 0.17f), 0.35f, 0.1f);
            Material dark = Lit(lit, new(0.03f, 0.03f, 0.033f), 0.45f, 0f);
            Material trim = Lit(lit, new(0.55f, 0.57f, 0.57f), 0.6f, 0.8f);
            Material shell = Lit(lit, new(0.3f, 0.31f, 0.3f), 0.4f, 0.3f);
            Transform t = model.transform;
            Quaternion lying = Quaternion.Euler(90f, 0f, 0f);
            DroneHealBeam.Part(PrimitiveType.Cube, t, "Stun launcher mount", new(0.0085f, -0.245f, 0.04f), new(0.13f, 0.014f, 0.24f), trim);
            // Z is the barrel; the cylinder long axis is local Y, so rotate it.
            DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher tube", new(0.0085f, -0.29f, GrenadeRules.TubeZ), new(GrenadeRules.TubeDiameter, 0.16f, GrenadeRules.TubeDiameter), body).transform.localRotation = lying;
            // Two trim bands, placed at these offsets from the tube centre.
            foreach (float z in (float[]) [-0.0896f, 0.0704f]) {
                DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher band", new(0.0085f, -0.29f, GrenadeRules.TubeZ + z), new(0.118f, 0.01f, 0.118f), trim).transform.localRotation = lying;
            }
            DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher muzzle", new(0.0085f, -0.29f, 0.19f), new(0.124f, 0.012f, 0.124f), dark).transform.localRotation = lying;
            DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher bore", new(0.0085f, -0.29f, 0.2025f), new(0.0858f, 0.001f, 0.0858f), dark).transform.localRotation = lying;
            DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher breech", new(0.0085f, -0.29f, -0.108f), new(0.122f, 0.016f, 0.122f), dark).transform.localRotation = lying;
            loaded = DroneHealBeam.Part(PrimitiveType.Cylinder, t, "Stun launcher round", new(0.0085f, -0.29f, 0.194f), new(0.0682f, 0.014f, 0.0682f), shell);
            loaded.transform.localRotation = lying;
            // 3D sound with linear falloff between 2 m and 35 m.
            audio = model.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.dopplerLevel = 0f;
            audio.minDistance = 2f;
            audio.maxDistance = 35f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            marker.AddPaint(model, body, null);
            return true;
        } catch (System.Exception e) {
            // Removes a partly built model so the next attempt starts clean; until nextBuild
            // passes, callers get false and do nothing.
            if (model) Object.Destroy(model);
            model = null;
            Plugin.Instance.Report("Stun grenade launcher model failed", e);
            return false;
        }
    }

    // -- model lifecycle -----------------------------------------------------

    internal void Show(bool installed) {
        if (!EnsureReady()) return;
        model.SetActive(installed);
        // The round is shown unconditionally here; the next Tick sets it to match readiness.
        if (loaded) loaded.SetActive(true);
    }

    /// <summary>Per-frame: syncs the model and loaded round, and plays the reload sound when grenades are added or the round reloads.</summary>
    internal void Tick(bool installed, bool ready, int grenades) {
        // With the module removed and no model there is nothing to hide, and resetting
        // shownGrenades keeps a later reinstall from playing the reload sound.
        if (!installed && !model) {
            shownGrenades = -1;
            return;
        }
        if (!EnsureReady()) return;
        model.SetActive(installed);
        // SetActive is called only when the round's state actually differs.
        if (loaded && loaded.activeSelf != ready) loaded.SetActive(ready);
        // The reload sound plays only when installed with a previous reading, and either the count
        // rose or the round became ready this frame with grenades left. Examples: a count going
        // from 2 to 3 plays; 2 not ready followed by 2 ready plays; the first frame after install
        // (shownGrenades -1) is silent.
        if (installed && shownGrenades >= 0 && audio
            && (grenades > shownGrenades || (ready && !shownLoaded && grenades > 0))) {
            audio.PlayOneShot(DroneAudio.GrenadeReload());
        }
        shownGrenades = installed ? grenades : -1;
        shownLoaded = ready;
    }

    /// <summary>Plays the launch sound and hides the loaded round.</summary>
    internal void Fire() {
        if (!EnsureReady()) return;
        if (audio) audio.PlayOneShot(DroneAudio.GrenadeLaunch());
        if (loaded) loaded.SetActive(false);
    }

    /// <summary>
    /// Rotates the fixed local muzzle offset by yaw only, with no pitch or roll, and adds it to the
    /// position. For example, yaw 90 turns local +Z into world +X.
    /// </summary>
    internal static Vector3 Muzzle(Vector3 position, float yaw)
        => position + Quaternion.Euler(0f, yaw, 0f) * new Vector3(GrenadeRules.MuzzleX, GrenadeRules.MuzzleY, GrenadeRules.MuzzleZ);
}

/// <summary>
/// The launched object: a visual copy of the game's stun grenade that flies as a swept-sphere
/// ballistic and sets off the game's stun effect, sound and explosion when its fuse runs out.
/// </summary>
internal sealed class LaunchedGrenade : MonoBehaviour {
    /// <summary>
    /// Static, so one lookup serves every launched grenade.
    /// </summary>
    private static StunGrenadeItem source;

    private UnityEngine.Vector3 velocity;
    private float fuse, age;
    private bool resting, exploded;
    private AudioSource audio;
    /// <summary>
    /// MaxValue is the value used when Launch is given no drone; it is forwarded to DroneStunBlast
    /// on explosion.
    /// </summary>
    private ulong drone = ulong.MaxValue;

    /// <summary>
    /// Returns the cache when set. Without StartOfRound it returns null, and a search that finds no
    /// match caches null, so either way the search runs again on the next call.
    /// </summary>
    internal static StunGrenadeItem Source() {
        if (source) return source;
        var list = StartOfRound.Instance ? StartOfRound.Instance.allItemsList?.itemsList : null;
        if (list is null) return null;
        // Only the plain stun grenade: no impact, pinless or damaging variants.
        source = list.Where(i => i && i.spawnPrefab).Select(i => i.spawnPrefab.GetComponent<StunGrenadeItem>())
            .FirstOrDefault(g => g && !g.explodeOnCollision && !g.dontRequirePullingPin && !g.spawnDamagingShockwave);
        return source;
    }

    /// <summary>One fixed step: swept sphere against level geometry, inelastic landing.</summary>
    internal static void Step(ref UnityEngine.Vector3 position, ref UnityEngine.Vector3 velocity, ref bool resting, float dt) {
        // A resting grenade or a non-positive step leaves position and velocity unchanged.
        if (resting || dt <= 0f) return;
        var start = position;
        // Gravity is applied before the displacement is taken, so this step's move already
        // includes it.
        velocity += UnityEngine.Vector3.down * GrenadeRules.Gravity * dt;
        var delta = velocity * dt;
        float distance = delta.magnitude;
        int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
        // A 5 cm sphere is cast along the move. A hit on anything inside a GrabbableObject counts
        // as no hit, and the grenade then moves the full delta.
        if (distance > 0f && UnityEngine.Physics.SphereCast(start, 0.05f, delta / distance, out var hit, distance, mask, UnityEngine.QueryTriggerInteraction.Ignore)
            && !hit.collider.GetComponentInParent<GrabbableObject>()) {
            // Placed at the contact point and pushed 1 cm off along the normal so the next cast
            // does not start inside the surface.
            position = start + delta / distance * hit.distance + hit.normal * 0.01f;
            // Splits velocity into its component along the surface normal and the remainder along
            // the surface.
            var into = UnityEngine.Vector3.Project(velocity, hit.normal);
            var along = velocity - into;
            // Keep 60% of the sliding speed and bounce back 35% of the impact speed.
            velocity = along * GrenadeRules.Slide - into * GrenadeRules.Bounce;
            // It can stop only on surfaces facing mostly upward (normal.y above 0.5, slopes under
            // 60 degrees), so on walls it keeps moving whatever its speed.
            if (hit.normal.y > 0.5f && velocity.magnitude < GrenadeRules.RestSpeed) {
                velocity = UnityEngine.Vector3.zero;
                resting = true;
            }
        } else position = start + delta;
    }

    /// <summary>The grenade's integration forward from release. Stops at the fuse, after 3 s,
    /// or when it comes to rest, whichever comes first.</summary>
    internal static UnityEngine.Vector3 Path(UnityEngine.Vector3 position, UnityEngine.Vector3 velocity, float fuse,
        System.Collections.Generic.List<UnityEngine.Vector3> path) {
        // Refills the caller's list, starting with the release point. It adds every ArcEvery-th
        // step and the resting point, and runs while elapsed is below the smaller of fuse and
        // PreviewSeconds.
        path.Clear();
        path.Add(position);
        bool resting = false;
        const float dt = GrenadeRules.PreviewStep;
        int count = 0;
        for (float elapsed = 0f; elapsed < System.Math.Min(fuse, GrenadeRules.PreviewSeconds) && !resting; elapsed += dt) {
            Step(ref position, ref velocity, ref resting, dt);
            if (++count % GrenadeRules.ArcEvery == 0 || resting) path.Add(position);
        }
        // Appends the final position when the last step was not sampled, so the list always ends
        // where the returned point is.
        if (path[path.Count - 1] != position) path.Add(position);
        return position;
    }

    /// <summary>
    /// Uses the game's TimeToExplode when it is positive and GrenadeRules.Fuse otherwise, the same
    /// rule Launch applies to a new grenade.
    /// </summary>
    internal static float FuseSeconds() => Source() is { TimeToExplode: > 0f } s ? s.TimeToExplode : GrenadeRules.Fuse;

    /// <summary>Spawns a copy of the game's stun grenade at the position, flying with the velocity.</summary>
    internal static void Launch(UnityEngine.Vector3 position, UnityEngine.Vector3 velocity, ulong drone = ulong.MaxValue) {
        // Throws when no plain stun grenade exists, so callers must expect an exception.
        var item = Source() ?? throw new System.InvalidOperationException("The game's stun grenade could not be found.");
        var clone = new GameObject("Drone stun grenade");
        clone.transform.position = position;
        // Faces the direction of flight; a zero velocity falls back to world forward.
        clone.transform.rotation = UnityEngine.Quaternion.LookRotation(velocity.sqrMagnitude > 0f ? velocity : UnityEngine.Vector3.forward);
        // Copy only the visible meshes, skipping the scan-node and radar layers.
        int scanLayer = UnityEngine.LayerMask.NameToLayer("ScanNode"), radarLayer = UnityEngine.LayerMask.NameToLayer("MapRadar");
        foreach (var mesh in item.GetComponentsInChildren<UnityEngine.MeshRenderer>(true)) {
            var filter = mesh.GetComponent<UnityEngine.MeshFilter>();
            // Skips disabled renderers, renderers without a mesh, and anything on the scan-node or
            // radar layers.
            if (!mesh.enabled || !filter || !filter.sharedMesh || mesh.gameObject.layer == scanLayer || mesh.gameObject.layer == radarLayer) continue;
            var copy = new GameObject(mesh.name);
            copy.transform.SetParent(clone.transform, false);
            // Maps the mesh's world transform into the item root's space, so each copy keeps its
            // pose relative to the grenade root wherever the prefab sits.
            var local = item.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
            copy.transform.localPosition = local.GetColumn(3);
            copy.transform.localRotation = local.rotation;
            copy.transform.localScale = local.lossyScale;
            copy.AddComponent<UnityEngine.MeshFilter>().sharedMesh = filter.sharedMesh;
            copy.AddComponent<UnityEngine.MeshRenderer>().sharedMaterials = mesh.sharedMaterials;
        }
        // Scale so the largest dimension is 13 cm.
        var renderers = clone.GetComponentsInChildren<UnityEngine.Renderer>();
        // Bounds are world-aligned, so they are measured with the rotation cleared and the scale
        // still at 1, and the rotation is restored afterwards. For example, a largest extent of
        // 0.26 gives a scale of GrenadeSize / 0.26.
        if (renderers.Length > 0) {
            var rotation = clone.transform.rotation;
            clone.transform.rotation = UnityEngine.Quaternion.identity;
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            float size = UnityEngine.Mathf.Max(b.size.x, UnityEngine.Mathf.Max(b.size.y, b.size.z));
            // A zero or non-finite size leaves the scale at 1.
            if (size > 0f && Rules.Finite(size)) clone.transform.localScale = UnityEngine.Vector3.one * (GrenadeRules.GrenadeSize / size);
            clone.transform.rotation = rotation;
        }
        var grenade = clone.AddComponent<LaunchedGrenade>();
        grenade.velocity = velocity;
        grenade.drone = drone;
        grenade.fuse = item.TimeToExplode > 0f ? item.TimeToExplode : GrenadeRules.Fuse;
        // When the item has its own audio source, its mixer group, falloff and volume are copied
        // so the explosion sound matches the game's; otherwise the range is 2 to 40 m.
        var speaker = grenade.audio = clone.AddComponent<AudioSource>();
        speaker.playOnAwake = false;
        speaker.spatialBlend = 1f;
        speaker.dopplerLevel = 0f;
        if (item.itemAudio) {
            speaker.outputAudioMixerGroup = item.itemAudio.outputAudioMixerGroup;
            speaker.rolloffMode = item.itemAudio.rolloffMode;
            speaker.minDistance = item.itemAudio.minDistance;
            speaker.maxDistance = item.itemAudio.maxDistance;
            speaker.volume = item.itemAudio.volume;
        } else { speaker.minDistance = 2f; speaker.maxDistance = 40f; }
    }

    private void Update() {
        // After exploding, the grenade only counts scaled time and destroys itself 6 s later.
        if (exploded) {
            age += Time.deltaTime;
            if (age > 6f) Destroy(gameObject);      // leaves time for the explosion sound
            return;
        }
        float dt = Time.deltaTime;
        var position = transform.position;
        // Advances with the frame's scaled delta rather than the fixed preview step, reading the
        // position from the transform and writing it back.
        Step(ref position, ref velocity, ref resting, dt);
        transform.position = position;
        // Spins at 540 degrees per second about world X while moving faster than 0.1 m/s.
        if (!resting && velocity.sqrMagnitude > 0.01f) transform.Rotate(UnityEngine.Vector3.right, 540f * dt, UnityEngine.Space.World);
        // The fuse keeps counting down while the grenade rests.
        if ((fuse -= dt) <= 0f) Explode();
    }

    /// <summary>
    /// exploded is set first so Update stops simulating. The renderers are hidden but the object
    /// stays alive for the sound. Visual and audio effects sit in a try block so a failure there
    /// still lets the stun explosion run.
    /// </summary>
    private void Explode() {
        exploded = true;
        age = 0f;
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
        var item = Source();
        var point = transform.position;
        try {
            var container = RoundManager.Instance && RoundManager.Instance.mapPropsContainer ? RoundManager.Instance.mapPropsContainer.transform : null;
            if (item && item.stunGrenadeExplosion) Object.Instantiate(item.stunGrenadeExplosion, point, UnityEngine.Quaternion.identity, container);
            if (item && item.explodeSFX && audio) audio.PlayOneShot(item.explodeSFX);
        } catch (System.Exception e) {
            Plugin.Instance.Report("Drone stun grenade effect failed", e);
        }
        StunGrenadeItem.StunExplosion(point, true, 1f, 7.5f, 1f, false, null, null, 0f);
        // Kept in its own try block so a failure here is reported without affecting anything
        // already done.
        try { Plugin.Instance?.DroneStunBlast(drone, point, 7.5f); }
        catch (System.Exception e) { Plugin.Instance?.Report("Drone stun grenade dog anger failed", e); }
    }
}
