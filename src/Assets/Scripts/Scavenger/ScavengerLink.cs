using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.ValleyHollow;
using MoonThemedGame.Weather;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Scavenger
{
    // The operator's remote link to the rover, on the PC. The desktop's scavenger icon dials it: a
    // handshake, then the live feed from the robot camera with the rover under the operator's keys,
    // and Esc closes it back to the PC. While connected it runs the rover's parts: drive, orbit
    // camera, salvage, arm, carrier tuner, battery, uplink and the rival's attacks.
    [DisallowMultipleComponent]
    public sealed class ScavengerLink : MonoBehaviour
    {
        private const string ScavengerIcon = "scavenger";
        // Fitted fog lamps are this much brighter than the stock ones.
        private const float LampBrightness = 1.5f;

        public Transform robot;
        public Camera robotCamera;
        public ScavengerRobotState state;
        public PcMonitorTerminal terminal;
        [Min(0f)] public float handshakeDuration = 2.5f;
        [Min(0.01f)] public float terminateDuration = 1.2f;
        [Tooltip("World scale of the rover against the repair robots; salvage parts lie at half of it.")]
        [Min(0.01f)] public float robotScale = 1f;
        [Tooltip("The base's charge building: the rover charges and unloads its cargo inside it.")]
        public Renderer chargeBuilding;

        private ScavengerFeedHud hud;
        private RfPatchPanel patch;
        private ScavengerOrbitCamera orbit;
        private RobotArm arm;
        private Light beam;
        private RoverPowerFx powerFx;
        private ChargeStationZone baseCharger;
        private readonly List<ChargeStationZone> chargers = new List<ChargeStationZone>();
        private FirstPersonController player;
        private Collider[] hull;
        private Vector3 localCenter, homePosition;
        private Quaternion homeRotation;
        private float size, antennaHeight;
        private float stockCapacity, stockDrain, stockSpeed, stockAcceleration, stockRange, stockIntensity;
        private RobotStatus lastStatus;

        public ScavengerDrive Drive { get; private set; }
        public SalvageField Salvage { get; private set; }
        public SatelliteNetwork Network { get; private set; }
        public LinkPhase Phase { get; private set; }
        /// <summary>Seconds spent in the current phase.</summary>
        public float PhaseTime { get; private set; }
        public bool Connected => Phase != LinkPhase.Off;
        /// <summary>The robot is out there and has the power to transmit.</summary>
        public bool Powered => state && state.HasSignal && robot.gameObject.activeInHierarchy;
        public UplinkStatus Uplink { get; private set; }
        public event System.Action<UplinkStatus> UplinkChanged;
        public int UplinkSatelliteIndex => Network && !ViaRelay ? Network.ActiveIndex : -1;
        /// <summary>0..1, the carrier after the sky cover above the antenna.</summary>
        public float UplinkQuality { get; private set; }
        /// <summary>0..1, how much of the sky above the antenna is blocked.</summary>
        public float Cover { get; private set; }
        /// <summary>Near the base the link runs through its relay rather than a satellite.</summary>
        public bool ViaRelay { get; private set; }
        /// <summary>0..1 interference on the feed: the failing battery, a weak carrier, a rival attack.</summary>
        public float Noise { get; private set; }
        /// <summary>0..1, how far the carrier has fallen.</summary>
        public float Degradation => 1f - UplinkQuality;
        /// <summary>Expected packet loss, in percent.</summary>
        public float ExpectedLoss { get; private set; }
        public bool HasPicture => Phase == LinkPhase.Live && Powered && Uplink == UplinkStatus.Ok;
        /// <summary>The operator's own camera, handed back when the link closes.</summary>
        public Camera OperatorCamera { get; private set; }
        public RobotLever NearLever { get; private set; }
        public bool ArmBusy => arm && arm.Busy;
        public bool CanRecoverRobot => Phase == LinkPhase.Live && Powered && Drive.CanRecover;
        public bool InChargeBuilding
        {
            get
            {
                foreach (ChargeStationZone zone in chargers)
                {
                    if (zone && zone.Contains(robot.position)) { return true; }
                }
                return false;
            }
        }
        /// <summary>Where the HUD's BASE marker points: the base's charge station, else the robot's start.</summary>
        public Vector3 BaseWaypoint => baseCharger ? baseCharger.transform.TransformPoint(baseCharger.localCenter) : homePosition;

        private void Awake()
        {
            hud = GetComponent<ScavengerFeedHud>();
            patch = GetComponent<RfPatchPanel>();
        }

        private void Start()
        {
            Renderer[] parts = robot.GetComponentsInChildren<Renderer>();
            Bounds bounds = parts.Length > 0 ? parts[0].bounds : new Bounds(robot.position, Vector3.one);
            foreach (Renderer part in parts) { bounds.Encapsulate(part.bounds); }
            localCenter = robot.InverseTransformPoint(bounds.center);
            size = bounds.extents.magnitude;
            antennaHeight = bounds.max.y - robot.position.y;

            Drive = robot.GetComponent<ScavengerDrive>();
            Drive.controllable = false;
            Drive.Setup(DetectForward(robot, bounds.center));
            hull = robot.GetComponentsInChildren<Collider>(true);
            arm = robot.GetComponentInChildren<RobotArm>(true);
            LocationMechanisms.Presser = robot;

            // The start location is the robot's home: evacuations bring it back there.
            Transform location = ScavengerStartLocation.Find();
            if (location)
            {
                Transform marker = ScavengerStartLocation.Marker(location);
                if (!marker) { marker = location; }
                homePosition = marker.position + Vector3.up * Drive.NavigationPivotHeight;
                homeRotation = marker.rotation * Quaternion.Inverse(Quaternion.LookRotation(Drive.localForward, Vector3.up));
                Drive.PlaceAt(homePosition, homeRotation);
            }
            else
            {
                ScavengerStartLocation.CreateMarkerFor(robot, chargeBuilding);
                homePosition = robot.position;
                homeRotation = robot.rotation;
            }

            baseCharger = chargeBuilding.GetComponent<ChargeStationZone>();
            foreach (ChargeStationZone zone in FindObjectsByType<ChargeStationZone>(FindObjectsSortMode.None))
            {
                if (zone.gameObject.scene == gameObject.scene) { chargers.Add(zone); }
            }

            beam = robot.GetComponentInChildren<Light>(true);
            powerFx = robot.GetComponent<RoverPowerFx>();
            powerFx.Configure(beam, state);
            orbit = robotCamera.GetComponent<ScavengerOrbitCamera>();

            Salvage = gameObject.AddComponent<SalvageField>();
            Salvage.Setup(this, homePosition);

            Network = SatelliteNetwork.Instance;
            Network.RivalChanged += OnRival;
            lastStatus = state.Status;
            state.StatusChanged += OnStatusChanged;

            stockCapacity = state.capacity;
            stockDrain = state.drainPerSecond;
            stockSpeed = Drive.maxSpeed;
            stockAcceleration = Drive.acceleration;
            stockRange = beam.range;
            stockIntensity = beam.intensity;
            RobotUpgrades.Changed += ApplyUpgrades;
            ApplyUpgrades();
        }

        private void OnDestroy()
        {
            RobotUpgrades.Changed -= ApplyUpgrades;
            if (Network) { Network.RivalChanged -= OnRival; }
            if (state) { state.StatusChanged -= OnStatusChanged; }
        }

        private void Update()
        {
            state.AtCharger = InChargeBuilding;
            NearLever = RobotLever.Nearest(robot.position, Drive.Length * 0.45f);
            if (Phase == LinkPhase.Off)
            {
                if (IconClicked()) { Connect(); }
                return;
            }

            PhaseTime += Time.deltaTime;
            if (Phase == LinkPhase.Connecting && PhaseTime >= handshakeDuration) { GoLive(); }
            else if (Phase == LinkPhase.Terminating && PhaseTime >= terminateDuration) { Return(); return; }

            EvaluateUplink();
            bool live = Phase == LinkPhase.Live;
            state.Active = live;
            Drive.controllable = live && Powered;
            // The rival only reaches the satellite downlink, never the base relay.
            if (live) { Network.TickRival(Powered && !ViaRelay); }
            if (!GameSettingsMenu.BlockGameplayInput) { HandleKeys(); }
        }

        private void LateUpdate()
        {
            if (Phase == LinkPhase.Live || Phase == LinkPhase.Terminating)
            {
                orbit.Tick(Phase == LinkPhase.Live && !patch.IsOpen && !GameSettingsMenu.BlockGameplayInput);
            }
        }

        // A click on the desktop's scavenger icon, like the other apps on this PC.
        private bool IconClicked()
        {
            return !DeveloperConsole.BlockGameplayInput && terminal.IsFocused && !terminal.IsTransitioning
                && terminal.PointerActive && PcLogin.IsUnlocked(terminal) && terminal.HoveredIcon == ScavengerIcon
                && ShopApp.Clicked() && robot.gameObject.activeInHierarchy;
        }

        // Leaves the desk for the handshake: the operator's camera and body rest until the link closes.
        private void Connect()
        {
            OperatorCamera = Camera.main;
            terminal.ExitFocus(true);
            player = FindAnyObjectByType<FirstPersonController>();
            if (player && player.enabled) { player.enabled = false; }
            else { player = null; }
            if (OperatorCamera) { OperatorCamera.enabled = false; }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SetPhase(LinkPhase.Connecting);
            GameAudio.RoverConnecting();
        }

        private void GoLive()
        {
            SetPhase(LinkPhase.Live);
            robotCamera.enabled = true;
            orbit.Initialize(robot, Drive, localCenter, size);
            hud.OnConnected();
        }

        private void HandleKeys()
        {
            bool back = GameControls.Pressed(GameCommand.Menu)
                || Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            if (back)
            {
                // Esc peels the tuner first, then closes the link; a handshake is simply dropped.
                if (patch.IsOpen) { patch.Close(); }
                else if (Phase == LinkPhase.Connecting) { Disconnect(); }
                else if (Phase == LinkPhase.Live) { Terminate(); }
                return;
            }
            if (Phase != LinkPhase.Live) { return; }
            if (GameControls.Pressed(GameCommand.RobotPanel)) { patch.Toggle(); }
            if (GameControls.Pressed(GameCommand.RobotRecover) && CanRecoverRobot) { Drive.RecoverUpright(); }
            if (GameControls.Pressed(GameCommand.Interact)) { Interact(); }
        }

        // E: an offline robot orders its evacuation; otherwise the arm works a lever in reach, or the
        // robot picks up the salvage beside it.
        private void Interact()
        {
            if (state.Status == RobotStatus.Offline)
            {
                int price = state.EvacuationPrice;
                if (state.OrderEvacuation(terminal) && price > 0) { hud.Notify(Loc.F("EVACUATION ORDERED  -{0} CR", price)); }
                return;
            }
            if (!HasPicture || state.Status != RobotStatus.Online) { return; }
            if (NearLever)
            {
                if (RobotUpgrades.HasArm && !ArmBusy && ArmCanReach(NearLever)) { arm.Pull(NearLever); }
                return;
            }
            Salvage.PickUp(hud);
        }

        private void Terminate()
        {
            patch.Close();
            SetPhase(LinkPhase.Terminating);
            GameAudio.RoverExiting();
        }

        /// <summary>Closes the link at once and hands the operator back to the PC.</summary>
        public void Disconnect()
        {
            if (Connected) { Return(); }
        }

        private void Return()
        {
            SetPhase(LinkPhase.Off);
            state.Active = false;
            Drive.controllable = false;
            patch.Close();
            robotCamera.enabled = false;
            if (OperatorCamera) { OperatorCamera.enabled = true; }
            if (player) { player.enabled = true; }
            player = null;
            GameAudio.RoverReturned();
            terminal.Focus(true);
        }

        private void SetPhase(LinkPhase phase)
        {
            Phase = phase;
            PhaseTime = 0f;
        }

        // The uplink this frame: the base relay near home, otherwise the satellite carrier weakened by
        // the cover above the antenna. Noise adds the failing battery and a rival attack in progress.
        private void EvaluateUplink()
        {
            MoonWeatherSystem weather = MoonWeatherSystem.Active;
            ViaRelay = weather && weather.IsBaseFootprint(robot.position);
            UplinkStatus status = UplinkStatus.Ok;
            float quality = 1f;
            Cover = 0f;
            if (!ViaRelay)
            {
                Vector3 antenna = robot.position + Vector3.up * antennaHeight;
                status = Network.Evaluate(antenna, hull, out quality, out _);
                Cover = Network.Cover(antenna, hull);
                quality *= 1f - Network.coverPenalty * Cover;
                if (status == UplinkStatus.Ok && Network.Hopping) { status = UplinkStatus.Hopping; }
            }
            UplinkQuality = Mathf.Clamp01(quality);
            if (Uplink != status)
            {
                Uplink = status;
                UplinkChanged?.Invoke(status);
            }

            float rival = Network.Rival == RivalPhase.Incoming ? 0.2f + 0.5f * Network.RivalProgress : 0f;
            Noise = Mathf.Clamp01(Mathf.Max(state.Interference, Degradation * 0.8f, rival));
            ExpectedLoss = Mathf.Min(100f, Degradation * Degradation * 60f + Noise * 25f);
        }

        public bool ArmCanReach(RobotLever lever) => arm && arm.CanReach(lever);

        /// <summary>Whether the arm could reach the lever with the rover standing at a ground point,
        /// turned toward it.</summary>
        public bool ArmCanReachFrom(RobotLever lever, Vector3 roverPosition)
        {
            if (!arm || !lever) { return false; }
            Vector3 shoulder = roverPosition
                + Vector3.up * (Drive.NavigationPivotHeight + arm.transform.position.y - robot.position.y);
            return Vector3.Distance(shoulder, lever.GripPosition) <= arm.Length * 0.97f;
        }

        /// <summary>The model's forward as a local axis: toward its headlights, else its own forward.</summary>
        public static Vector3 DetectForward(Transform robot, Vector3 worldBoundsCenter)
        {
            Vector3 lamps = Vector3.zero;
            int count = 0;
            foreach (Renderer part in robot.GetComponentsInChildren<Renderer>())
            {
                for (Transform t = part.transform; t && t != robot; t = t.parent)
                {
                    if (t.name.ToLowerInvariant().Contains("headlight"))
                    {
                        lamps += part.bounds.center;
                        count++;
                        break;
                    }
                }
            }
            if (count == 0) { return Vector3.forward; }
            Vector3 local = robot.InverseTransformDirection(lamps / count - worldBoundsCenter);
            return Mathf.Abs(local.x) > Mathf.Abs(local.z)
                ? new Vector3(Mathf.Sign(local.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(local.z));
        }

        // The bought upgrades scale the rover's stock cells, drain, drive and cargo bay; fog lamps
        // throw a longer, brighter beam through the dust.
        private void ApplyUpgrades()
        {
            state.capacity = stockCapacity * RobotUpgrades.CapacityScale;
            state.drainPerSecond = stockDrain * RobotUpgrades.DrainScale;
            state.cargoCapacity = RobotUpgrades.CargoSlots;
            Drive.maxSpeed = stockSpeed * RobotUpgrades.SpeedScale;
            Drive.acceleration = stockAcceleration * RobotUpgrades.SpeedScale;
            beam.range = stockRange / RobotUpgrades.FogScale;
            beam.intensity = stockIntensity * (RobotUpgrades.Lamps ? LampBrightness : 1f);
            powerFx.Configure(beam, state);
        }

        // A completed hijack costs credits and a share of the charge left.
        private void OnRival(RivalPhase phase)
        {
            if (phase != RivalPhase.Hijacked) { return; }
            GameAudio.RoverAttacked();
            terminal.SetCredits(terminal.Credits - Network.hijackCreditLoss);
            state.ApplyEnergyDamage(state.Charge * Network.hijackEnergyFraction);
            hud.Notify(Loc.F("SIGNAL HIJACKED BY {0}  DATA STOLEN -{1} CR", Network.rivalName, Network.hijackCreditLoss));
        }

        // An evacuated robot is set down at home.
        private void OnStatusChanged(RobotStatus status)
        {
            if (status == RobotStatus.Online && lastStatus == RobotStatus.Evacuating) { Drive.PlaceAt(homePosition, homeRotation); }
            lastStatus = status;
        }
    }
}
