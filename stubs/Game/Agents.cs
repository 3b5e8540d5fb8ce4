// Stand-in for the game's agents: the Agent base every player and enemy derives from, the enemy with
// its locomotion states (sleeping, attacking, a Scout's detection and scream), the network references
// to agents, and the course node an enemy stands in. No AI runs; the host sets the states.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public bool Alive { get; internal set; } = true;
    }

    /// <summary>An agent reference as it travels in a packet.</summary>
    public struct pAgent
    {
        private Agent _agent;

        public void Set(Agent agent) => _agent = agent;

        public bool TryGet(out Agent agent)
        {
            agent = _agent;
            return agent != null;
        }
    }
}

namespace AIGraph
{
    /// <summary>One node of the level's course graph; an enemy belongs to the node it spawned in.</summary>
    public class AIG_CourseNode : Il2CppSystem.Object
    {
        public int NodeID { get; set; }
    }
}

namespace Enemies
{
    public enum ES_StateEnum
    {
        None,
        Hibernate,
        PathMove,
        Hitreact,
        ChargeAttack,
        Attack,
        ScoutDetection,
        ScoutScream,
        Dead,
    }

    /// <summary>A Scout's scream: which cause set it off.</summary>
    public class ES_ScoutScream : Il2CppSystem.Object
    {
        public enum ScoutScreamState
        {
            None,
            ScreamAfterBlood,
            ScreamAfterDead,
            ScreamAfterHitReflex,
            Done,
        }

        public ScoutScreamState m_state;
    }

    /// <summary>The enemy's locomotion: the state it is in.</summary>
    public class EnemyLocomotion : Il2CppSystem.Object
    {
        public ES_StateEnum CurrentStateEnum { get; private set; } = ES_StateEnum.PathMove;

        public ES_ScoutScream ScoutScream { get; } = new();

        public void ChangeState(ES_StateEnum state)
        {
            CurrentStateEnum = state;
            if (state != ES_StateEnum.ScoutScream) ScoutScream.m_state = ES_ScoutScream.ScoutScreamState.None;
        }

        public bool IsAttacking() => CurrentStateEnum == ES_StateEnum.Attack;

        public bool IsChargingAttack() => CurrentStateEnum == ES_StateEnum.ChargeAttack;

        /// <summary>A Scout that was woken screams, naming what woke it.</summary>
        public void Scream(ES_ScoutScream.ScoutScreamState cause)
        {
            CurrentStateEnum = ES_StateEnum.ScoutScream;
            ScoutScream.m_state = cause;
        }
    }

    public class EnemyAgent : Agents.Agent
    {
        public Dam_EnemyDamageBase Damage { get; private set; }

        public EnemyLocomotion Locomotion { get; } = new();

        public AIGraph.AIG_CourseNode CourseNode { get; set; }

        public bool IsScout { get; private set; }

        public bool IsTagged { get; set; }

        /// <summary>Readies a spawned enemy: its health, kind and first state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(string enemyName, float healthMax, bool isScout, bool hibernating)
        {
            name = enemyName ?? string.Empty;
            IsScout = isScout;
            IsTagged = false;
            Alive = true;
            Damage = GetComponent<Dam_EnemyDamageBase>() ?? gameObject.AddComponent<Dam_EnemyDamageBase>();
            Damage.Setup(this, healthMax);
            Locomotion.ChangeState(!hibernating ? ES_StateEnum.PathMove : isScout ? ES_StateEnum.ScoutDetection : ES_StateEnum.Hibernate);
        }

        private static uint s_damageSearchID;

        /// <summary>The enemy winds up an attack; a hit react now interrupts it.</summary>
        public void ChargeAttack()
        {
            if (Alive) Locomotion.ChangeState(ES_StateEnum.ChargeAttack);
        }

        /// <summary>The attack lands on a player, then the enemy moves on.</summary>
        public void AttackPlayer(Player.PlayerAgent target, float damage)
        {
            if (!Alive || target == null || target.Damage == null) return;
            Locomotion.ChangeState(ES_StateEnum.Attack);
            var data = new pFullDamageData { damage = damage, limbID = -1, position = target.transform.position };
            data.source.Set(this);
            target.Damage.ReceiveMeleeDamage(data);
            Locomotion.ChangeState(ES_StateEnum.PathMove);
        }

        /// <summary>A blow on a door's blade, stamped with a new damage search.</summary>
        public void AttackDoor(LevelGeneration.LG_WeakDoorBladeDamage blade, float damage)
        {
            if (!Alive || blade == null) return;
            blade.TempSearchID = ++s_damageSearchID;
            blade.MeleeDamage(damage, this, blade.transform.position, transform.forward);
        }

        /// <summary>The enemy died: it stops and is no longer a target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead()
        {
            Alive = false;
            IsTagged = false;
            Locomotion.ChangeState(ES_StateEnum.Dead);
        }
    }

    /// <summary>An enemy reference as it travels in a packet.</summary>
    public struct pEnemyAgent
    {
        private EnemyAgent _enemy;

        public void Set(EnemyAgent enemy) => _enemy = enemy;

        public bool TryGet(out EnemyAgent enemy)
        {
            enemy = _enemy;
            return enemy != null;
        }
    }
}
