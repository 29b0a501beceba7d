// Stand-in for the game's SoftReferenceableAssets.SoftReference<T>: a reference to an asset that is loaded on demand
// (here the asset is held directly, so loading only counts).
namespace SoftReferenceableAssets
{
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loads = 0;
        }

        public bool IsValid => m_asset != null;

        public bool IsLoaded => m_loads > 0 && m_asset != null;

        public T Asset => m_loads > 0 ? m_asset : null;

        public void Load() => m_loads++;

        public void Release()
        {
            if (m_loads > 0) m_loads--;
        }
    }
}
