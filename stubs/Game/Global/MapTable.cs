// Stand-in for the game's MapTable: a map table (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class MapTable : MonoBehaviour
{
}
