// Stand-in for the game's enemies: the agent and its parts (AI, locomotion, transform sync), the
// allocator, the update manager's stepped groups, and the enemy states (ES_*, global namespace).
using Agents;
using CullingSystem;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.AI;

namespace Enemies
{
    public partial class EnemyAgent : Agent
    {
        public EnemyAgent(IntPtr pointer) : base(pointer) { }
        public EnemyAgent() { }

        public EnemyAI AI => GetComponent<EnemyAI>();
        public EnemyLocomotion Locomotion => GetComponent<EnemyLocomotion>();
        public C_MovingCuller MovingCuller { get => Get<C_MovingCuller>(); set => Set(value); }

        /// <summary>Brings a spawned or reused enemy to life.</summary>
        public void Setup()
        {
            Alive = true;
            var locomotion = Locomotion;
            if (locomotion != null) locomotion.CurrentStateEnum = ES_StateEnum.PathMove;
        }

        public void OnDestroy() => m_isBeingDestroyed = true;
    }

    /// <summary>Sets up, in its own Update, the enemies whose spawn arrived since the last frame.</summary>
    public partial class EnemyAllocator : MonoBehaviour
    {
        public EnemyAllocator(IntPtr pointer) : base(pointer) { }
        public EnemyAllocator() { }

        private List<EnemyAgent> Pending
        {
            get
            {
                var pending = Get<List<EnemyAgent>>();
                if (pending == null) Set(pending = new List<EnemyAgent>());
                return pending;
            }
        }

        public void SpawnEnemy(EnemyAgent enemy) => Pending.Add(enemy);

        public void Update()
        {
            foreach (var enemy in Pending.ToArray()) OnEnemySpawned(enemy);
            Pending.Clear();
        }

        public void OnEnemySpawned(EnemyAgent enemy) => enemy.Setup();
    }

    public partial class EnemyAI : MonoBehaviour
    {
        public EnemyAI(IntPtr pointer) : base(pointer) { }
        public EnemyAI() { }

        /// <summary>The game walks its enemies with low quality avoidance.</summary>
        public static ObstacleAvoidanceType s_defaultAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        public NavMeshAgent m_navMeshAgent { get => Get<NavMeshAgent>(); set => Set(value); }

        /// <summary>Gives the enemy its nav mesh agent, set to the default avoidance type.</summary>
        public void SetNavMeshAgent(bool transientFetch)
        {
            var agent = m_navMeshAgent ?? (m_navMeshAgent = gameObject.AddComponent<NavMeshAgent>());
            agent.obstacleAvoidanceType = s_defaultAvoidanceType;
            agent.enabled = true;
        }
    }

    public partial class EnemyLocomotion : MonoBehaviour
    {
        public EnemyLocomotion(IntPtr pointer) : base(pointer) { }
        public EnemyLocomotion() { }

        public ES_StateEnum CurrentStateEnum { get => Get(ES_StateEnum.None); set => Set(value); }
        public Animator m_animator { get => Get<Animator>(); set => Set(value); }

        public ES_Dead Dead
        {
            get
            {
                var dead = Get<ES_Dead>();
                if (dead == null) Set(dead = new ES_Dead { m_enemyAgent = GetComponent<EnemyAgent>() });
                return dead;
            }
        }

        public void ChangeState(ES_StateEnum state)
        {
            CurrentStateEnum = state;
            if (state == ES_StateEnum.Dead) Dead.CommonEnter();
        }

        /// <summary>A dead enemy's decay runs one step a frame.</summary>
        public void Update()
        {
            if (CurrentStateEnum == ES_StateEnum.Dead) Dead.UpdateDecay();
        }
    }

    /// <summary>Moves a client's copy of the enemy to the position the host last sent.</summary>
    public partial class EnemyTransformSync : MonoBehaviour
    {
        public EnemyTransformSync(IntPtr pointer) : base(pointer) { }
        public EnemyTransformSync() { }

        public Vector3 m_targetPosition { get => Get<Vector3>(); set => Set(value); }

        public void Update()
        {
            var agent = GetComponent<EnemyAgent>();
            if (agent != null) agent.Position = m_targetPosition;
        }
    }

