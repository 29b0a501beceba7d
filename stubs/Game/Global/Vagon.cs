// Stand-in for the game's Vagon: a cart (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
