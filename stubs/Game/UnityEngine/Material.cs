// Stand-in for UnityEngine.Material: a blank placeholder material keeping its colour and values.
namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Material source)
        {
            name = source?.name ?? "";
            color = source?.color ?? Color.white;
        }

        public Color color { get; set; } = Color.white;
    }
}
