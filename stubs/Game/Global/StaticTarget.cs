// Stand-in for the game's StaticTarget: a still object that monsters may pick as a target.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;

    public virtual bool IsPriorityTarget() => m_primaryTarget;

    public virtual bool IsRandomTarget() => m_randomTarget;
}
