/*
 * Adds visible wear to a drone model as its health tier rises. The wear includes decals built from
 * small generated meshes, a cracked camera lens, a kinked and bent antenna, a snapped landing leg
 * and a flashlight head that hangs and swings on a cable. One instance per marker is made through
 * For. Tick builds the hull face list and every mark the first time the tier goes above unmarked,
 * rebuilds only when DamageLayout.Version changes, and otherwise just switches prepared objects on
 * or off. Each layout mark is projected onto the nearest hull triangle, and Trim cuts every
 * generated mesh down to the part lying on flat hull of the same renderer. Swing is a separate
 * per-frame call that moves the hanging flashlight, and the lamp with it, only while the broken
 * state is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using static UtilityDrone.DroneHealBeam;

namespace UtilityDrone;

/// <summary>
/// Holds per-drone wear state. Marks and the prepared break objects are created hidden, and Tick
/// decides which are active from the tier.
/// </summary>
internal sealed class DroneWear
{
    /// <summary>
    /// Private, so instances come only from For, which stores the instance on the marker.
    /// </summary>
    DroneWear(DroneMarker marker)
    {
        this.marker = marker;
    }

    /// <summary>
    /// Name matched exactly against the marker's Legs to find the leg that is hidden and replaced
    /// by a stub at the critical tier.
    /// </summary>
    internal const string SnappedLeg = "Landing foot front_right";
    /// <summary>
    /// AntennaBend and AntennaTwist shape the whole-antenna rotation applied in Break. AntennaKink
    /// is the largest bend in degrees baked into the kinked meshes. HalfWay is the 0.5 factor used
    /// throughout for halving and centring.
    /// </summary>
    internal const float AntennaBend = 58,
        AntennaTwist = -25, AntennaKink = 24, HalfWay = 0.5f;
    internal const float BreachLow = 0.035f,
        BreachHigh = 0.055f;
    /// <summary>
    /// Number of placements Breach tries, shrinking the opening each time, before it gives up on
    /// that mark.
    /// </summary>
    internal const int BreachTries = 6;
    /// <summary>
    /// FlashlightWire is the cable length in drone-local units, scaled by the drone's y scale for
    /// the simulated bob. FlashlightDamping is the per-second velocity decay rate, and
    /// FlashlightTwist is the sway amplitude in degrees.
    /// </summary>
    internal const float FlashlightWire = 0.04f,
        FlashlightDamping = 1.4f,
        FlashlightTwist = 22,
        FlashlightHighest = -0.35f, // the hanging head never rises above this
        FlashlightFurthestBack = -0.3f;

    readonly DroneMarker marker;
    /// <summary>
    /// built means marks exist for the current layout version. broken and kinked mirror the last
    /// state applied, so repeated calls do nothing. breaksReady stops the leg, antenna and
    /// flashlight parts from being prepared more than once per instance.
    /// </summary>
    bool built, broken, kinked, breaksReady;
    /// <summary>
    /// Starts at -1 so the first Tick never matches it and always applies a state.
    /// </summary>
    int shown = -1;
    /// <summary>
    /// Static, so every drone shares one set of mark materials. Materials() makes them on first
    /// use.
    /// </summary>
    static Material scraped, rim, hole, scorch, crack, glass, copper;
    Transform leg, flashlight, flashlightCord;
    GameObject legStub, flashlightBreak;
    readonly List<Mark> marks = new();
    Transform[] antenna = Array.Empty<Transform>();
    /// <summary>
    /// antennaBase is the pivot for the bent antenna. bob and bobBefore are the current and
    /// previous positions of the flashlight head in the Verlet step.
    /// </summary>
    Vector3 antennaBase, flashlightRest, bob, bobBefore;
    Vector3[] antennaRest = Array.Empty<Vector3>();
    Quaternion[] antennaTurn = Array.Empty<Quaternion>();
    /// <summary>
    /// Layout version the current marks were built from. A mismatch in Tick throws all marks away.
    /// </summary>
    int layoutVersion = -1;
    MeshFilter[] antennaFilters = Array.Empty<MeshFilter>();
    Mesh[] antennaWhole = Array.Empty<Mesh>(), antennaKinked = Array.Empty<Mesh>();
    Quaternion flashlightTurn = Quaternion.identity;
    /// <summary>
    /// Frame in which the swing last advanced, so extra calls in the same frame do not step the
    /// simulation again.
    /// </summary>
    int swungFrame = -1;
    bool swinging, lampMoved;

    /// <summary>
    /// Creates the instance on first request and caches it on the marker, so later calls return the
    /// same object and its state.
    /// </summary>
    internal static DroneWear For(DroneMarker marker) => marker.WearEffect ??= new(marker);

    /// <summary>Show every mark up to the tier reached; tier 0 shows none.</summary>
    internal void Tick(int tier, ulong seed)
    {
        // A changed layout destroys every mark object, the lens crack included, and resets built
        // and shown, so the code below rebuilds from the new layout. Prepared breaks are kept,
        // because breaksReady is not reset.
        if (built && layoutVersion != DamageLayout.Version)
        {
            foreach (var mark in marks)
                if (mark.Part) UnityEngine.Object.Destroy(mark.Part);
            marks.Clear();
            built = false;
            shown = -1;
        }
        if (tier == shown)
            return;
        // built is set before Build runs, so a failure or an empty hull is not retried every
        // frame. Only a layout version change allows another attempt.
        if (tier > HealthRules.Unmarked && !built)
        {
            // Built lazily and once, only when the drone is first damaged.
            built = true;
            layoutVersion = DamageLayout.Version;
            try { Build(seed); }
            catch (Exception e) { Plugin.Instance.Report("Drone wear marks failed", e); }
            if (!breaksReady)
            {
                breaksReady = true;
                try { PrepareBreaks(); }
                catch (Exception e) { Plugin.Instance.Report("Drone wear breaks failed", e); }
            }
        }
        // Marks are cumulative: a mark of tier 1 stays visible at tiers 2 and 3. Marks whose
        // object was destroyed elsewhere are skipped by the Unity null check.
        foreach (var mark in marks)
            if (mark.Part) mark.Part.SetActive(mark.Tier <= tier);
        // Kink and Break each return early when their state is unchanged, so calling them on every
        // tier change is cheap.
        Kink(tier >= HealthRules.Damaged);
        Break(tier >= HealthRules.Critical);
        shown = tier;
    }

    /* == Building == */

    void Build(ulong seed)
    {
        // Collects every usable triangle of the drone's body and chassis meshes in world space.
        // Trim and Place rely on this list to keep marks on the hull.
        var faces = new List<Face>();
        var totalArea = 0f;
        foreach (var surface in Surfaces())
        {
            var filter = surface.GetComponent<MeshFilter>();
            var mesh = filter ? filter.sharedMesh : null;
            // Meshes that cannot be read from script are skipped, because their vertices and
            // triangles cannot be fetched.
            if (!mesh || !mesh.isReadable) continue;
            var corners = mesh.vertices;
            var triangles = mesh.triangles;
            var owner = surface.transform;
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = owner.TransformPoint(corners[triangles[i]]);
                var b = owner.TransformPoint(corners[triangles[i + 1]]);
                var c = owner.TransformPoint(corners[triangles[i + 2]]);
                var direction = Vector3.Cross(b - a, c - a);
                // The cross product's length is twice the triangle's area, so it is halved here.
                // For example, edges of 0.01 and 0.02 at a right angle give 0.0002 × 0.5 = 0.0001.
                var area = direction.magnitude * HalfWay;
                if (area < 1e-5f) continue; // zero-area sliver: nothing to hang a decal on
                var normal = direction.normalized;
                // Faces whose normal points more than about 66 degrees away from the drone's up
                // (dot below -0.4) are treated as underside and never take marks.
                if (Vector3.Dot(normal, marker.transform.up) < -0.4f) continue; // underside
                faces.Add(new Face { Owner = owner, A = a, B = b, C = c, Normal = normal, Area = area });
                totalArea += area;
            }
        }
        // With no usable faces nothing is built. That includes the materials and the lens crack,
        // which come only after this check.
        if (faces.Count == 0 || totalArea <= 0) return;
        // Stored on the instance because Trim searches the whole hull, not just the face a mark
        // landed on.
        hull = faces;
        Materials();
        // Each mark is wrapped on its own, so one failing mark is reported and the rest are still
        // placed.
        foreach (var mark in DamageLayout.Current.marks)
            try { Place(mark, faces); }
            catch (Exception e) { Plugin.Instance.Report("Drone damage mark", e); }
        // The seed is multiplied with wrap-around, truncated to its low 32 bits, and XORed with a
        // constant, so each seed gives its own lens pattern while the same seed repeats it.
        CrackLens(new System.Random(unchecked((int)(seed * 2654435761UL) ^ 0x5EED)));
    }

    /// <summary>
    /// Yields body renderers first, then chassis renderers, skipping destroyed ones.
    /// </summary>
    IEnumerable<Renderer> Surfaces()
    {
        foreach (var renderer in marker.BodyPaint)
            if (renderer) yield return renderer;
        foreach (var renderer in marker.ChassisPaint)
            if (renderer) yield return renderer;
    }

    // Marks stay on the hull
    void Place(DamageMarkData mark, List<Face> faces)
    {
        // Layout coordinates are local to the drone root and are turned into world space before
        // the search.
        var center = marker.transform.TransformPoint(new Vector3(mark.x, mark.y, mark.z));
        var face = default(Face);
        var at = center;
        var nearest = float.MaxValue;
        var found = false;
        // Keeps the face with the smallest squared distance to its closest point. Ties keep the
        // earlier face.
        foreach (var candidate in faces)
        {
            var projected = ClosestOn(candidate, center);
            var offset = projected - center;
            var distance = offset.sqrMagnitude;
            if (distance >= nearest) continue;
            nearest = distance;
            face = candidate;
            at = projected;
            found = true;
        }
        // The limit is squared: 0.0036 allows a mark centre up to 0.06 units from the hull, and
        // anything further is dropped.
        if (!found || nearest > 0.0036f) return;
        // Each mark has its own random stream from its own seed, so its shape does not depend on
        // which other marks were placed before it.
        var random = new System.Random(mark.seed);
        float Range(float low, float high) => low + (float)random.NextDouble() * (high - low);
        var tier = mark.tier;
        var size = mark.size;
        var spin = mark.spin;
        // Each kind stacks layers at different lifts off the hull, so later layers draw over
        // earlier ones. Unknown kinds add nothing.
        switch (mark.kind)
        {
            case "scorch":
                Add(face, at, 0.0012f, Jagged(random, size, 14, 0.45f), scorch, tier, spin);
                break;
            // One to three strokes (Next(1,4)). The random value called length is passed as the
            // strip's width. Offsets are centred on the mark: with three passes they are -3.2, 0
            // and +3.2 times that width.
            case "scratch":
                {
                    var length = Range(0.0018f, 0.0032f);
                    var passes = random.Next(1, 4);
                    for (var i = 0; i < passes; i++)
                        Add(face, at, 0.0018f, Strip(size * Range(0.7f, 1f), length, (i - (passes - 1) * HalfWay) * length * 3.2f, Range(-0.01f, 0.01f)), scraped, tier, spin);
                    break;
                }
            // A rim disc 1.45 times the size at 0.0022 lift, then the dark hole at SurfaceSlack
            // (0.003), so the hole sits above the rim.
            case "hole": Add(face, at, 0.0022f, Jagged(random, size * 1.45f, 12, 0.35f), rim, tier, spin);
                Add(face, at, SurfaceSlack, Jagged(random, size, 10, 0.4f), hole, tier, spin); break;
            case "pellets":
                {
                    // Builds two axes lying in the face plane. Up is used unless the normal is
                    // nearly vertical, where the cross product with up would be close to zero.
                    var across = Vector3.Cross(face.Normal, Mathf.Abs(face.Normal.y) < 0.9f ? Vector3.up : Vector3.forward).normalized;
                    var around = Vector3.Cross(face.Normal, across);
                    // Five to nine pellets. The square root of a uniform value spreads them evenly
                    // over the disc's area instead of bunching them at the centre.
                    var count = random.Next(5, 10);
                    for (var i = 0; i < count; i++)
                    {
                        var angle = Range(0, Mathf.PI * 2);
                        var distance = size * Mathf.Sqrt((float)random.NextDouble());
                        var spot = at + (across * Mathf.Cos(angle) + around * Mathf.Sin(angle)) * distance;
                        var pellet = Range(0.0035f, 0.0065f);
                        Add(face, spot, 0.0024f, Jagged(random, pellet * 1.7f, 9, 0.25f), scraped, tier, 0);
                        Add(face, spot, 0.0032f, Jagged(random, pellet, 8, 0.2f), hole, tier, 0);
                    }
                    break;
                }
            case "gouge":
                {
                    // The broad scraped strip is as wide as all the grooves together, count ×
                    // width × 2.4. The three to six rim grooves above it are spaced 2 × width
                    // apart and centred on the mark.
                    var width = Range(0.004f, 0.008f);
                    var count = random.Next(3, 7);
                    Add(face, at, 0.0016f, Strip(size, width * count * 2.4f, 0, Range(-0.015f, 0.015f)), scraped, tier, spin);
                    for (var i = 0; i < count; i++)
                        Add(face, at, 0.002f, Strip(size * Range(0.6f, 0.95f), width * 0.45f, (i - (count - 1) * HalfWay) * width * 2, Range(-0.015f, 0.015f)), rim, tier, spin);
                    break;
                }
            case "crack":
                // One or two branches (Next(1,3)) off a main crack line.
                Add(face, at, 0.0026f, Crack(random, size, Range(0.0028f, 0.0048f), random.Next(1, 3)), crack, tier, spin);
                break;
            case "breach": Breach(tier, random, face, at, size, spin); break;
        }
    }

    /// <summary>
    /// Every mark mesh lies in its XY plane facing +Z. LookRotation points +Z along the face
    /// normal, and spin turns the mark about that normal.
    /// </summary>
    void Add(Face face, Vector3 at, float lift, Mesh mesh, Material material, int tier, float spin)
    {
        var rotation = Quaternion.LookRotation(face.Normal) * Quaternion.Euler(0, 0, spin);
        // Trim may cut triangles from this mesh in place. If nothing is left, no object is made.
        if (!Trim(mesh, at, rotation, face)) return;
        var part = new GameObject("Drone wear") { layer = marker.gameObject.layer };
        // Positioned in world space, then parented with world position kept, so the mark follows
        // the renderer's transform from then on.
        part.transform.SetPositionAndRotation(at + face.Normal * lift, rotation);
        part.transform.SetParent(face.Owner, true);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Created hidden. Tick activates it once the tier reaches the mark's tier.
        part.SetActive(false);
        marks.Add(new Mark { Part = part, Tier = tier });
    }

    /* Nearest point on a face */

    static Vector3 ClosestOn(Face f, Vector3 p)
    {
        var B = f.B - f.A;
        var C = f.C - f.A;
        var d1 = Vector3.Dot(B, p - f.A);
        var d2 = Vector3.Dot(C, p - f.A);
        if (d1 <= 0 && d2 <= 0) return f.A;
        var d3 = Vector3.Dot(B, p - f.B);
        var d4 = Vector3.Dot(C, p - f.B);
        if (d3 >= 0 && d4 <= d3) return f.B;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return f.A + B * (d1 / (d1 - d3));
        var d5 = Vector3.Dot(B, p - f.C);
        var d6 = Vector3.Dot(C, p - f.C);
        if (d6 >= 0 && d5 <= d6) return f.C;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return f.A + C * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return f.B + (f.C - f.B) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
        var denominator = 1 / (va + vb + vc);
        return f.A + B * (vb * denominator) + C * (vc * denominator);
    }

    // Torn opening with bent flaps and loose wires; shrinks until it fits wholly on the hull.
    void Breach(int tier, System.Random random, Face face, Vector3 at, float size, float spin)
    {
        float Range(float low, float high) => low + (float)random.NextDouble() * (high - low);
        var rotation = Quaternion.LookRotation(face.Normal) * Quaternion.Euler(0, 0, spin);
        // Each failed attempt shrinks the size by 0.88. The sixth and last try uses 0.88^5, about
        // 0.53 of the starting size. If all six fail, the mark adds nothing.
        for (var attempt = 0; attempt < BreachTries; attempt++)
        {
            var edge = Jagged(random, size * 1.3f, 16, 0.3f);
            var triangles = edge.triangles.Length;
            // The attempt is rejected if Trim removed even one triangle, so the rim is used only
            // when it lies wholly on the hull. The opening, flaps and wires are not trimmed.
            if (!Trim(edge, at, rotation, face) || edge.triangles.Length != triangles) { size *= 0.88f; continue; }
            var root = new GameObject("Drone wear breach") { layer = marker.gameObject.layer };
            void Piece(string name, Mesh mesh, Material material, Vector3 offset)
            {
                var part = new GameObject(name) { layer = root.layer };
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = offset;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The whole breach hangs off one root lifted 0.0028 off the hull, and Tick shows or
            // hides it as a single mark.
            root.transform.SetPositionAndRotation(at + face.Normal * 0.0028f, rotation);
            root.transform.SetParent(face.Owner, true);
            Piece("Breach edge", edge, rim, Vector3.zero);
            // The dark opening sits 0.0008 in front of the rim, and the flaps sit 0.0004 in front.
            Piece("Breach opening", Jagged(random, size, 14, 0.35f), hole, new Vector3(0, 0, 0.0008f));
            // Three to five flaps, spread evenly around the hole with each angle jittered by up to
            // 0.3 of a slot.
            var flaps = 3 + random.Next(3);
            for (var i = 0; i < flaps; i++)
            {
                var angle = (i + Range(-0.3f, 0.3f)) * Mathf.PI * 2 / flaps;
                Piece("Breach flap", Flap(angle, size * Range(0.85f, 1), size * Range(0.5f, 0.8f),
                        size * Range(0.45f, 0.7f), Range(25, 55)), scraped, new Vector3(0, 0, 0.0004f));
            }
            // Wires of mixed colours come out of the hole; some end in a bare copper tip.
            var outward = Quaternion.Inverse(rotation) * -marker.transform.up;
            // The drone's downward direction in the breach's own frame. z is the face normal
            // there, so any part pointing out of the hull is removed and only flat or inward parts
            // remain.
            outward.z = Mathf.Min(outward.z, 0);
            // Four to six wires.
            var coils = 4 + random.Next(3);
            for (var i = 0; i < coils; i++)
            {
                var angle = Range(0, Mathf.PI * 2);
                var around = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                // Each wire starts 0.012 below the surface (back is -z, into the hull). It ends
                // beyond the rim, pushed along the face normal and towards the drone's down
                // direction.
                var inside = around * Range(0, size * HalfWay) + Vector3.back * 0.012f;
                var climb = around * size * Range(0.9f, 1.7f) + Vector3.forward * Range(0.004f, 0.018f) + outward * Range(0.01f, 0.03f);
                var start = inside + Vector3.forward * Range(0.03f, 0.05f);
                var end = climb + Vector3.forward * Range(0.01f, 0.02f) - around * size * 0.2f;
                const int rings = 10;
                var path = new List<Vector3>();
                for (var ring = 0; ring <= rings; ring++)
                {
                    var t = ring / (float)rings;
                    var u = 1 - t;
                    // Cubic Bezier from inside to climb, with start and end as control points,
                    // sampled at eleven points (t = 0, 0.1 … 1).
                    path.Add(u * u * u * inside + 3 * u * u * t * start + 3 * u * t * t * end + t * t * t * climb);
                }
                var radius = Range(0.0022f, 0.0034f);
                var color = WireColors[random.Next(WireColors.Length)];
                Piece("Breach wire", Tube(path, radius, 6), Wire(color), Vector3.zero);
                // About 55 percent of wires get a thinner copper tip, 4 to 8 mm long, continuing
                // along the direction of the last segment.
                if (random.NextDouble() < 0.55)
                {
                    var last = path[rings] - path[rings - 1];
                    var tip = last.normalized;
                    Piece("Breach wire end", Tube(new List<Vector3> { path[rings], path[rings] + tip * Range(0.004f, 0.008f) },
                        radius * 0.55f, 5), copper, Vector3.zero);
                }
            }
            // Hidden until Tick reaches this mark's tier.
            root.SetActive(false);
            marks.Add(new Mark { Part = root, Tier = tier });
            return;
        }
    }

    /// <summary>Short plate bent back along the hole, tapering toward the tip.</summary>
    static Mesh Flap(float angle, float from, float width, float length, float lift)
    {
        // outward points from the hole centre at the given angle, and across lies at right angles
        // to it in the XY plane.
        var outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0);
        var across = new Vector3(-outward.y, outward.x, 0);
        var root = outward * from;
        // Tapers to the tip and comes up rather than straight out, so it runs along the outside like a peeled corner.
        var tip = root + Quaternion.AngleAxis(-lift, across) * outward * length;
        var vertices = new List<Vector3>
        {
            root - across * width * HalfWay,
            root + across * width * HalfWay,
            tip + across * width * 0.08f,
            tip - across * width * 0.1f
        };
        var triangles = new List<int>();
        // Two-sided quad from the wide root edge to the narrow tip edge. Finish sets flat normals,
        // and RecalculateNormals then replaces them.
        Both(triangles, 0, 1, 2, 3);
        var mesh = Finish(vertices, triangles);
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>Round cross-section pipe along a path, uncapped at both ends.</summary>
    static Mesh Tube(List<Vector3> path, float radius, int sides)
    {
        // One ring of sides vertices per path point, then two triangles per side between
        // neighbouring rings. An eleven-point path with six sides gives 66 vertices and 120
        // triangles.
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var triangles = new List<int>();
        var across = Vector3.zero;
        for (var i = 0; i < path.Count; i++)
        {
            // Central difference of the neighbours, falling back to one-sided at the ends. Two
            // equal points fall back to forward.
            var direction = (path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
            if (direction == Vector3.zero) direction = Vector3.forward;
            // Carried ring to ring round a bend, or a bent wire gets a new random spin at every joint.
            across = i == 0 ? Vector3.Cross(direction, Mathf.Abs(direction.z) < 0.9f ? Vector3.forward : Vector3.right).normalized
                : Vector3.ProjectOnPlane(across, direction).normalized;
            // across and up span the ring's plane at right angles to the path.
            var up = Vector3.Cross(direction, across);
            for (var s = 0; s < sides; s++)
            {
                var angle = s * Mathf.PI * 2 / sides;
                var ring = across * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                vertices.Add(path[i] + ring * radius);
                // The ring direction is also the outward normal, so the wire is lit as round. The
                // tube is one-sided.
                normals.Add(ring);
            }
        }
        // Vertex a is side s on ring i. b is the next side, wrapping back to 0, and c and d are
        // the same two sides one ring further on.
        for (var i = 0; i + 1 < path.Count; i++)
            for (var s = 0; s < sides; s++)
            {
                var a = i * sides + s;
                var b = i * sides + (s + 1) % sides;
                var c = a + sides;
                var d = b + sides;
                triangles.Add(a); triangles.Add(c); triangles.Add(b);
                triangles.Add(b); triangles.Add(c); triangles.Add(d);
            }
        var mesh = new Mesh { name = "Drone wear wire" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>One colour of cable: plain HDRP lit, cached per colour.</summary>
    static Material Wire(Color color)
    {
        // Cached by exact colour. A destroyed material fails the Unity null check and is made
        // again.
        if (wires.TryGetValue(color, out var material) && material) return material;
        // Falls back to the Standard shader when HDRP Lit is not found. Properties are set only
        // where the shader has them.
        material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard")) { name = "Drone wear wire" };
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.55f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
        wires[color] = material;
        return material;
    }

    /// <summary>A web of cracks across the camera lens at tier 3 and a smaller chip at tier 2.</summary>
    void CrackLens(System.Random random)
    {
        // Searches the whole hierarchy, inactive children included, and uses the first transform
        // with this name.
        var lens = Deep(marker.transform, "Camera lens.001");
        var filter = lens ? lens.GetComponent<MeshFilter>() : null;
        var mesh = filter ? filter.sharedMesh : null;
        if (!mesh) return;
        var bounds = mesh.bounds;
        // Uses 95 percent of the smaller of the lens mesh's x and y half-extents. Lenses with a
        // radius of 2 mm or less get no crack.
        var radius = Mathf.Min(bounds.extents.x, bounds.extents.y) * 0.95f;
        if (radius <= 0.002f) return;
        var part = new GameObject("Drone wear lens crack") { layer = marker.gameObject.layer };
        part.transform.SetParent(lens, false);
        // Coordinates are in the lens's local space, which is also the space of the mesh bounds.
        // The crack sits 1.2 mm in front of the lens's furthest z.
        part.transform.localPosition = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z + 0.0012f);
        part.AddComponent<MeshFilter>().sharedMesh = Web(random, radius);
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = glass;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        part.SetActive(false);
        // The full web shows only at the critical tier. The chip below shows from the damaged tier
        // on, sits off-centre, and lies 1.1 mm in front so the two do not fight.
        marks.Add(new Mark { Part = part, Tier = HealthRules.Critical });
        var chip = new GameObject("Drone wear lens chip") { layer = marker.gameObject.layer };
        chip.transform.SetParent(lens, false);
        chip.transform.localPosition = new Vector3(bounds.center.x - radius * 0.38f, bounds.center.y + radius * 0.3f, bounds.max.z + 0.0011f);
        chip.AddComponent<MeshFilter>().sharedMesh = Hairlines(random, radius);
        var chipRenderer = chip.AddComponent<MeshRenderer>();
        chipRenderer.sharedMaterial = glass;
        chipRenderer.shadowCastingMode = ShadowCastingMode.Off;
        chip.SetActive(false);
        marks.Add(new Mark { Part = chip, Tier = HealthRules.Damaged });
    }

    /// <summary>Fine hairline cracks running out from a small impact spot.
    /// Flat triangles, so they read on both sides like everything else on the drone.</summary>
    static Mesh Hairlines(System.Random random, float radius)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Hairline width is 1.8 percent of the lens radius.
        var width = radius * 0.018f;
        // Three or four hairlines, evenly spread, each heading jittered by up to ±0.6 radians.
        var count = 3 + random.Next(2);
        for (var i = 0; i < count; i++)
        {
            var heading = i * Mathf.PI * 2 / count + ((float)random.NextDouble() - HalfWay) * 1.2f;
            var length = radius * (0.3f + (float)random.NextDouble() * 0.35f);
            var at = Vector2.zero;
            var heading2 = heading;
            const int segments = 5;
            for (var s = 0; s < segments; s++)
            {
                // The heading wanders by up to ±0.45 radians per segment. Width narrows by 15
                // percent per segment, so the fifth segment is 40 percent of the first.
                heading2 += ((float)random.NextDouble() - HalfWay) * 0.9f;
                var next = at + new Vector2(Mathf.Cos(heading2), Mathf.Sin(heading2)) * (length / segments);
                var w = width * (1 - s * 0.15f);
                var across = new Vector2(-(next - at).y, (next - at).x).normalized * w * HalfWay;
                var index = vertices.Count;
                vertices.Add(at - across); vertices.Add(at + across); vertices.Add(next + across); vertices.Add(next - across);
                Both(triangles, index, index + 1, index + 2, index + 3);
                at = next;
            }
        }
        // Small star at the impact point.
        var centre = vertices.Count;
        // Vector2 values go into the Vector3 list with z = 0.
        vertices.Add(Vector2.zero);
        const int points = 8;
        for (var i = 0; i < points; i++)
        {
            var a = i * Mathf.PI * 2 / points;
            // Alternating long and short points, at 6 and 3 percent of the radius, make an
            // eight-point star.
            var r = radius * (i % 2 == 0 ? 0.06f : 0.03f);
            vertices.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
        }
        for (var i = 0; i < points; i++)
            Both3(triangles, centre, centre + 1 + i, centre + 1 + (i + 1) % points);
        return Finish(vertices, triangles);
    }

    /// <summary>
    /// One triangle, added in both windings, so it shows from either side.
    /// </summary>
    static void Both3(List<int> triangles, int a, int b, int c)
    {
        triangles.Add(a); triangles.Add(b); triangles.Add(c);
        triangles.Add(a); triangles.Add(c); triangles.Add(b);
    }

    /// <summary>Round pane: spokes run out from the impact to the edge, joined by rings of cross cracks.
    /// Flat triangles, so both sides read.</summary>
    static Mesh Web(System.Random random, float radius)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Adds one cracked segment as a two-sided quad of the given width.
        void Segment(Vector2 a, Vector2 b, float width)
        {
            var across = new Vector2(-(b - a).y, (b - a).x).normalized * width * HalfWay;
            var at = vertices.Count;
            vertices.Add(a - across); vertices.Add(a + across); vertices.Add(b + across); vertices.Add(b - across);
            Both(triangles, at, at + 1, at + 2, at + 3);
        }
        // The impact point sits off the lens centre at (0.18, 0.12) × radius.
        var center = new Vector2(radius * 0.18f, radius * 0.12f);
        var width = radius * 0.045f;
        const int spokes = 9;
        var first = new Vector2[spokes];
        var second = new Vector2[spokes];
        for (var b = 0; b < spokes; b++)
        {
            // Nine spokes, evenly spaced, each jittered by up to ±0.25 radians.
            var angle = b * Mathf.PI * 2 / spokes + ((float)random.NextDouble() - HalfWay) * HalfWay;
            var at = center;
            for (var step = 1; step <= 4; step++)
            {
                // Step k reaches about k/4 of the radius, with ±15 percent scatter plus a sideways
                // jitter of up to 4 percent of the radius. Width falls from 1.0 to 0.4 of the base
                // over the four steps.
                var distance = radius * step / 4 * (0.85f + (float)random.NextDouble() * 0.3f);
                var to = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance + new Vector2((float)random.NextDouble() - HalfWay, (float)random.NextDouble() - HalfWay) * radius * 0.08f;
                // Points past the pane's edge are pulled back onto the circle around the mesh
                // origin.
                if (to.magnitude > radius) to = to.normalized * radius;
                Segment(at, to, width * (1.2f - step * 0.2f));
                // The first and second points of each spoke are kept so the ring cracks below can
                // join neighbouring spokes.
                if (step == 1) first[b] = to;
                if (step == 2) second[b] = to;
                at = to;
            }
        }
        for (var b = 0; b < spokes; b++)
        {
            // Most of the rings, not all of them.
            if (random.NextDouble() < 0.8)
                Segment(first[b], first[(b + 1) % spokes], width * 0.7f);
            // Inner ring links appear with 80 percent chance and outer ones with 55 percent. The
            // last spoke wraps to the first.
            if (random.NextDouble() < 0.55)
                Segment(second[b], second[(b + 1) % spokes], width * 0.6f);
        }
        // Twelve-point star at the impact, with points alternating between 16 and 7 percent of the
        // radius.
        var hub = vertices.Count;
        vertices.Add(center);
        const int points = 12;
        for (var b = 0; b < points; b++)
        {
            var a = b * Mathf.PI * 2 / points;
            var depth = radius * (b % 2 == 0 ? 0.16f : 0.07f);
            vertices.Add(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * depth);
        }
        for (var b = 0; b < points; b++)
        {
            var a = hub + 1 + b;
            var c = hub + 1 + (b + 1) % points;
            triangles.Add(hub); triangles.Add(a); triangles.Add(c);
            triangles.Add(hub); triangles.Add(c); triangles.Add(a);
        }
        return Finish(vertices, triangles);
    }

    /// <summary>Prepares the snapped leg, the bent antenna and the torn flashlight, all hidden until needed.</summary>
    void PrepareBreaks()
    {
        // A leg is used only if its name matches exactly.
        var index = Array.FindIndex(marker.Legs, l => l && l.name == SnappedLeg);
        leg = index >= 0 ? marker.Legs[index] : null;
        if (leg && leg.parent)
        {
            var mesh = leg.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh)
            {
                // The rest position from LegRest is used when one exists for this index, so a leg
                // moved by animation still gets its stub at the rest joint.
                var rest = index < marker.LegRest.Length ? marker.LegRest[index] : leg.localPosition;
                // The joint is the top centre of the leg mesh's bounds, scaled and rotated into
                // the parent's space, where the stub is attached.
                var b = mesh.bounds;
                var joint = rest + leg.localRotation * Vector3.Scale(leg.localScale,
                        new Vector3(b.center.x, b.max.y, b.center.z));
                legStub = new GameObject("Drone wear snapped leg") { layer = marker.gameObject.layer };
                legStub.transform.SetParent(leg.parent, false);
                legStub.transform.localPosition = joint;
                // A tilted cube hangs down from the joint as the broken stub, with a thin flat
                // cube lower down as the torn end.
                var stub = Part(PrimitiveType.Cube, legStub.transform, "Snapped leg stub",
                    new Vector3(0.008f, -0.035f, 0), new Vector3(0.03f, 0.07f, 0.03f), rim);
                stub.transform.localRotation = Quaternion.Euler(8, 0, FlashlightTwist);
                stub.layer = legStub.layer;
                var tear = Part(PrimitiveType.Cube, legStub.transform, "Snapped leg tear",
                    new Vector3(0.02f, -0.07f, 0), new Vector3(0.032f, 0.006f, 0.032f), scraped);
                tear.transform.localRotation = Quaternion.Euler(-14, 20, 35);
                tear.layer = legStub.layer;
                legStub.SetActive(false);
            }
        }
        var parts = new List<Transform>();
        // Transform.Find with a plain name looks only at direct children of the drone root.
        string[] names = { "antenna", "antenna material 1", "Antenna tip light" };
        foreach (var name in names)
        {
            var part = marker.transform.Find(name);
            if (part) parts.Add(part);
        }
        // The first part found must have a mesh. Its bounds define the pivot and the kink for
        // every antenna part.
        var mast = parts.Count > 0 ? parts[0].GetComponent<MeshFilter>() : null;
        var whole = mast?.sharedMesh;
        if (whole)
        {
            var later = parts[0];
            // Rest positions and rotations are stored so Break can bend the parts and restore them
            // exactly.
            antenna = parts.ToArray();
            antennaRest = Array.ConvertAll(antenna, t => t.localPosition);
            antennaTurn = Array.ConvertAll(antenna, t => t.localRotation);
            // antennaBase is the bottom centre of the first part's mesh bounds, in the parent's
            // space, and serves as the pivot for the bend in Break.
            var bounds = whole.bounds;
            antennaBase = later.localPosition + later.localRotation * Vector3.Scale(later.localScale,
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
            PrepareKink(later, bounds);
        }
        PrepareFlashlight();
    }

    /// <summary>Torn bracket and a two-lead cable for the broken flashlight head.</summary>
    void PrepareFlashlight()
    {
        flashlight = marker.FlashlightHead;
        if (!flashlight) return;
        // The rest pose is saved so Break can restore it and Swing can move the head relative to
        // it.
        flashlightRest = flashlight.localPosition;
        flashlightTurn = flashlight.localRotation;
        flashlightBreak = new GameObject("Drone wear flashlight break") { layer = marker.gameObject.layer };
        flashlightBreak.transform.SetParent(marker.transform, false);
        // The break group sits at the head's rest position under the drone root. The cord and
        // bracket start from the joint.
        flashlightBreak.transform.localPosition = flashlightRest;
        Part(PrimitiveType.Cube, flashlightBreak.transform, "Flashlight torn bracket",
            new Vector3(0, -0.004f, 0.006f), new Vector3(0.034f, 0.006f, 0.016f), scraped).transform
            .localRotation = Quaternion.Euler(28, 0, -9);
        var cordHolder = new GameObject("Flashlight wire") { layer = marker.gameObject.layer };
        cordHolder.transform.SetParent(flashlightBreak.transform, false);
        flashlightCord = cordHolder.transform;
        // A unit-length straight tube along +Z. Swing scales its holder's z by FlashlightWire, so
        // its length matches the cable while its radius stays the same.
        var straight = new List<Vector3> { Vector3.zero, Vector3.forward * HalfWay, Vector3.forward };
        var mesh = Tube(straight, 0.0022f, 6);
        // Two leads, red and black from WireColors, share one mesh and sit 2.6 mm either side of
        // the centre line.
        foreach (var (x, color) in new (float, Color)[] {
                     (-0.0026f, WireColors[0]), (0.0026f, WireColors[4]) })
        {
            var lead = new GameObject("Flashlight lead") { layer = marker.gameObject.layer };
            lead.transform.SetParent(flashlightCord, false);
            lead.transform.localPosition = new Vector3(x, 0, 0);
            lead.AddComponent<MeshFilter>().sharedMesh = mesh;
            lead.AddComponent<MeshRenderer>().sharedMaterial = Wire(color);
        }
        flashlightBreak.SetActive(false);
    }

    /// <summary>Lets the broken flashlight head hang and swing on its cable, with the lamp following it.</summary>
    internal void Swing(Transform drone, Light lamp, Vector3 headlightPosition)
    {
        // When the head is not hanging, the lamp is put back at its given position, and only if
        // Swing had moved it.
        if (!broken || !flashlight || !flashlightCord)
        {
            if (lampMoved && lamp)
            {
                lamp.transform.localPosition = headlightPosition;
                lampMoved = false;
            }
            return;
        }
        var joint = drone.TransformPoint(flashlightRest);
        // The simulated cable length follows the drone's world scale. The floor stops it reaching
        // zero.
        var scale = Mathf.Max(0.0001f, drone.lossyScale.y);
        var span = FlashlightWire * scale;
        // The first hanging frame starts the bob one cable length ahead of the joint, with no
        // velocity because bobBefore equals bob.
        if (!swinging)
        {
            swinging = true;
            bobBefore = bob = joint + drone.forward * span;
        }
        else if (Time.frameCount != swungFrame)
        {
            // One step per frame however often this is called; the step is clamped so a long frame cannot fling the head.
            var elapsed = Mathf.Clamp(Time.deltaTime, 0, 0.05f);
            // Verlet step: the last frame's motion decays by exp(-1.4 × dt), and gravity adds g ×
            // dt². At the 0.05 s cap this keeps about 93 percent of the velocity and drops the bob
            // about 0.0245 per step under standard gravity.
            var verlet = bob + (bob - bobBefore) * Mathf.Exp(-FlashlightDamping * elapsed) + Physics.gravity * (elapsed * elapsed);
            bobBefore = bob;
            bob = verlet;
        }
        swungFrame = Time.frameCount;
        // The cable direction in drone-local space. A zero length falls back to straight down.
        var feed = drone.InverseTransformDirection(bob - joint);
        feed = feed.sqrMagnitude > 1e-10f ? feed.normalized : Vector3.down;
        // The head may not swing further back than z = -0.3. It is renormalised afterwards.
        feed.z = Mathf.Max(feed.z, FlashlightFurthestBack);
        feed = feed.normalized;
        // Directions above FlashlightHighest are moved onto that height, keeping their heading.
        // With -0.35 the horizontal part is √(1 − 0.1225) ≈ 0.937.
        if (feed.y > FlashlightHighest)
        {
            var horizontal = new Vector3(feed.x, 0, feed.z);
            horizontal = horizontal.sqrMagnitude > 1e-8f ? horizontal.normalized : Vector3.forward;
            feed = horizontal * Mathf.Sqrt(1 - FlashlightHighest * FlashlightHighest) + Vector3.up * FlashlightHighest;
        }
        // The bob is put back at exactly one cable length along the limited direction. This is the
        // distance constraint, and it feeds into the next Verlet step.
        bob = joint + drone.TransformDirection(feed) * span;
        // The head is offset from its rest pose by the unscaled cable length in local units.
        flashlight.localPosition = flashlightRest + feed * FlashlightWire;
        var jitter = Quaternion.AngleAxis(Mathf.Sin(Time.time * 1.3f) * FlashlightTwist, feed);
        // The head is turned so its rest offset direction, FlashlightBulk, points along the cable,
        // then swayed by up to ±22 degrees about the cable over time.
        flashlight.localRotation = jitter
                                   * Quaternion.FromToRotation(FlashlightBulk.normalized, feed) * flashlightTurn;
        // The cord points along the cable. Up is replaced by forward when the cable is nearly
        // vertical.
        flashlightCord.localRotation = Quaternion.LookRotation(feed,
            Mathf.Abs(feed.y) < 0.99f ? Vector3.up : Vector3.forward);
        flashlightCord.localScale = new Vector3(1, 1, FlashlightWire);
        if (lamp)
        {
            // The lamp's offset from the head's rest pose is carried into the head's current
            // frame, so the light moves and turns with the hanging head.
            lamp.transform.SetPositionAndRotation(flashlight.TransformPoint(
                Quaternion.Inverse(flashlightTurn) * (headlightPosition - flashlightRest)), flashlight.rotation);
            lampMoved = true;
        }
    }

    void PrepareKink(Transform mast, Bounds part)
    {
        antennaFilters = new MeshFilter[antenna.Length];
        antennaWhole = new Mesh[antenna.Length];
        antennaKinked = new Mesh[antenna.Length];
        // Maps from the parent's space into the first part's local space, so every part's vertices
        // are compared in that one frame.
        var worldToMast = Matrix4x4.TRS(mast.localPosition, mast.localRotation, mast.localScale).inverse;
        // The kink starts at half the height of the first part's mesh bounds. mastUp is the height
        // from there to the top, with a floor so it is never zero.
        var mastTop = part.min.y + part.size.y * HalfWay;
        var mastUp = Mathf.Max(0.0001f, part.max.y - mastTop);
        var hinge = new Vector3(part.center.x, mastTop, part.center.z);
        // The bend axis is tilted from z towards x, so the kink leans to one side.
        var axis = new Vector3(0.35f, 0, 1).normalized;
        for (var b = 0; b < antenna.Length; b++)
        {
            var transform = antenna[b];
            var filter = transform ? transform.GetComponent<MeshFilter>() : null;
            var mesh = filter ? filter.sharedMesh : null;
            // Parts without a readable mesh keep empty slots and are skipped by Kink.
            if (!mesh || !mesh.isReadable) continue;
            var toMast = worldToMast * Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale);
            var inverse = toMast.inverse;
            var corners = mesh.vertices;
            var normals = mesh.normals;
            for (var c = 0; c < corners.Length; c++)
            {
                var point = toMast.MultiplyPoint3x4(corners[c]);
                // Only vertices above the hinge height move, so the lower half stays straight.
                if (point.y <= mastTop) continue;
                var bend = Mathf.Clamp01((point.y - mastTop) / mastUp);
                // The bend grows with the square of the height: a vertex at the top turns the full
                // 24 degrees, and one halfway up the bending section turns 6 degrees.
                var turn = Quaternion.AngleAxis(-AntennaKink * bend * bend, axis);
                corners[c] = inverse.MultiplyPoint3x4(hinge + turn * (point - hinge));
                // Normals are turned by the same rotation in the first part's frame and brought
                // back into the part's own space.
                if (c < normals.Length)
                    normals[c] = inverse.MultiplyVector(turn * toMast.MultiplyVector(normals[c])).normalized;
            }
            // The kinked mesh is a copy, so the original shared mesh stays whole and can be
            // swapped back.
            var kinked = UnityEngine.Object.Instantiate(mesh);
            kinked.name = mesh.name + " (kinked)";
            kinked.vertices = corners;
            if (normals.Length == corners.Length) kinked.normals = normals;
            kinked.RecalculateBounds();
            antennaFilters[b] = filter;
            antennaWhole[b] = mesh;
            antennaKinked[b] = kinked;
        }
    }

    void Kink(bool on)
    {
        // Swaps each part between its whole and kinked mesh once per change of state.
        if (kinked == on) return;
        kinked = on;
        for (var b = 0; b < antennaFilters.Length; b++)
            if (antennaFilters[b] && antennaKinked[b])
                antennaFilters[b].sharedMesh = on ? antennaKinked[b] : antennaWhole[b];
    }

    static Transform Deep(Transform root, string name)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    void Break(bool on)
    {
        // Does nothing when the state is unchanged, so the leg and antenna are not moved every
        // tier change.
        if (broken == on) return;
        broken = on;
        // Hides the real leg and shows the stub, and the reverse on repair.
        if (leg) leg.gameObject.SetActive(!on);
        if (legStub) legStub.SetActive(on);
        if (flashlightBreak) flashlightBreak.SetActive(on);
        // Let the next swing start from the held position.
        swinging = false;
        // On repair the head goes back to its saved rest pose, because Swing has moved it.
        if (!on && flashlight) { flashlight.localPosition = flashlightRest; flashlight.localRotation = flashlightTurn; }
        // All antenna parts turn round the mast's base together, so they stay joined.
        var bend = Quaternion.Euler(-AntennaBend * 0.45f, AntennaTwist, -AntennaBend);
        // One rotation about antennaBase is applied to every part's rest offset and rotation. Here
        // it is Euler(-26.1, -25, -58) degrees.
        for (var b = 0; b < antenna.Length; b++)
        {
            if (!antenna[b]) continue;
            antenna[b].localPosition = on ? antennaBase + bend * (antennaRest[b] - antennaBase) : antennaRest[b];
            antenna[b].localRotation = on ? bend * antennaTurn[b] : antennaTurn[b];
        }
    }

    /* == Meshes == */

    /// <summary>Jagged crack line with a few short branches.</summary>
    static Mesh Crack(System.Random random, float length, float width, int branches)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        void Line(Vector2 from, float heading, float span, float thick, int segments)
        {
            var at = from;
            for (var s = 0; s < segments; s++)
            {
                // The heading wanders by up to ±0.55 radians each segment, giving the jagged path.
                heading += ((float)random.NextDouble() - HalfWay) * 1.1f;
                var next = at + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * (span / segments);
                var t = (s + HalfWay) / segments;
                // Half-width is largest mid-line and thinner at the ends, with a floor of 8
                // percent. For nine segments, the middle gets 0.58 × thick and the first and last
                // about 0.27 × thick.
                var w = thick * (1 - Mathf.Abs(t - HalfWay) * 1.4f) * HalfWay + thick * 0.08f;
                var across = new Vector2(-(next - at).y, (next - at).x).normalized * w;
                var index = vertices.Count;
                vertices.Add(at - across); vertices.Add(at + across); vertices.Add(next + across); vertices.Add(next - across);
                Both(triangles, index, index + 1, index + 2, index + 3);
                at = next;
            }
        }
        // The main line runs along +x and is centred on the origin.
        Line(new Vector2(-length * HalfWay, 0), 0, length, width, 9);
        // Branches start within ±30 percent of the length along x and leave at 0.5 to 1.2 radians
        // up or down. They are 40 percent of the length and 60 percent of the width, with five
        // segments each.
        for (var b = 0; b < branches; b++)
            Line(new Vector2(length * ((float)random.NextDouble() * 0.6f - 0.3f), 0),
                ((float)random.NextDouble() < HalfWay ? 1 : -1) * (HalfWay + (float)random.NextDouble() * 0.7f), length * 0.4f,
                width * 0.6f, 5);
        return Finish(vertices, triangles);
    }

    /// <summary>Tapered, slightly bent strip in the XY plane; the mark faces +Z.</summary>
    static Mesh Strip(float length, float width, float offset, float bend)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (var s = 0; s <= 4; s++)
        {
            var t = s / 4f;
            // Five cross-sections run along x from -length/2 to +length/2.
            var u = (t - HalfWay) * length;
            // The centre line bends as a parabola: offset in the middle, offset + bend at both
            // ends.
            var v = offset + bend * (t - HalfWay) * (t - HalfWay) * 4;
            // Half-width tapers from 0.5 × width in the middle to 0.2 × width at the ends.
            var w = width * (1 - Mathf.Abs(t - HalfWay) * 1.2f) * HalfWay;
            // Level with the hull, not standing off it.
            vertices.Add(new Vector3(u, v - w, 0));
            vertices.Add(new Vector3(u, v + w, 0));
        }
        // Each pair of neighbouring cross-sections forms one two-sided quad.
        for (var s = 0; s < 4; s++)
            Both(triangles, s * 2, s * 2 + 1, s * 2 + 3, s * 2 + 2);
        return Finish(vertices, triangles);
    }

    /// <summary>Ragged disc in the XY plane, visible from both sides.</summary>
    static Mesh Jagged(System.Random random, float radius, int corners, float roughness)
    {
        var vertices = new List<Vector3> { Vector3.zero };
        var triangles = new List<int>();
        for (var c = 0; c < corners; c++)
        {
            var angle = c * Mathf.PI * 2 / corners;
            // Each rim corner is pulled in by up to roughness of the radius. With 0.35 the rim
            // lies between 0.65 and 1 times the radius.
            var r = radius * (1 - roughness * (float)random.NextDouble());
            vertices.Add(new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, 0)); // ragged lip, level with the hull
        }
        for (var c = 0; c < corners; c++)
        {
            var a = 1 + c;
            var b = 1 + (c + 1) % corners;
            triangles.Add(0); triangles.Add(a); triangles.Add(b);
            triangles.Add(0); triangles.Add(b); triangles.Add(a);
        }
        return Finish(vertices, triangles);
    }

    /// <summary>
    /// Quad a-b-c-d as two triangles, added in both windings.
    /// </summary>
    static void Both(List<int> t, int a, int b, int c, int d)
    {
        t.Add(a); t.Add(b); t.Add(c);
        t.Add(a); t.Add(c); t.Add(d);
        t.Add(a); t.Add(c); t.Add(b); // and once more with the winding reversed, for the back side.
        t.Add(a); t.Add(d); t.Add(c);
    }

    static Mesh Finish(List<Vector3> vertices, List<int> triangles)
    {
        var mesh = new Mesh { name = "Drone wear" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        // Every generated mark is flat in XY, so one +Z normal suits all of its vertices.
        var normals = new Vector3[vertices.Count];
        for (var n = 0; n < normals.Length; n++)
            normals[n] = Vector3.forward;
        mesh.normals = normals;
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Own HDRP lit materials for the marks, made once.</summary>
    static void Materials()
    {
        // Shared and built once. If the scraped material has been destroyed, the whole set is made
        // again.
        if (scraped) return;
        var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        Material Make(Color color, float smoothness, float metallic)
        {
            var m = new Material(shader) { name = "Drone wear" };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }
        // scraped is bright bare metal, rim is darker burnt metal, hole and crack are near black,
        // scorch is a soot tone, and copper is used for wire tips.
        scraped = Make(new Color(0.78f, 0.78f, 0.75f), 0.65f, 1);
        rim = Make(new Color(0.32f, 0.29f, 0.26f), 0.35f, 0.8f);
        hole = Make(new Color(0.008f, 0.008f, 0.008f), 0, 0);
        scorch = Make(new Color(0.06f, 0.05f, FlashlightWire), 0.1f, 0);
        crack = Make(new Color(0.015f, 0.013f, 0.012f), 0, 0);
        // Cable colours come from Wire(), one material per colour.
        // Copper tip on the broken wire ends.
        copper = Make(new Color(0.8f, 0.45f, 0.22f), 0.7f, 1);

        // Unlit glass, in a colour distinct from the steel around it so the crack can be read.
        glass = new Material(Shader.Find("HDRP/Unlit") ?? shader) { name = "Drone wear glass" };
        if (glass.HasProperty("_UnlitColor")) glass.SetColor("_UnlitColor", new Color(0.42f, 0.45f, 0.48f));
    }

    /// <summary>
    /// The head's rest offset direction, down and forward. Swing rotates this direction onto the
    /// cable.
    /// </summary>
    static readonly Vector3 FlashlightBulk = new(0, -FlashlightWire, 0.03f);
    /// <summary>
    /// The six cable colours. PrepareFlashlight uses indices 0 and 4, and Breach picks any of them
    /// at random.
    /// </summary>
    static readonly Color[] WireColors = {
        new(0.75f, 0.08f, 0.06f),
        new(0.85f, 0.7f, 0.08f),
        new(0.08f, 0.25f, 0.7f),
        new(0.06f, 0.5f, 0.14f),
        new(0.05f, 0.05f, 0.05f),
        new(0.85f, 0.85f, 0.82f)
    };
    /// <summary>
    /// Material cache for Wire, keyed by exact colour and shared by all drones.
    /// </summary>
    static readonly Dictionary<Color, Material> wires = new();

    /// <summary>
    /// One shown or hidden object and the lowest tier at which it is visible.
    /// </summary>
    struct Mark { internal GameObject Part; internal int Tier; }

    /// <summary>
    /// One hull triangle in world space, with its unit normal, its area and the renderer transform
    /// it belongs to.
    /// </summary>
    struct Face
    {
        internal Transform Owner;
        internal Vector3 A, B, C, Normal;
        internal float Area;
    }

    /// <summary>
    /// Faces from the last Build. Trim searches them for the hull around a mark.
    /// </summary>
    List<Face> hull = new();

    /// <summary>Cut a mark down to the part that lies on its own piece of hull. Returns false when nothing is left.</summary>
    bool Trim(Mesh mesh, Vector3 at, Quaternion rotation, Face face)
    {
        // The usable surface is every face on the same renderer whose normal lies within about 10
        // degrees (dot above 0.985) and whose plane is within SurfaceSlack along the normal.
        var surface = hull.FindAll(f => f.Owner == face.Owner
                                        && Vector3.Dot(f.Normal, face.Normal) > 0.985f
                                        && Mathf.Abs(Vector3.Dot(f.A - face.A, face.Normal)) < SurfaceSlack);
        // Always includes at least the face the mark landed on.
        if (surface.Count == 0) surface.Add(face);
        bool OnHull(Vector3 point)
        {
            foreach (var f in surface)
                if (Inside(f, point)) return true;
            return false;
        }
        bool SegmentOnHull(Vector3 from, Vector3 to)
        {
            // Samples a segment at most SurfaceStep apart, ends included. A 0.012 segment gives 3
            // steps and 4 samples.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / SurfaceStep));
            for (var s = 0; s <= steps; s++)
                if (!OnHull(Vector3.Lerp(from, to, (float)s / steps))) return false;
            return true;
        }
        var corners = mesh.vertices;
        var placed = new Vector3[corners.Length];
        // Vertices are placed in world space exactly as Add or Breach will place the object, but
        // without the lift.
        for (var i = 0; i < corners.Length; i++) placed[i] = at + rotation * corners[i];
        var triangles = mesh.triangles;
        var kept = new List<int>(triangles.Length);
        // Caches decisions by sorted vertex indices, so a triangle and its reversed twin are kept
        // or dropped together and no one-sided remains are left.
        var decided = new Dictionary<(int, int, int), bool>();
        for (var i = 0; i + 2 < triangles.Length; i += 3)
        {
            var a = triangles[i];
            var b = triangles[i + 1];
            var c = triangles[i + 2];
            // The same corners in either winding are decided once, the same way.
            var key = (System.Math.Min(a, System.Math.Min(b, c)),
                       a + b + c - System.Math.Min(a, System.Math.Min(b, c)) - System.Math.Max(a, System.Math.Max(b, c)),
                       System.Math.Max(a, System.Math.Max(b, c)));
            if (!decided.TryGetValue(key, out var keep))
            {
                // Every edge and the line from the centre must lie on the hull, not just the corners.
                var middle = (placed[a] + placed[b] + placed[c]) / 3;
                // A triangle survives only if all three edges and the line from the mark centre to
                // its middle stay on the hull. This drops pieces that bridge a gap even when their
                // corners land on hull.
                keep = SegmentOnHull(placed[a], placed[b]) && SegmentOnHull(placed[b], placed[c])
                       && SegmentOnHull(placed[c], placed[a])
                       && SegmentOnHull(at, middle);
                decided[key] = keep;
            }
            if (!keep) continue;
            kept.Add(a); kept.Add(b); kept.Add(c);
        }
        // A fully trimmed mesh is reported as empty, so callers create no object.
        if (kept.Count == 0) return false;
        // Only the triangle list changes. Vertices are kept, including those no longer used.
        if (kept.Count != triangles.Length)
        {
            mesh.triangles = kept.ToArray();
            mesh.RecalculateBounds();
        }
        return true;
    }

    /// <summary>Inside the flat triangle, not just the plane through it, with a small margin across its edges.</summary>
    static bool Inside(Face f, Vector3 point)
    {
        // Projects the point onto the face's plane. Distance off the plane is not checked here,
        // because Trim already limits which planes count.
        var flat = point - f.Normal * Vector3.Dot(point - f.A, f.Normal);
        var edgeA = f.B - f.A;
        var edgeB = f.C - f.A;
        var to = flat - f.A;
        var d00 = Vector3.Dot(edgeA, edgeA);
        var d01 = Vector3.Dot(edgeA, edgeB);
        var d11 = Vector3.Dot(edgeB, edgeB);
        var d20 = Vector3.Dot(to, edgeA);
        var d21 = Vector3.Dot(to, edgeB);
        var area = d00 * d11 - d01 * d01;
        // Degenerate triangles contain nothing.
        if (area <= 1e-12f) return false;
        var b = (d11 * d20 - d01 * d21) / area;
        var c = (d00 * d21 - d01 * d20) / area;
        var a = 1 - b - c;
        // The margin in barycentric units equals SurfaceSlack along the longer of AB and AC. For a
        // longest edge of 0.1, the weights may go down to -0.03.
        var slack = SurfaceSlack / Mathf.Sqrt(Mathf.Max(d00, d11));
        return a >= -slack && b >= -slack && c >= -slack;
    }

    /// <summary>How far off a hull face a point may lie and still count as on it.</summary>
    internal const float SurfaceSlack = 0.003f;

    /// <summary>Step for walking along a line when checking that every part of it lies on the hull.</summary>
    internal const float SurfaceStep = 0.005f;
}
