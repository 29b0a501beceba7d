/*
 * Three kinds of shelter; default(ShelterKind) is TownHall, the first declared member.
 */
namespace VikingColonies.Core
{
    public enum ShelterKind { TownHall, Hut, AwayFromThreat }
}
