// Stand-in for the game's Smelter: a smelter or kiln (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour
{
}
