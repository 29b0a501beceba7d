// Stand-in for the game's TombStone: a dead player's grave (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
