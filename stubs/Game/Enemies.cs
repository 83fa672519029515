// Stand-in for the game's enemy classes: the enemy (with freeze and stun timers), its health, and
// its physics body that points back at the enemy.
using UnityEngine;

public class Enemy : MonoBehaviour
{
    /// <summary>Seconds left in which the enemy cannot move.</summary>
    public float freezeTimer;
    /// <summary>Seconds left in which the enemy cannot act.</summary>
    public float stunTimer;

    public void Freeze(float _time) => freezeTimer = Mathf.Max(freezeTimer, _time);

    public void Stun(float _time) => stunTimer = Mathf.Max(stunTimer, _time);

    private void Update()
    {
        if (freezeTimer > 0f) freezeTimer = Mathf.Max(0f, freezeTimer - Time.deltaTime);
        if (stunTimer > 0f) stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    private bool dead;

    /// <summary>Takes damage; at no health the enemy is dead.</summary>
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        health = Mathf.Max(0, health - _damage);
        if (health == 0) dead = true;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    private Enemy enemy;

    private void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }
}
