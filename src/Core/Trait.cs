/*
 * Eight traits declared in pairs; default(Trait) is Hardworking.
 */
namespace VikingColonies.Core
{
    public enum Trait { Hardworking, Lazy, Cheerful, Grumpy, Chatty, Quiet, Brave, Timid }
}
