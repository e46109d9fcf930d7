// Stand-in for Unity's UnityEngine.AnimationModule, written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public partial class AnimatorControllerParameter {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    // No state machine runs: the animator keeps its parameters and layer weights. A parameter set by
    // name that the animator does not know yet is added with that type, so a host can declare them.
    public partial class Animator : Behaviour {
        sealed class Table {
            public Animator owner;
            public List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
            public Dictionary<int, float> values = new Dictionary<int, float>();
            public Dictionary<int, float> layerWeights = new Dictionary<int, float>();
            public Table CopyFor(Animator a) => new Table {
                owner = a, declared = declared.ToList(), values = new Dictionary<int, float>(values), layerWeights = new Dictionary<int, float>(layerWeights)
            };
        }

        Table table;
        // A shallow clone (Instantiate) would share the table; the copy takes its own on first use.
        Table T => table == null ? (table = new Table { owner = this }) : ReferenceEquals(table.owner, this) ? table : (table = table.CopyFor(this));

        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorControllerParameter[] parameters => T.declared.ToArray();

        // CRC-32 of the UTF-8 name, so hashes are stable across runs.
        public static int StringToHash(string name) {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        AnimatorControllerParameter Find(int id) => T.declared.FirstOrDefault(p => p.nameHash == id);

        void Set(string name, AnimatorControllerParameterType type, float value) {
            if (Find(StringToHash(name)) == null) T.declared.Add(new AnimatorControllerParameter { name = name, type = type });
            T.values[StringToHash(name)] = value;
        }

        void Set(int id, float value) { if (Find(id) != null) T.values[id] = value; }
        float Get(int id) => T.values.TryGetValue(id, out float v) ? v : Default(Find(id));
        static float Default(AnimatorControllerParameter p) => p == null ? 0f
            : p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
            : p.type == AnimatorControllerParameterType.Int ? p.defaultInt
            : p.defaultBool ? 1f : 0f;

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(id, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(id, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        /// <summary>
        /// A trigger set here stays at 1 until ResetTrigger or Rebind clears it, because no
        /// transition consumes it as one would in Unity's state machine.
        /// </summary>
        public void SetTrigger(string name) => Set(name, AnimatorControllerParameterType.Trigger, 1f);
        public void SetTrigger(int id) => Set(id, 1f);
        public void ResetTrigger(string name) => Set(StringToHash(name), 0f);

        public void SetLayerWeight(int layerIndex, float weight) => T.layerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => T.layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;

        // Back to defaults: parameters keep their declarations, values and layer weights reset.
        public void Rebind() { T.values.Clear(); T.layerWeights.Clear(); }
        /// <summary>
        /// This does nothing in this stub. In Unity, Update advances the animator by deltaTime;
        /// here it changes no parameter, trigger or layer weight.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
