// Stand-in for UnityEngine.Light: a light's settings; nothing is lit.
namespace UnityEngine
{
    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowStrength { get; set; } = 1f;
    }
}
