using UnityEngine;
using Unity.Netcode;

namespace UtilityDrone;

// The needle gun, as a physical thing: a black casing on a bracket, a barrel
// with cooling rings, a canister with a pressure gauge, and a gauge window whose
// fluid column reads the remaining rounds back. Four vials stand on the deck: a
// vial shows while its round is loaded, and its cap sinks once the round is spent.
sealed class DroneNeedleGun
{
    internal const int Mode = 11;
    // Cap height for a vial that still holds a round, and sunk into the casing
    // once the round leaves.
    const float CapFull  = 0.238f;
    const float CapSunk  = 0.197f;
    const float X = 0.448f;
    const float Y = 0.14f;
    const float Z = 0.0065f;
    /// <summary>
    /// Rear end of the fluid column along Z. The column grows forward from here, so a full column
    /// (length 0.135) is centred at -0.04 + 0.0675 = 0.0275, the window's centre.
    /// </summary>
    const float GaugeBack = -0.04f;
    const float GaugeLength = 0.135f;
    const float FlashSeconds = 0.15f;

    readonly DroneMarker marker;
    GameObject model;
    Renderer[] vials = System.Array.Empty<Renderer>();
    Transform[] caps = System.Array.Empty<Transform>();
    Transform gauge;           // the contents column, scaled along its own axis
    Renderer ring;             // the muzzle ring, repainted for the shot flash
    MaterialPropertyBlock block;
    AudioSource audio;
    Material streak;           // cached tracer material
    /// <summary>
    /// -1 means nothing is shown yet, so the first tick cannot count as a reload.
    /// </summary>
    int shownNeedles = -1;
    /// <summary>
    /// -1 forces the first tick to size the gauge.
    /// </summary>
    int shownGauge = -1;
    /// <summary>
    /// Starts true so the first tick, seeing no flash, paints the ring with its resting colour.
    /// </summary>
    bool shownFlash = true;
    float nextBuild, flashUntil;

    DroneNeedleGun(DroneMarker marker) { this.marker = marker; }

    /// <summary>
    /// One gun per marker, created on first use and kept on the marker.
    /// </summary>
    internal static DroneNeedleGun For(DroneMarker marker) =>
        marker.NeedleModule ??= new DroneNeedleGun(marker);

    /// <summary>
    /// The tip tube is centred 0.014 behind this point and is 0.028 long, so its front face ends
    /// exactly at the muzzle.
    /// </summary>
    internal static readonly Vector3 Muzzle = new(X, Y, 0.2525f);

    static readonly Color Fluid = new(0.05f, 0.40f, 1f);

    static Material Lit(Shader shader, Color color, float smoothness, float metallic)
    {
        var m = new Material(shader);
        m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        return m;
    }

    // Every part hangs off the model root.
    static GameObject Piece(PrimitiveType type, string name, Vector3 at, Vector3 size, Material material, ref Rig rig) =>
        DroneHealBeam.Part(type, rig.root, name, at, size, material);

    // Cylinders are tipped over by the lengthwise turn so they lie along Z.
    static GameObject Tube(string name, float x, float y, float z, float diameter, float length, Material material, ref Rig rig)
    {
        // Unity's cylinder primitive is two units tall, so a Y scale of half the length gives the
        // requested length.
        var go = Piece(PrimitiveType.Cylinder, name, new(x, y, z), new(diameter, length * 0.5f, diameter), material, ref rig);
        // A 90° turn about X lays the cylinder's Y axis along Z.
        go.transform.localRotation = rig.lengthwise;
        return go;
    }

    struct Rig { public Transform root; public Quaternion lengthwise; }

