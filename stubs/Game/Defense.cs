// Stand-in for the game's defense and missile types (Assembly-CSharp). Built optimized, like the game, so
// that their IL has the shape the missile transpilers look for; the JIT still does not inline (see
// Properties.cs), so every patched method is reached.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A hit effect.</summary>
public struct ParticleData
{
    public Vector3 pos;
    public float size;
    public int duration;
}

/// <summary>The base an enemy unit stands on; a unit in space has none.</summary>
public class EnemyBase : Object
{
    public int planetId;

    public bool IsOnPlanet(int planetId) => this.planetId == planetId;
}

public class EnemyUnit
{
    public int id;
    public EnemyBase ground;
}

public class DefenseSystem
{
    public int planetId;
    public EnemyUnit[] enemyPool = new EnemyUnit[1];
    public int enemyCursor = 1;
    public List<int> otherGlobalTargets = new();

    /// <summary>The enemies the planet's missiles may aim at: units standing on a base on this planet.</summary>
    public void UpdateOtherGlobalTargets()
    {
        EnemyBase ground = null;
        List<int> targets = otherGlobalTargets;
        int added = 0;
        EnemyUnit[] units = enemyPool;
        targets.Clear();
        for (int i = 1; i < enemyCursor; i++)
        {
            ground = units[i].ground;
            if (ground == null) continue;
            if (!units[i].ground.IsOnPlanet(planetId)) continue;
            targets.Add(units[i].id);
            added++;
        }
        if (added < targets.Capacity / 2) targets.TrimExcess();
    }
}

public class GeneralMissile
{
    public int modelIndex;
    public Vector3 pos;
    public Vector3 target;
    public float speed = 10f;
    public bool targetInSpace;
    public List<ParticleData> effects = new();

    /// <summary>Flies one tick toward the target; on arrival it spawns the hit effects and returns true.</summary>
    public bool TickSkillLogic()
    {
        var toTarget = target - pos;
        if (toTarget.magnitude > speed)
        {
            pos += toTarget.normalized * speed;
            return false;
        }
        pos = target;
        if (targetInSpace)
        {
            effects.Add(new ParticleData { pos = target, size = 6f, duration = 50 });
            effects.Add(new ParticleData { pos = target + Vector3.up, size = 6f, duration = 50 });
            effects.Add(new ParticleData { pos = target - Vector3.up, size = 6f, duration = 50 });
        }
        else
        {
            effects.Add(new ParticleData { pos = target, size = 1.8f, duration = 50 });
            effects.Add(new ParticleData { pos = target + Vector3.right, size = 1.8f, duration = 50 });
            effects.Add(new ParticleData { pos = target - Vector3.right, size = 1.8f, duration = 50 });
            effects.Add(new ParticleData { pos = target + Vector3.forward, size = 1.8f, duration = 50 });
        }
        return true;
    }
}
