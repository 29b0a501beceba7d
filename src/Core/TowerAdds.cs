/*
 * Tower-add outcomes; Full is zero, so an unset value reads as Full.
 */
namespace VikingColonies.Core
{
    public enum TowerAdds { Full, Cut, NoneFits, NoNewLand }
}