    bool EnsureReady()
    {
        // The model is built once. A failed build is retried at most every 5 seconds of unscaled
        // time, so a pause does not stall the retry.
        if (model) return true;
        if (Time.unscaledTime < nextBuild) return false;
        nextBuild = Time.unscaledTime + 5f;
        try
        {
            model = new GameObject("Needle gun");
            model.layer = marker.gameObject.layer;
            model.transform.SetParent(marker.transform, false);
            var lit = Shader.Find("HDRP/Lit") ?? throw new System.InvalidOperationException("Missing HDRP/Lit shader.");
            var unlit = Shader.Find("HDRP/Unlit") ?? throw new System.InvalidOperationException("Missing HDRP/Unlit shader.");
            var dark = Lit(lit, new(0.22f, 0.29f, 0.17f), 0.35f, 0f);
            var casing = Lit(lit, new(0.13f, 0.13f, 0.14f), 0.45f, 0.1f);
            var metal = Lit(lit, new(0.62f, 0.64f, 0.66f), 0.65f, 0.85f);
            var gaugeFace = Lit(lit, new(0.03f, 0.032f, 0.035f), 0.5f, 0f); // inset windows
            var face = Lit(lit, new(0.9f, 0.9f, 0.88f), 0.5f, 0f);
            var needle = Lit(lit, new(0.8f, 0.06f, 0.04f), 0.5f, 0f);
            var emit = new Material(unlit);
            emit.SetColor("_UnlitColor", Fluid * 1.6f);
            streak = new Material(unlit);
            streak.SetColor("_UnlitColor", new Color(0.05f, 0.45f, 1f) * 2f);
            var b = new Rig { root = model.transform, lengthwise = Quaternion.Euler(90f, 0f, 0f) };

            // The bracket, its standoffs, and the casing clamped onto them.
            Piece(PrimitiveType.Cube, "Needle gun bracket", new(0.392f, Y, Z), new(0.028f, 0.16f, 0.2f), dark, ref b);
            foreach (float sz in new[] { -0.055f, 0.065f })
                Piece(PrimitiveType.Cube, "Needle gun standoff", new(0.4095f, Y, sz), new(0.009f, 0.03f, 0.03f), metal, ref b);
            Piece(PrimitiveType.Cube, "Needle gun casing", new(X, Y, Z), new(0.07f, 0.08f, 0.19f), casing, ref b);
            Piece(PrimitiveType.Cube, "Needle gun deck", new(X, 0.183f, Z), new(0.062f, 0.006f, 0.17f), metal, ref b);
            foreach (float tx in new[] { -0.0355f, 0.0355f })
                Piece(PrimitiveType.Cube, "Needle gun trim", new(X + tx, 0.102f, Z), new(0.003f, 0.006f, 0.19f), gaugeFace, ref b);

            // The gauge window on the outer face, its fluid column, and a cross.
            Piece(PrimitiveType.Cube, "Needle gauge window", new(0.4835f, Y, 0.0275f), new(0.002f, 0.026f, 0.143f), gaugeFace, ref b);
            gauge = Piece(PrimitiveType.Cube, "Needle gauge fluid", new(0.4848f, Y, 0.0275f), new(0.001f, 0.016f, GaugeLength), emit, ref b).transform;
            Piece(PrimitiveType.Cube, "Needle gun cross", new(0.4842f, Y, -0.07f), new(0.001f, 0.024f, 0.008f), emit, ref b);
            Piece(PrimitiveType.Cube, "Needle gun cross", new(0.4842f, Y, -0.07f), new(0.001f, 0.008f, 0.024f), emit, ref b);

            // The barrel run out to the muzzle.
            Tube("Needle gun shroud", X, Y, 0.1165f, 0.05f, 0.03f, casing, ref b);
            Tube("Needle gun collar", X, Y, 0.1325f, 0.056f, 0.004f, metal, ref b);
            Tube("Needle gun barrel", X, Y, 0.179f, 0.022f, 0.095f, metal, ref b);
            foreach (float rz in new[] { 0.158f, 0.19f })
                Tube("Needle gun cooling ring", X, Y, rz, 0.029f, 0.005f, gaugeFace, ref b);
            ring = Tube("Needle gun muzzle ring", X, Y, 0.222f, 0.03f, 0.004f, emit, ref b).GetComponent<Renderer>();
            Tube("Needle gun tip", X, Y, Muzzle.z - 0.014f, 0.006f, 0.028f, metal, ref b);

            // The canister at the rear, its cap, the pressure gauge on top of
            // it, and the feed line under the casing.
            Tube("Needle gun canister", X, Y, -0.1135f, 0.044f, 0.05f, metal, ref b);
            Tube("Needle gun canister cap", X, Y, -0.1405f, 0.036f, 0.004f, gaugeFace, ref b);
            Piece(PrimitiveType.Cylinder, "Needle pressure gauge", new(X, 0.1645f, -0.1135f), new(0.024f, 0.003f, 0.024f), metal, ref b);
            Piece(PrimitiveType.Cylinder, "Needle pressure gauge face", new(X, 0.1678f, -0.1135f), new(0.019f, 0.0005f, 0.019f), face, ref b);
            Piece(PrimitiveType.Cube, "Needle pressure gauge needle", new(0.451f, 0.1685f, -0.1125f), new(0.008f, 0.0005f, 0.0015f), needle, ref b);
            Tube("Needle gun feed line", X, 0.096f, 0.01f, 0.008f, 0.24f, metal, ref b);

            // The vials stand in sockets on the deck; each head assembly rides
            // its own transform so a spent vial's cap can sink while the rest
            // stay up.
            vials = new Renderer[NeedleRules.Shots];
            caps = new Transform[NeedleRules.Shots];
            for (var i = 0; i < vials.Length; i++)
            {
                // Vials sit at Z -0.0595, -0.0155, 0.0285 and 0.0725, 0.044 apart.
                var vz = -0.0595f + i * 0.044f;
                Piece(PrimitiveType.Cylinder, "Needle vial socket", new(X, 0.19f, vz), new(0.03f, 0.004f, 0.03f), gaugeFace, ref b);
                vials[i] = Piece(PrimitiveType.Cylinder, "Needle vial", new(X, 0.212f, vz), new(0.02f, 0.022f, 0.02f), emit, ref b).GetComponent<Renderer>();
                Piece(PrimitiveType.Cylinder, "Needle vial band", new(X, 0.2f, vz), new(0.024f, 0.0015f, 0.024f), metal, ref b);
                // Cap, plunger and knob hang off this empty object, so moving it sinks all three
                // together. The layer is copied so they render with the rest of the model.
                var head = new GameObject("Needle vial head") { layer = model.layer };
                head.transform.SetParent(b.root, false);
                head.transform.localPosition = new(X, CapFull, vz);
                DroneHealBeam.Part(PrimitiveType.Cylinder, head.transform, "Needle vial cap", Vector3.zero, new(0.026f, 0.004f, 0.026f), metal);
                DroneHealBeam.Part(PrimitiveType.Cylinder, head.transform, "Needle vial plunger", new(0f, 0.008f, 0f), new(0.005f, 0.006f, 0.005f), metal);
                DroneHealBeam.Part(PrimitiveType.Cylinder, head.transform, "Needle vial knob", new(0f, 0.0145f, 0f), new(0.014f, 0.0015f, 0.014f), gaugeFace);
                caps[i] = head.transform;
            }
            marker.AddPaint(model, dark, casing);

            // A 3D source on the gun for its shot and reload cues.
            audio = model.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;
            audio.dopplerLevel = 0f;
            audio.minDistance = 2f;
            audio.maxDistance = 30f;
            // With linear rolloff the volume falls to zero at maxDistance, 30 m. spatialBlend 1
            // makes the sound fully positional.
            audio.rolloffMode = AudioRolloffMode.Linear;
            return true;
        }
        catch (System.Exception e)
        {
            // Clear every reference to the partial build so later ticks neither touch destroyed
            // objects nor show half a model.
            if (model) Object.Destroy(model);
            model = null;
            vials = System.Array.Empty<Renderer>();
            caps = System.Array.Empty<Transform>();
            gauge = null;
            ring = null;
            audio = null;
            Plugin.Instance.Report("Needle gun model failed", e);
            return false;
        }
    }

