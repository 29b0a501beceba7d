// Stand-in for the game's IDestructible: something that takes hits (creatures, trees, rocks, building pieces).
public interface IDestructible
{
    void Damage(HitData hit);

    DestructibleType GetDestructibleType();
}
