/*
 * Kinds of wild objects; Tree is the zero default, and Other is declared last.
 */
namespace VikingColonies.Core
{
    public enum WildKind { Tree, Stump, Rock, Log, Other }
}