    internal void Show(bool installed)
    {
        if (!EnsureReady()) return;
        model.SetActive(installed);
    }

    internal void Tick(bool installed, int needles, bool docked)
    {
        // Don't build a model only to hide it.
        if (!installed && !model) return;
        if (!EnsureReady()) return;
        model.SetActive(installed);
        // More rounds than last shown while docked is a reload: play its click.
        if (installed && docked && shownNeedles >= 0 && needles > shownNeedles && audio)
            audio.PlayOneShot(DroneAudio.NeedleReload());
        shownNeedles = installed ? needles : -1; // a reinstall re-snaps the vials

        for (var i = 0; i < vials.Length; i++)
        {
            // A count of zero or less hides every vial, and any count of 4 or more shows all four.
            if (vials[i]) vials[i].enabled = i < needles;
            if (caps[i])
            {
                var lp = caps[i].localPosition;
                var h = i < needles ? CapFull : CapSunk;
                // Write the position only when it changes.
                if (lp.y != h) caps[i].localPosition = new(lp.x, h, lp.z);
            }
        }

        // Clamped so the column never outgrows its window or goes negative.
        var n = Mathf.Clamp(needles, 0, NeedleRules.Shots);
        if (gauge && n != shownGauge)
        {
            shownGauge = n;
            // Example: 2 rounds gives a length of 0.0675 centred at -0.00625. The rear end stays
            // at GaugeBack.
            var len = GaugeLength * n / NeedleRules.Shots;
            gauge.gameObject.SetActive(n > 0);
            // An empty gauge is hidden, and the scale is kept off zero.
            gauge.localScale = new(gauge.localScale.x, gauge.localScale.y, Mathf.Max(0.0001f, len));
            gauge.localPosition = new(gauge.localPosition.x, gauge.localPosition.y, GaugeBack + len * 0.5f);
        }

        // The flash is derived from time alone. A tick must run after Fire to show it, and another
        // tick more than 0.15 s later to clear it.
        var flashing = Time.unscaledTime < flashUntil;
        if (ring && flashing != shownFlash)
        {
            shownFlash = flashing;
            // A property block recolours only the ring. The emissive material it shares with the
            // vials, gauge and cross stays unchanged.
            block ??= new MaterialPropertyBlock();
            ring.GetPropertyBlock(block);
            block.SetColor("_UnlitColor", flashing ? new Color(0.6f, 0.85f, 1f) * 4f : Fluid * 1.6f);
            ring.SetPropertyBlock(block);
        }
    }

    internal void Fire(Vector3 from, Vector3 to)
    {
        if (!EnsureReady()) return;
        flashUntil = Time.unscaledTime + FlashSeconds;
        if (audio) audio.PlayOneShot(DroneAudio.NeedleShot());
        // A short unlit streak from the muzzle to the target, with no collider
        // and no shadow.
        var vec = to - from;
        // A zero-length shot has no direction for LookRotation, so no streak is drawn.
        if (!streak || vec.sqrMagnitude < 0.0001f) return;
        var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Without its collider the streak takes no part in physics or raycasts.
        Object.Destroy(s.GetComponent<Collider>());
        s.name = "Needle streak";
        s.transform.position = from + vec * 0.5f;
        s.transform.rotation = Quaternion.LookRotation(vec);
        // The unit cube is centred on the midpoint, so a Z scale of the shot length spans from
        // muzzle to target.
        s.transform.localScale = new(0.012f, 0.012f, vec.magnitude);
        var r = s.GetComponent<MeshRenderer>();
        r.sharedMaterial = streak;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Object.Destroy(s, 0.12f);
    }
}
