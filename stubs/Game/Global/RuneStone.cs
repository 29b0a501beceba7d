// Stand-in for the game's RuneStone: a rune stone with a lore text (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class RuneStone : MonoBehaviour
{
    public string m_name = "";
}
