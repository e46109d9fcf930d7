/*
 * Builds the drone's scene hierarchy from an embedded binary mesh resource, then adds primitive
 * details, pivots and hidden accessory kits under the same root. Build reads each part into a
 * Mesh, GameObject and material, and sorts its renderer or transform into lists by name through
 * ModuleRules, PaintRules, BatteryRules and DetailRules; once the stream is read it hands those
 * lists to the DroneMarker as arrays. After the loop, Details fuses primitive details, and
 * CameraPivot, FlashlightHead and Hinge reparent existing root children under new transforms, all
 * by Transform.Find on direct children of the root. DockHeight, TopHeight, CameraHeight and
 * CameraForward are static and overwritten by Build, so reads before Build see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace UtilityDrone;

// The drone's mesh, embedded as a resource.
// format: int32 magic, int32 part count, then per part:
//   int32 name length, name bytes, float x y z (m), float r g b a,
//   float r g b emission, int32 vertex count, int32 index count, then
//   every float x y z position, every float x y z normal, every float
//   u v, then every int32 index.
internal static class DroneModel {
	/// <summary>
	/// Multiplies part positions and vertex positions; normals are read unscaled. At 1 the file's
	/// metres are used as they are.
	/// </summary>
	internal const float ModelScale = 1f;

	// Numbers the rule tables use for modules, mounts, paint groups,
	// shapes and detail kinds.
	private const int ZapGun = 0, Defibrillator = 1, LockGun = 2, Sprayer = 3;
	private const int LockMount = 2, SprayMount = 3, UtilityMount = 4;
	private const int FixedPaint = 0, BodyGroup = 1, ChassisGroup = 2;
	private const int CylinderShape = 1, SphereShape = 2;
	/// <summary>
	/// DetailKinds sizes the per-kind arrays in Details, so every kind from DetailRules must lie in
	/// 0..10 or indexing throws.
	/// </summary>
	private const int GlossKind = 4, DetailKinds = 11;
	/// <summary>
	/// Scales the beacon lens emission: (0.05, 1, 0.12) × 3.75 gives (0.1875, 3.75, 0.45).
	/// </summary>
	private const float BeaconBrightness = 3.75f;
	/// <summary>
	/// The kit sits at this z, and Boxes subtracts it from each fin's z so root-space boxes land
	/// where given: a box at z 0 gets local z 0.368 and ends at root z 0.
	/// </summary>
	private const float KitZ = -0.368f;

	// Height of the root above the dock, from the bottom of the combined
	// meshes.
	internal static float DockHeight = 0.480f;

	// Top of the combined meshes.
	internal static float TopHeight = 0.600f;

	// The camera lens in root space, measured once the model is built.
	internal static float CameraHeight = 0.052f;
	/// <summary>
	/// Default only; Build replaces it with the lens face position plus 0.015.
	/// </summary>
	internal static float CameraForward = 0.390f;

	// The camera housing and lens pitch about this point.
	internal static readonly Vector3 CameraHinge = new(0.0085f, 0.1215f, 0.434f);

	// `marker` receives the parts it animates. Returns the body's mesh
	// renderer.
	internal static MeshRenderer Build(GameObject root, DroneMarker marker, Shader shader) {
		using Stream stream =
			typeof(DroneModel).Assembly.GetManifestResourceStream("UtilityDrone.model.bin")
				?? throw new InvalidOperationException("Missing drone model.");
		using BinaryReader reader = new BinaryReader(stream, Encoding.UTF8);
		// Rejects any stream whose first int32 is not the expected magic before anything else is
		// read.
		if (reader.ReadInt32() != 0x314D4455) throw new InvalidDataException("Invalid drone model.");
		int parts = reader.ReadInt32();
		// Part counts outside 1..128 are rejected before any allocation.
		if (parts < 1 || parts > 128) throw new InvalidDataException("Invalid model part count.");
		MeshRenderer body = null;
		float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
		// Collected during the loop and copied to the marker as arrays only after the whole model
		// validates.
		List<Transform> rotors = new List<Transform>(), legs = new List<Transform>();
		List<Renderer> mounts = new List<Renderer>(), sprayMounts = new List<Renderer>();
		List<Renderer> lockMounts = new List<Renderer>();
		// Indexed by ModuleRules.Part, so it needs that result to be 0..3 for attachable parts.
		List<List<Renderer>> altModes = new List<List<Renderer>> {
			new List<Renderer>(), new List<Renderer>(), new List<Renderer>(),
			new List<Renderer>()
		};
		List<Renderer> bodyPaint = new List<Renderer>(), chassisPaint = new List<Renderer>();
		List<Transform> batteryParts = new List<Transform>(), batteryContacts = new List<Transform>();
		for (int index = 0; index < parts; index++) {
			int nameLength = reader.ReadInt32();
			if (nameLength < 1 || nameLength > 256) throw new InvalidDataException("Invalid part name.");
			string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
			// Part position in root space; PartForward then shifts it along z by name.
			Vector3 local = ReadVector(reader) * ModelScale;
			local.z += DetailRules.PartForward(name);
			Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
			Vector3 emission = ReadVector(reader);
			// The zap gun ignores its colour in the file and takes the factory appearance colour.
			if (ModuleRules.Part(name) == ZapGun)
				color = DroneAppearance.Color(PaintRules.Factory, true);
			int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
			// The vertex limit stays below the 65535 ceiling of the default 16-bit mesh index
			// format; index counts must be whole triangles.
			if (vertexCount < 3 || vertexCount > 65000 || indexCount < 3
					|| indexCount > 1000000 || indexCount % 3 != 0)
				throw new InvalidDataException("Invalid mesh size.");
			Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
			Vector2[] uv = new Vector2[vertexCount];
			int[] indices = new int[indexCount];
			for (int i = 0; i < vertexCount; i++)
				vertices[i] = ReadVector(reader) * ModelScale;
			for (int i = 0; i < vertexCount; i++) normals[i] = ReadVector(reader);
			for (int i = 0; i < vertexCount; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
			for (int i = 0; i < indexCount; i++) {
				indices[i] = reader.ReadInt32();
				// The unsigned cast also catches negative indices: −1 becomes 4294967295, which is
				// never below vertexCount.
				if ((uint)indices[i] >= vertexCount) throw new InvalidDataException("Invalid mesh index.");
			}
			Mesh mesh = new Mesh {
				name = name, vertices = vertices, normals = normals, uv = uv, triangles = indices
			};
			// Bounds cover the whole mesh, for culling and the model's height.
			mesh.RecalculateBounds();
			// Parts are placed without rotation, so local.y plus mesh bounds gives each part's
			// vertical extent in root space; the running min and max become DockHeight and
			// TopHeight.
			minY = Mathf.Min(minY, local.y + mesh.bounds.min.y);
			maxY = Mathf.Max(maxY, local.y + mesh.bounds.max.y);

			GameObject part = new GameObject(name);
			part.layer = root.layer;
			part.transform.SetParent(root.transform, false);
			part.transform.localPosition = local;
			part.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer renderer = part.AddComponent<MeshRenderer>();
			bool emissive = name == "Battery beacon lens";
			bool readout = name == "Battery charge meter";
			// Any file emission longer than 0.01 (squared length above 0.0001) marks the part as
			// glowing.
			bool glows = emission.sqrMagnitude > 0.0001f;
			if (emissive) emission = new Vector3(0.05f, 1f, 0.12f) * BeaconBrightness;
			bool cameraGlass = name == "Camera lens.001";
			bool headlightLens = name == "Camera lens";
			if (cameraGlass) color = DroneMarker.CameraGlass;
			if (headlightLens) color = DroneMarker.HeadlightOff;
			// Glowing, readout and headlight parts render unlit; if HDRP/Unlit is not found the
			// given shader is used instead.
			bool unlit = emissive || glows || readout || headlightLens;
			Material material = new Material(
				unlit ? Shader.Find("HDRP/Unlit") ?? shader : shader);
			if (cameraGlass && material.HasProperty("_Smoothness"))
				material.SetFloat("_Smoothness", 0.92f);
			if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
			// Glowing parts show their emission as the unlit colour; other unlit parts show their
			// base colour.
			if (material.HasProperty("_UnlitColor"))
				material.SetColor("_UnlitColor",
					emissive || glows ? new Color(emission.x, emission.y, emission.z, 1f) : color);
			renderer.sharedMaterial = material;
			int mount = ModuleRules.EmptyMount(name);
			if (mount == UtilityMount) mounts.Add(renderer);
			else if (mount == LockMount) lockMounts.Add(renderer);
			else if (mount == SprayMount) sprayMounts.Add(renderer);
			// Attachable props start hidden; mounting shows one.
			int altMode = ModuleRules.Part(name);
			// A negative result means the part is not an attachable prop and stays visible.
			if (altMode >= 0) {
				altModes[altMode].Add(renderer);
				renderer.enabled = false;
				part.SetActive(false);
			}
			// Which paint each part takes follows from its name.
			int paint = PaintRules.Group(name);
			if (paint == BodyGroup) bodyPaint.Add(renderer);
			else if (paint == ChassisGroup) chassisPaint.Add(renderer);
			// Unpainted and glowing parts keep their own colours.
			if (paint != FixedPaint && !glows) {
				DroneSurface.Project(mesh, local);
				DroneSurface.Apply(material, 0.42f, 0f);
			}
			if (readout) {
				// The live charge gauge.
				marker.BatteryMeter = renderer;
				marker.MeterPosition = local;
				// The meter's right edge in mesh space, kept for the gauge fill.
				marker.MeterRight = mesh.bounds.max.x;
				// The gauge starts full.
				marker.UpdateBatteryMeter(1f);
			}
			if (name == "Camera lens.001") {
				// The lens's height and its reach ahead of the root
				// origin, a little past its face.
				CameraHeight = local.y + mesh.bounds.center.y;
				// For example, a lens at z 0.30 whose mesh reaches 0.075 gives 0.30 + 0.075 +
				// 0.015 = 0.39.
				CameraForward = local.z + mesh.bounds.max.z + 0.015f;
			}
			if (BatteryRules.Part(name)) batteryParts.Add(part.transform);
			if (BatteryRules.Contact(name)) batteryContacts.Add(part.transform);
			if (name == "Paint reservoir") marker.SprayerReservoir = renderer;
			if (name == "Sprayer paint outlet")
				marker.SprayNozzle = local + mesh.bounds.center + Vector3.forward * mesh.bounds.extents.z;
			if (name == "Utility drone body") body = renderer;
			// Rotors, without their material sub-meshes, and landing feet.
			if (name.StartsWith("Rotor ", StringComparison.Ordinal)
				&& !name.Contains(" material ")) rotors.Add(part.transform);
			if (name.StartsWith("Landing foot ", StringComparison.Ordinal)) legs.Add(part.transform);
			if (emissive) {
				marker.BeaconLens = renderer;
				marker.BeaconLitMaterial = material;
				// Full battery: a dimmer green.
				Material fullMaterial = new Material(material);
				if (fullMaterial.HasProperty("_UnlitColor"))
					fullMaterial.SetColor("_UnlitColor", new Color(0.046875f, 0.9375f, 0.1125f, 1f));
				if (fullMaterial.HasProperty("_BaseColor"))
					fullMaterial.SetColor("_BaseColor", new Color(0.0125f, 0.25f, 0.03f, 1f));
				marker.BeaconFullMaterial = fullMaterial;
				// Charging: red.
				Material chargingMaterial = new Material(material);
				if (chargingMaterial.HasProperty("_UnlitColor"))
					chargingMaterial.SetColor("_UnlitColor", new Color(3.75f, 0.1875f, 0.075f, 1f));
				if (chargingMaterial.HasProperty("_BaseColor"))
					chargingMaterial.SetColor("_BaseColor", Color.red);
				marker.BeaconChargingMaterial = chargingMaterial;
				// Idle: dark green on the ordinary shader.
				Material idleMaterial = new Material(shader);
				Color offGreen = new Color(0.05f, 0.32f, 0.08f);
				if (idleMaterial.HasProperty("_BaseColor"))
					idleMaterial.SetColor("_BaseColor", offGreen);
				if (idleMaterial.HasProperty("_UnlitColor"))
					idleMaterial.SetColor("_UnlitColor", offGreen);
				marker.BeaconIdleMaterial = idleMaterial;
				// The beacon starts in its off state.
				marker.SetBeaconLit(false, false, false);
				marker.BeaconPosition = local + mesh.bounds.center + Vector3.up * (mesh.bounds.extents.y + 0.015f);
			}
			if (name == "Camera lens") {
				marker.HeadlightPosition = local + mesh.bounds.center + Vector3.forward * (mesh.bounds.extents.z + 0.003f);
				marker.HeadlightLens = renderer;
				marker.HeadlightOffMaterial = material;
				marker.HeadlightOnMaterial = new Material(material);
				// A copy of the off material with the lit colour; unlike the others this sets
				// _UnlitColor without checking the property.
				marker.HeadlightOnMaterial.SetColor("_UnlitColor", DroneMarker.HeadlightOn);
			}
		}
		// The model must use every byte of the stream and contain exactly four rotors and four
		// feet plus the body, beacon lens and charge meter.
		if (stream.Position != stream.Length || rotors.Count != 4 || legs.Count != 4 || body == null
				|| marker.BeaconLens == null || marker.BatteryMeter == null)
			throw new InvalidDataException("Incomplete drone model.");
		// Each rotor carries its numbered material sub-meshes so they
		// spin with it.
		foreach (Transform rotor in rotors)
			for (int part = 1; part < 16; part++) {
				// Looks for "Rotor … material 1", "… material 2" and so on, stopping at the first
				// gap or after 15; world placement is kept so the sub-mesh does not move.
				Transform child = root.transform.Find(rotor.name + " material " + part);
				if (child == null) break;
				child.SetParent(rotor, true);
			}
		List<Renderer> crewDetails = new List<Renderer>();
		List<Renderer> robotDetails = new List<Renderer>();
		// Details runs before FlashlightHead so the fused "Flashlight details …" objects already
		// exist to be gathered under the head.
		Details(root, shader, DetailRules.All, Vector3.zero, bodyPaint,
			chassisPaint, crewDetails, robotDetails);
		marker.FlashlightHead = FlashlightHead(root);
		// One shared dark-red material serves as the off state for the recording light and the nav
		// lights.
		Material off = new Material(shader) { name = "Drone red light off" };
		if (off.HasProperty("_BaseColor")) off.SetColor("_BaseColor", new Color(0.22f, 0.02f, 0.02f));
		if (crewDetails.Count > 0) {
			marker.RecordingLight = crewDetails[0];
			// The first recording detail's own glowing material becomes its on state.
			marker.RecordingOnMaterial = crewDetails[0].sharedMaterial;
			marker.RecordingOffMaterial = off;
			marker.SetRecordingLit(false);
		}
		if (robotDetails.Count > 0) {
			marker.NavLights = robotDetails.ToArray();
			marker.NavOnMaterial = robotDetails[0].sharedMaterial;
			marker.NavOffMaterial = off;
			marker.SetNavLit(false);
		}
		marker.EmptyTopMount = mounts.ToArray();
		marker.EmptyLockMount = lockMounts.ToArray();
		marker.EmptySprayMount = sprayMounts.ToArray();
		marker.ZapParts = altModes[ZapGun].ToArray();
		marker.DefibParts = altModes[Defibrillator].ToArray();
		marker.LockParts = altModes[LockGun].ToArray();
		marker.SprayParts = altModes[Sprayer].ToArray();
		marker.Rotors = rotors.ToArray();
		marker.Legs = legs.ToArray();
		// Rest positions are captured now, before any animation moves the feet.
		marker.LegRest = legs.ConvertAll(leg => leg.localPosition).ToArray();
		marker.BodyPaint = bodyPaint.ToArray();
		marker.ChassisPaint = chassisPaint.ToArray();
		marker.BatteryParts = batteryParts.ToArray();
		marker.BatteryContacts = batteryContacts.ToArray();
		marker.CameraPivot = CameraPivot(root);
		marker.FastChargeKit = FastChargeKit(root, shader);
		marker.AaCell = AaCell(root, shader);
		marker.LeftCargoDoor = Hinge(root, "Left cargo door panel", "Left cargo door handle", true);
		marker.RightCargoDoor = Hinge(root, "Right cargo door panel", "Right cargo door handle", false);
		// The dock surface is taken 0.085 above the root origin: a lowest point of −0.395 gives
		// 0.085 + 0.395 = 0.48.
		DockHeight = 0.085f - minY;
		TopHeight = maxY;
		return body;
	}

	// Adds the primitive details. A detail with a rotor name is built in
	// root space and then parented to that rotor; the recording light,
	// nav lights and antenna light get renderers of their own; all else
	// fuses per kind into one mesh, flashlight parts apart from the rest.
	// `recording` gathers the recording light, `navLights` the nav lights.
	internal static void Details(GameObject root, Shader shader, DetailRules.Detail[] parts,
			Vector3 offset, List<Renderer> bodyPaint, List<Renderer> chassisPaint,
			List<Renderer> recording = null, List<Renderer> navLights = null) {
		// Unknown shape numbers fall back to a cube.
		PrimitiveType Type(int shape) => shape switch {
			SphereShape => PrimitiveType.Sphere,
			CylinderShape => PrimitiveType.Cylinder,
			_ => PrimitiveType.Cube
		};
		// The drone's materials are HDRP: ordinary surfaces use the drone paint
		// shader, glowing parts the HDRP unlit shader.
		Shader unlit = Shader.Find("HDRP/Unlit") ?? shader;
		// One material per kind, built on first use and shared by every detail of that kind.
		Material[] materials = new Material[DetailKinds];
		// The parts of one kind fuse into one mesh and renderer; rotor
		// parts stay apart so they turn with their rotor.
		List<CombineInstance>[] shared = new List<CombineInstance>[DetailKinds];
		List<CombineInstance>[] flashlights = new List<CombineInstance>[DetailKinds];
		Dictionary<int, Mesh> primitives = new Dictionary<int, Mesh>();
		// Caches one mesh per shape; the helper object is destroyed at once and only its shared
		// mesh is kept.
		Mesh Primitive(int shape) {
			if (primitives.TryGetValue(shape, out Mesh cached)) return cached;
			GameObject helper = GameObject.CreatePrimitive(Type(shape));
			Mesh mesh = helper.GetComponent<MeshFilter>().sharedMesh;
			UnityEngine.Object.DestroyImmediate(helper);
			return primitives[shape] = mesh;
		}
		// Glowing kinds use the unlit shader with the colour multiplied by Glow(kind); the gloss
		// kind only sets smoothness, and other kinds go through DroneSurface.Apply with their
		// smoothness and metallic.
		Material For(int kind) {
			if (materials[kind] != null) return materials[kind];
			float[] rgb = DetailRules.Color(kind);
			Color color = new Color(rgb[0], rgb[1], rgb[2]);
			Material material;
			if (DetailRules.Glows(kind)) {
				material = new Material(unlit);
				if (material.HasProperty("_UnlitColor"))
					material.SetColor("_UnlitColor", color * DetailRules.Glow(kind));
				if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
			} else {
				material = new Material(shader);
				if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
				if (kind == GlossKind) {
					if (material.HasProperty("_Smoothness"))
						material.SetFloat("_Smoothness", DetailRules.Smoothness(kind));
				} else {
					DroneSurface.Apply(material, DetailRules.Smoothness(kind),
						DetailRules.Metallic(kind));
				}
			}
			material.name = "Drone detail " + kind;
			return materials[kind] = material;
		}
		// Registers a renderer for repainting according to its kind's paint group; fixed-paint
		// kinds are not added.
		void AddPaint(Renderer renderer, int kind) {
			int group = DetailRules.PaintGroup(kind);
			if (group == BodyGroup) bodyPaint.Add(renderer);
			else if (group == ChassisGroup) chassisPaint.Add(renderer);
		}
		foreach (DetailRules.Detail spec in parts) {
			Vector3 local = new Vector3(spec.X, spec.Y, spec.Z) + offset;
			Vector3 scale = new Vector3(spec.SizeX,
				spec.Shape == CylinderShape ? spec.SizeY * 0.5f : spec.SizeY, spec.SizeZ);
			Quaternion turned = Quaternion.Euler(spec.TurnX, spec.TurnY, spec.TurnZ);
			// A detail joins a group only when the matching list was passed in.
			List<Renderer> group = recording != null && spec.Name == "Camera recording light" ? recording :
				navLights != null && spec.Name.StartsWith("Nav light ", StringComparison.Ordinal) ? navLights : null;
			// Rotor details are placed in root space first, then moved under the rotor with world
			// placement kept so they turn with it.
			if (spec.Rotor != null) {
				Transform mount = root.transform.Find(spec.Rotor)
					?? throw new InvalidDataException("Missing " + spec.Rotor + ".");
				GameObject part = DroneHealBeam.Part(Type(spec.Shape), root.transform, spec.Name, local, scale, For(spec.Kind));
				part.transform.localRotation = turned;
				part.transform.SetParent(mount, true);
				AddPaint(part.GetComponent<MeshRenderer>(), spec.Kind);
				group?.Add(part.GetComponent<MeshRenderer>());
			} else if (group != null || spec.Name == "Antenna tip light") {
				GameObject part = DroneHealBeam.Part(Type(spec.Shape), root.transform, spec.Name, local, scale, For(spec.Kind));
				part.transform.localRotation = turned;
				group?.Add(part.GetComponent<MeshRenderer>());
			} else {
				// Names beginning "Flashlight " fuse separately so the flashlight head can move
				// them as a unit.
				var pool = spec.Name.StartsWith("Flashlight ", StringComparison.Ordinal) ? flashlights : shared;
				int kind = spec.Kind;
				(pool[kind] ??= new List<CombineInstance>()).Add(new CombineInstance {
					mesh = Primitive(spec.Shape),
					transform = Matrix4x4.TRS(local, turned, scale)
				});
			}
		}
		// The first pass fuses ordinary details, the second flashlight details, giving at most one
		// object per kind in each; kinds with no entries are skipped.
		for (int pass = 0; pass < 2; pass++)
			for (int kind = 0; kind < DetailKinds; kind++) {
				List<CombineInstance> fuse = pass == 0 ? shared[kind] : flashlights[kind];
				if (fuse == null) continue;
				string label = (pass == 0 ? "Drone details " : "Flashlight details ") + kind;
				Mesh mesh = new Mesh { name = label };
				// Merges into one sub-mesh and bakes each detail's transform into its vertices.
				mesh.CombineMeshes(fuse.ToArray(), true, true);
				// Painted details get surface coordinates; glowing ones
				// need none.
				if (!DetailRules.Glows(kind)) DroneSurface.Project(mesh, Vector3.zero);
				mesh.RecalculateBounds();
				GameObject owner = new GameObject(label) { layer = root.layer };
				owner.transform.SetParent(root.transform, false);
				owner.AddComponent<MeshFilter>().sharedMesh = mesh;
				MeshRenderer renderer = owner.AddComponent<MeshRenderer>();
				renderer.sharedMaterial = For(kind);
				AddPaint(renderer, kind);
			}
	}

	// A pivot at the hinge that carries the camera housing and lens.
	private static Transform CameraPivot(GameObject root) {
		// Both parts must be direct children of the root.
		Transform housing = root.transform.Find("Front camera housing")
			?? throw new InvalidDataException("Missing camera housing.");
		Transform lens = root.transform.Find("Camera lens.001")
			?? throw new InvalidDataException("Missing camera lens.");
		Transform pivot = new GameObject("Camera pivot") { layer = root.layer }.transform;
		pivot.SetParent(root.transform, false);
		pivot.localPosition = CameraHinge;
		// World placement is kept, so nothing moves now, but both parts rotate about the hinge
		// when the pivot turns.
		housing.SetParent(pivot, true);
		lens.SetParent(pivot, true);
		return pivot;
	}

	/// <summary>
	/// Groups the headlight lens and every flashlight part under one transform at the flashlight
	/// mount.
	/// </summary>
	private static Transform FlashlightHead(GameObject root) {
		Transform head = new GameObject("Flashlight head") { layer = root.layer }.transform;
		head.SetParent(root.transform, false);
		head.localPosition = new Vector3(DetailRules.MiddleX, DetailRules.FlashlightMountY, DetailRules.FlashlightMountZ);
		List<Transform> lamp = new List<Transform>();
		// Children are collected first, since reparenting while enumerating the root's children
		// would change that enumeration.
		foreach (Transform child in root.transform)
			if (child.name == "Camera lens" || child.name.StartsWith("Flashlight ", StringComparison.Ordinal))
				lamp.Add(child);
		foreach (Transform child in lamp)
			if (child != head) child.SetParent(head, true);
		return head;
	}

	// The fast-charge kit: cooling fins and a glowing lightning bolt,
	// hidden until fitted.
	private static GameObject FastChargeKit(GameObject root, Shader shader) {
		GameObject kit = new GameObject("Lightning pack kit") { layer = root.layer };
		// Fin boxes are given in root space.
		void Boxes(float[][] boxes, string name, Material material) {
			foreach (float[] box in boxes) {
				// Each box row holds x, y, z, then size x, y, z, then a z rotation in degrees.
				DroneHealBeam.Part(PrimitiveType.Cube, kit.transform, name,
					new Vector3(box[0], box[1], box[2] - KitZ), new Vector3(box[3], box[4], box[5]), material)
						.transform.localRotation = Quaternion.Euler(0f, 0f, box[6]);
			}
		}
		kit.transform.SetParent(root.transform, false);
		kit.transform.localPosition = new Vector3(0f, 0f, KitZ);
		Material alloy = new Material(shader);
		if (alloy.HasProperty("_BaseColor"))
			alloy.SetColor("_BaseColor", new Color(0.72f, 0.42f, 0.20f));
		Material glow = new Material(Shader.Find("HDRP/Unlit") ?? shader);
		if (glow.HasProperty("_UnlitColor"))
			glow.SetColor("_UnlitColor", new Color(1f, 0.75f, 0.06f) * 1.3f);
		if (glow.HasProperty("_BaseColor"))
			glow.SetColor("_BaseColor", new Color(1f, 0.75f, 0.06f));
		Boxes(BatteryRules.FastFins, "Cooling fin", alloy);
		GameObject bolt = new GameObject("Lightning bolt") { layer = root.layer };
		bolt.transform.SetParent(kit.transform, false);
		bolt.AddComponent<MeshFilter>().sharedMesh = BoltMesh();
		bolt.AddComponent<MeshRenderer>().sharedMaterial = glow;
		// Starts inactive until the kit is fitted.
		kit.SetActive(false);
		return kit;
	}

	// An AA cell: a dark body, a copper band at the positive end, a
	// metal nub and a flat negative cap, with a wire from each pole to a
	// plug. Hidden until fitted.
	private static GameObject AaCell(GameObject root, Shader shader) {
		Material Paint(Color color, float smooth, float metal) {
			Material material = new Material(shader);
			if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
			if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smooth);
			if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal);
			return material;
		}
		GameObject cell = new GameObject("AA cell") { layer = root.layer };
		cell.transform.SetParent(root.transform, false);
		// Turned on its side.
		cell.transform.localPosition = new Vector3(BatteryRules.CellX, BatteryRules.CellY, BatteryRules.CellZ);
		// A 90° turn about z lays the cylinder's axis along x.
		cell.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
		Material body = Paint(new Color(0.06f, 0.06f, 0.065f), 0.55f, 0f);
		Material band = Paint(new Color(0.78f, 0.46f, 0.20f), 0.70f, 0.9f);
		Material pin = Paint(new Color(0.72f, 0.73f, 0.75f), 0.75f, 1f);
		float length = BatteryRules.CellLength, radius = BatteryRules.CellDiameter;
		// The body fills length − cap and the band the top cap: with length 0.05 and band 0.1, the
		// body spans −0.025..0.02 and the band 0.02..0.025.
		float cap = length * BatteryRules.CellBand, half = length * 0.5f;
		DroneHealBeam.Part(PrimitiveType.Cylinder, cell.transform, "AA cell body",
			new Vector3(0f, -cap * 0.5f, 0f), new Vector3(radius, (length - cap) * 0.5f, radius), body);
		DroneHealBeam.Part(PrimitiveType.Cylinder, cell.transform, "AA cell band",
			new Vector3(0f, half - cap * 0.5f, 0f), new Vector3(radius * 1.005f, cap * 0.5f, radius * 1.005f), band);
		DroneHealBeam.Part(PrimitiveType.Cylinder, cell.transform, "AA cell nub",
			new Vector3(0f, half + 0.006f, 0f), new Vector3(BatteryRules.CellNubDiameter, 0.006f, BatteryRules.CellNubDiameter), pin);
		DroneHealBeam.Part(PrimitiveType.Cylinder, cell.transform, "AA cell cap",
			new Vector3(0f, -half - 0.002f, 0f), new Vector3(radius * 0.86f, 0.002f, radius * 0.86f), pin);
		GameObject wiring = new GameObject("AA cell wiring") {
			layer = root.layer
		};
		wiring.transform.SetParent(cell.transform, false);
		// Wire paths are in root space: undo the cell's placement.
		Quaternion undo = Quaternion.Inverse(cell.transform.localRotation);
		wiring.transform.localRotation = undo;
		// With this rotation and position the wiring's frame matches the root's, so the cell's own
		// rotation and offset cancel.
		wiring.transform.localPosition = undo * -cell.transform.localPosition;
		Material sheath = Paint(new Color(0.05f, 0.05f, 0.055f), 0.30f, 0f);
		for (int pole = 0; pole < 2; pole++) {
			float[] path = BatteryRules.WirePath(pole);
			// Paths are flat x, y, z triples; the bound ensures a next point exists, so n points
			// make n − 1 spans.
			for (int span = 0; span + 5 < path.Length; span += 3) {
				Vector3 from = new Vector3(path[span], path[span + 1], path[span + 2]);
				Vector3 to = new Vector3(path[span + 3], path[span + 4], path[span + 5]);
				// Each span runs a little long so the joints close.
				float wire = BatteryRules.WireDiameter;
				GameObject segment = DroneHealBeam.Part(PrimitiveType.Cylinder, wiring.transform, "AA cell wire",
					(from + to) * 0.5f,
					new Vector3(wire, (to - from).magnitude * 0.5f + wire * 0.5f, wire), band);
				// Turns the cylinder's up axis to run along the span.
				segment.transform.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
			}
			// Solder at the cell end, a plug at the other.
			DroneHealBeam.Part(PrimitiveType.Sphere, wiring.transform, "AA cell solder", new Vector3(path[0], path[1], path[2]), Vector3.one * 0.009f, band);
			(float plugX, float plugY, float plugZ) = BatteryRules.PlugAt(pole);
			DroneHealBeam.Part(PrimitiveType.Cube, wiring.transform, "AA cell wire plug", new Vector3(plugX, plugY, plugZ),
				new Vector3(BatteryRules.PlugWidth, BatteryRules.PlugHeight, BatteryRules.PlugDepth), sheath);
		}
		cell.SetActive(false);
		return cell;
	}

	// A lightning bolt extruded from its outline.
	private static Mesh BoltMesh() {
		Vector3 At(Vector2 point, float z) => new Vector3(point.x, point.y, z);
		float[] flat = BatteryRules.FastBoltOutline;
		// The outline is stored as flat x, y pairs.
		Vector2[] outline = new Vector2[flat.Length / 2];
		for (int point = 0; point < outline.Length; point++) {
			// unit outline coordinates, scaled about the bolt's centre
			outline[point] = new Vector2(
				BatteryRules.FastBoltX + (flat[point * 2] - 0.5f) * BatteryRules.FastBoltSize,
				BatteryRules.FastBoltY + (flat[point * 2 + 1] - 0.5f) * BatteryRules.FastBoltSize);
		}
		float back = -0.18499997f;
		// The bolt spans from back to front along z by FastBoltThickness.
		float front = back + BatteryRules.FastBoltThickness;
		List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
		List<int> triangles = new List<int>();
		// Flip any triangle wound against its normal.
		void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 normal) {
			// A negative dot product means the triangle is wound against its normal, so two
			// corners swap; each face gets three vertices of its own for flat shading.
			if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f) (b, c) = (c, b);
			triangles.Add(vertices.Count);
			triangles.Add(vertices.Count + 1);
			triangles.Add(vertices.Count + 2);
			vertices.Add(a); vertices.Add(b); vertices.Add(c);
			normals.Add(normal); normals.Add(normal); normals.Add(normal);
		}
		int[] faces = BatteryRules.FastBoltTriangles;
		// Each outline triangle is emitted twice, once on the back face facing −z and once on the
		// front facing +z.
		for (int i = 0; i < faces.Length; i += 3) {
			Vector2 p0 = outline[faces[i]], p1 = outline[faces[i + 1]], p2 = outline[faces[i + 2]];
			Face(At(p0, back), At(p1, back), At(p2, back), Vector3.back);
			Face(At(p0, front), At(p1, front), At(p2, front), Vector3.forward);
		}
		for (int edge = 0; edge < outline.Length; edge++) {
			Vector2 p = outline[edge], q = outline[(edge + 1) % outline.Length];
			// The edge direction turned a quarter turn in the xy plane: p = (0, 0), q = (1, 0)
			// gives (0, −1).
			Vector3 normal = new Vector3(q.y - p.y, p.x - q.x, 0f).normalized;
			// Two triangles close the side quad between this point and the next, wrapping from the
			// last point back to the first.
			Face(At(p, back), At(q, back), At(q, front), normal);
			Face(At(p, back), At(q, front), At(p, front), normal);
		}
		Mesh mesh = new Mesh { name = "Lightning bolt" };
		mesh.SetVertices(vertices);
		mesh.SetNormals(normals);
		mesh.SetTriangles(triangles, 0);
		mesh.RecalculateBounds();
		return mesh;
	}

	/// <summary>
	/// The hinge sits on the panel's outer edge (minimum x for the left door, maximum x for the
	/// right), centred in y and z; panel and handle move under it with world placement kept.
	/// </summary>
	private static Transform Hinge(GameObject root, string panelName, string handleName, bool left) {
		Transform panel = root.transform.Find(panelName);
		Transform handle = root.transform.Find(handleName);
		if (panel == null || handle == null) throw new InvalidDataException("Missing cargo door parts.");
		Bounds bounds = panel.GetComponent<MeshFilter>().sharedMesh.bounds;
		Transform hinge = new GameObject(left ? "Left cargo door hinge" : "Right cargo door hinge").transform;
		hinge.SetParent(root.transform, false);
		hinge.localPosition = panel.localPosition + new Vector3(left ? bounds.min.x : bounds.max.x,
			bounds.center.y, bounds.center.z);
		panel.SetParent(hinge, true);
		handle.SetParent(hinge, true);
		return hinge;
	}

	/// <summary>
	/// Reads three floats in x, y, z order.
	/// </summary>
	private static Vector3 ReadVector(BinaryReader reader) =>
		new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
