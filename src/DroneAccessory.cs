/*
 * Builds procedural hat models for a drone and keeps at most one of them visible. One instance per
 * marker is cached on the marker. Hats are created lazily under a single root parented to the
 * camera pivot, or to the marker, and each is assembled from lathed profile meshes and primitive
 * parts. Show hides all hats, then reuses or builds the requested one, and the first time a hat
 * appears it seats the root on the front camera housing using mesh bounds. Tick calls Show only
 * when the requested id changes, and a failed build pauses all building for five seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UtilityDrone
{
    internal sealed class DroneAccessory
    {
        /// <summary>
        /// This offset is added along the pivot's z axis, not y, when the root is seated.
        /// </summary>
        private const float HatLift = 0.035f;
        /// <summary>
        /// Pitch in degrees, applied to the root about its local x axis.
        /// </summary>
        private const float CameraTilt = 12f;

        private readonly DroneMarker marker;
        /// <summary>
        /// Indexed by accessory id. The loops over it start at index 1, so they never touch slot 0.
        /// </summary>
        private readonly GameObject[] hats = new GameObject[AccessoryRules.Count];
        private GameObject root;
        /// <summary>
        /// Starts at -1, so the first Tick with any other value calls Show.
        /// </summary>
        private int shown = -1;
        /// <summary>
        /// Unscaled time before which Hat refuses to build, set after a failure.
        /// </summary>
        private float nextBuild;
        /// <summary>
        /// Set once the root has been placed; after that Seat never measures again.
        /// </summary>
        private bool seated;
        /// <summary>
        /// HDRP/Lit shader, looked up once by Paint and shared by every material.
        /// </summary>
        private static Shader lit;

        private DroneAccessory(DroneMarker marker)
        {
            this.marker = marker;
        }

        internal static DroneAccessory For(DroneMarker marker)
        {
            // The instance is cached on the marker, so repeated calls share the same root and
            // hats.
            return marker.AccessoryModel ??= new DroneAccessory(marker);
        }

        internal void BuildAll()
        {
            // Builds every hat up front, each inactive, then hides all of them through Show(None).
            // A hat skipped by the failure cooldown stays unbuilt and is tried again lazily by
            // Show.
            for (int accessory = 1; accessory < hats.Length; accessory++) Hat(accessory);
            Show(AccessoryRules.None);
        }

        internal void Show(int accessory)
        {
            // An invalid id is treated as None rather than rejected.
            if (!AccessoryRules.Valid(accessory)) accessory = AccessoryRules.None;
            for (int i = 1; i < hats.Length; i++) if (hats[i]) hats[i].SetActive(false);
            // This is recorded before the build. If the build fails, Tick does not retry it each
            // frame and calls Show again only when the requested id changes.
            shown = accessory;

            GameObject hat = accessory == AccessoryRules.None ? null : Hat(accessory);
            if (!hat) return;
            hat.SetActive(true);
            // Seat runs only once a hat exists, because the root is created inside Hat.
            Seat();
        }

        internal void Tick(int accessory)
        {
            if (accessory != shown) Show(accessory);
        }

        /// <summary>
        /// Null until the first hat has been built.
        /// </summary>
        internal Transform Root => root ? root.transform : null;

        // Seat the accessory on top of the front camera housing, measured from its meshes in the
        // pivot's space, and tilt it with the drone's camera.
        private void Seat()
        {
            // Seating happens only once. Without a pivot or a housing it returns unseated and
            // tries again on the next Show.
            if (!root || seated) return;
            Transform pivot = root.transform.parent;
            Transform housing = pivot ? FindHousing(pivot) : null;
            if (!housing) return;

            // Bounds are gathered in the pivot's space because the root's local position is
            // relative to that same pivot.
            Matrix4x4 local = pivot.worldToLocalMatrix;
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            MeshFilter direct = housing.GetComponent<MeshFilter>();
            // A mesh on the housing itself is used alone. Otherwise the meshes of all children,
            // inactive ones included, are combined.
            MeshFilter[] filters = direct ? new[] { direct } : housing.GetComponentsInChildren<MeshFilter>(true);
            foreach (MeshFilter filter in filters)
            {
                if (!filter.sharedMesh) continue;
                Bounds b = filter.sharedMesh.bounds;
                Matrix4x4 m = local * filter.transform.localToWorldMatrix;
                // Bits 1, 2 and 4 of corner pick the signs of the x, y and z extents. For example,
                // corner 5 gives (+x, -y, +z), so the eight values cover every box corner.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1,
                            (corner & 4) == 0 ? -1 : 1)));
                    min = Vector3.Min(min, point);
                    max = Vector3.Max(max, point);
                }
            }

            // The bounds stay inverted only when no filter had a mesh, because min and max start
            // at opposite infinities.
            if (max.y < min.y) return;
            // Centres the root over the housing in x and z and rests it on the housing's highest
            // point, then shifts it by HatLift along z.
            root.transform.localPosition = new Vector3((min.x + max.x) * .5f, max.y,
                (min.z + max.z) * .5f + HatLift);
            root.transform.localRotation = Quaternion.Euler(CameraTilt, 0, 0);
            seated = true;
        }

        private static Transform FindHousing(Transform pivot)
        {
            Transform[] all = pivot.GetComponentsInChildren<Transform>(true);
            // Matches the exact name; the first match in hierarchy order wins.
            foreach (Transform candidate in all) if (candidate.name == "Front camera housing") return candidate;
            return null;
        }

        private GameObject Hat(int accessory)
        {
            // A null slot means the hat has not been built yet or an earlier build threw.
            if (hats[accessory]) return hats[accessory];
            // During the cooldown after a failure nothing is built and null is returned.
            if (Time.unscaledTime < nextBuild) return null;

            try
            {
                // The root is created on the first build, shared by all hats, and placed on the
                // marker's layer.
                if (!root)
                {
                    root = new GameObject("Drone accessory");
                    root.layer = marker.gameObject.layer;
                    root.transform.SetParent(
                        marker.CameraPivot ? marker.CameraPivot : marker.transform, false);
                }
                GameObject built = new GameObject(AccessoryRules.Name(accessory).ToLowerInvariant());
                built.layer = root.layer;
                built.transform.SetParent(root.transform, false);
                // Each hat sits at its own height above the root.
                built.transform.localPosition = new Vector3(0, AccessoryRules.LiftFor(accessory), 0);
                // The hat starts inactive so that Show alone decides its visibility.
                built.SetActive(false);
                Build(accessory, built.transform);
                foreach (Renderer renderer in built.GetComponentsInChildren<Renderer>(true))
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                // Only a hat that finished building is cached; an exception leaves the slot empty.
                return hats[accessory] = built;
            }
            catch (Exception error)
            {
                // A failure blocks every build for five seconds of unscaled time instead of
                // retrying on each call.
                nextBuild = Time.unscaledTime + 5;
                Plugin.Instance.Report("Drone accessory model failed", error);
                return null;
            }
        }

        private static Material Paint(Color color, float smooth = .3f, float metal = 0)
        {
            // The shader is looked up once. If it is missing this throws, and Hat's catch turns
            // that into the cooldown.
            lit ??= Shader.Find("HDRP/Lit") ?? throw new InvalidOperationException("Missing HDRP/Lit shader.");
            // Each call makes a new material, so parts never share one unless the same Paint
            // result is passed to them.
            Material material = new Material(lit);
            material.SetColor("_BaseColor", color);
            // The property checks let the material be built even when the shader lacks these
            // inputs.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smooth);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
            return material;
        }

        private static void Build(int accessory, Transform t)
        {
            // Each case builds a hat from lathe profiles of (radius, height) pairs, spheres and
            // cubes in the hat's local space with y up. An unknown id adds nothing and leaves an
            // empty hat object.
            switch (accessory)
            {
                case AccessoryRules.TopHat:
                {
                    Material material = Paint(new Color(.035f, .035f, .04f), .35f);
                    Turned(t, "Top hat brim", material,
                        0, 0, .122f, 0, .122f, 0, .128f, .012f, .128f, .012f, .122f, .014f, .11f, .008f, .064f,
                        .008f);
                    Turned(t, "Top hat crown", material, .066f, .006f, .066f, .006f, .071f, .165f,
                        .071f, .165f, 0, .165f);
                    Turned(t, "Top hat band", Paint(new Color(.55f, .05f, .06f), .5f), .0725f, .01f, .0735f,
                        .042f);
                    break;
                }
                case AccessoryRules.Beanie:
                {
                    Material material = Paint(new Color(.07f, .32f, .34f), .15f);
                    // A quarter circle of radius .085 in nine points, from the rim (radius .085 at
                    // y -.004) up to the crown (radius about 0 at y .081).
                    List<float> half = new List<float>();
                    for (int i = 0; i <= 8; i++)
                    {
                        float angle = i / 8f * Mathf.PI * .5f;
                        half.Add(.085f * Mathf.Cos(angle));
                        half.Add(-.004f + .085f * Mathf.Sin(angle));
                    }
                    Turned(t, "Beanie", material, half.ToArray());
                    // Flat-topped cuff ring that wraps the base of the beanie from radius .07 out
                    // to .09.
                    Turned(t, "Beanie cuff", Paint(new Color(.05f, .24f, .26f), .15f), .07f, -.004f, .09f,
                        -.004f, .09f, -.004f, .09f, .032f, .09f, .032f, .074f, .036f);
                    Ball(t, "Beanie bobble", Paint(new Color(.93f, .9f, .82f), .1f), new Vector3(0, .088f, 0), .046f);
                    break;
                }
                case AccessoryRules.PartyHat:
                {
                    Material pink = Paint(new Color(.95f, .25f, .6f), .4f), gold = Paint(new Color(1, .85f, .15f), .4f);
                    // Four stacked cone bands alternate pink and gold. Band 1, for example, spans
                    // y .0425 to .085 and tapers from radius .0465 to .031.
                    for (int band = 0; band < 4; band++)
                    {
                        float y = .17f * band / 4, top = .17f * (band + 1) / 4;
                        float r0 = .062f * (1 - band / 4f), r1 = .062f * (1 - (band + 1) / 4f);
                        Turned(t, "Party hat band", band % 2 == 0 ? pink : gold, r0, y, r1, top);
                    }

                    // Flat disc that closes the cone's open base.
                    Turned(t, "Party hat base", pink, 0, 0, .062f, 0);
                    Ball(t, "Party hat pom-pom", Paint(new Color(.35f, .85f, 1), .1f), new Vector3(0, .17f, 0),
                        .032f);
                    break;
                }
                case AccessoryRules.CowboyHat:
                {
                    Material tan = Paint(new Color(.42f, .25f, .12f), .25f);
                    Turned(t, "Cowboy hat brim", tan, 0, 0, .14f, 0, .14f, 0, .162f, .022f, .162f, .022f,
                        .156f, .028f, .136f, .01f, .064f, .01f);
                    Turned(t, "Cowboy hat crown", tan, .062f, .008f, .062f, .008f, .058f, .085f, .058f,
                        .085f, .036f, .1f, .015f, .088f, 0, .092f);
                    Turned(t, "Cowboy hat band", Paint(new Color(.12f, .07f, .04f), .4f), .0632f, .01f, .0622f,
                        .03f);
                    break;
                }
                case AccessoryRules.HardHat:
                {
                    Material hat = Paint(new Color(1, .78f, .05f), .6f);
                    // A flat disc out to radius .09, followed by a quarter ellipse of radius .09
                    // and height .078 that closes at the top.
                    List<float> dome = new List<float> { 0, 0, .09f, 0, .09f, 0 };
                    for (int i = 0; i <= 8; i++)
                    {
                        float angle = i / 8f * Mathf.PI * .5f;
                        dome.Add(.09f * Mathf.Cos(angle));
                        dome.Add(.078f * Mathf.Sin(angle));
                    }
                    Turned(t, "Hard hat", hat, dome.ToArray());
                    Turned(t, "Hard hat brim", hat, .088f, 0, .104f, 0, .104f, 0, .104f, .008f, .104f, .008f, .088f, .012f);
                    // The peak is a box pushed out along +z beyond the round brim.
                    Block(t, "Hard hat peak", hat, new Vector3(0, .005f, .108f),
                        new Vector3(.09f, .009f, .04f));
                    Block(t, "Hard hat ridge", hat, new Vector3(0, .072f, 0), new Vector3(.016f, .016f, .09f));
                    break;
                }
            }
        }

        private static void Turned(Transform parent, string name, Material material, params float[] profile)
        {
            GameObject part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            // Every part gets its own new mesh with 28 segments around it.
            part.AddComponent<MeshFilter>().sharedMesh = Lathe(profile, 28);
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static void Ball(Transform parent, string name, Material material, Vector3 at,
            float size)
        {
            DroneHealBeam.Part(PrimitiveType.Sphere, parent, name, at, Vector3.one * size, material);
        }

        private static void Block(Transform parent, string name, Material material, Vector3 at, Vector3 size)
        {
            DroneHealBeam.Part(PrimitiveType.Cube, parent, name, at, size, material);
        }

        /// <summary>
        /// Spins the profile around the y axis. Pair r gives ring r, with radius profile[2r] at
        /// height profile[2r+1], and a trailing odd value is ignored. Each pair of neighbouring
        /// rings is stitched with two triangles per segment, so a profile with fewer than two pairs
        /// yields no triangles.
        /// </summary>
        internal static Mesh Lathe(float[] profile, int segments)
        {
            int rings = profile.Length / 2;
            Vector3[] vertices = new Vector3[rings * segments];
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < segments; i++)
                {
                    // With 28 segments each step is 360/28, about 12.86 degrees.
                    float angle = i * Mathf.PI * 2 / segments;
                    vertices[ring * segments + i] = new Vector3(profile[ring * 2] * Mathf.Cos(angle),
                        profile[ring * 2 + 1], profile[ring * 2] * Mathf.Sin(angle));
                }

            List<int> indices = new List<int>();
            for (int ring = 0; ring < rings - 1; ring++)
                for (int i = 0; i < segments; i++)
                {
                    // Here next wraps the last segment back to 0, which closes each ring without a
                    // duplicate seam vertex. Vertices a and b lie on this ring, c and d on the
                    // next.
                    int next = (i + 1) % segments, a = ring * segments + i, c = (ring + 1) * segments + i,
                        b = ring * segments + next, d = (ring + 1) * segments + next;
                    indices.Add(a); indices.Add(c); indices.Add(b);
                    indices.Add(c); indices.Add(d); indices.Add(b);
                }

            Mesh mesh = new Mesh { name = "Accessory lathe", vertices = vertices, triangles = indices.ToArray() };
            // Normals are derived from the triangles. Bounds are recomputed so that the mesh
            // bounds Seat measures match the shape.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
