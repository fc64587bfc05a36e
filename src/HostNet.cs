/*
 * Keeps one persistent Photon callback object that syncs the mod's settings and drop visuals
 * between the room's master client and the other players, all over a single custom event code. The
 * master sends a config snapshot when it joins, when it becomes master, half a second after a
 * player enters, and when a client asks for one. It also relays helicopter and crate playback
 * parameters. A non-master client asks for the config when it joins and repeats the request every
 * two seconds. If no valid message from the master arrives within twelve seconds, it falls back to
 * VanillaHostMode.
 */
using System;
using System.Collections;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Care_Packages
{
    internal sealed class HostNet : MonoBehaviour, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Every payload is an object array that begins with ProtocolVersion and a sub-type byte.
        /// Receivers drop arrays whose version differs, so peers using a different layout ignore
        /// each other even though they share this code.
        /// </summary>
        internal const byte EventCode = 183;
        internal const int ProtocolVersion = 6;
        private const byte SubConfig = 1;
        private const byte SubConfigRequest = 2;
        private const byte SubHeli = 3;
        private const byte SubCrate = 4;
        private const float HostSyncTimeoutSeconds = 12f;
        private const float HostSyncRetrySeconds = 2f;
        /// <summary>
        /// HostModConfirmed becomes true when the local player is master or when any accepted
        /// message arrives from the master. VanillaHostMode is set only when the watch coroutine
        /// times out. Both flags are cleared on leaving a room and on a master switch.
        /// </summary>
        internal static bool HostModConfirmed;
        internal static bool VanillaHostMode;
        internal static HostNet Instance { get; private set; }
        private Coroutine _debounce;
        private Coroutine _hostSyncWatch;
        /// <summary>
        /// Unscaled-time stamp that limits flare polling to once every 0.5 seconds, independent of
        /// Time.timeScale.
        /// </summary>
        private float _nextPoll;
        private bool _loggedJoinState;

        /// <summary>
        /// Creates the singleton at most once and keeps it across scene loads. If the room was
        /// already joined, OnJoinedRoom has already fired, so join handling runs here directly; any
        /// exception from it is swallowed.
        /// </summary>
        internal static void Ensure()
        {
            if (Instance != null)
                return;
            var go = new GameObject("CarePackages_Net");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<HostNet>();
            DropVisuals.Ensure(go);
            try
            {
                if (PhotonNetwork.InRoom)
                    Instance.HandleJoinedRoom();
            }
            catch { }
        }

        private void Awake() => Instance = this;

        /// <summary>
        /// Callback registration follows the enabled state, so a disabled component receives no
        /// Photon events and no scene-load notifications.
        /// </summary>
        private void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            => DropVisuals.TryCacheHelicopter();

        /// <summary>
        /// Only the master polls flares, and only while the plugin reports it should handle them.
        /// </summary>
        private void Update()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            var carePackages = CarePackagesPlugin.Instance;
            if (carePackages == null || !carePackages.ShouldHandleFlares())
                return;
            if (Time.unscaledTime < _nextPoll)
                return;
            _nextPoll = Time.unscaledTime + 0.5f;
            carePackages.PollLitFlares();
        }

        public void OnJoinedRoom()
        {
            HandleJoinedRoom();
        }

        public void OnLeftRoom()
        {
            StopHostSyncWatch();
            HostModConfirmed = false;
            VanillaHostMode = false;
            _loggedJoinState = false;
        }

        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnFriendListUpdate(System.Collections.Generic.List<FriendInfo> friendList) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }

        /// <summary>
        /// An earlier confirmation referred to the previous host. A new local master announces its
        /// config at once, while every other client resets its flags and restarts the
        /// request-and-watch cycle against the new master.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                HostModConfirmed = true;
                VanillaHostMode = false;
                BroadcastNow();
                StopHostSyncWatch();
            }
            else
            {
                HostModConfirmed = false;
                VanillaHostMode = false;
                RequestHostSync();
                RestartHostSyncWatch();
            }
        }

        /// <summary>
        /// Config goes to Others, so the new player's copy also reaches everyone already present.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (PhotonNetwork.IsMasterClient)
                StartCoroutine(BroadcastAfterDelay(0.5f));
        }

        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }

        /// <summary>
        /// Clearing _loggedJoinState lets LogJoinState write one line for each join.
        /// </summary>
        private void HandleJoinedRoom()
        {
            _loggedJoinState = false;
            if (PhotonNetwork.IsMasterClient)
            {
                HostModConfirmed = true;
                VanillaHostMode = false;
                LogJoinState();
                BroadcastNow();
                StopHostSyncWatch();
            }
            else
            {
                HostModConfirmed = false;
                VanillaHostMode = false;
                LogJoinState();
                RequestHostSync();
                RestartHostSyncWatch();
            }
        }

        /// <summary>
        /// Filters run in this order: event code, array shape, version, then sender. Config
        /// requests come from non-masters, so they are handled before the master-sender check.
        /// Every other sub-type is accepted only from the current master.
        /// </summary>
        public void OnEvent(EventData e)
        {
            if (e == null || e.Code != EventCode)
                return;
            if (!(e.CustomData is object[] arr) || arr.Length < 2)
                return;

            int protocol;
            byte sub;
            try
            {
                protocol = Convert.ToInt32(arr[0]);
                sub = Convert.ToByte(arr[1]);
            }
            catch { return; }

            if (protocol != ProtocolVersion)
                return;

            if (sub == SubConfigRequest && PhotonNetwork.IsMasterClient)
            {
                BroadcastNow();
                return;
            }

            if (!IsFromMasterClient(e))
                return;

            if (sub == SubConfig)
            {
                ApplyHostConfig(arr);
                return;
            }

            // A helicopter payload needs indices 0 to 10, so 11 elements; a crate needs 12, ending
            // with the prefab name. Shorter arrays are dropped silently.
            if (sub == SubHeli && arr.Length >= 11)
            {
                OnHostSyncReceived();
                DropVisuals.Instance?.PlayHeli(
                    new Vector3(ToFloat(arr[2]), ToFloat(arr[3]), ToFloat(arr[4])),
                    ToFloat(arr[5]), ToFloat(arr[6]), ToFloat(arr[7]), ToFloat(arr[8]),
                    ToFloat(arr[9]), ToDouble(arr[10]));
            }
            else if (sub == SubCrate && arr.Length >= 12)
            {
                OnHostSyncReceived();
                // A non-string value at index 11 yields null here.
                string prefabName = arr[11] as string;
                DropVisuals.Instance?.PlayCrate(
                    new Vector3(ToFloat(arr[2]), ToFloat(arr[3]), ToFloat(arr[4])),
                    new Vector3(ToFloat(arr[5]), ToFloat(arr[6]), ToFloat(arr[7])),
                    ToFloat(arr[8]), ToFloat(arr[9]), ToDouble(arr[10]),
                    prefabName);
            }
        }

        /// <summary>
        /// Each call cancels the pending timer and starts a new one, so a burst of calls less than
        /// 0.25 seconds apart produces a single broadcast 0.25 seconds after the last call.
        /// </summary>
        internal static void ScheduleBroadcast()
        {
            if (Instance == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            if (Instance._debounce != null)
                Instance.StopCoroutine(Instance._debounce);
            Instance._debounce = Instance.StartCoroutine(Instance.DebounceBroadcast());
        }

        /// <summary>
        /// Layout after the header: over.xyz at indices 2 to 4, heading 5, arrive 6, exit 7,
        /// distance 8, height 9, photonStart 10, matching the read order in OnEvent.
        /// </summary>
        internal static void BroadcastHeli(Vector3 over, float headingY, float arriveSeconds, float exitSeconds,
            float travelDistance, float flyHeight, double photonStart)
        {
            RaiseOthers(new object[]
            {
                ProtocolVersion, SubHeli,
                over.x, over.y, over.z,
                headingY, arriveSeconds, exitSeconds,
                travelDistance, flyHeight,
                photonStart
            });
        }

        internal static void BroadcastCrate(Vector3 start, Vector3 end, float rotY, float duration, double photonStart,
            string prefabName)
        {
            // A null or empty name is replaced, so receivers always get a non-empty string at
            // index 11.
            if (string.IsNullOrEmpty(prefabName))
                prefabName = "LuggageEpic";
            RaiseOthers(new object[]
            {
                ProtocolVersion, SubCrate,
                start.x, start.y, start.z,
                end.x, end.y, end.z,
                rotY, duration, photonStart,
                prefabName
            });
        }

        /// <summary>
        /// Sent reliably and only to the master, which answers with a config snapshot through
        /// OnEvent.
        /// </summary>
        private static void RequestHostSync()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                return;
            RaiseEventOptions opts = new RaiseEventOptions
            {
                Receivers = ReceiverGroup.MasterClient
            };
            PhotonNetwork.RaiseEvent(EventCode, new object[] { ProtocolVersion, SubConfigRequest }, opts, SendOptions.SendReliable);
        }

        /// <summary>
        /// ReceiverGroup.Others excludes the sender, so the master does not play its own relayed
        /// visuals. A send failure is logged instead of thrown.
        /// </summary>
        private static void RaiseOthers(object[] payload)
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                    return;
                var opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, payload, opts, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                CarePackagesPlugin.Log?.LogWarning("[CarePackages] RaiseEvent failed: " + ex.Message);
            }
        }

        private void RestartHostSyncWatch()
        {
            StopHostSyncWatch();
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                return;
            _hostSyncWatch = StartCoroutine(WatchForHostSync());
        }

        private void StopHostSyncWatch()
        {
            if (_hostSyncWatch == null)
                return;
            StopCoroutine(_hostSyncWatch);
            _hostSyncWatch = null;
        }

        /// <summary>
        /// Runs on unscaled frame time. At 60 fps, elapsed passes 2.0 and a request goes out with
        /// nextRetry moving to 4, so requests follow at about 2, 4, 6, 8 and 10 seconds after the
        /// one sent on join, and the loop ends once elapsed reaches 12. It stops early if the
        /// client leaves, becomes master or is confirmed.
        /// </summary>
        private IEnumerator WatchForHostSync()
        {
            float elapsed = 0f;
            float nextRetry = HostSyncRetrySeconds;
            while (elapsed < HostSyncTimeoutSeconds)
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || HostModConfirmed)
                    yield break;
                elapsed += Time.unscaledDeltaTime;
                // The frame that reaches the limit sends no request: the watch gives up on it.
                if (elapsed >= nextRetry && elapsed < HostSyncTimeoutSeconds)
                {
                    RequestHostSync();
                    nextRetry += HostSyncRetrySeconds;
                }
                yield return null;
            }

            // The same conditions are checked again after the loop, so a confirmation that arrives
            // on the final frame still prevents vanilla mode.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !HostModConfirmed)
            {
                VanillaHostMode = true;
                CarePackagesPlugin.Log?.LogWarning("[CarePackages] Host does not appear to have Care Packages — cinematic extras off.");
            }
            _hostSyncWatch = null;
        }

        /// <summary>
        /// _debounce is cleared after sending, so a later ScheduleBroadcast does not try to stop a
        /// coroutine that has finished.
        /// </summary>
        private IEnumerator DebounceBroadcast()
        {
            yield return new WaitForSeconds(0.25f);
            BroadcastNow();
            _debounce = null;
        }

        private IEnumerator BroadcastAfterDelay(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            BroadcastNow();
        }

        private static void OnHostSyncReceived()
        {
            HostModConfirmed = true;
            VanillaHostMode = false;
        }

        /// <summary>
        /// Needs the three booleans at indices 2 to 4. The host counts as confirmed before
        /// conversion, so a malformed value still ends the watch; the conversion error is only
        /// logged.
        /// </summary>
        private static void ApplyHostConfig(object[] arr)
        {
            if (arr.Length < 5) return;
            try
            {
                OnHostSyncReceived();
                var p = CarePackagesPlugin.Instance;
                if (p != null)
                {
                    p.ApplyHostSnapshot(
                        Convert.ToBoolean(arr[2]),
                        Convert.ToBoolean(arr[3]),
                        Convert.ToBoolean(arr[4]));
                }
                CarePackagesPlugin.Verbose("[CarePackages] Host config sync applied.");
            }
            catch (Exception ex)
            {
                CarePackagesPlugin.Log?.LogWarning("[CarePackages] Config sync error: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshot layout is version, SubConfig, then the enabled, cinematic and trapped settings
        /// at indices 2, 3 and 4, which is the order ApplyHostConfig reads them in.
        /// </summary>
        private static void BroadcastNow()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            var p = CarePackagesPlugin.Instance;
            if (p == null) return;
            RaiseOthers(new object[]
            {
                ProtocolVersion, SubConfig,
                p.EnabledConfig.Value, p.CinematicDropConfig.Value, p.TrappedCarePackagesConfig.Value
            });
        }

        private void LogJoinState()
        {
            if (_loggedJoinState)
                return;
            _loggedJoinState = true;
            CarePackagesPlugin.Verbose("[CarePackages] Room joined master=" + PhotonNetwork.IsMasterClient +
                                        " actor=" + PhotonNetwork.LocalPlayer.ActorNumber);
        }

        /// <summary>
        /// Compares the sender's actor number with the current master's. With no known master,
        /// every message is rejected.
        /// </summary>
        private static bool IsFromMasterClient(EventData e)
        {
            var master = PhotonNetwork.MasterClient;
            return master != null && e.Sender == master.ActorNumber;
        }

        /// <summary>
        /// Convert accepts any boxed numeric type that Photon may deliver, such as a float or a
        /// double, and throws on values it cannot convert.
        /// </summary>
        private static float ToFloat(object value) => Convert.ToSingle(value);

        private static double ToDouble(object value) => Convert.ToDouble(value);
    }
}
