using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UtilityDrone
{
    // Draws the drone up close, turned to show where the chosen module goes.
    internal sealed class DronePreview
    {
        internal const int Size = 360;          // fine view, drawn once per change
        internal const int QuickSize = 180;     // smaller view, drawn while it is being turned

        private const byte BackdropRed = 41;
        private const byte BackdropGreen = 51;
        private const byte BackdropBlue = 43;

        // The last picture drawn.
        internal Texture2D Picture { get; private set; }

        private PreviewRaster quick;            // fourth of the shading work, for the view being turned
        private PreviewRaster fine;             // the picture every change settles into
        private PreviewRaster last;             // whichever was drawn last, for pointing at the screen
        private float aspect = 1f;              // width over height, matching the screen it is drawn for

        internal bool Failed { get; private set; }
        internal bool Ready => root && radius > 0f;

        // How wide to draw the picture, as width over height, so the drone is not squashed
        // on a wider screen.
        internal float Aspect
        {
            get => aspect;
            set
            {
                // Values are held to 0.5 to 3, and changes under 0.001 are ignored so small jitter
                // in the screen ratio does not throw away the rasters.
                value = Mathf.Clamp(value, 0.5f, 3f);
                if (Mathf.Abs(value - aspect) < 0.001f) return;
                aspect = value;
                // Raster and texture widths depend on the aspect, so all of them are dropped and
                // rebuilt at the new width by Rasters on the next refresh.
                quick = fine = last = null;
                if (finePicture) UnityEngine.Object.Destroy(finePicture);
                if (quickPicture) UnityEngine.Object.Destroy(quickPicture);
                finePicture = quickPicture = Picture = null;
                stale = true;
            }
        }
        private void Rasters()
        {
            int fineWidth = PreviewRaster.PictureWidth(Size, aspect);
            int quickWidth = PreviewRaster.PictureWidth(QuickSize, aspect);
            if (quick == null) quick = new PreviewRaster(quickWidth, QuickSize);
            // The fine raster is twice the fine picture in each direction (720 rows for a 360-row
            // picture), and Shrink runs on it before it is shown. The quick raster matches its
            // texture one to one.
            if (fine == null) fine = new PreviewRaster(fineWidth * 2, QuickSize * 4);
            quick.Sections = fine.Sections = Panels;
            if (!finePicture) finePicture = new Texture2D(fineWidth, Size, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!quickPicture) quickPicture = new Texture2D(quickWidth, QuickSize, TextureFormat.RGBA32, false, false) { hideFlags = HideFlags.HideAndDontSave };
        }
        private readonly List<PreviewPart> parts = new List<PreviewPart>();
        private readonly List<MeshRenderer> sources = new List<MeshRenderer>();
        private readonly List<Mesh> meshes = new List<Mesh>();

        private float yaw = PreviewFocus.HomeYaw, pitch = PreviewFocus.HomePitch;          // where the drone looks from right now
        private float targetYaw = PreviewFocus.HomeYaw, targetPitch = PreviewFocus.HomePitch;
        private uint shownModules = uint.MaxValue, shownBody = uint.MaxValue, shownChassis = uint.MaxValue;
        private int shownBattery = -1, shownAccessory = -1;
        private bool stale = true;                      // the picture needs redrawing
        private int highlight = -1;                     // which part lights up

        // How far the view may tilt up or down.
        private const float MaxPitch = 80f;

        private static readonly Vector3[] MountPoints =
        {
            new Vector3( 0.013f, 0.322f,  0.017f),
            new Vector3( 0.009f,-0.260f, -0.030f),
            new Vector3( 0.008f, 0.121f,  0.630f),
            new Vector3(-0.470f, 0.130f, -0.020f),
            new Vector3( 0.470f, 0.130f, -0.050f),
            new Vector3( 0.003f, 0.140f, -0.470f),
        };

        private static readonly float[] Panels =
        {
            -0.310f, 0.295f,-0.335f,
             0.330f, 0.320f, 0.340f,
             -0.275f,-0.260f,-0.310f,
              0.295f,-0.235f, 0.240f,

             -0.265f,-0.015f, 0.385f,
              0.290f, 0.295f, 0.410f,
             -0.375f,-0.015f,-0.270f,
            -0.350f, 0.295f, 0.285f,
             0.365f,-0.015f,-0.270f,
              0.390f, 0.295f, 0.285f,
            -0.340f,-0.020f,-0.570f,
              0.345f, 0.330f,-0.360f,
        };
        private bool Settling => turningToFocus || zoom != targetZoom || point != targetPoint;
        private bool turningToFocus;
        private float zoom, targetZoom;         // how much closer than the fitted distance
        private Vector3 point, targetPoint;     // where to look, in model space

        // Points the picture at a mount on the frame, zoomed in on it.
        internal void Focus(int slot)
        {
            // Out-of-range slots are ignored.
            if (slot < 0 || slot >= MountPoints.Length) return;
            targetYaw = PreviewFocus.Yaw(slot);
            targetPitch = PreviewFocus.Pitch(slot);
            targetPoint = MountPoints[slot];
            targetZoom = 1f;
            turningToFocus = true;
        }

        internal void Highlight(int slot)
        {
            if (highlight == slot) return;
            highlight = slot;
            // Only the colours change, so Refresh tints the last raster again instead of drawing
            // it anew.
            retint = true;
        }

        internal void Unfocus()
        {
            // Back to the whole drone, from the usual angle.
            yaw = targetYaw = PreviewFocus.HomeYaw;
            pitch = targetPitch = PreviewFocus.HomePitch;
            // The zoom drops at once, with no easing. At zoom 0 the old look point no longer
            // affects the view.
            zoom = targetZoom = 0f;
            turningToFocus = false;
            stale = true;
        }
        internal void Turn(Vector2 delta)
        {
            turningToFocus = false;              // the player has taken it over
            // Dragging lets the zoom ease back out. The look point stays where it is.
            targetZoom = 0f;
            // Each unit of drag turns the view by 0.6 degrees. Yaw wraps into 0 to 360, and pitch
            // stays within ±MaxPitch.
            yaw = Mathf.Repeat(yaw - delta.x * 0.6f, 360f);
            pitch = Mathf.Clamp(pitch + delta.y * 0.6f, -MaxPitch, MaxPitch);
            stale = true;
        }

        // Eases the view towards the mount it was pointed at, one frame at a time.
        private void StepFocus()
        {
            float step = PreviewFocus.Ease(Time.unscaledDeltaTime);
            if (turningToFocus)
            {
                yaw = Mathf.Repeat(yaw + PreviewFocus.Turn(yaw, targetYaw) * step, 360f);
                pitch += (targetPitch - pitch) * step;
                // The easing only nears the target, so within 0.1 degrees it snaps there. This
                // ends turningToFocus, which ends Settling.
                if (Mathf.Abs(PreviewFocus.Turn(yaw, targetYaw)) < 0.1f && Mathf.Abs(targetPitch - pitch) < 0.1f)
                {
                    yaw = Mathf.Repeat(targetYaw, 360f);
                    pitch = targetPitch;
                    turningToFocus = false;
                }
            }
            zoom += (targetZoom - zoom) * step;
            point += (targetPoint - point) * step;
            // Snaps once zoom is within 0.002 and the look point within 0.001, so Settling can
            // end.
            if (Mathf.Abs(targetZoom - zoom) < 0.002f && (targetPoint - point).sqrMagnitude < 1e-6f)
            {
                zoom = targetZoom;
                point = targetPoint;
            }
            stale = true;
        }
        private bool rough, retint;
        // Which slot is under a point of the last picture, or -1 if there is no last picture.
        internal int SlotAt(float across, float up) => last?.SlotAt(across, up) ?? -1;

        // Whether a part belongs to a slot and is showing on the drone. False until a
        // refresh.
        internal bool Shows(int slot)
        {
            foreach (PreviewPart part in parts)
                if (part.Visible && part.Slot == slot) return true;
            return false;
        }

        // The spot on the last picture where a slot's mount point falls.
        internal bool Spot(int slot, out float across, out float up)
        {
            across = up = -1f;
            if (last == null || slot < 0 || slot >= MountPoints.Length) return false;
            Vector3 point = MountPoints[slot];
            // This uses the values the last picture was drawn with, so the spot matches what is on
            // screen even if the angle has moved since.
            PreviewRaster.Project(point.x, point.y, point.z,
                                  lastView.x, lastView.y, lastView.z, lastRadius,
                                  lastYaw, lastPitch, last.Aspect, out across, out up);
            return true;
        }

        // What the last picture was drawn with, kept for Spot.
        private Vector3 lastView;
        private float lastRadius, lastYaw, lastPitch;

        private Texture2D finePicture, quickPicture;
        private GameObject root;                        // hidden and kept across scenes
        private DroneMarker marker;
        private MaterialPropertyBlock block;

        private Vector3 center;
        private float radius;

        // Draws the drone from the current angle. Called every frame a table is open, so it
        // costs almost nothing when nothing has turned.
        internal void Refresh(uint modules, uint body, uint chassis, int battery, int accessory, bool moving)
        {
            if (Failed) return;
            try
            {
                if (!root) Build();
                Rasters();
                if (modules != shownModules || body != shownBody || chassis != shownChassis
                    || battery != shownBattery || accessory != shownAccessory)
                {
                    Dress(modules, body, chassis, battery, accessory);
                    stale = true;
                }
                // While the view is still easing it counts as moving, so the quick raster is used
                // until it settles.
                if (Settling) { StepFocus(); moving |= Settling; }
                // Skips drawing unless something changed, or the last picture was the rough one
                // and turning has stopped, so the fine picture always follows once the player lets
                // go.
                if (!stale && !(rough && !moving))
                {
                    // Show must get the texture that matches the raster's size: the fine texture
                    // for a fine raster, the quick one for a rough raster.
                    if (retint && last != null) Show(last, !rough);  // a new highlight, same picture
                    return;
                }
                stale = false;
                rough = moving;

                // A quarter of the shading work while the picture is being turned; the finer
                // picture is drawn once turning stops.
                PreviewRaster target = moving ? quick : fine;
                // Zoomed in, the camera looks towards the mount and comes closer.
                Vector3 view = Vector3.Lerp(center, point, zoom * PreviewFocus.Shift);
                // At zoom 1 the camera looks 60% of the way from the centre to the mount, from
                // 0.62 of the fitted distance. At zoom 0 it looks at the centre, and the look
                // point has no effect.
                float far = radius * Mathf.Lerp(1f, PreviewFocus.Zoom, zoom);
                target.Render(parts, view.x, view.y, view.z, far, yaw, pitch);
                last = target;
                lastView = view;
                lastRadius = far;
                lastYaw = yaw;
                lastPitch = pitch;

                if (!moving)
                    target.Shrink(BackdropRed, BackdropGreen, BackdropBlue);
                Show(target, !moving);
            }
            catch (Exception e)
            {
                // Any failure turns the preview off for good, so one error is not reported every
                // frame.
                Failed = true;
                Plugin.Instance.Report("Drone preview failed", e);
            }
        }
        private void Show(PreviewRaster raster, bool smooth)
        {
            retint = false;
            Texture2D picture = smooth ? finePicture : quickPicture;
            picture.LoadRawTextureData(raster.Tint(highlight, smooth));
            picture.Apply(false);
            Picture = picture;
        }
        // Builds the drone model off to one side and splits it into parts, once.
        private void Build()
        {
            parts.Clear(); sources.Clear(); meshes.Clear();
            Rasters();
            // These impossible values make the first Refresh call Dress. Dress then also undoes
            // the single-module state that Classify leaves the model in.
            shownModules = shownBody = shownChassis = uint.MaxValue;
            shownBattery = shownAccessory = -1;   // force a dress so the add-ons are built too
            root = new GameObject("Utility drone preview") { hideFlags = HideFlags.HideAndDontSave };
            // The root stays inactive, so Shown stops its walk at the root and does not test the
            // root itself.
            root.SetActive(false);   // built off to one side; no part takes part in the game's draw pass
            UnityEngine.Object.DontDestroyOnLoad(root);

            marker = root.AddComponent<DroneMarker>();
            DroneModel.Build(root, marker, Shader.Find("HDRP/Lit")
                ?? throw new InvalidOperationException("Missing HDRP/Lit shader."));
            // All 20 module bits are set so that every extra is built and taken in by the mesh
            // scan.
            ShowExtras(ModuleRules.KnownMask);
            // The accessories are built too, so the mesh scan below takes them in.
            DroneAccessory.For(marker).BuildAll();

            // One part per readable mesh, and the bounds of them all.
            float minX=float.MaxValue,minY=float.MaxValue,minZ=float.MaxValue,
                  maxX=float.MinValue,maxY=float.MinValue,maxZ=float.MinValue;
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // Parts, sources and meshes are parallel lists: index i in each refers to the same
                // renderer, so all three are added together.
                if (!mesh || !mesh.isReadable) continue;
                PreviewPart part = Flatten(mesh, renderer.transform.localToWorldMatrix);
                for (int i = 0; i < part.Positions.Length; i += 3)
                {
                    minX = Mathf.Min(minX, part.Positions[i]);   maxX = Mathf.Max(maxX, part.Positions[i]);
                    minY = Mathf.Min(minY, part.Positions[i+1]); maxY = Mathf.Max(maxY, part.Positions[i+1]);
                    minZ = Mathf.Min(minZ, part.Positions[i+2]); maxZ = Mathf.Max(maxZ, part.Positions[i+2]);
                }
                parts.Add(part); sources.Add(renderer); meshes.Add(mesh);
            }

            // The middle of the bounds and the distance to the farthest point frame the
            // whole drone.
            center = new Vector3(minX + maxX, minY + maxY, minZ + maxZ) * 0.5f;
            // A floor of 0.01 keeps Ready true and the camera distance above zero, even when no
            // readable mesh was found.
            radius = 0.01f;
            foreach (PreviewPart part in parts)
                for (int i = 0; i < part.Positions.Length; i += 3)
                    radius = Mathf.Max(radius, (new Vector3(part.Positions[i], part.Positions[i+1], part.Positions[i+2]) - center).magnitude);

            Classify();
        }

        // Works out each part's mounting slot once, reused for every redraw. A part belongs to
        // the first slot whose module, turned on alone, changes whether it shows. A part no
        // module changes is left out, with -1.
        private void Classify()
        {
            var slots = new int[sources.Count];
            for (int i = 0; i < slots.Length; i++) slots[i] = -1;

            bool[] bare = Showing(0);
            for (int bit = 0; bit < ModuleRules.CatalogSize; bit++)
            {
                // Bits are tried in order from 0 to 19, so on a tie the lowest bit wins. Bits
                // whose mount name is not in the mount order are skipped.
                int slot = System.Array.IndexOf(ModuleRules.MountOrder, ModuleRules.MountName(bit));
                if (slot < 0) continue;                      // not a mounting point
                bool[] with = Showing(1u << bit);
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i] < 0 && with[i] != bare[i])
                        slots[i] = slot;                     // first change wins, in slot order
            }
            // The battery parts, its contacts and the AA cell all go to the last mount point.
            foreach (Transform battery in marker.BatteryParts.Concat(marker.BatteryContacts)
                         .Concat(marker.AaCell ? new[] { marker.AaCell.transform } : System.Array.Empty<Transform>()))
            {
                if (!battery) continue;
                foreach (MeshRenderer r in battery.GetComponentsInChildren<MeshRenderer>(true))
                {
                    int i = sources.IndexOf(r);
                    // This overrides any slot a module gave these parts.
                    if (i >= 0) slots[i] = MountPoints.Length - 1;
                }
            }
            // The camera parts no module claimed belong to the front mount; the accessory on
            // the camera pivot does not.
            int frontSlot = System.Array.IndexOf(ModuleRules.MountOrder, "FRONT MOUNT");
            if (frontSlot >= 0 && marker.CameraPivot)
            {
                foreach (MeshRenderer r in marker.CameraPivot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Parts under the accessory root are skipped, so the accessory never takes the
                    // front slot.
                    Transform accessoryRoot = DroneAccessory.For(marker).Root;
                    if (accessoryRoot && r.transform.IsChildOf(accessoryRoot))
                        continue;                           // the accessory
                    int i = sources.IndexOf(r);
                    if (i >= 0 && slots[i] < 0)
                        slots[i] = frontSlot;
                }
            }
            for (int i = 0; i < parts.Count; i++) parts[i].Slot = slots[i];
        }

        // Turns on just these modules and reads back which parts show.
        private bool[] Showing(uint modules)
        {
            marker.ApplyModules(modules);
            ShowExtras(modules);
            var shown = new bool[sources.Count];
            for (int i = 0; i < sources.Count; i++) shown[i] = Shown(sources[i]);
            return shown;
        }
        internal static PreviewPart Flatten(Mesh mesh, Matrix4x4 matrix)
        {
            Vector3[] vertices = mesh.vertices, normals = mesh.normals;
            var part = new PreviewPart
            {
                Positions = new float[vertices.Length * 3],
                Normals = new float[vertices.Length * 3],
                Triangles = mesh.triangles,
            };
            // The inverse transpose keeps normals perpendicular to their surfaces under
            // non-uniform scale. Vertices without a normal get Vector3.up.
            Matrix4x4 toNormal = matrix.inverse.transpose;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 position = matrix.MultiplyPoint3x4(vertices[i]);
                Vector3 normal = i < normals.Length ? toNormal.MultiplyVector(normals[i]).normalized : Vector3.up;
                part.Positions[i*3]   = position.x; part.Positions[i*3+1] = position.y; part.Positions[i*3+2] = position.z;
                part.Normals[i*3]     = normal.x;   part.Normals[i*3+1]   = normal.y;   part.Normals[i*3+2]   = normal.z;
            }
            return part;
        }

        // Shows or hides the extra constructions that go with each module.
        private void ShowExtras(uint modules)
        {
            DroneShotgun.For(marker).Show(ModuleRules.Has(modules, ShotgunRules.Mode));
            DroneHealBeam.For(marker).Show(ModuleRules.Has(modules, ModuleRules.HealMode));
            DroneMagnet.For(marker).Show(ModuleRules.Has(modules, ModuleRules.MagnetMode));
            DroneHacker.For(marker).Show(ModuleRules.Has(modules, ModuleRules.HackMode));
            DroneBoombox.For(marker).Show(ModuleRules.Has(modules, ModuleRules.BoomboxMode));
            DroneBomb.For(marker).Show(ModuleRules.Has(modules, BombRules.Mode));
            DroneNeedleGun.For(marker).Show(ModuleRules.Has(modules, NeedleRules.Mode));
            DroneCharger.For(marker).Show(ModuleRules.Has(modules, ModuleRules.ChargerMode));
            DroneDefibrillator.For(marker).Show(ModuleRules.Has(modules, DefibRules.Mode));
            DroneThermal.For(marker).Show(ModuleRules.Has(modules, ModuleRules.ThermalMode));
            DroneGrenadeLauncher.For(marker).Show(ModuleRules.Has(modules, ModuleRules.GrenadeMode));
            DroneBeacon.For(marker).Show(ModuleRules.Has(modules, ModuleRules.BeaconMode));
            DronePinger.For(marker).Show(ModuleRules.Has(modules, ModuleRules.PingMode));
            DroneGrapple.For(marker).Show(ModuleRules.Has(modules, ModuleRules.GrappleMode));
            DroneLootXray.For(marker).Show(ModuleRules.Has(modules, ModuleRules.LootMode));
            DroneLightningRod.For(marker).Show(ModuleRules.Has(modules, ModuleRules.RodMode));
        }
        // Brings the model to the game's appearance and reads the result back, so the picture
        // cannot drift from the drone attached to the player.
        private void Dress(uint modules, uint body, uint chassis, int battery, int accessory)
        {
            marker.ApplyModules(modules);
            // The battery is only rebuilt when it differs from the one shown.
            if (battery != shownBattery) marker.ApplyBattery(battery);
            ShowExtras(modules);
            DroneAccessory.For(marker).Show(accessory);
            // The extras may have moved meshes, so their positions are read again.
            for (int i = 0; i < parts.Count; i++)
            {
                PreviewPart part = Flatten(meshes[i], sources[i].transform.localToWorldMatrix);
                parts[i].Positions = part.Positions;
                parts[i].Normals   = part.Normals;
            }
            marker.ApplyPaint(body, chassis);

            for (int i = 0; i < parts.Count; i++)
            {
                MeshRenderer renderer = sources[i];
                bool unlit = renderer.sharedMaterial.shader.name == "HDRP/Unlit";
                Color color = Tint(renderer, unlit);
                // Colours above 1 are scaled so the largest channel becomes 255 and the hue is
                // kept. For example, (2, 1, 0.5) becomes (255, 127, 63). The byte cast rounds
                // down.
                float scale = Mathf.Max(1f, Mathf.Max(color.r, Mathf.Max(color.g, color.b)));
                parts[i].Red = (byte)(color.r / scale * 255f);
                parts[i].Green = (byte)(color.g / scale * 255f);
                parts[i].Blue = (byte)(color.b / scale * 255f);
                parts[i].Lit = !unlit;
                parts[i].Visible = Shown(renderer);
            }

            shownModules = modules; shownBody = body; shownChassis = chassis;
            shownBattery = battery; shownAccessory = accessory;
        }
        private Color Tint(Renderer renderer, bool unlit)
        {
            // A property block, when present, overrides the material's colour. With neither, the
            // part is drawn white.
            if (renderer.HasPropertyBlock())
            {
                block ??= new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                return block.GetColor("_BaseColor");
            }
            Material material = renderer.sharedMaterial;
            string name = unlit ? "_UnlitColor" : "_BaseColor";
            return material.HasProperty(name) ? material.GetColor(name) : Color.white;
        }

        // Whether a renderer is on and every object between it and the root is active.
        private bool Shown(Renderer renderer)
        {
            if (!renderer.enabled) return false;
            for (Transform t = renderer.transform; t && t != root.transform; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }
    }
}
