// Stand-in for the game's Ship: a boat (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
}
