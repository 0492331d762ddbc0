/*
 * Builds one level out of the game classes defined alongside it and drives it as the game would.
 * The constructor fills the static state those classes read (the current volume and environment,
 * the active fog spheres, the local player and the wind affectors), so building a second level
 * replaces the first one's entries. Enter and Leave switch GameStateManager in and out of the
 * level. Frame calls every per-frame game method through the host in a fixed order, and Kill and
 * Type play out an enemy death and a terminal command.
 */
using System.Collections.Generic;
using System.Linq;
using Enemies;
using IRF;
using LevelGeneration;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using WindVolume;

namespace PerformanceTrafficControl.Example;

/// <summary>
/// Plays the game's part for one level through the stand-ins: fog, vegetation and other render
/// features, enemies, wind affectors and a terminal, called every frame as the game would.
/// </summary>
public sealed class StandInLevel
{
    /// <summary>
    /// One buffer is passed to every fog command collection and every shadow injection, in every
    /// frame; nothing here reads or clears it.
    /// </summary>
    private readonly CommandBuffer _commands = new();

    /// <summary>
    /// The constructor body runs after all property initializers, so the zones, volume, fog spheres
    /// and enemies it uses already exist.
    /// </summary>
    public StandInLevel()
    {
        // Feature also appends one controller per feature, so Controllers[i] always belongs to
        // Features[i], which Frame relies on.
        foreach (string name in new[] { "Plant_Monstera", "Grass_Patch", "Fern_Cluster", "Cable_Bundle" }) Features.Add(Feature(name));
        PreLitVolume.Current = Volume;
        EnvironmentStateManager.Current = Environment;
        // The list is static and outlives a level, so it is cleared first; otherwise spheres from
        // an earlier level would stay active.
        PreLitVolume.s_activeFogSpheres.Clear();
        foreach (FogSphereHandler sphere in FogSpheres)
        {
            sphere.Awake();
            // Only spheres with IsPlaying are registered; FogSpheres sets that for indices 1 and
            // 2, so two of the three spheres are active.
            if (sphere.IsPlaying) PreLitVolume.s_activeFogSpheres.Add(sphere);
        }

        // The player stands in CurrentZone (alias 112), so Fern_Cluster, which is owned by
        // OtherZone, lies outside the player's zone.
        PlayerManager.LocalPlayerAgent = Add<PlayerAgent>("Player");
        PlayerManager.LocalPlayerAgent.CourseNode = new CourseNode { m_zone = CurrentZone };
        foreach (InstancedRenderFeature feature in Features) feature.OnEnable();
        foreach (EnemyAgent enemy in Enemies) enemy.Setup();
        WindVolumeAffector.instances.Clear();
        // Registers 20 affectors (MAX_AFFECTOR_COUNT 16 plus 4), four more than the buffer
        // WindVolumeCamera.UpdateVolume copies them into.
        for (int i = 0; i < WindVolumeCamera.MAX_AFFECTOR_COUNT + 4; i++) WindVolumeAffector.instances.Add(Add<WindVolumeAffector>("WindAffector"));
    }

    /// <summary>
    /// A 160x90x64 volume; the other four settings are fog sample and blur counts.
    /// </summary>
    public PreLitVolume Volume { get; } = Build(Add<PreLitVolume>("PreLitVolume"), volume =>
    {
        (volume.Width, volume.Height, volume.Depth) = (160, 90, 64);
        (volume.FogAACount, volume.IndirectBlurSamples, volume.FogPostBlur, volume.FogShadowSamples) = (4, 4, 2, 2);
    });

    public EnvironmentStateManager Environment { get; } = Add<EnvironmentStateManager>("EnvironmentStateManager");
    /// <summary>
    /// i &gt; 0 leaves only sphere 0 idle: spheres 0, 1 and 2 get false, true, true.
    /// </summary>
    public List<FogSphereHandler> FogSpheres { get; } = Enumerable.Range(0, 3).Select(i => Build(Add<FogSphereHandler>("FogSphere"), sphere => sphere.IsPlaying = i > 0)).ToList();
    public FogRepeller_Sphere Repeller { get; } = Add<FogRepeller_Sphere>("FogRepeller");
    /// <summary>
    /// CurrentZone gets alias 112 and local index 1, and OtherZone gets 113 and 2.
    /// </summary>
    public LG_Zone CurrentZone { get; } = Build(Add<LG_Zone>("Zone_112"), zone => (zone.AliasName, zone.LocalIndex) = (112, 1));
    public LG_Zone OtherZone { get; } = Build(Add<LG_Zone>("Zone_113"), zone => (zone.AliasName, zone.LocalIndex) = (113, 2));
    public Camera Camera { get; } = Add<Camera>("PlayerCamera");
    public LG_ComputerTerminalCommandInterpreter Terminal { get; } = new();
    public WindVolumeCamera WindCamera { get; } = Add<WindVolumeCamera>("WindVolumeCamera");

    /// <summary>Three vegetation features (one shown, one in another zone) and a cable.</summary>
    public List<InstancedRenderFeature> Features { get; } = new();
    /// <summary>
    /// One controller per feature, added by Feature in the same order as Features.
    /// </summary>
    public List<IRFController> Controllers { get; } = new();

    /// <summary>A hibernating striker, an awake striker and a shooter.</summary>
    public List<EnemyAgent> Enemies { get; } = new()
    {
        Enemy("Striker_Hibernating", Agents.AgentMode.Hibernate),
        Enemy("Striker", Agents.AgentMode.Active),
        Enemy("Shooter", Agents.AgentMode.Active),
    };

