// Stand-in for the game: gameplay component types that a display model must not carry (only their type matters).
using UnityEngine;

public interface IDestructible
{
}

public interface IProjectile
{
}

public class EffectArea : MonoBehaviour
{
}

public class SpawnPrefab : MonoBehaviour
{
}

public class SpawnOnDamaged : MonoBehaviour
{
}

public class RandomSpawn : MonoBehaviour
{
}

public class TimedDestruction : MonoBehaviour
{
}
