// Stand-in for the game's SapCollector: a sap extractor (only found as a component here).
using System.Collections.Generic;
using UnityEngine;

public class SapCollector : MonoBehaviour
{
}