    public void Enter()
    {
        GameStateManager.IsInExpedition = true;
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
    }

    public void Leave() => GameStateManager.CurrentStateName = eGameStateName.AfterLevel;

    /// <summary>
    /// The order is fixed: environment fog, the volume and its command collection, the fog spheres
    /// and repeller, then for each feature its controller, LateUpdate and renderer, and finally the
    /// wind volume. Every game method is handed to host.Call rather than being called here.
    /// </summary>
    public void Frame(float deltaTime, StandInHost host)
    {
        // UpdateFog only ends a fog transition whose end time has passed, so it runs before the
        // volume reads any fog state.
        host.Call(Environment.UpdateFog);
        host.Call(Volume.Update);
        host.Call(Volume.UpdateShaderParameters);
        host.Call(() => Volume.CollectCommands_Globals(_commands));
        host.Call(() => Volume.CollectCommands(_commands));
        foreach (FogSphereHandler sphere in FogSpheres) host.Call(sphere.Update);
        host.Call(Repeller.Update);
        // The loop uses an index so that each feature pairs with the controller at the same
        // position.
        for (int i = 0; i < Features.Count; i++)
        {
            // A fresh local for each iteration, so each lambda below refers to its own feature
            // rather than to the loop index.
            InstancedRenderFeature feature = Features[i];
            host.Call(Controllers[i].Update);
            host.Call(feature.LateUpdate);
            // The renderer receives the caller's deltaTime and the single player camera for
            // culling.
            host.Call(() => feature.Renderer.Update(deltaTime, Camera));
            host.Call(() => feature.Renderer.Draw(Camera));
            host.Call(() => feature.Renderer.InjectShadowDrawCommand(_commands));
        }

        // Wind goes last and copies all 20 registered affectors.
        host.Call(WindCamera.UpdateVolume);
    }

    /// <summary>The enemy dies: its dead state enters, enables the ragdoll and delays decay.</summary>
    public ES_Dead Kill(EnemyAgent enemy, float decaySeconds = 30f)
    {
        // OnDead sets Alive to false before the dead state is built, so the enemy already counts
        // as dead when CommonEnter runs.
        enemy.OnDead();
        // The body controller ties the dead state back to the enemy through m_owner.
        var dead = new ES_Dead { m_bodyController = new EnemyBodyController { m_owner = enemy } };
        dead.CommonEnter();
        dead.SetRagdollEnabled(true);
        // Decay is delayed by 30 seconds unless the caller passes another value.
        dead.DecayDelayed(decaySeconds);
        return dead;
    }

    /// <summary>The player types a line at the level's terminal.</summary>
    public void Type(string line)
    {
        // The line is trimmed and split on single spaces, and words[0] is the command word. For
        // example, "ptc_gardens_run again" gives the parameters "again" and "". Doubled spaces
        // between words yield empty words, and a blank line gives the single word "".
        string[] words = line.Trim().Split(' ');
        // The untrimmed line is passed as the input, the command is always None, and a missing
        // second or third word becomes an empty string.
        Terminal.ReceiveCommand(TERM_Command.None, line, words.ElementAtOrDefault(1) ?? string.Empty, words.ElementAtOrDefault(2) ?? string.Empty);
    }

    /// <summary>
    /// Each of the four features has 100 instances, an 80 m draw distance and shadows. Only
    /// Plant_Monstera is shown, and only Fern_Cluster belongs to OtherZone.
    /// </summary>
    private InstancedRenderFeature Feature(string name)
    {
        InstancedRenderFeature feature = Add<InstancedRenderFeature>(name);
        feature.Descriptor = new InstancedRenderFeatureDescriptor { name = "IRF_" + name, MaxDistance = 80f, CastShadows = true, WindAmount = 1f, TurbulenceAmount = 0.5f };
        // The renderer and the feature point at each other, so a renderer can reach its feature's
        // descriptor and zone.
        feature.Renderer = new InstancedRenderFeatureRenderer { m_irf = feature };
        (feature.IsShown, feature.OwnerZone, feature.InstanceCount) = (name.StartsWith("Plant"), name.StartsWith("Fern") ? OtherZone : CurrentZone, 100);
        // The controller is created here and targets this feature, which keeps Controllers
        // index-aligned with Features.
        Controllers.Add(Build(Add<IRFController>(name + "_Controller"), controller => controller.m_target = feature));
        return feature;
    }

    private static EnemyAgent Enemy(string name, Agents.AgentMode mode)
    {
        // The enemy's components all sit on one GameObject, because GetComponentsInChildren as
        // defined here only looks at the object itself.
        EnemyAgent enemy = Add<EnemyAgent>(name);
        // The AI points back to its agent and starts in the given mode (Hibernate or Active).
        enemy.AI = Build(enemy.gameObject.AddComponent<EnemyAI>(), ai => (ai.m_enemyAgent, ai.Mode) = (enemy, mode));
        // A plain Renderer and a SkinnedMeshRenderer are both added, so the enemy has two
        // renderers.
        enemy.gameObject.AddComponent<Renderer>();
        enemy.gameObject.AddComponent<SkinnedMeshRenderer>();
        return enemy;
    }

    /// <summary>
    /// Each component gets its own new GameObject, named after the component, which also gains a
    /// Transform from the GameObject constructor.
    /// </summary>
    private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>
    /// Runs the setup on the item and returns the same item, so property initializers can build and
    /// configure a component in one expression.
    /// </summary>
    private static T Build<T>(T item, System.Action<T> setup)
    {
        setup(item);
        return item;
    }
}
