// Stand-in for UnityEngine.Animator: no animation plays; parameters are a real store by name, states are empty.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimatorControllerParameter> values = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<int, Transform> bones = new Dictionary<int, Transform>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isHuman => bones.Count > 0;
        public bool isInitialized => true;
        public int layerCount => 1;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>The parameters set so far and those its controller has that aren't set yet.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var all = new List<AnimatorControllerParameter>(values.Values);
                if (runtimeAnimatorController != null)
                    foreach (var p in runtimeAnimatorController.parameters)
                        if (p != null && !values.ContainsKey(p.name)) all.Add(p);
                return all.ToArray();
            }
        }

        public int parameterCount => parameters.Length;

        public static int StringToHash(string name) => name == null ? 0 : Shader.PropertyToID("anim:" + name);

        /// <summary>
        /// Unity warns and ignores a name its controller lacks; here any name set becomes a
        /// parameter of the asked type, and a name already present keeps its first type.
        /// </summary>
        private AnimatorControllerParameter Param(string name, AnimatorControllerParameterType type)
        {
            if (!values.TryGetValue(name, out var p))
                values[name] = p = new AnimatorControllerParameter { name = name, type = type };
            return p;
        }

        /// <summary>
        /// Ids map back only through names already set; any other id reads and writes a parameter
        /// named "#" followed by the id.
        /// </summary>
        private string NameOf(int id)
        {
            foreach (var p in values.Values)
                if (p.nameHash == id) return p.name;
            return "#" + id;
        }

        public void SetBool(string name, bool value) => Param(name, AnimatorControllerParameterType.Bool).defaultBool = value;
        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(string name) => values.TryGetValue(name, out var p) && p.defaultBool;
        public bool GetBool(int id) => GetBool(NameOf(id));

        public void SetFloat(string name, float value) => Param(name, AnimatorControllerParameterType.Float).defaultFloat = value;
        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        /// <summary>
        /// The damping is ignored: the value is set at once, where Unity eases toward it over time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => values.TryGetValue(name, out var p) ? p.defaultFloat : 0f;
        public float GetFloat(int id) => GetFloat(NameOf(id));

        public void SetInteger(string name, int value) => Param(name, AnimatorControllerParameterType.Int).defaultInt = value;
        public void SetInteger(int id, int value) => SetInteger(NameOf(id), value);
        public int GetInteger(string name) => values.TryGetValue(name, out var p) ? p.defaultInt : 0;
        public int GetInteger(int id) => GetInteger(NameOf(id));

        /// <summary>
        /// With no state machine to consume it, a trigger stays set until ResetTrigger.
        /// </summary>
        public void SetTrigger(string name) => Param(name, AnimatorControllerParameterType.Trigger).defaultBool = true;
        public void SetTrigger(int id) => SetTrigger(NameOf(id));
        public void ResetTrigger(string name) => Param(name, AnimatorControllerParameterType.Trigger).defaultBool = false;
        public void ResetTrigger(int id) => ResetTrigger(NameOf(id));

        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" ? 0 : -1;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>The transform standing for a humanoid bone, if one was bound with SetBoneTransform.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue((int)humanBoneId, out var t) ? t : null;

        internal void SetBoneTransform(HumanBodyBones humanBoneId, Transform t) => bones[(int)humanBoneId] = t;

        public void Play(string stateName) { }
        public void Play(string stateName, int layer) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration) { }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }
}
