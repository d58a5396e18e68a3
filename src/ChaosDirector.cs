/*
 * Runs a party-rules layer over a round-based multiplayer match: the host picks modifiers in an
 * in-game window, and a match config plus per-round state are pushed to clients through named
 * network events. Game-mode hooks drive the cycle: at round start the host builds a seeded
 * RoundState and broadcasts it, clients wait up to two seconds for it, and every machine then
 * applies it locally by changing gravity, player scale and tint, a projectile size multiplier, and
 * mod-spawned map anchors. Each visual or physics change first records the pre-round value, and
 * ResetRoundVisuals puts those values back, so every apply starts from a clean base. Update
 * animates platforms, portals and camera zoom while a round is active, and a five-second snapshot
 * exchange re-syncs config, round, wins and award for late or drifting clients.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.GameModes;

namespace HuevitoRey
{
    /// <summary>
    /// One component holds all match state. Create attaches it to the plugin's GameObject, and
    /// Unity then calls Update and OnGUI on it every frame.
    /// </summary>
    internal sealed class ChaosDirector : MonoBehaviour
    {
        /// <summary>
        /// Event names registered in Configure. Sender and receiver must agree on each name and on
        /// the order of the values raised with it.
        /// </summary>
        private const string EventConfig = "HuevitoRey_Config";
        private const string EventRound = "HuevitoRey_Round";
        private const string EventSnapshot = "HuevitoRey_Snapshot";
        private const string EventRequestSnapshot = "HuevitoRey_RequestSnapshot";
        private const string EventVote = "HuevitoRey_Vote";

        /// <summary>
        /// Set once by Create; any later Create call returns without effect.
        /// </summary>
        private static ChaosDirector _instance;
        private ManualLogSource _log;
        private MatchConfig _config;
        /// <summary>
        /// Current round. Ready marks that it has been built or received and may be applied.
        /// </summary>
        private RoundState _roundState = new RoundState();
        /// <summary>
        /// Points per playerID. The host counts them in RecordWinner, and clients receive them as
        /// the encoded string in each snapshot.
        /// </summary>
        private readonly Dictionary<int, int> _wins = new Dictionary<int, int>();
        /// <summary>
        /// Latest vote per actor number, so a second vote from the same player replaces the first.
        /// It is cleared each time the host builds a round with voting on.
        /// </summary>
        private readonly Dictionary<int, string> _votes = new Dictionary<int, string>();
        /// <summary>
        /// Pre-round scale and per-renderer colors, captured the first time a round touches an
        /// object and consumed by ResetRoundVisuals.
        /// </summary>
        private readonly Dictionary<GameObject, Vector3> _originalScales = new Dictionary<GameObject, Vector3>();
        private readonly Dictionary<GameObject, Color[]> _originalColors = new Dictionary<GameObject, Color[]>();
        /// <summary>
        /// Start position of each moving platform. Entries survive between rounds, so a platform
        /// found again mid-motion keeps its first origin. They are cleared only together with the
        /// anchor kit.
        /// </summary>
        private readonly Dictionary<GameObject, Vector3> _platformOrigins = new Dictionary<GameObject, Vector3>();
        /// <summary>
        /// Active state recorded when a breakable was first found; RestoreMapObjects uses it to
        /// switch broken ones back on.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _breakableActive = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Maps a playerID to the Time.time before which that player may not teleport again.
        /// </summary>
        private readonly Dictionary<int, float> _portalCooldown = new Dictionary<int, float>();
        private readonly List<GameObject> _platforms = new List<GameObject>();
        private readonly List<GameObject> _breakables = new List<GameObject>();
        /// <summary>
        /// The two portal ends, paired by list index in PortalDestination.
        /// </summary>
        private readonly List<GameObject> _portalsA = new List<GameObject>();
        private readonly List<GameObject> _portalsB = new List<GameObject>();

        private ConfigEntry<KeyCode> _menuKey;
        private ConfigEntry<int> _defaultMaxModifiers;
        private ConfigEntry<int> _defaultIntensity;
        private ConfigEntry<bool> _defaultVoteMode;
        private ConfigEntry<int> _defaultSeed;
        private ConfigEntry<bool> _autoSpawnCompatibleAnchors;
        private ConfigEntry<bool> _debugSelfTest;

        private bool _menuOpen;
        /// <summary>
        /// Menu checkboxes, parallel by index to ModifierCatalog.All.
        /// </summary>
        private bool[] _draft = new bool[ModifierCatalog.All.Length];
        private int _draftIntensity = 1;
        private int _draftMaxActive = 4;
        private bool _draftVoteMode;
        private Rect _window = new Rect(30f, 90f, 470f, 700f);
        private string _banner = string.Empty;
        private float _bannerUntil;
        private float _lastSnapshotRequest;
        private float _lastHostSnapshot;
        private float _roundStartedAt;
        private Vector2 _baseGravity;
        private float _baseCameraSize;
        /// <summary>
        /// Round number last credited in RecordWinner. -1 means none, so round 0 can still be
        /// credited.
        /// </summary>
        private int _lastRecordedRound = -1;
        /// <summary>
        /// Set when the shrinking arena captures the camera size; ResetRoundVisuals restores that
        /// size and clears the flag.
        /// </summary>
        private bool _baseCameraCaptured;
        private bool _roundActive;
        private string _lastAward = string.Empty;
        private GameObject _compatibleKit;
        private Sprite _solidSprite;
        private bool _cardsPlusPatched;
        private bool _selfTestRequested;
        private bool _selfTestStarted;

        /// <summary>
        /// Round modifiers set this to 1, 1.5 or 1.8, and it returns to 1 between rounds. This
        /// class only writes it.
        /// </summary>
        public static float ProjectileScaleMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Attaches the director to the plugin's GameObject and passes it the logger and config
        /// file. Repeated calls are ignored.
        /// </summary>
        public static void Create(ManualLogSource log, BaseUnityPlugin plugin)
        {
            if (_instance != null)
            {
                return;
            }

            _instance = plugin.gameObject.AddComponent<ChaosDirector>();
            _instance._log = log;
            _instance.Configure(plugin.Config);
            // Keeps the component, and with it all match state, alive across scene loads.
            DontDestroyOnLoad(_instance.gameObject);
        }

        /// <summary>
        /// Binds the config entries, seeds the draft from them, captures base gravity, then
        /// registers network events and game-mode hooks, so nothing reacts to the network before
        /// the defaults exist.
        /// </summary>
        private void Configure(ConfigFile configFile)
        {
            _menuKey = configFile.Bind("Menu", "OpenKey", KeyCode.F8, "Tecla para abrir el selector antes de la partida.");
            _defaultMaxModifiers = configFile.Bind("Menu", "DefaultMaxModifiers", 4, "Cantidad maxima de modificaciones activas.");
            _defaultIntensity = configFile.Bind("Menu", "DefaultIntensity", 1, "Intensidad por defecto: 1, 2 o 3.");
            _defaultVoteMode = configFile.Bind("Menu", "DefaultVoteMode", false, "Deja preparada la votacion de reglas.");
            _defaultSeed = configFile.Bind("Match", "DefaultSeed", 0, "Semilla; 0 usa una nueva semilla por partida.");
            _autoSpawnCompatibleAnchors = configFile.Bind("Map", "AutoSpawnCompatibleAnchors", true, "Crea anclas propias del mod para las reglas de mapa; no modifica colliders externos.");
            _debugSelfTest = configFile.Bind("Debug", "SelfTest", false, "Solo QA: ejecuta las diez reglas y las restaura al iniciar.");
            // Out-of-range config values are pulled into range. For example, DefaultIntensity 7
            // becomes 3 and DefaultMaxModifiers 0 becomes 1.
            _draftMaxActive = Clamp(_defaultMaxModifiers.Value, 1, ModifierCatalog.All.Length);
            _draftIntensity = Clamp(_defaultIntensity.Value, 1, 3);
            _draftVoteMode = _defaultVoteMode.Value;
            // Captured before any modifier runs. Every later gravity change multiplies this base
            // rather than the current gravity, so effects never compound across rounds.
            _baseGravity = Physics2D.gravity;
            // The self-test runs when any of three switches is set: the config entry, a flag file
            // in the config folder, or the command-line argument, which is matched ignoring case.
            _selfTestRequested = _debugSelfTest.Value ||
                                 File.Exists(Path.Combine(Paths.ConfigPath, "huevito-self-test.flag")) ||
                                 Array.Exists(Environment.GetCommandLineArgs(), delegate (string value) { return string.Equals(value, "-huevito-self-test", StringComparison.OrdinalIgnoreCase); });
            if (_selfTestRequested && _log != null) { _log.LogInfo("SELFTEST requested."); }
            // The patch is tried here and again on each Update until it succeeds, because the
            // target assembly may finish loading later.
            PatchExternalCompatibility();
            // The test runs synchronously here and marks itself started, so the deferred path in
            // Update does not start it again.
            if (_selfTestRequested)
            {
                _selfTestStarted = true;
                string failure = RunSelfTestNow();
                if (_log != null)
                {
                    if (string.IsNullOrEmpty(failure)) { _log.LogInfo("SELFTEST PASS: diez modificadores ejecutados y restaurados en la copia aislada."); }
                    else { _log.LogError("SELFTEST FAIL: " + failure); }
                }
            }

            // Each handler receives the object array raised under its name; the index layouts are
            // fixed by BroadcastRound and BroadcastSnapshot.
            NetworkingManager.RegisterEvent(EventConfig, OnConfigEvent);
            NetworkingManager.RegisterEvent(EventRound, OnRoundEvent);
            NetworkingManager.RegisterEvent(EventSnapshot, OnSnapshotEvent);
            NetworkingManager.RegisterEvent(EventRequestSnapshot, OnSnapshotRequest);
            NetworkingManager.RegisterEvent(EventVote, OnVoteEvent);

            // The game mode runs these coroutines at each phase. Only OnRoundStart may wait, for
            // at most two seconds.
            GameModeManager.AddHook("GameStart", OnGameStart);
            GameModeManager.AddHook("GameEnd", OnGameEnd);
            GameModeManager.AddHook("PointEnd", OnPointEnd);
            GameModeManager.AddHook("RoundStart", OnRoundStart);
            GameModeManager.AddHook("RoundEnd", OnRoundEnd);

            ShowBanner("Huevito Rey listo. F8 para elegir las reglas antes de jugar.", 8f);
        }

        /// <summary>
        /// True when offline, when not connected at all, or when master client. A purely local game
        /// therefore acts as host and can apply rules without a network.
        /// </summary>
        private bool IsHost
        {
            get { return PhotonNetwork.OfflineMode || !PhotonNetwork.IsConnected || PhotonNetwork.IsMasterClient; }
        }

        /// <summary>
        /// Events are raised only from inside a room. Outside one, the broadcasts return early and
        /// the local state is the only copy.
        /// </summary>
        private bool CanRaiseNetworkEvent
        {
            get { return PhotonNetwork.IsConnected && PhotonNetwork.InRoom; }
        }

        /// <summary>
        /// Each frame: keeps retrying the compatibility patch, handles the menu key, drives the map
        /// effects during a round, and runs the two five-second sync timers.
        /// </summary>
        private void Update()
        {
            if (!_cardsPlusPatched) { PatchExternalCompatibility(); }
            if (_selfTestRequested && !_selfTestStarted) { _selfTestStarted = true; StartCoroutine(RunSelfTest()); }
            if (Input.GetKeyDown(_menuKey.Value))
            {
                ToggleMenu("F8");
            }

            // Map effects run only during an active round whose state is ready. Between rounds
            // they stop, so the positions and camera size that ResetRoundVisuals restored are not
            // overwritten.
            if (_config != null && _roundState.Ready && _roundActive)
            {
                // Returns at once while the kit exists, so calling it every frame costs little.
                EnsureCompatibleAnchors();
                UpdateMovingPlatforms();
                UpdatePortals();
                UpdateShrinkingArena();
            }

            // Every five seconds a client asks the host for a snapshot. The host answers in
            // OnSnapshotRequest and also pushes one on its own timer below, so a late joiner
            // catches up within about five seconds.
            if (Time.time - _lastSnapshotRequest > 5f)
            {
                _lastSnapshotRequest = Time.time;
                if (!IsHost)
                {
                    NetworkingManager.RaiseEvent(EventRequestSnapshot);
                }
            }

            if (IsHost && _config != null && Time.time - _lastHostSnapshot > 5f)
            {
                _lastHostSnapshot = Time.time;
                BroadcastSnapshot();
            }
        }

        /// <summary>
        /// Deferred form of the test: it waits one second of game time, then runs the same isolated
        /// check and logs the outcome.
        /// </summary>
        private IEnumerator RunSelfTest()
        {
            yield return new WaitForSeconds(1f);
            string failure = RunSelfTestNow();
            if (string.IsNullOrEmpty(failure))
            {
                if (_log != null) { _log.LogInfo("SELFTEST PASS: diez modificadores ejecutados y restaurados en la copia aislada."); }
            }
            else if (_log != null) { _log.LogError("SELFTEST FAIL: " + failure); }
        }

        /// <summary>
        /// Runs every modifier once against a temporary all-on config at intensity 3. It returns an
        /// empty string on success or the exception text on failure.
        /// </summary>
        private string RunSelfTestNow()
        {
            // The match's own config and round are put back afterwards, so the test leaves no rules
            // active.
            MatchConfig matchConfig = _config;
            RoundState matchRound = _roundState;
            try
            {
                _config = new MatchConfig { Seed = 2600, Intensity = 3, MaxActive = ModifierCatalog.All.Length, VoteMode = true, Active = (string[])ModifierCatalog.All.Clone() };
                _roundState = new RoundState { RoundNumber = 0 };
                // Anchors are spawned before the round is built, so ChooseBreakableIndex has a
                // breakable to pick from.
                EnsureCompatibleAnchors();
                _roundState = BuildRoundState();
                // Each apply and update step runs once so that any exception surfaces. The reset
                // and anchor teardown right after undo its gravity, scaling, camera and map
                // objects.
                ApplyRoundState(); UpdateMovingPlatforms(); UpdatePortals(); UpdateShrinkingArena();
                ResetRoundVisuals(); DestroyCompatibleAnchors();
                return string.Empty;
            }
            catch (Exception error) { ResetRoundVisuals(); DestroyCompatibleAnchors(); return error.ToString(); }
            finally { _config = matchConfig; _roundState = matchRound; }
        }

        /// <summary>
        /// The toggle button is drawn on every GUI pass whatever the player's role. The window
        /// appears only while open, and the banner only until its expiry time.
        /// </summary>
        private void OnGUI()
        {
            string buttonLabel = _menuOpen ? "Cerrar reglas (F8)" : "Reglas de la partida (F8)";
            if (GUI.Button(new Rect(Screen.width - 320f, 20f, 300f, 38f), buttonLabel))
            {
                ToggleMenu("botón");
            }

            if (_menuOpen)
            {
                _window = GUI.Window(78123, _window, DrawMenu, "Huevito Rey — reglas de la partida");
            }

            if (!string.IsNullOrEmpty(_banner) && Time.time < _bannerUntil)
            {
                GUIStyle style = new GUIStyle(GUI.skin.box);
                style.fontSize = 16;
                style.normal.textColor = Color.white;
                GUI.Box(new Rect(20f, Screen.height - 75f, Screen.width - 40f, 48f), _banner, style);
            }
        }

        /// <summary>
        /// Opening reloads the draft from the current config, so edits from an earlier opening that
        /// were never applied are discarded.
        /// </summary>
        private void ToggleMenu(string source)
        {
            _menuOpen = !_menuOpen;
            if (_menuOpen)
            {
                LoadDraft();
            }
            if (_log != null)
            {
                _log.LogInfo("Selector " + source + " " + (_menuOpen ? "abierto" : "cerrado") + ".");
            }
        }

        /// <summary>
        /// Window body. Clients see the same controls greyed out, can toggle vote mode locally, and
        /// can press vote buttons.
        /// </summary>
        private void DrawMenu(int id)
        {
            GUIStyle label = new GUIStyle(GUI.skin.label);
            label.wordWrap = true;
            label.fontSize = 14;

            GUILayout.BeginVertical();
            GUILayout.Label(IsHost
                ? "El anfitrion decide y sincroniza. Abre esto antes de iniciar la partida."
                : "Solo el anfitrion puede aplicar cambios; esta vista muestra tu estado local.", label);
            GUILayout.Space(8f);

            // Controls from here to the reset below are disabled for clients, so only the host
            // edits the modifiers, the intensity and the limit.
            GUI.enabled = IsHost;
            for (int i = 0; i < ModifierCatalog.All.Length; i++)
            {
                _draft[i] = GUILayout.Toggle(_draft[i], ModifierCatalog.Label(ModifierCatalog.All[i]));
            }

            GUILayout.Space(8f);
            GUILayout.Label("Intensidad: " + _draftIntensity + "   (1 suave / 2 caotica / 3 ridicula)");
            GUILayout.BeginHorizontal();
            // Each press is clamped, keeping intensity in 1..3 and the limit in 1..catalog size.
            if (GUILayout.Button("-", GUILayout.Width(35f)))
            {
                _draftIntensity = Clamp(_draftIntensity - 1, 1, 3);
            }
            if (GUILayout.Button("+", GUILayout.Width(35f)))
            {
                _draftIntensity = Clamp(_draftIntensity + 1, 1, 3);
            }
            GUILayout.Label("Maximo de modificaciones: " + _draftMaxActive);
            if (GUILayout.Button("-", GUILayout.Width(35f)))
            {
                _draftMaxActive = Clamp(_draftMaxActive - 1, 1, ModifierCatalog.All.Length);
            }
            if (GUILayout.Button("+", GUILayout.Width(35f)))
            {
                _draftMaxActive = Clamp(_draftMaxActive + 1, 1, ModifierCatalog.All.Length);
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;

            GUILayout.Space(10f);
            // This toggle stays enabled for clients, but only the host's ApplyDraft turns the
            // draft into config.
            _draftVoteMode = GUILayout.Toggle(_draftVoteMode, "Permitir votacion de reglas entre jugadores");
            GUILayout.Label("Las plataformas, objetos, portales y arena usan objetos propios del mod.", label);

            GUILayout.BeginHorizontal();
            GUI.enabled = IsHost;
            if (GUILayout.Button("Aplicar y sincronizar", GUILayout.Height(34f)))
            {
                ApplyDraft();
            }
            GUI.enabled = true;
            if (GUILayout.Button("Cerrar", GUILayout.Height(34f)))
            {
                _menuOpen = false;
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8f);
            if (_config != null)
            {
                GUILayout.Label("Estado: " + _config.Active.Length + " modificaciones | semilla " + _config.Seed + " | round " + _roundState.RoundNumber);
                GUILayout.Label("Ahora: " + DescribeRound());

                // Vote buttons need both VoteMode and the RuleVote modifier. The ids sent must
                // match the rules array in BuildRoundState, because WinnerVote counts only those.
                if (_config.VoteMode && _config.Has(ModifierCatalog.RuleVote))
                {
                    GUILayout.Space(6f);
                    GUILayout.Label("Vota la regla del siguiente round:");
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Gravedad")) { SubmitVote("heavy_gravity"); }
                    if (GUILayout.Button("Pequeños")) { SubmitVote("tiny_heroes"); }
                    if (GUILayout.Button("Gigantes")) { SubmitVote("giant_heroes"); }
                    if (GUILayout.Button("Huevitos")) { SubmitVote("no_egg_escape"); }
                    GUILayout.EndHorizontal();
                }
            }

            // The top 24 pixels of the window act as its drag handle.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Without a config, the draft resets to the clamped config defaults with nothing ticked.
        /// Otherwise it mirrors the live config.
        /// </summary>
        private void LoadDraft()
        {
            if (_config == null)
            {
                _draftMaxActive = Clamp(_defaultMaxModifiers.Value, 1, ModifierCatalog.All.Length);
                _draftIntensity = Clamp(_defaultIntensity.Value, 1, 3);
                _draftVoteMode = _defaultVoteMode.Value;
                for (int i = 0; i < _draft.Length; i++) { _draft[i] = false; }
                return;
            }

            _draftMaxActive = _config.MaxActive;
            _draftIntensity = _config.Intensity;
            _draftVoteMode = _config.VoteMode;
            for (int i = 0; i < ModifierCatalog.All.Length; i++)
            {
                _draft[i] = _config.Has(ModifierCatalog.All[i]);
            }
        }

        /// <summary>
        /// Host only. Checked modifiers are kept in catalog order up to the limit. With a limit of
        /// 2 and boxes 0, 3 and 5 ticked, 0 and 3 are chosen and 5 is dropped.
        /// </summary>
        private void ApplyDraft()
        {
            if (!IsHost)
            {
                return;
            }

            List<string> chosen = new List<string>();
            for (int i = 0; i < ModifierCatalog.All.Length; i++)
            {
                if (_draft[i] && chosen.Count < _draftMaxActive)
                {
                    chosen.Add(ModifierCatalog.All[i]);
                }
            }

            _config = new MatchConfig();
            // A configured seed of 0 means a fresh seed per apply: the current UTC ticks masked to
            // 31 bits, which is never negative.
            _config.Seed = _defaultSeed.Value == 0 ? (int)(DateTime.UtcNow.Ticks & 0x7fffffff) : _defaultSeed.Value;
            _config.Intensity = Clamp(_draftIntensity, 1, 3);
            _config.MaxActive = Clamp(_draftMaxActive, 1, ModifierCatalog.All.Length);
            _config.VoteMode = _draftVoteMode;
            _config.Active = chosen.ToArray();
            // A new config restarts the match. The round counter, the wins and the recorded-round
            // guard reset before the snapshot goes out.
            _roundState = new RoundState();
            _wins.Clear();
            _lastRecordedRound = -1;

            BroadcastSnapshot();
            ShowBanner("Reglas sincronizadas para todos. Ya pueden iniciar la partida.", 6f);
        }

        /// <summary>
        /// Replaces the config from values starting at index 0 and leaves the round state as it is.
        /// </summary>
        private void OnConfigEvent(object[] data)
        {
            _config = MatchConfig.FromNetwork(data, 0);
            ShowBanner("Reglas recibidas: " + _config.Active.Length + " modificaciones.", 4f);
        }

        /// <summary>
        /// Needs all eight values in BroadcastRound's order; a shorter payload is ignored. The
        /// state is marked Ready, which also ends the wait loop in OnRoundStart.
        /// </summary>
        private void OnRoundEvent(object[] data)
        {
            if (data == null || data.Length < 8)
            {
                return;
            }

            _roundState = new RoundState
            {
                RoundNumber = Convert.ToInt32(data[0]),
                EventId = Convert.ToString(data[1]),
                RuleId = Convert.ToString(data[2]),
                PunishmentTarget = Convert.ToInt32(data[3]),
                RivalA = Convert.ToInt32(data[4]),
                RivalB = Convert.ToInt32(data[5]),
                Champion = Convert.ToInt32(data[6]),
                BreakableIndex = Convert.ToInt32(data[7]),
                Ready = true
            };

            ApplyRoundState();
        }

        /// <summary>
        /// Layout from BroadcastSnapshot: 0-4 config, 5-12 round, 13 award, 14 encoded wins, 15
        /// round-active flag. The last two are optional, and the flag defaults to true.
        /// </summary>
        private void OnSnapshotEvent(object[] data)
        {
            if (data == null || data.Length < 14)
            {
                return;
            }

            _config = MatchConfig.FromNetwork(data, 0);
            // Reuses the round handler on the eight round values, so every snapshot also
            // re-applies the round.
            OnRoundEvent(new object[] { data[5], data[6], data[7], data[8], data[9], data[10], data[11], data[12] });
            _lastAward = Convert.ToString(data[13]);
            if (data.Length > 14) { DecodeWins(Convert.ToString(data[14])); }
            _roundActive = data.Length > 15 ? Convert.ToBoolean(data[15]) : true;
            // Between rounds the host sends inactive, so the effects just applied are undone
            // again.
            if (!_roundActive) { ResetRoundVisuals(); }
        }

        private void OnSnapshotRequest(object[] data)
        {
            if (IsHost && _config != null)
            {
                BroadcastSnapshot();
            }
        }

        /// <summary>
        /// Host only, and only with vote mode on. It stores the sender's choice by actor number as
        /// it arrives; WinnerVote later discards ids that are not valid rules.
        /// </summary>
        private void OnVoteEvent(object[] data)
        {
            if (!IsHost || data == null || data.Length < 2 || _config == null || !_config.VoteMode)
            {
                return;
            }

            int player = Convert.ToInt32(data[0]);
            string rule = Convert.ToString(data[1]);
            _votes[player] = rule;
            ShowBanner("Voto recibido para " + rule + ".", 3f);
        }

        private void SubmitVote(string rule)
        {
            if (_config == null || !_config.VoteMode)
            {
                return;
            }

            // Falls back to 0 when there is no local player object.
            int actorNumber = PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
            // The host writes its own vote into the table directly. A client's vote reaches the
            // host's table only through EventVote.
            if (IsHost)
            {
                _votes[actorNumber] = rule;
            }
            else if (CanRaiseNetworkEvent)
            {
                NetworkingManager.RaiseEvent(EventVote, actorNumber, rule);
            }

            ShowBanner("Voto guardado: " + rule + ".", 3f);
        }

        /// <summary>
        /// Values go out in the index order OnRoundEvent reads. Changing one side without the other
        /// shifts every field.
        /// </summary>
        private void BroadcastRound()
        {
            if (!CanRaiseNetworkEvent)
            {
                return;
            }

            NetworkingManager.RaiseEvent(
                EventRound,
                _roundState.RoundNumber,
                _roundState.EventId,
                _roundState.RuleId,
                _roundState.PunishmentTarget,
                _roundState.RivalA,
                _roundState.RivalB,
                _roundState.Champion,
                _roundState.BreakableIndex
            );
        }

        /// <summary>
        /// Order must match OnSnapshotEvent: five config values, eight round values, award, encoded
        /// wins, then the active flag.
        /// </summary>
        private void BroadcastSnapshot()
        {
            if (_config == null || !CanRaiseNetworkEvent)
            {
                return;
            }

            NetworkingManager.RaiseEvent(
                EventSnapshot,
                _config.Seed,
                _config.EncodeActive(),
                _config.Intensity,
                _config.MaxActive,
                _config.VoteMode,
                _roundState.RoundNumber,
                _roundState.EventId,
                _roundState.RuleId,
                _roundState.PunishmentTarget,
                _roundState.RivalA,
                _roundState.RivalB,
                _roundState.Champion,
                _roundState.BreakableIndex,
                _lastAward,
                EncodeWins(),
                _roundActive
            );
        }

        /// <summary>
        /// Opens the rule window for the host when a game starts with no rules applied yet.
        /// </summary>
        private IEnumerator OnGameStart(IGameModeHandler handler)
        {
            if (_config == null && IsHost)
            {
                _menuOpen = true;
                LoadDraft();
                ShowBanner("Elige las modificaciones con F8 antes de seguir.", 6f);
            }
            yield break;
        }

        /// <summary>
        /// _config is kept, so the same rules carry into the next game. Round, wins, recorded-round
        /// guard, effects and the anchor kit are all cleared.
        /// </summary>
        private IEnumerator OnGameEnd(IGameModeHandler handler)
        {
            _roundActive = false;
            ResetRoundVisuals();
            _roundState = new RoundState();
            _wins.Clear();
            _lastRecordedRound = -1;
            DestroyCompatibleAnchors();
            yield break;
        }

        /// <summary>
        /// Only the host credits points; clients get the totals through snapshots.
        /// </summary>
        private IEnumerator OnPointEnd(IGameModeHandler handler)
        {
            if (IsHost && _config != null)
            {
                RecordWinner();
            }
            yield break;
        }

        /// <summary>
        /// Resets the previous round's effects, makes sure anchors exist, obtains this round's
        /// state from the host or builds it, then applies it and marks the round active.
        /// </summary>
        private IEnumerator OnRoundStart(IGameModeHandler handler)
        {
            if (_config != null)
            {
                // The round is inactive while it is set up, so Update's map effects pause until
                // the apply is done.
                _roundActive = false;
                ResetRoundVisuals();
                EnsureCompatibleAnchors();
                _roundStartedAt = Time.time;
                // The last round's state no longer counts: the host builds the new one, clients wait
                // for it.
                _roundState.Ready = false;
                if (IsHost)
                {
                    _roundState = BuildRoundState();
                    BroadcastRound();
                }

                // Clients poll once per frame, for up to two seconds, for the host's round event.
                // The host's own state is already Ready, so it passes straight through.
                float deadline = Time.time + 2f;
                while (!_roundState.Ready && Time.time < deadline)
                {
                    yield return null;
                }

                // If nothing arrived, the round is built locally from the same seed and the same
                // previous round number the host uses.
                if (!_roundState.Ready)
                {
                    _roundState = BuildRoundState();
                }

                ApplyRoundState();
                _roundActive = true;
            }
        }

        /// <summary>
        /// Each machine computes the award from its own copy of wins and seed. The host then
        /// snapshots the inactive state so that clients reset as well.
        /// </summary>
        private IEnumerator OnRoundEnd(IGameModeHandler handler)
        {
            _roundActive = false;
            if (_config != null && _config.Has(ModifierCatalog.AbsurdAwards))
            {
                _lastAward = BuildAward();
                ShowBanner(_lastAward, 8f);
            }

            ResetRoundVisuals();
            if (IsHost && _config != null)
            {
                BroadcastSnapshot();
            }
            yield break;
        }

        /// <summary>
        /// Derives the next round from the previous round number, the current wins, the pending
        /// votes, the current players and a seeded generator.
        /// </summary>
        private RoundState BuildRoundState()
        {
            RoundState next = new RoundState();
            next.RoundNumber = _roundState.RoundNumber + 1;
            next.Champion = FindChampion();

            // The seed mixes the config seed, the new round number and intensity, so one config
            // gives the same draws for a given round number. The draws below happen in a fixed
            // order; reordering them or adding one shifts every later pick for that seed.
            System.Random random = new System.Random((_config.Seed ^ (next.RoundNumber * 7919)) + (_config.Intensity * 31));

            if (_config.Has(ModifierCatalog.RandomEvents))
            {
                string[] events = { "low_gravity", "moon_jump", "giant_players", "tiny_players", "egg_storm" };
                next.EventId = events[random.Next(events.Length)];
            }

            if (_config.Has(ModifierCatalog.RuleVote))
            {
                string[] rules = { "heavy_gravity", "tiny_heroes", "giant_heroes", "no_egg_escape" };
                // Player votes take priority. The generator decides only when no valid vote
                // exists.
                next.RuleId = WinnerVote(rules);
                if (string.IsNullOrEmpty(next.RuleId))
                {
                    next.RuleId = rules[random.Next(rules.Length)];
                }
                // Votes count for one round only.
                _votes.Clear();
            }

            List<Player> players = CurrentPlayers();
            if (_config.Has(ModifierCatalog.PunishmentRoulette) && players.Count > 0)
            {
                // Stores the player's playerID, not its list index.
                next.PunishmentTarget = players[random.Next(players.Count)].playerID;
            }

            if (_config.Has(ModifierCatalog.Rivalries) && players.Count > 1)
            {
                // Picks two different players without retrying: the second index is drawn from one
                // fewer slot and shifted past the first. With 3 players and firstIndex 1, a draw
                // of 0 stays 0 and a draw of 1 becomes 2.
                int firstIndex = random.Next(players.Count);
                int secondIndex = random.Next(players.Count - 1);
                if (secondIndex >= firstIndex)
                {
                    secondIndex++;
                }
                next.RivalA = players[firstIndex].playerID;
                next.RivalB = players[secondIndex].playerID;
            }

            // Drawn last, so turning destructible objects on or off does not change the picks
            // above it.
            next.BreakableIndex = ChooseBreakableIndex(random);
            next.Ready = true;
            return next;
        }

        /// <summary>
        /// Counts votes whose value matches a rule ignoring case, then returns the rule with the
        /// most votes. It returns an empty string when no vote matches.
        /// </summary>
        private string WinnerVote(string[] rules)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (KeyValuePair<int, string> vote in _votes)
            {
                for (int i = 0; i < rules.Length; i++)
                {
                    if (string.Equals(vote.Value, rules[i], StringComparison.OrdinalIgnoreCase))
                    {
                        counts[rules[i]] = counts.ContainsKey(rules[i]) ? counts[rules[i]] + 1 : 1;
                    }
                }
            }

            // Strict greater-than means ties go to the rule listed first. A 1-1 tie between
            // heavy_gravity and tiny_heroes picks heavy_gravity.
            string winner = string.Empty;
            int best = 0;
            foreach (string rule in rules)
            {
                int score = counts.ContainsKey(rule) ? counts[rule] : 0;
                if (score > best)
                {
                    best = score;
                    winner = rule;
                }
            }
            return winner;
        }

        /// <summary>
        /// Applies the event, then the vote rule, then the per-player and map modifiers the config
        /// enables, and finally shows the round summary. It does nothing until the state is Ready.
        /// </summary>
        private void ApplyRoundState()
        {
            if (!_roundState.Ready)
            {
                return;
            }

            // A round applied again (the host's event, the round start, each snapshot) starts from
            // the pre-round appearance, so its scaling never compounds.
            ResetRoundVisuals();
            ProjectileScaleMultiplier = 1f;

            // Gravity and projectile values are assigned from the base rather than multiplied, so
            // ApplyRule below overrides the event for them. low_gravity then heavy_gravity gives
            // 1.75 times base gravity, and egg_storm then no_egg_escape leaves 1.5.
            switch (_roundState.EventId)
            {
                case "low_gravity":
                    Physics2D.gravity = _baseGravity * 0.45f;
                    break;
                case "moon_jump":
                    Physics2D.gravity = _baseGravity * 0.18f;
                    break;
                case "giant_players":
                    ScaleAllPlayers(1.35f);
                    break;
                case "tiny_players":
                    ScaleAllPlayers(0.72f);
                    break;
                case "egg_storm":
                    ProjectileScaleMultiplier = 1.8f;
                    break;
            }

            // Scaling, unlike gravity, multiplies the current scale. giant_players (1.35) followed
            // by tiny_heroes (0.78) leaves players at about 1.053 of their pre-round size.
            ApplyRule(_roundState.RuleId);

            if (_config != null && _config.Has(ModifierCatalog.ChampionTarget))
            {
                ApplyChampionTarget(_roundState.Champion);
            }

            if (_config != null && _config.Has(ModifierCatalog.Rivalries))
            {
                ApplyRivalry(_roundState.RivalA, _roundState.RivalB);
            }

            if (_config != null && _config.Has(ModifierCatalog.PunishmentRoulette))
            {
                ApplyPunishment(_roundState.PunishmentTarget);
            }

            if (_config != null && _config.Has(ModifierCatalog.DestructibleObjects))
            {
                ApplyBreakable(_roundState.BreakableIndex);
            }

            // Caches are rebuilt on every apply because ResetRoundVisuals empties the platform and
            // portal lists.
            if (_config != null && _config.Has(ModifierCatalog.MovingPlatforms)) { CachePlatforms(); }
            if (_config != null && _config.Has(ModifierCatalog.UnstablePortals)) { CachePortals(); }
            ShowBanner("Round " + _roundState.RoundNumber + ": " + DescribeRound(), 8f);
        }

        /// <summary>
        /// An unknown or empty rule id changes nothing.
        /// </summary>
        private void ApplyRule(string rule)
        {
            switch (rule)
            {
                case "heavy_gravity":
                    Physics2D.gravity = _baseGravity * 1.75f;
                    break;
                case "tiny_heroes":
                    ScaleAllPlayers(0.78f);
                    break;
                case "giant_heroes":
                    ScaleAllPlayers(1.25f);
                    break;
                case "no_egg_escape":
                    ProjectileScaleMultiplier = 1.5f;
                    break;
            }
        }

        /// <summary>
        /// Returns unchanged when no current player has this id. The 1.12 factor stacks on any
        /// event scaling already applied: giant_players then champion gives about 1.512.
        /// </summary>
        private void ApplyChampionTarget(int id)
        {
            Player champion = FindPlayer(id);
            if (champion == null)
            {
                return;
            }
            // When an earlier modifier already scaled this player in the same round, its capture
            // stays, so the reset still returns to the true pre-round size.
            RememberAppearance(champion.gameObject);
            champion.transform.localScale = champion.transform.localScale * 1.12f;
            Tint(champion.gameObject, new Color(1f, 0.82f, 0.12f, 1f));
        }

        /// <summary>
        /// Either side may be missing; each player that is found is tinted on its own. Tint records
        /// the appearance itself.
        /// </summary>
        private void ApplyRivalry(int a, int b)
        {
            Player first = FindPlayer(a);
            Player second = FindPlayer(b);
            if (first != null)
            {
                Tint(first.gameObject, new Color(0.85f, 0.2f, 1f, 1f));
            }
            if (second != null)
            {
                Tint(second.gameObject, new Color(0.15f, 0.9f, 1f, 1f));
            }
        }

        /// <summary>
        /// Shrinks the target to 0.78 of its current scale and tints it. Stacked with tiny_heroes
        /// this gives about 0.608.
        /// </summary>
        private void ApplyPunishment(int id)
        {
            Player target = FindPlayer(id);
            if (target == null)
            {
                return;
            }
            RememberAppearance(target.gameObject);
            target.transform.localScale = target.transform.localScale * 0.78f;
            Tint(target.gameObject, new Color(1f, 0.3f, 0.3f, 1f));
        }

        /// <summary>
        /// Undoes every round effect: base gravity, projectile multiplier, recorded scales and
        /// colors, map objects, and the camera size when the shrinking arena captured it.
        /// </summary>
        private void ResetRoundVisuals()
        {
            Physics2D.gravity = _baseGravity;
            ProjectileScaleMultiplier = 1f;

            foreach (KeyValuePair<GameObject, Vector3> pair in _originalScales)
            {
                if (pair.Key != null)
                {
                    pair.Key.transform.localScale = pair.Value;
                }
            }

            foreach (KeyValuePair<GameObject, Color[]> pair in _originalColors)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                SpriteRenderer[] renderers = pair.Key.GetComponentsInChildren<SpriteRenderer>(true);
                // Colors are matched to renderers by position in GetComponentsInChildren. If the
                // child count changed, only the overlapping indices are restored.
                for (int i = 0; i < renderers.Length && i < pair.Value.Length; i++)
                {
                    renderers[i].color = pair.Value[i];
                }
            }

            // Clearing lets the next round capture fresh originals.
            _originalScales.Clear();
            _originalColors.Clear();
            RestoreMapObjects();
            if (_baseCameraCaptured && Camera.main != null) { Camera.main.orthographicSize = _baseCameraSize; }
            _baseCameraCaptured = false;
        }

        /// <summary>
        /// Keeps only the first capture per object per round, so several modifiers stacking on one
        /// player still restore to the size and colors it had before the round.
        /// </summary>
        private void RememberAppearance(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            if (!_originalScales.ContainsKey(target))
            {
                _originalScales[target] = target.transform.localScale;
            }

            if (!_originalColors.ContainsKey(target))
            {
                // Inactive children are included so that the restore covers the same renderer list
                // Tint changes.
                SpriteRenderer[] renderers = target.GetComponentsInChildren<SpriteRenderer>(true);
                Color[] colors = new Color[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    colors[i] = renderers[i].color;
                }
                _originalColors[target] = colors;
            }
        }

        /// <summary>
        /// Multiplies every current player's scale after recording its original.
        /// </summary>
        private void ScaleAllPlayers(float amount)
        {
            List<Player> players = CurrentPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                RememberAppearance(players[i].gameObject);
                players[i].transform.localScale = players[i].transform.localScale * amount;
            }
        }

        /// <summary>
        /// Each call moves every renderer 70% of the way from its current color. A second tint on
        /// the same player blends with the first: white tinted gold becomes (1, 0.874, 0.384), and
        /// the next tint starts from there.
        /// </summary>
        private void Tint(GameObject target, Color color)
        {
            RememberAppearance(target);
            SpriteRenderer[] renderers = target.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].color = Color.Lerp(renderers[i].color, color, 0.7f);
            }
        }

        /// <summary>
        /// Rebuilds the list from every active object whose name contains the platform tag,
        /// ignoring case. Map-made and mod-made anchors are treated alike.
        /// </summary>
        private void CachePlatforms()
        {
            _platforms.Clear();
            GameObject[] objects = FindObjectsOfType<GameObject>();
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject item = objects[i];
                if (item == null || !item.activeInHierarchy || item.name.IndexOf("HuevitoPlatform", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // The origin is recorded only the first time, so a search made while the platform
                // is displaced does not move its anchor point.
                if (!_platformOrigins.ContainsKey(item)) { _platformOrigins[item] = item.transform.position; }
                _platforms.Add(item);
            }
            if (_platforms.Count == 0) { ShowBanner("Plataformas moviles: este mapa no tiene anclas HuevitoPlatform.", 5f); }
        }

        /// <summary>
        /// Spawns the mod's own anchor objects once per kit, and only when the config option is on
        /// and at least one map modifier is active. Positions follow the main camera.
        /// </summary>
        private void EnsureCompatibleAnchors()
        {
            if (_autoSpawnCompatibleAnchors == null || !_autoSpawnCompatibleAnchors.Value || _config == null)
            {
                return;
            }
            if (!_config.Has(ModifierCatalog.MovingPlatforms) && !_config.Has(ModifierCatalog.DestructibleObjects) && !_config.Has(ModifierCatalog.UnstablePortals))
            {
                return;
            }
            if (_compatibleKit != null)
            {
                return;
            }

            // With camera size 5 at the origin: platform at y -2.9, breakable at y 1.75, portals
            // at x ±6.75. Without a camera, size 4 gives half-width 5.4.
            _compatibleKit = new GameObject("HuevitoCompatibleArena");
            Camera camera = Camera.main;
            Vector3 center = camera == null ? Vector3.zero : camera.transform.position;
            float size = camera == null ? 4f : camera.orthographicSize;
            center.z = 0f;
            float halfWidth = Mathf.Max(3.2f, size * 1.35f);
            if (_config.Has(ModifierCatalog.MovingPlatforms))
            {
                CreateAnchor("HuevitoPlatform_Compat", center + new Vector3(0f, -size * 0.58f, 0f), new Vector2(2.2f, 0.25f), new Color(0.25f, 0.9f, 1f, 1f), false);
            }
            if (_config.Has(ModifierCatalog.DestructibleObjects))
            {
                CreateAnchor("HuevitoBreakable_Compat", center + new Vector3(0f, size * 0.35f, 0f), new Vector2(0.7f, 0.7f), new Color(1f, 0.55f, 0.15f, 1f), false);
            }
            if (_config.Has(ModifierCatalog.UnstablePortals))
            {
                CreateAnchor("HuevitoPortal_A_Compat", center + new Vector3(-halfWidth, 0f, 0f), new Vector2(0.85f, 1.8f), new Color(0.85f, 0.2f, 1f, 0.65f), true);
                CreateAnchor("HuevitoPortal_B_Compat", center + new Vector3(halfWidth, 0f, 0f), new Vector2(0.85f, 1.8f), new Color(0.15f, 0.9f, 1f, 0.65f), true);
            }
            ShowBanner("Kit de arena Huevito creado: sus objetos son propios y no modifican colliders externos.", 5f);
            // The lists are refreshed right away so the new anchors are picked up this round.
            if (_config.Has(ModifierCatalog.MovingPlatforms)) { CachePlatforms(); }
            if (_config.Has(ModifierCatalog.DestructibleObjects)) { CacheBreakables(); }
            if (_config.Has(ModifierCatalog.UnstablePortals)) { CachePortals(); }
        }

        /// <summary>
        /// Builds a child of the kit with a box collider, a tinted solid sprite, and a scale equal
        /// to the requested world size. Names containing the breakable tag also get
        /// BreakableAnchor.
        /// </summary>
        private GameObject CreateAnchor(string name, Vector3 position, Vector2 size, Color color, bool trigger)
        {
            GameObject anchor = new GameObject(name);
            anchor.transform.SetParent(_compatibleKit.transform);
            anchor.transform.position = position;
            BoxCollider2D collider = anchor.AddComponent<BoxCollider2D>();
            // A unit collider scaled by the transform ends up matching the one-unit sprite, so its
            // world size equals the size argument.
            collider.size = Vector2.one;
            collider.isTrigger = trigger;
            SpriteRenderer renderer = anchor.AddComponent<SpriteRenderer>();
            renderer.sprite = SolidSprite;
            renderer.color = color;
            anchor.transform.localScale = new Vector3(size.x, size.y, 1f);
            if (name.IndexOf("HuevitoBreakable", StringComparison.OrdinalIgnoreCase) >= 0) { anchor.AddComponent<BreakableAnchor>(); }
            return anchor;
        }

        /// <summary>
        /// Lazily builds one shared 1x1 white sprite at one pixel per unit with a centered pivot.
        /// Each anchor colors it through its renderer.
        /// </summary>
        private Sprite SolidSprite
        {
            get
            {
                if (_solidSprite != null) { return _solidSprite; }
                Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                _solidSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                return _solidSprite;
            }
        }

        /// <summary>
        /// Destroy removes the kit and its children. All caches and origins tied to it are cleared
        /// with it, so the next EnsureCompatibleAnchors starts fresh.
        /// </summary>
        private void DestroyCompatibleAnchors()
        {
            if (_compatibleKit != null) { Destroy(_compatibleKit); }
            _compatibleKit = null;
            _platforms.Clear();
            _breakables.Clear();
            _portalsA.Clear();
            _portalsB.Clear();
            _platformOrigins.Clear();
            _breakableActive.Clear();
        }

        /// <summary>
        /// Moves each platform along a loop around its origin: ±1.4 horizontally and ±0.45
        /// vertically, phase-shifted 0.9 radians per list index. Platform 0 starts each round at
        /// offset (0, 0.45).
        /// </summary>
        private void UpdateMovingPlatforms()
        {
            if (_config == null || !_config.Has(ModifierCatalog.MovingPlatforms)) { return; }
            for (int i = 0; i < _platforms.Count; i++)
            {
                GameObject platform = _platforms[i];
                if (platform == null) { continue; }
                // Every list entry has an origin, because CachePlatforms adds both together.
                Vector3 origin = _platformOrigins[platform];
                float phase = i * 0.9f;
                platform.transform.position = origin + new Vector3(Mathf.Sin((Time.time - _roundStartedAt) * 1.4f + phase) * 1.4f, Mathf.Cos((Time.time - _roundStartedAt) * 1.1f + phase) * 0.45f, 0f);
            }
        }

        /// <summary>
        /// Collects active objects whose names contain the A or B portal tag, ignoring case.
        /// </summary>
        private void CachePortals()
        {
            _portalsA.Clear();
            _portalsB.Clear();
            GameObject[] objects = FindObjectsOfType<GameObject>();
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject item = objects[i];
                if (item == null || !item.activeInHierarchy) { continue; }
                if (item.name.IndexOf("HuevitoPortal_A", StringComparison.OrdinalIgnoreCase) >= 0) { _portalsA.Add(item); }
                if (item.name.IndexOf("HuevitoPortal_B", StringComparison.OrdinalIgnoreCase) >= 0) { _portalsB.Add(item); }
            }
            if (_portalsA.Count == 0 || _portalsB.Count == 0) { ShowBanner("Portales inestables: faltan anclas HuevitoPortal_A/B en este mapa.", 5f); }
        }

        /// <summary>
        /// Teleports each player standing inside a portal end to its paired end, trying A to B
        /// first and then B to A.
        /// </summary>
        private void UpdatePortals()
        {
            if (_config == null || !_config.Has(ModifierCatalog.UnstablePortals) || _portalsA.Count == 0 || _portalsB.Count == 0) { return; }
            List<Player> players = CurrentPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                int id = player.playerID;
                // The 1.2 second cooldown stops a player who lands on the paired portal from being
                // sent straight back.
                if (_portalCooldown.ContainsKey(id) && Time.time < _portalCooldown[id]) { continue; }
                GameObject destination = PortalDestination(player.transform.position, _portalsA, _portalsB);
                if (destination == null) { destination = PortalDestination(player.transform.position, _portalsB, _portalsA); }
                if (destination == null) { continue; }
                // Lands 0.6 units above the destination's center.
                player.transform.position = destination.transform.position + Vector3.up * 0.6f;
                _portalCooldown[id] = Time.time + 1.2f;
            }
        }

        /// <summary>
        /// Tests the player's position against each source collider's bounding box. A hit on source
        /// i maps to destination i modulo the count: with three A portals and two B portals, A2
        /// leads to B0.
        /// </summary>
        private GameObject PortalDestination(Vector3 position, List<GameObject> source, List<GameObject> destination)
        {
            for (int i = 0; i < source.Count; i++)
            {
                Collider2D collider = source[i].GetComponent<Collider2D>();
                if (collider != null && collider.bounds.Contains(position))
                {
                    return destination[i % destination.Count];
                }
            }
            return null;
        }

        /// <summary>
        /// Zooms the main camera from its captured size toward 62% of it, never below 2.6, over the
        /// first 32 seconds of the round. A base size of 10 reaches 8.1 at 16 seconds and 6.2 at 32
        /// seconds.
        /// </summary>
        private void UpdateShrinkingArena()
        {
            if (_config == null || !_config.Has(ModifierCatalog.ShrinkingArena) || Camera.main == null) { return; }
            if (!_baseCameraCaptured) { _baseCameraSize = Camera.main.orthographicSize; _baseCameraCaptured = true; }
            float elapsed = Mathf.Clamp01((Time.time - _roundStartedAt) / 32f);
            Camera.main.orthographicSize = Mathf.Lerp(_baseCameraSize, Mathf.Max(2.6f, _baseCameraSize * 0.62f), elapsed);
        }

        /// <summary>
        /// Disables the breakable picked for this round. An index of -1 or one beyond the local
        /// list is skipped.
        /// </summary>
        private void ApplyBreakable(int index)
        {
            if (_breakables.Count == 0) { CacheBreakables(); }
            if (index < 0 || index >= _breakables.Count) { return; }
            _breakables[index].SetActive(false);
        }

        /// <summary>
        /// Rebuilds the list from active objects whose names contain the breakable tag, recording
        /// each as originally active on first sight.
        /// </summary>
        private void CacheBreakables()
        {
            _breakables.Clear();
            GameObject[] objects = FindObjectsOfType<GameObject>();
            for (int i = 0; i < objects.Length; i++)
            {
                GameObject item = objects[i];
                if (item == null || !item.activeInHierarchy || item.name.IndexOf("HuevitoBreakable", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                _breakables.Add(item);
                if (!_breakableActive.ContainsKey(item)) { _breakableActive[item] = true; }
            }
            if (_breakables.Count == 0) { ShowBanner("Objetos destructibles: este mapa no tiene anclas HuevitoBreakable.", 5f); }
        }

        /// <summary>
        /// Refreshes the list and draws an index only when the modifier is on and a breakable
        /// exists; otherwise it returns -1.
        /// </summary>
        private int ChooseBreakableIndex(System.Random random)
        {
            if (_config == null || !_config.Has(ModifierCatalog.DestructibleObjects)) { return -1; }
            CacheBreakables();
            return _breakables.Count == 0 ? -1 : random.Next(_breakables.Count);
        }

        /// <summary>
        /// Returns platforms to their origins and breakables to their recorded active state, then
        /// empties the platform and portal lists for the next apply to rebuild.
        /// </summary>
        private void RestoreMapObjects()
        {
            foreach (KeyValuePair<GameObject, Vector3> pair in _platformOrigins)
            {
                if (pair.Key != null) { pair.Key.transform.position = pair.Value; }
            }
            foreach (KeyValuePair<GameObject, bool> pair in _breakableActive)
            {
                if (pair.Key != null) { pair.Key.SetActive(pair.Value); }
            }
            _platforms.Clear(); _portalsA.Clear(); _portalsB.Clear();
        }

        /// <summary>
        /// Credits at most one point per round number, and only when exactly one player is alive.
        /// </summary>
        private void RecordWinner()
        {
            if (_roundState.RoundNumber == _lastRecordedRound)
            {
                return;
            }

            Player winner = FindLikelyWinner();
            if (winner == null)
            {
                return;
            }

            _lastRecordedRound = _roundState.RoundNumber;
            int id = winner.playerID;
            _wins[id] = _wins.ContainsKey(id) ? _wins[id] + 1 : 1;
            ShowBanner("Punto para jugador " + (id + 1) + ". Lleva " + _wins[id] + " victoria(s).", 4f);
        }

        /// <summary>
        /// Returns the only living player. With zero or several alive it returns null, and no point
        /// is recorded.
        /// </summary>
        private Player FindLikelyWinner()
        {
            List<Player> players = CurrentPlayers();
            Player winner = null;
            int alive = 0;
            for (int i = 0; i < players.Count; i++)
            {
                if (!IsDead(players[i]))
                {
                    winner = players[i];
                    alive++;
                }
            }
            return alive == 1 ? winner : null;
        }

        /// <summary>
        /// Returns the playerID with the most wins, or -1 when no one has won. Ties go to whichever
        /// entry the dictionary yields first.
        /// </summary>
        private int FindChampion()
        {
            int best = -1;
            int score = -1;
            foreach (KeyValuePair<int, int> pair in _wins)
            {
                if (pair.Value > score)
                {
                    best = pair.Key;
                    score = pair.Value;
                }
            }
            return best;
        }

        /// <summary>
        /// Encodes wins as id:count pairs joined by a bar, for example "0:2|3:1". An empty table
        /// gives an empty string.
        /// </summary>
        private string EncodeWins()
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<int, int> pair in _wins)
            {
                parts.Add(pair.Key + ":" + pair.Value);
            }
            return string.Join("|", parts.ToArray());
        }

        /// <summary>
        /// Replaces the local table from the encoded string, skipping any part that is not two
        /// integers around a colon.
        /// </summary>
        private void DecodeWins(string encoded)
        {
            _wins.Clear();
            if (string.IsNullOrEmpty(encoded))
            {
                return;
            }

            string[] parts = encoded.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string[] pair = part.Split(new char[] { ':' });
                int player;
                int wins;
                if (pair.Length == 2 && int.TryParse(pair[0], out player) && int.TryParse(pair[1], out wins))
                {
                    _wins[player] = wins;
                }
            }
        }

        /// <summary>
        /// Picks an award text from the seed and round number. Seed 2600 in round 2 gives (2600 +
        /// 34) mod 4 = 2, the third text. Math.Abs keeps negative seeds in range.
        /// </summary>
        private string BuildAward()
        {
            int champion = FindChampion();
            if (champion < 0)
            {
                return "Premio absurdo: todos ganaron moralmente.";
            }

            string[] awards = { "Premio al rey de la yema", "Medalla al campeon sospechoso", "Trofeo al ultimo que miro la pantalla", "Copa de oro imaginaria" };
            int index = Math.Abs((_config.Seed + _roundState.RoundNumber * 17) % awards.Length);
            return awards[index] + ": jugador " + (champion + 1) + ".";
        }

        /// <summary>
        /// Searches the loaded assemblies for one specific external card-effect type and prefixes
        /// its SetFont method, so that method's body is skipped. Failures are logged as warnings,
        /// and the patch is retried on the next Update.
        /// </summary>
        private void PatchExternalCompatibility()
        {
            try
            {
                Type effectType = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int assemblyIndex = 0; assemblyIndex < assemblies.Length && effectType == null; assemblyIndex++)
                {
                    effectType = assemblies[assemblyIndex].GetType("CardsPlusPlugin.Cards.Cyberpunk.CyberCardEffect", false);
                }
                MethodInfo target = effectType == null ? null : AccessTools.Method(effectType, "SetFont");
                if (target == null) { return; }
                MethodInfo skip = typeof(ChaosDirector).GetMethod("SkipCardsPlusBrokenFont", BindingFlags.Static | BindingFlags.NonPublic);
                new Harmony("com.sampledev.rounds.huevito-rey.compat").Patch(target, prefix: new HarmonyMethod(skip));
                _cardsPlusPatched = true;
                if (_log != null) { _log.LogInfo("Compatibilidad: se evita el SetFont incompatible de CardsPlus Cyberpunk; se conserva la carta con su fuente por defecto."); }
            }
            catch (Exception error)
            {
                if (_log != null) { _log.LogWarning("Compatibilidad CardsPlus no aplicada: " + error.Message); }
            }
        }

        /// <summary>
        /// Harmony skips the original method when a bool prefix returns false.
        /// </summary>
        private static bool SkipCardsPlusBrokenFont() { return false; }

        /// <summary>
        /// Builds the banner text from the round fields and shows players one-based. Example:
        /// "low_gravity tiny_heroes campeon 2".
        /// </summary>
        private string DescribeRound()
        {
            string result = string.Empty;
            if (_roundState.EventId != "none") { result += _roundState.EventId + " "; }
            if (_roundState.RuleId != "none") { result += _roundState.RuleId + " "; }
            if (_roundState.Champion >= 0) { result += "campeon " + (_roundState.Champion + 1) + " "; }
            if (_roundState.RivalA >= 0) { result += "rivalidad " + (_roundState.RivalA + 1) + " vs " + (_roundState.RivalB + 1) + " "; }
            if (_roundState.PunishmentTarget >= 0) { result += "castigo para " + (_roundState.PunishmentTarget + 1); }
            return string.IsNullOrEmpty(result) ? "sin modificador especial" : result.Trim();
        }

        /// <summary>
        /// Returns a fresh list of the manager's non-null players, or an empty list when the
        /// manager or its list is missing.
        /// </summary>
        private List<Player> CurrentPlayers()
        {
            List<Player> list = new List<Player>();
            if (PlayerManager.instance == null || PlayerManager.instance.players == null)
            {
                return list;
            }
            for (int i = 0; i < PlayerManager.instance.players.Count; i++)
            {
                if (PlayerManager.instance.players[i] != null)
                {
                    list.Add(PlayerManager.instance.players[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Linear lookup by playerID; returns null when no current player has that id.
        /// </summary>
        private Player FindPlayer(int id)
        {
            List<Player> players = CurrentPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].playerID == id)
                {
                    return players[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Probes by reflection for a dead flag on the player, then on its data, then isDead or
        /// dead on data.health. It takes the first boolean found and treats the player as alive
        /// when none exists.
        /// </summary>
        private bool IsDead(Player player)
        {
            object value;
            if (TryMember(player, "dead", out value) && value is bool)
            {
                return (bool)value;
            }
            if (player.data != null && TryMember(player.data, "dead", out value) && value is bool)
            {
                return (bool)value;
            }
            if (player.data != null && TryMember(player.data, "health", out value) && value != null)
            {
                object health = value;
                if (TryMember(health, "dead", out value) && value is bool)
                {
                    return (bool)value;
                }
                if (TryMember(health, "isDead", out value) && value is bool)
                {
                    return (bool)value;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads an instance field, or else a property without index parameters, public or not. It
        /// returns true even when the value is null, so callers check the type.
        /// </summary>
        private static bool TryMember(object target, string name, out object value)
        {
            value = null;
            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                value = field.GetValue(target);
                return true;
            }

            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                value = property.GetValue(target, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only one banner shows at a time, so a newer call replaces the text and the expiry. Every
        /// banner is also logged.
        /// </summary>
        private void ShowBanner(string text, float seconds)
        {
            _banner = text;
            _bannerUntil = Time.time + seconds;
            if (_log != null)
            {
                _log.LogInfo(text);
            }
        }

        /// <summary>
        /// Clamp(5, 1, 3) returns 3 and Clamp(0, 1, 3) returns 1.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// Placed on breakable anchors. The first collision or trigger contact deactivates the
        /// object, and the flag makes later calls do nothing.
        /// </summary>
        private sealed class BreakableAnchor : MonoBehaviour
        {
            private bool _broken;
            private void OnCollisionEnter2D(Collision2D collision) { Break(); }
            private void OnTriggerEnter2D(Collider2D collider) { Break(); }
            private void Break() { if (_broken) { return; } _broken = true; gameObject.SetActive(false); }
        }
    }
}
