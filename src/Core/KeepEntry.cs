/*
 * Holds one keep-list entry: an item name, empty by default, and a count.
 */
namespace VikingColonies.Core;

// One stock in a building's keep list: how many of one item to hold there.
public sealed class KeepEntry {
  public string Item = "";
  public int Amount;
}
