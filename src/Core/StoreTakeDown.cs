/*
 * Three ways a store comes down; Now is the zero default value.
 */
namespace VikingColonies.Core
{
    public enum StoreTakeDown { Now, CouriersEmptyIt, EmptyItYourself }
}
