// Stand-in for DigitalRuby.ThunderAndLightning (lightning bolt scripts), written from the plug-in's calls; not the asset's code.
// Nothing is drawn: the scripts hold their settings and record what was triggered so a test can read it.
using System.Collections.Generic;
using UnityEngine;

namespace DigitalRuby.ThunderAndLightning {
    public partial class LightningBoltScript : MonoBehaviour {
        public Camera Camera;
        public bool UseWorldSpace = true;
        public bool CompensateForParentTransform;
        public Color LightningTintColor = new Color(1f, 1f, 1f, 1f);
        public float Intensity = 1f;
    }

    public partial class LightningBoltPrefabScriptBase : LightningBoltScript {
        public bool ManualMode;
        public float AutomaticModeSeconds;
        public float LifeTime;
        public float TrunkWidth = 0.1f;
        public int Generations = 6;
        public float ChaosFactor = 0.075f;
        public int TriggerCount { get; protected set; }
        public virtual void Trigger() => TriggerCount++;
    }

    public partial class LightningBoltPrefabScript : LightningBoltPrefabScriptBase { }

    public partial class LightningBoltPathScriptBase : LightningBoltPrefabScript {
        public List<GameObject> LightningPath = new List<GameObject>();
    }

    public partial class LightningSplineScript : LightningBoltPathScriptBase {
        // The points of the last Trigger(points, spline) call and whether they were drawn as a spline.
        public List<Vector3> LastPoints { get; private set; } = new List<Vector3>();
        public bool LastSpline { get; private set; }
        public void Trigger(List<Vector3> points, bool spline) {
            LastPoints = points == null ? new List<Vector3>() : new List<Vector3>(points);
            LastSpline = spline;
            TriggerCount++;
        }
    }
}
