// Stand-in for the game's own assembly, not the game: the types the plug-in reads and the methods
// it patches. Each game method keeps a count or a value, or does nothing; the host calls them.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using IRF;
using LevelGeneration;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppList = Il2CppSystem.Collections.Generic;

/// <summary>
/// Imitates the game's state flags, lighting and fog volumes, instanced render features, level
/// zones, terminal, player and enemy types with plain fields and static properties that the host
/// sets directly. Its game methods count calls, store their arguments or do nothing, so tests read
/// their effects from these fields. Most of these methods carry NoInlining, which keeps the JIT
/// from inlining a body that a Harmony patch must reach. A fog transition ends in UpdateFog once
/// unscaled time reaches the start time plus the duration.
/// </summary>
public enum eGameStateName { Lobby, InLevel, AfterLevel }

public enum eDimensionIndex { Reality }

public static class GameStateManager
{
    public static bool IsInExpedition { get; set; }
    public static eGameStateName CurrentStateName { get; set; }
}

public sealed class PreLitVolume : MonoBehaviour
{
    public static PreLitVolume Current { get; set; }
    public static Il2CppList.List<FogSphereHandler> s_activeFogSpheres = new();

    public int Width, Height, Depth, FogAACount, FogShadowSamples, FogPostBlur, IndirectBlurSamples;
    public bool AdvancedGI;
    public int CommandCollections;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateShaderParameters() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CollectCommands(CommandBuffer buffer) => CommandCollections++;
    [MethodImpl(MethodImplOptions.NoInlining)] public void CollectCommands_Globals(CommandBuffer buffer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnResolutionChange(int width, int height, bool force)
    {
        Width = width;
        Height = height;
    }
}

public sealed class EnvironmentStateManager : MonoBehaviour
{
    private static readonly System.Collections.Generic.Dictionary<eDimensionIndex, uint> FogIds = new();
    private float _transitionEndsAt;

    public static EnvironmentStateManager Current { get; set; }

    public bool m_hasOngoingFogTransition;

    public static uint GetCurrentFogID(eDimensionIndex dimension) => FogIds.TryGetValue(dimension, out uint id) ? id : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttemptStartFogTransition(uint fogId, float duration, eDimensionIndex dimension)
    {
        FogIds[dimension] = fogId;
        m_hasOngoingFogTransition = true;
        _transitionEndsAt = Time.unscaledTime + duration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFog()
    {
        if (m_hasOngoingFogTransition && Time.unscaledTime >= _transitionEndsAt) m_hasOngoingFogTransition = false;
    }
}

public sealed class FogSphereHandler : MonoBehaviour
{
    public bool IsPlaying { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
}

public sealed class FogRepeller_Sphere : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }
}

public sealed class ES_Dead
{
    public EnemyBodyController m_bodyController;
    public bool RagdollEnabled;
    public float DecayDuration;

    [MethodImpl(MethodImplOptions.NoInlining)] public void CommonEnter() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetRagdollEnabled(bool enabled) => RagdollEnabled = enabled;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DecayDelayed(float duration) => DecayDuration = duration;
}

namespace IRF
{
    public sealed class InstancedRenderFeatureDescriptor : Object
    {
        public float MaxDistance, WindAmount, TurbulenceAmount;
        public bool CastShadows;
    }

    public sealed class InstancedRenderFeature : MonoBehaviour
    {
        public InstancedRenderFeatureDescriptor Descriptor;
        public InstancedRenderFeatureRenderer Renderer;
        public GameObject m_enemyRoot;
        public bool DynamicTransforms, IsShown;
        public LG_Zone OwnerZone;
        public int InstanceCount;
        public int LateUpdates;

        [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Rebuild() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate() => LateUpdates++;
    }

    public sealed class IRFController : MonoBehaviour
    {
        public InstancedRenderFeature m_target;
        public int Updates;

        [MethodImpl(MethodImplOptions.NoInlining)] public void Update() => Updates++;
    }

    public sealed class InstancedRenderFeatureRenderer
    {
        public InstancedRenderFeature m_irf;
        public int Updates;
        public float LastDeltaTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float deltaTime, Camera cullCamera)
        {
            Updates++;
            LastDeltaTime = deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Draw(Camera camera) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void InjectShadowDrawCommand(CommandBuffer buffer) { }
        public void ResetCulling(bool force) { }
    }
}

namespace LevelGeneration
{
    public sealed class LG_Zone : MonoBehaviour
    {
        public eDimensionIndex DimensionIndex;
        public int AliasName, LocalIndex;
    }

    public enum TERM_Command { None }

    public sealed class LG_ComputerTerminalCommandInterpreter
    {
        public System.Collections.Generic.List<string> OutputLines { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveCommand(TERM_Command command, string inputLine, string param1, string param2) { }

        public void AddOutput(string line, bool spacing) => OutputLines.Add(line);
    }
}

namespace Player
{
    public static class PlayerManager
    {
        /// <summary>Set by the host when the local player spawns.</summary>
        public static PlayerAgent LocalPlayerAgent { get; set; }

        public static bool TryGetLocalPlayerAgent(out PlayerAgent agent)
        {
            agent = LocalPlayerAgent;
            return agent != null;
        }
    }

    public sealed class PlayerAgent : MonoBehaviour
    {
        public CourseNode CourseNode { get; set; }
    }

    public sealed class CourseNode
    {
        public LG_Zone m_zone;
    }
}

namespace Agents
{
    public enum AgentMode { Off, Hibernate, Active }
}

namespace Enemies
{
    public sealed class EnemyAgent : MonoBehaviour
    {
        public bool Alive { get; set; } = true;
        public EnemyDamage Damage { get; } = new();
        public EnemyAI AI { get; set; }
        public uint EnemyDataID { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)] public void Setup() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnTakeDamage(float damage) => Damage.Health -= damage;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDead() => Alive = false;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDeSpawn() { }
    }

    public sealed class EnemyDamage
    {
        public float Health = 100f;
    }

    public sealed class EnemyAI : MonoBehaviour
    {
        public EnemyAgent m_enemyAgent;
        public AgentMode Mode;

        [MethodImpl(MethodImplOptions.NoInlining)] public void ModeChange(AgentMode mode) => Mode = mode;
    }

    public sealed class EnemyBodyController
    {
        public EnemyAgent m_owner;
    }
}

namespace WindVolume
{
    public sealed class WindVolumeAffector : MonoBehaviour
    {
        public static Il2CppList.List<WindVolumeAffector> instances = new();
    }

    public sealed class WindVolumeCamera : MonoBehaviour
    {
        public static int MAX_AFFECTOR_COUNT = 16;

        /// <summary>Copies the affectors into a fixed buffer, which overflows past its capacity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVolume()
        {
            var buffer = new WindVolumeAffector[MAX_AFFECTOR_COUNT];
            int count = 0;
            foreach (WindVolumeAffector affector in WindVolumeAffector.instances) buffer[count++] = affector;
        }
    }
}
