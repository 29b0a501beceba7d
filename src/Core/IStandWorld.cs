namespace VikingColonies.Core
{
    /// <summary>What choosing a place to stand asks of the world: the ground's height, a solid
    /// surface looked for from a height, the sea's level, room for a body, a wall between two
    /// points, and whether one point can be walked to from another.</summary>
    public interface IStandWorld
    {
        bool Terrain(float x, float z, out float height);
        bool Solid(Vec3 at, int lookFrom, out float height);
        float WaterLevel { get; }
        bool Room(Vec3 at, StandBody body);
        bool WallBetween(Vec3 from, Vec3 to);
        bool Reaches(Vec3 from, Vec3 to);
    }
}
