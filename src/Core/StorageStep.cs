/*
 * Five storage-access steps; an unset value reads as Use, the zero member.
 */
namespace VikingColonies.Core
{
    public enum StorageStep { Use, Busy, Wait, Ask, Take }
}
