// Stand-in for the game's TerrainOp: a terrain tool's placed marker that, when it wakes, applies its settings to the
// terrain edits of every zone it reaches (and paints the ground) and goes away.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level && m_levelRadius > radius) radius = m_levelRadius;
            if (m_raise && m_raiseRadius > radius) radius = m_raiseRadius;
            if (m_smooth && m_smoothRadius > radius) radius = m_smoothRadius;
            if (m_paintCleared && m_paintRadius > radius) radius = m_paintRadius;
            return radius;
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    private void Awake()
    {
        if (ZNetView.m_forceDisableInit) return;
        // Every zone the operation reaches takes it, not only the zone of its centre.
        var reached = new System.Collections.Generic.List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.GetRadius(), reached);
        foreach (Heightmap zone in reached) zone.GetAndCreateTerrainCompiler().ApplyOperation(this);
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);
        if (heightmap != null && m_settings.m_paintCleared) heightmap.PaintCircle(transform.position, m_settings.m_paintRadius, m_settings.m_paintType);
        if (m_spawnOnPlaced != null) UnityEngine.Object.Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
