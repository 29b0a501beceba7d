// Stand-in for the game's Ragdoll: a dead creature's body (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
}
