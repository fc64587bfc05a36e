// Stand-in for the game's own classes that the plugin uses: fields and calls only, as the plugin
// reads them, with no gameplay beyond lighting a flare and listing the level's luggage.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake() => Instance = (T)this;
    }
}

public enum DataEntryKey { Lit }

public sealed class BoolItemData
{
    public bool Value;
}

public sealed class TrackableNetworkObject : MonoBehaviour
{
    private static int _lastId;
    public int instanceID;

    private void Awake() => instanceID = ++_lastId;
}

public sealed class Flare : MonoBehaviour
{
    private readonly Dictionary<DataEntryKey, object> _data = new Dictionary<DataEntryKey, object>();
    public TrackableNetworkObject trackable;

    public bool HasData(DataEntryKey key) => _data.ContainsKey(key);

    /// <summary>The item's data under key, made on first use.</summary>
    public T GetData<T>(DataEntryKey key) where T : class, new()
    {
        if (!_data.TryGetValue(key, out object data))
            _data[key] = data = new T();
        return (T)data;
    }

    /// <summary>Lights the flare's effects; the stand-in has none to light.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableFlareVisuals()
    {
    }
}

public sealed class Action_Flare : MonoBehaviour
{
    public Flare flare;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunAction()
    {
        flare.GetData<BoolItemData>(DataEntryKey.Lit).Value = true;
        flare.EnableFlareVisuals();
    }
}

public enum SpawnPool
{
    None = 0,
    LuggageBeach,
    LuggageJungle,
    LuggageTundra,
    LuggageCaldera,
    LuggageMesa,
    LuggageRoots,
    LuggageArchives,
    LuggageOutrights,
    LuggageClimber,
    LuggageCursed,
    LuggageTrap,
}

public class Spawner : MonoBehaviour
{
    public enum SpawnMode { Pool }

    public bool spawnOnStart;
    public SpawnMode spawnMode;
    public SpawnPool spawnPool;
}

public sealed class Luggage : Spawner
{
    /// <summary>The luggage in the scene.</summary>
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();
    public bool _hasTriedToSpawn;
    public bool _hasSuccessfullySpawned;

    public SpawnPool GetSpawnPool() => spawnPool;

    private void OnEnable() => ALL_LUGGAGE.Add(this);

    private void OnDisable() => ALL_LUGGAGE.Remove(this);
}

public sealed class Biome
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Mesa, Roots, TheKiln, Cabin, Peak }
}

public sealed class MapHandler : Singleton<MapHandler>
{
    public Biome.BiomeType currentBiome;

    public Biome.BiomeType GetCurrentBiome() => currentBiome;
}

public sealed class PeakSequence : MonoBehaviour
{
    public Transform ropeSpawnPoint;
}

public sealed class PeakHandler : Singleton<PeakHandler>
{
    public PeakSequence peakSequence;
}

public sealed class Parachute : MonoBehaviour
{
}

public sealed class Character : MonoBehaviour
{
    public CharacterRefs refs = new CharacterRefs();

    public sealed class CharacterRefs
    {
        public Parachute parachute;
    }
}

public sealed class MasterVolumeSetting
{
    public float Value = 1f;
    public AudioMixerGroup mixerGroup;
}

public sealed class SettingsHandler
{
    private readonly List<object> _settings;

    public SettingsHandler(params object[] settings) => _settings = settings.ToList();

    public T GetSetting<T>() where T : class => _settings.OfType<T>().FirstOrDefault();
}

public sealed class GameHandler : MonoBehaviour
{
    public static GameHandler Instance { get; private set; }
    public SettingsHandler SettingsHandler;

    private void Awake() => Instance = this;
}
