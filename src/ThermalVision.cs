using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UtilityDrone;

// Thermal scanner perception for the carrier's camera: one global
// CustomPassVolume (before post-processing) whose pass re-draws the bodies of
// living enemies within range in flat red, with the depth test set to Always
// so the silhouettes show through walls. Dead enemies are skipped.
internal sealed class ThermalVision {
  GameObject host;
  CustomPassVolume volume;
  ThermalPass pass;
  // The enemy scan runs at most once a second, or when the camera's culling
  // mask changes; errors are reported at most every ten seconds.
  float nextScan;
  float nextError;
  int scannedMask;
  readonly List<EnemyAI> enemies = new();
  readonly List<(EnemyAI, Renderer[])> tracked = new();

  void Ensure() {
    // If any of the three is lost, everything is rebuilt. The old host is destroyed first so a
    // second global volume is never left behind.
    if (host && volume && pass != null) return;
    if (host) UnityEngine.Object.Destroy(host);
    var unlit = Shader.Find("HDRP/Unlit")
        ?? throw new InvalidOperationException("Missing HDRP/Unlit shader.");
    host = new GameObject("Drone thermal scanner") { hideFlags = HideFlags.HideAndDontSave };
    UnityEngine.Object.DontDestroyOnLoad(host);
    volume = host.AddComponent<CustomPassVolume>();
    volume.isGlobal = true;
    volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
    pass = new ThermalPass { name = "Drone thermal scanner" };
    var heat = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave };
    heat.SetColor("_UnlitColor", new Color(ThermalRules.Red, ThermalRules.Green, ThermalRules.Blue));
    // Depth compare Always (8) so walls never hide the overlay; no depth writes.
    heat.SetFloat("_ZTestDepthEqualForOpaque", 8f);
    heat.SetFloat("_ZTestTransparent", 8f);
    heat.SetFloat("_ZWrite", 0f);
    pass.Heat = heat;
    // FindPass returns -1 when the pass is missing, and the clamp falls back to pass 0.
    pass.HeatPass = Mathf.Max(0, heat.FindPass("ForwardOnly"));
    volume.customPasses.Add(pass);
  }

  internal void Tick(Camera camera, Vector3 eye) {
    if (!camera) {
      if (pass != null) pass.Clear();
      if (volume) volume.enabled = false;
      tracked.Clear();
      return;
    }
    try {
      Ensure();
      volume.targetCamera = camera;
      volume.enabled = true;
      // The scan filters renderers by culling mask, so a mask change forces a rescan.
      if (Time.unscaledTime >= nextScan || scannedMask != camera.cullingMask)
        Scan(camera, eye);
      // Targets are rebuilt every frame from the scan result, so enemies that die or move out of
      // range drop out between scans.
      pass.Clear();
      foreach (var (enemy, renderers) in tracked) {
        if (!enemy || enemy.isEnemyDead) continue;
        var distance = Vector3.Distance(eye, enemy.transform.position);
        // The scan keeps only enemies within 37.5. This rule is applied again every frame.
        if (!ThermalRules.InRange(distance)) continue;
        pass.Targets.AddRange(renderers);
      }
    } catch (Exception exception) {
      // Nothing is drawn on a frame that failed.
      pass?.Clear();
      if (Time.unscaledTime >= nextError) {
        nextError = Time.unscaledTime + 10f;
        Plugin.Instance.Report("Thermal scanner failed", exception);
      }
    }
  }

  void Scan(Camera camera, Vector3 eye) {
    nextScan = Time.unscaledTime + ThermalRules.ScanSeconds;
    scannedMask = camera.cullingMask;
    enemies.Clear();
    var spawned = RoundManager.Instance ? RoundManager.Instance.SpawnedEnemies : null;
    if (spawned != null) {
      foreach (var enemy in spawned) {
        if (!enemy || enemy.isEnemyDead) continue;
        if (Vector3.Distance(eye, enemy.transform.position) > ThermalRules.SearchRange) continue;
        enemies.Add(enemy);
      }
    }
    tracked.Clear();
    var lod = new HashSet<Renderer>();
    foreach (var enemy in enemies) {
      lod.Clear();
      // Renderers of LOD levels 1 and up are collected so only the highest-detail level is drawn.
      // Renderers outside any LOD group are kept.
      foreach (var group in enemy.GetComponentsInChildren<LODGroup>(true)) {
        var lods = group.GetLODs();
        for (var i = 1; i < lods.Length; i++)
          foreach (var renderer in lods[i].renderers)
            if (renderer) lod.Add(renderer);
      }
      var bodies = new List<Renderer>();
      foreach (var renderer in enemy.GetComponentsInChildren<Renderer>(false)) {
        if (renderer is not (SkinnedMeshRenderer or MeshRenderer)) continue;
        if (lod.Contains(renderer)) continue; // highest detail only
        // Parts this camera would not render are not outlined either.
        if ((scannedMask & (1 << renderer.gameObject.layer)) == 0) continue;
        if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue; // shadow proxy
        bodies.Add(renderer);
      }
      if (bodies.Count > 0) tracked.Add((enemy, bodies.ToArray()));
    }
  }

  internal void Dispose() {
    if (host) UnityEngine.Object.Destroy(host);
    host = null;
    volume = null;
    pass = null;
    tracked.Clear();
  }
}

// Draws every submesh of each target renderer with the heat material, so the
// whole silhouette is shown regardless of what stands in front of it.
sealed class ThermalPass : CustomPass {
  internal Material Heat;
  internal readonly List<Renderer> Targets = new();
  internal int HeatPass;

  internal void Clear() { Targets.Clear(); }

  protected override void Execute(CustomPassContext ctx) {
    if (!Heat) return;
    foreach (var renderer in Targets) {
      // A renderer can be destroyed, disabled or deactivated between scans.
      if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
      Mesh mesh;
      if (renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
      else if (renderer.TryGetComponent(out MeshFilter filter)) mesh = filter.sharedMesh;
      else mesh = null;
      if (!mesh) continue;
      // Every submesh is drawn, so meshes with several materials are fully covered.
      for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
        ctx.cmd.DrawRenderer(renderer, Heat, submesh, HeatPass);
    }
  }
}
