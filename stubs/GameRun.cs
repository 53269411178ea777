// Stand-in for the game's run, map, save, cruciball, pause, battle and audio types. Plain: a new
// run or a load sets the run's seed, the cruciball screen writes its level text, and a battle holds
// the bomb prefab and the audio that the game would load. Patched methods keep their names and
// parameters, and are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cruciball;
using Map;
using Peglin.ClassSystem;
using Saving;
using TMPro;
using UnityEngine;

public static class StaticGameData
{
    public static string currentSeed = "";
    public static Class chosenClass;
}

public class PauseMenu : MonoBehaviour
{
    public static bool Paused;
}

/// <summary>Starts a run from the main menu.</summary>
public class GameInit : MonoBehaviour
{
    public LoadMapData LoadData = new LoadMapData();
    public CruciballManager _cruciballManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (LoadData.NewGame) StaticGameData.currentSeed = LoadData.Seed;
    }
}

/// <summary>Loads a saved run: the save holds the run's seed.</summary>
public class SaveManager : MonoBehaviour
{
    public string savedSeed = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestLoad() => StaticGameData.currentSeed = savedSeed;
}

namespace Peglin.ClassSystem
{
    public enum Class { Peglin, Balladin, Roundrel, Spinventor }
}

namespace Saving
{
    public class PersistentPlayerData
    {
        private readonly Dictionary<Class, int> _cruciballLevels = new Dictionary<Class, int>();

        public static PersistentPlayerData Instance { get; } = new PersistentPlayerData();

        public int GetSelectedCruciballLevel(Class playerClass)
            => _cruciballLevels.TryGetValue(playerClass, out int level) ? level : 0;

        public void SetSelectedCruciballLevel(Class playerClass, int level) => _cruciballLevels[playerClass] = level;
    }
}

namespace Cruciball
{
    public class CruciballManager : MonoBehaviour
    {
        public int currentCruciballLevel;

        private void Awake() => currentCruciballLevel = PersistentPlayerData.Instance.GetSelectedCruciballLevel(StaticGameData.chosenClass);
    }
}

namespace PeglinUI.MainMenu.Cruciball
{
    public class CruciballLevelSelector : MonoBehaviour
    {
        public TextMeshProUGUI currentLevelDescText;
        private Class _selectedClass;

        private void Awake()
        {
            _selectedClass = StaticGameData.chosenClass;
            currentLevelDescText = new GameObject("LevelDescription", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            currentLevelDescText.transform.SetParent(transform, false);
        }

        /// <summary>The player picks a level for the selected class.</summary>
        public void SelectLevel(int level)
        {
            PersistentPlayerData.Instance.SetSelectedCruciballLevel(_selectedClass, level);
            UpdateCruciballSelection();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCruciballSelection()
        {
            int level = PersistentPlayerData.Instance.GetSelectedCruciballLevel(_selectedClass);
            currentLevelDescText.text = level == 0 ? "No Cruciball." : $"Cruciball level {level}.";
        }
    }
}

namespace Map
{
    public class LoadMapData
    {
        public bool NewGame;
        public string Seed = "";
    }

    public class MapController : MonoBehaviour
    {
        public LoadMapData _loadMapData = new LoadMapData();
        public CruciballManager _cruciballManager;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (_loadMapData.NewGame) StaticGameData.currentSeed = _loadMapData.Seed;
        }

        /// <summary>The game saves the run here, on the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveData() { }
    }
}

namespace Audio
{
    public class PegAudioManager : MonoBehaviour
    {
        private AudioClip _bombExplosionSfx;
        private AudioSource _sfxAudioSource;

        private void Awake()
        {
            _bombExplosionSfx = new AudioClip { name = "BombExplosion" };
            _sfxAudioSource = gameObject.AddComponent<AudioSource>();
            _sfxAudioSource.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        }
    }

    public class PegSfx : MonoBehaviour
    {
        public AudioClip BombExplosionSfx;
    }
}

namespace Battle.Attacks
{
    public class BombLob : MonoBehaviour
    {
        public bool isRigged;
        public Action OnBombTossComplete;
    }
}

namespace Battle
{
    public class BattleController : MonoBehaviour
    {
        private GameObject _tossableBombPrefab;

        private void Awake()
            => _tossableBombPrefab = GameObject.Asset("Bomb", typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(Collider2D), typeof(Animator), typeof(Attacks.BombLob));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }
    }
}