    /// <summary>One of the update manager's groups: at most m_maxUpdateCountPerFrame members a frame.</summary>
    public partial class SteppedUpdateGroup : Il2CppSystem.Object
    {
        public SteppedUpdateGroup(IntPtr pointer) : base(pointer) { }
        public SteppedUpdateGroup() { }

        public int m_maxUpdateCountPerFrame { get => Get(0); set => Set(value); }

        public virtual void UpdateMember(EnemyAgent member) { }
    }

    public partial class EnemyUpdateManager : MonoBehaviour
    {
        public EnemyUpdateManager(IntPtr pointer) : base(pointer) { }
        public EnemyUpdateManager() { }

        public static EnemyUpdateManager Current { get; set; }

        public partial class UpdateBehaviourGroup : SteppedUpdateGroup
        {
            public UpdateBehaviourGroup(IntPtr pointer) : base(pointer) { }
            public UpdateBehaviourGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        public partial class UpdateDetectionGroup : SteppedUpdateGroup
        {
            public UpdateDetectionGroup(IntPtr pointer) : base(pointer) { }
            public UpdateDetectionGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        public partial class UpdateNetworkGroup : SteppedUpdateGroup
        {
            public UpdateNetworkGroup(IntPtr pointer) : base(pointer) { }
            public UpdateNetworkGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        public partial class UpdateLocomotionGroup : SteppedUpdateGroup
        {
            public UpdateLocomotionGroup(IntPtr pointer) : base(pointer) { }
            public UpdateLocomotionGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        public partial class FixedUpdateLocomotionGroup : SteppedUpdateGroup
        {
            public FixedUpdateLocomotionGroup(IntPtr pointer) : base(pointer) { }
            public FixedUpdateLocomotionGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        public partial class UpdateNodeGroup : SteppedUpdateGroup
        {
            public UpdateNodeGroup(IntPtr pointer) : base(pointer) { }
            public UpdateNodeGroup() { }
            public override void UpdateMember(EnemyAgent member) { }
        }

        // The game's own budgets, made with the manager: close, near, far per kind, then nodes.
        private T Group<T>(int budget, [System.Runtime.CompilerServices.CallerMemberName] string name = "") where T : SteppedUpdateGroup, new()
        {
            var group = Get<T>(null, name);
            if (group == null) Set(group = new T { m_maxUpdateCountPerFrame = budget }, name);
            return group;
        }

        public SteppedUpdateGroup m_behaviourUpdatesClose => Group<UpdateBehaviourGroup>(10);
        public SteppedUpdateGroup m_behaviourUpdatesNear => Group<UpdateBehaviourGroup>(5);
        public SteppedUpdateGroup m_behaviourUpdatesFar => Group<UpdateBehaviourGroup>(2);
        public SteppedUpdateGroup m_detectionUpdatesClose => Group<UpdateDetectionGroup>(20);
        public SteppedUpdateGroup m_detectionUpdatesNear => Group<UpdateDetectionGroup>(8);
        public SteppedUpdateGroup m_detectionUpdatesFar => Group<UpdateDetectionGroup>(2);
        public SteppedUpdateGroup m_networkUpdatesClose => Group<UpdateNetworkGroup>(24);
        public SteppedUpdateGroup m_networkUpdatesNear => Group<UpdateNetworkGroup>(6);
        public SteppedUpdateGroup m_networkUpdatesFar => Group<UpdateNetworkGroup>(2);
        public SteppedUpdateGroup m_locomotionUpdatesClose => Group<UpdateLocomotionGroup>(40);
        public SteppedUpdateGroup m_locomotionUpdatesNear => Group<UpdateLocomotionGroup>(20);
        public SteppedUpdateGroup m_locomotionUpdatesFar => Group<UpdateLocomotionGroup>(10);
        public SteppedUpdateGroup m_fixedLocomotionUpdatesClose => Group<FixedUpdateLocomotionGroup>(10);
        public SteppedUpdateGroup m_fixedLocomotionUpdatesNear => Group<FixedUpdateLocomotionGroup>(4);
        public SteppedUpdateGroup m_fixedLocomotionUpdatesFar => Group<FixedUpdateLocomotionGroup>(2);
        public SteppedUpdateGroup m_nodeUpdates => Group<UpdateNodeGroup>(2);
    }
}

public enum ES_StateEnum
{
    None,
    PathMove,
    Hibernate,
    HibernateWakeUp,
    Hitreact,
    Dead,
}

public partial class ES_Base : Il2CppSystem.Object
{
    public ES_Base(IntPtr pointer) : base(pointer) { }
    public ES_Base() { }

    public Enemies.EnemyAgent m_enemyAgent { get => Get<Enemies.EnemyAgent>(); set => Set(value); }
}

public partial class ES_HibernateWakeUp : ES_Base
{
    public ES_HibernateWakeUp(IntPtr pointer) : base(pointer) { }
    public ES_HibernateWakeUp() { }

    /// <summary>Wakes the hibernating enemies that hear this one wake.</summary>
    public void DoHibernateWakeupPropagation() { }
}

public partial class ES_DeadBase : ES_Base
{
    public ES_DeadBase(IntPtr pointer) : base(pointer) { }
    public ES_DeadBase() { }

    [Il2CppField(72)] public bool m_didHide { get => Read<bool>(72); set => Write(72, value); }
}

public partial class ES_Dead : ES_DeadBase
{
    public ES_Dead(IntPtr pointer) : base(pointer) { }
    public ES_Dead() { }

    public bool m_isRagdoll { get => Get(false); set => Set(value); }
    /// <summary>Seconds the corpse lies before it decays, and seconds the decay takes.</summary>
    public float m_decayDelay { get => Get(10f); set => Set(value); }
    public float m_decayDuration { get => Get(2f); set => Set(value); }
    public _DecayDelayed_d__20 m_decay { get => Get<_DecayDelayed_d__20>(); set => Set(value); }

    /// <summary>The enemy dies: it stops living and its corpse starts to decay.</summary>
    public void CommonEnter()
    {
        m_enemyAgent.Alive = false;
        m_didHide = false;
        m_decay = new _DecayDelayed_d__20 { __4__this = this, delay = m_decayDelay, duration = m_decayDuration };
    }

    public void UpdateDecay()
    {
        if (m_decay != null && !m_decay.MoveNext()) m_decay = null;
    }

    /// <summary>The ragdoll's bodies follow physics while it is enabled.</summary>
    public void SetRagdollEnabled(bool enabled)
    {
        m_isRagdoll = enabled;
        foreach (var body in m_enemyAgent.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = !enabled;
    }

    /// <summary>The decay has run out: the corpse's renderers go off.</summary>
    public void OnDecayRendererHidden()
    {
        m_didHide = true;
        foreach (var renderer in m_enemyAgent.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
    }

    /// <summary>The corpse decay coroutine: counts its delay, then its duration down, then hides the corpse.</summary>
    [Il2CppName("<DecayDelayed>d__20")]
    public partial class _DecayDelayed_d__20 : Il2CppSystem.Object
    {
        public _DecayDelayed_d__20(IntPtr pointer) : base(pointer) { }
        public _DecayDelayed_d__20() { }

        [Il2CppField(0x10, Name = "<>1__state")] public int __1__state { get => Read<int>(0x10); set => Write(0x10, value); }
        [Il2CppField(0x20)] public float delay { get => Read<float>(0x20); set => Write(0x20, value); }
        [Il2CppField(0x28, Name = "<>4__this")] public ES_Dead __4__this { get => ReadObject<ES_Dead>(0x28); set => WriteObject(0x28, value); }
        [Il2CppField(0x30)] public float duration { get => Read<float>(0x30); set => Write(0x30, value); }

        public bool MoveNext()
        {
            switch (__1__state)
            {
                case 0:
                    __1__state = 1;
                    return true;
                case 1 when delay > 0f:
                    delay -= Time.deltaTime;
                    return true;
                case 1 when duration > 0f:
                    duration -= Time.deltaTime;
                    return true;
                case 1:
                    __1__state = -1;
                    __4__this.OnDecayRendererHidden();
                    return false;
                default:
                    return false;
            }
        }
    }
}
