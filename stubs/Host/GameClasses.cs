// Stand-in for the game's own classes that the plug-in patches or reads (global namespace, as in the
// game). The members that the plug-in patches are never inlined, or their patches would not be seen.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySpinny : MonoBehaviour
{
    public enum Colors
    {
        Green,
        Red,
        Black
    }

    /// <summary>
    /// The RPC that tells every player where the wheel stops; the game turns the wheel there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAndSyncRandomRotationRPC(float _targetAngleDegrees)
    {
    }

    /// <summary>
    /// Eight equal sectors from 0°: green, then red and black in turn, so 45-90, 135-180, 225-270
    /// and 315-360 land on black.
    /// </summary>
    public Colors GetCurrentColorbyAngle(float angle)
    {
        int sector = (int)((angle % 360f + 360f) % 360f / 45f);
        return sector == 0 ? Colors.Green : sector % 2 == 1 ? Colors.Black : Colors.Red;
    }
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
}

public class EnemyBeamer : MonoBehaviour
{
    public SemiLaser laser;
    public Enemy enemy;
}

public class SemiLaser : MonoBehaviour
{
    private AudioSource audioSource;

    private void Awake()
    {
        audioSource = (AudioSource)gameObject.GetComponent(typeof(AudioSource));
    }
}

/// <summary>
/// Sits on or under the object that does the hurting.
/// </summary>
public class HurtCollider : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerHealth player)
    {
        player.Hurt(10, gameObject);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, GameObject hurtBy)
    {
        health -= damage;
    }
}
