// Stand-in for the game's damageable interface (IDestructible).
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}
