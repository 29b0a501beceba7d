/*
 * Groups the interface boxes of a field page, along with its height.
 */
namespace VikingColonies.Core
{
    public struct FieldBoxes
    {
        public UiBox Subtitle, Field, Bigger, Smaller, Crop, FieldBody, WorkedBy, Assign, WorkedByBody, Reply;
        public float Height;
    }
}
