/*
 * Keeps the scene stocked with salvage pieces for whatever the current repair order still needs
 * but has not stocked. It lets the robot load nearby pieces as cargo and hands that cargo to the
 * repair bay while the robot is in the charge building. Setup must run first, since it binds the
 * link, the messages app, the spawn centre and the spawn point list. ApplyOrderProgression then
 * sets the tier and cache flags and refills the supply, and Update repeats the refill once per
 * second. Pieces go to authored spawn points when any exist, or to random spots on a ring around
 * the centre. SalvagePiece keeps a static registry of live pieces and animates each one's beacon
 * and pickup flight.
 */
using System.Collections.Generic;
using UnityEngine;
using MoonThemedGame.Audio;
using MoonThemedGame.Repair;
using MoonThemedGame.Weather;
namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// Spawns the salvage parts the current repair order still needs, lets the robot pick them up and unloads its cargo at the charge station.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SalvageField : MonoBehaviour
    {
        /// <summary>
        /// Caps how many live fallback pieces TrySpawn keeps, and sets the fill loop's length when
        /// there are no spawn points.
        /// </summary>
        [Tooltip("Maximum required parts at once in the random fallback. Authored layouts use their selected order points.")]
        [Min(0)]
        public int maxPieces = 8;
        /// <summary>
        /// x is the minimum and y the maximum horizontal radius from the centre used for fallback
        /// placement.
        /// </summary>
        public Vector2 spawnDistance = new Vector2(12f, 55f);
        /// <summary>
        /// Used both for ground raycasts and for the line-of-sight check in CanPickUp, so colliders
        /// on these layers can block pickup.
        /// </summary>
        public LayerMask groundLayers = ~0;
        /// <summary>
        /// In ChooseSupplyPoint, a point closer than this to a point already used this order has
        /// its score cut to 15%, and three times this value caps the distance score.
        /// </summary>
        [Min(1f)]
        public float targetSpacing = 18f;
        [Tooltip("Chance to use an already-open restricted cache without the arm. With an arm, one eligible hard target is preferred from order 3.")]
        [Range(0f, 1f)]
        public float manipulatorCacheChance = 0.5f;
        /// <summary>
        /// Only raised, never lowered, by ApplyOrderProgression; DebugSetOrderProgression alone
        /// resets it to 1.
        /// </summary>
        int orderNumber = 1;
        /// <summary>
        /// Maps a part prefab to its remaining count, refilled from the messages app and then
        /// decremented for each piece kept or spawned.
        /// </summary>
        readonly Dictionary<GameObject, int> orderNeeds = new Dictionary<GameObject, int>();
        /// <summary>
        /// Holds prefabs rather than piece instances, because a collected piece destroys itself
        /// after its flight.
        /// </summary>
        readonly List<GameObject> cargo = new List<GameObject>();
        readonly List<SalvageSpawnPoint> spawnPoints = new List<SalvageSpawnPoint>();
        /// <summary>
        /// Shared buffer for Ground and CanPickUp, limited to 32 hits per ray.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Records which prefab each point was filled with; Owns compares it against the piece's
        /// prefab.
        /// </summary>
        readonly Dictionary<SalvageSpawnPoint, GameObject> orderAssignments = new Dictionary<SalvageSpawnPoint, GameObject>();
        readonly List<SalvagePiece> fallbackPieces = new List<SalvagePiece>();
        readonly HashSet<SalvageSpawnPoint> usedThisOrder = new HashSet<SalvageSpawnPoint>();
        /// <summary>
        /// Points used by the previous order, whose score is reduced so consecutive orders spread
        /// out.
        /// </summary>
        readonly HashSet<SalvageSpawnPoint> previousOrderPoints = new HashSet<SalvageSpawnPoint>();
        public int OrderTier { get; private set; }
        ScavengerLink link;
        RepairMessagesApp messages;
        Vector3 center;
        float nextSupplyCheck;
        bool HasOrder => messages && messages.HasSalvageOrder;
        public IReadOnlyList<GameObject> Cargo => cargo;
        /// <summary>
        /// Reports false when the link or its state is missing, so nothing counts as full without a
        /// robot state.
        /// </summary>
        public bool Full => link && link.state && cargo.Count >= link.state.cargoCapacity;
        /// <summary>
        /// Nearest piece the robot can actually pick up, recomputed every Update.
        /// </summary>
        public SalvagePiece Near { get; private set; }
        /// <summary>
        /// Nearest piece of any kind, pickable or not, together with its horizontal distance.
        /// </summary>
        public SalvagePiece Closest { get; private set; }
        public float ClosestDistance { get; private set; }
        /// <summary>
        /// Substring tests run in order, so the first match wins: "Headlight_L" lowercases to
        /// "headlight_l" and gives HEADLIGHTS. Names matching none of them fall back to the
        /// uppercased prefab name before localisation. A missing prefab yields an empty string, and
        /// a RepairPartVariant appends its robot name in brackets.
        /// </summary>
        public static string PartName(GameObject prefab)
        {
            if (!prefab) return "";
            string id = prefab.name.ToLowerInvariant();
            string key = id.Contains("wheel") ? "WHEEL" : id.Contains("battery") ? "BATTERY" : id.Contains("headlight") ? "HEADLIGHTS" : id.Contains("body") ? "BODY PANEL" : id.Contains("window") ? "WINDOW" : prefab.name.ToUpperInvariant();
            string name = Loc.T(key);
            var variant = prefab.GetComponent<RepairPartVariant>();
            return variant ? name + " [" + variant.robotName + "]" : name;
        }
        /// <summary>
        /// The spawn centre prefers the active weather system's shelter centre over the given home
        /// position.
        /// </summary>
        public void Setup(ScavengerLink owner, Vector3 home)
        {
            link = owner;
            messages = owner.GetComponent<RepairMessagesApp>();
            var weather = MoonWeatherSystem.Active;
            center = weather ? weather.shelterCenter : home;
            // A layout exists only in the "Operator" scene; elsewhere every registered
            // SalvageSpawnPoint is used.
            var layout = SalvageSpawnLayout.Ensure(gameObject.scene);
            spawnPoints.Clear();
            if (layout) spawnPoints.AddRange(layout.GetComponentsInChildren<SalvageSpawnPoint>());
            else spawnPoints.AddRange(SalvageSpawnPoint.All);
            ClearOrderSupply();
        }

        /// <summary>
        /// Iterates over a copy because RemovePiece disables each piece, which removes it from
        /// SalvagePiece.All mid-loop. Only pieces in this object's scene are removed. usedThisOrder
        /// is left intact.
        /// </summary>
        public void ClearOrderSupply()
        {
            foreach (var existing in new List<SalvagePiece>(SalvagePiece.All))
                if (existing && existing.gameObject.scene == gameObject.scene) RemovePiece(existing);
            foreach (var point in spawnPoints)
                if (point) point.Piece = null;
            orderAssignments.Clear();
            fallbackPieces.Clear();
            orderNeeds.Clear();
            Near = Closest = null;
            ClosestDistance = float.MaxValue;
        }

        /// <summary>
        /// A point qualifies only if its tier is at or above the current OrderTier and its access
        /// is currently available.
        /// </summary>
        bool Allowed(SalvageSpawnPoint point) { return point && point.isActiveAndEnabled && point.progressionTier >= OrderTier && point.AccessAvailable; }

        /// <summary>
        /// Fallback pieces belong to this field through list membership. Spawn-point pieces belong
        /// only if the point's assignment matches the piece's prefab and the point still references
        /// this exact piece.
        /// </summary>
        bool Owns(SalvagePiece piece)
        {
            if (!piece) return false;
            if (!piece.SpawnPoint) return fallbackPieces.Contains(piece);
            return orderAssignments.TryGetValue(piece.SpawnPoint, out var expected) && expected == piece.prefab && piece.SpawnPoint.Piece == piece;
        }
        public bool IsOrderTarget(SalvagePiece piece) { return HasOrder && piece && !piece.Collected && Owns(piece); }
        /// <summary>
        /// Example: capacity 100 and drain 1 per second at speed scale 1 give 100 / 1 × 0.93 = 93.
        /// The drain is floored at 0.01 so it never divides by zero, and 93 is returned when there
        /// is no state.
        /// </summary>
        float Endurance => link && link.state ? link.state.capacity / Mathf.Max(0.01f, link.state.drainPerSecond) * RobotUpgrades.SpeedScale * 0.93f : 93f;

        /// <summary>
        /// Ship-interior points open from order 6 on. Other points must be reachable within
        /// orderEndurance, which stays 0 until ApplyOrderProgression runs. Manipulator points only
        /// need a minimum tier at or below OrderTier, while plain points must be on the order route
        /// at exactly OrderTier.
        /// </summary>
        bool CanSupply(SalvageSpawnPoint point)
        {
            return Allowed(point) && (point.shipInterior ? orderNumber >= 6 : point.RouteSeconds <= orderEndurance) && (point.requiresManipulator ? point.minimumOrderTier <= OrderTier : point.orderRoute && point.progressionTier == OrderTier);
        }

        /// <summary>
        /// Starts over from order 1 and tier 0, with an unlimited budget, so every qualifying tier
        /// up to the requested order counts.
        /// </summary>
        internal void DebugSetOrderProgression(int number)
        {
            orderNumber = 1;
            OrderTier = 0;
            ApplyOrderProgression(number, true);
        }

        float orderEndurance;
        /// <summary>
        /// Order number to available tier: 1 gives 0, 2 gives 1, 3 gives 3, 4 gives 4, and 5 or
        /// higher gives 5. The highest tier among active route points that need no manipulator and
        /// fit the endurance budget becomes the new OrderTier, which never drops. The step order
        /// matters: last order's points are saved before being cleared, the old supply goes, the
        /// cache flags are rolled, and the supply is rebuilt under the new rules.
        /// </summary>
        public void ApplyOrderProgression(int number, bool ignoreEnergyBudget = false)
        {
            orderNumber = Mathf.Max(orderNumber, number);
            int availableTier = orderNumber <= 2 ? orderNumber - 1 : Mathf.Min(5, orderNumber);
            float budget = ignoreEnergyBudget ? float.MaxValue : Endurance;
            int highestSafeTier = 0;
            foreach (var point in spawnPoints)
                if (point && point.isActiveAndEnabled && point.orderRoute && !point.requiresManipulator && point.progressionTier <= availableTier && point.estimatedLoopSeconds <= budget)
                    highestSafeTier = Mathf.Max(highestSafeTier, point.progressionTier);
            OrderTier = Mathf.Max(OrderTier, highestSafeTier);
            orderEndurance = budget;
            previousOrderPoints.Clear(); previousOrderPoints.UnionWith(usedThisOrder); usedThisOrder.Clear();
            ClearOrderSupply(); chooseShipCache = orderNumber == 6 && RobotUpgrades.HasArm;
            chooseManipulatorCache = orderNumber >= 3 && (RobotUpgrades.HasArm || Random.value < manipulatorCacheChance);
            EnsureOrderSupply();
        }
        /// <summary>
        /// Deactivating before Destroy triggers OnDisable, so the piece leaves SalvagePiece.All
        /// immediately instead of at the end of the frame.
        /// </summary>
        void RemovePiece(SalvagePiece piece)
        {
            if (!piece) return;
            var point = piece.SpawnPoint;
            if (point && point.Piece == piece) { orderAssignments.Remove(point); point.Piece = null; }
            fallbackPieces.Remove(piece);
            if (Near == piece) Near = null; if (Closest == piece) Closest = null;
            piece.gameObject.SetActive(false);
            Destroy(piece.gameObject);
        }

        /// <summary>
        /// Existing owned pieces that still meet a remaining need and sit on a point that can still
        /// supply are kept, and each one uses up one unit of that need. Everything else in the
        /// scene is removed. The fill loop then draws needed parts at random. With no spawn points
        /// it uses ring placement; otherwise it tries a ship cache first, then a manipulator cache,
        /// then an ordinary point.
        /// </summary>
        void EnsureOrderSupply()
        {
            if (!HasOrder) { ClearOrderSupply(); return; }
            messages.GetUnstockedSalvageNeeds(orderNeeds);
            foreach (var piece in new List<SalvagePiece>(SalvagePiece.All))
            {
                if (!piece || piece.gameObject.scene != gameObject.scene) continue;
                if (Owns(piece) && (!piece.SpawnPoint || CanSupply(piece.SpawnPoint)) && orderNeeds.TryGetValue(piece.prefab, out int count) && count > 0)
                { orderNeeds[piece.prefab] = count - 1; continue; }
                RemovePiece(piece);
            }
            // Drops dead, collected or inactive entries so that maxPieces counts only live
            // fallback pieces.
            fallbackPieces.RemoveAll(p => !p || p.Collected || !p.gameObject.activeInHierarchy);
            int capacity = spawnPoints.Count > 0 ? spawnPoints.Count : maxPieces;
            for (int i = 0; i < capacity; i++)
            {
                GameObject next = NextNeededPart();
                if (!next) break;
                if (spawnPoints.Count == 0)
                {
                    if (!TrySpawn(next)) break;
                    orderNeeds[next]--;
                    continue;
                }
                SalvageSpawnPoint point = chooseShipCache ? ChooseSupplyPoint(true, true) : null;
                if (!point && chooseManipulatorCache) point = ChooseSupplyPoint(true);
                if (!point) point = ChooseSupplyPoint(false);
                if (!point) break;
                SpawnAt(point, next);
                // The assignment and need are recorded only if SpawnAt actually placed a piece.
                // Filling a manipulator point clears both cache flags, so later parts this order
                // go to ordinary points.
                if (point.Piece) { orderAssignments[point] = next; usedThisOrder.Add(point); orderNeeds[next]--; if (point.requiresManipulator) { chooseManipulatorCache = false; chooseShipCache = false; } }
            }
        }

        /// <summary>
        /// Weighted draw over the remaining counts, with negative counts treated as zero. Example:
        /// wheel 2 and battery 1 give a total of 3. With selected = 2, subtracting 2 leaves 0,
        /// which is not below zero, and subtracting 1 then gives -1, so battery is returned.
        /// </summary>
        GameObject NextNeededPart()
        {
            int total = 0;
            foreach (var pair in orderNeeds) total += Mathf.Max(0, pair.Value);
            if (total == 0) return null;
            int selected = Random.Range(0, total);
            foreach (var pair in orderNeeds)
            {
                selected -= Mathf.Max(0, pair.Value);
                if (selected < 0) return pair.Key;
            }
            return null;
        }
        bool chooseManipulatorCache;
        bool chooseShipCache;
        /// <summary>
        /// Picks the eligible point farthest from this order's used points and returns null when
        /// none passes. The score is the smallest horizontal distance to a used point, capped at 3
        /// × targetSpacing and jittered by ±15%. Example with spacing 18: a point 10 m away scores
        /// about 10 × 0.15 = 1.5, while one 40 m away scores about 40. Points within 4 m of the
        /// robot, and occupied assigned points, are skipped.
        /// </summary>
        SalvageSpawnPoint ChooseSupplyPoint(bool manipulator, bool shipOnly = false)
        {
            SalvageSpawnPoint best = null;
            // Starting at -1 lets a point with a zero score still be chosen.
            float bestScore = -1f;
            foreach (var point in spawnPoints)
            {
                if (!CanSupply(point) || point.requiresManipulator != manipulator || shipOnly != point.shipInterior) continue;
                if (link.robot && Flat(link.robot.position - point.transform.position).magnitude < 4f) continue;
                if (orderAssignments.ContainsKey(point) && !point.Free) continue;
                float minDistance = targetSpacing * 3f;
                foreach (var used in usedThisOrder) if (used && used != point) minDistance = Mathf.Min(minDistance, Flat(used.transform.position - point.transform.position).magnitude);
                float score = Random.Range(0.85f, 1.15f) * minDistance;
                if (minDistance < targetSpacing) score *= .15f;
                if (previousOrderPoints.Contains(point)) score *= .25f;
                if (usedThisOrder.Contains(point)) score *= .02f;
                if (score > bestScore) { bestScore = score; best = point; }
            }
            return best;
        }

        /// <summary>
        /// Rays down from 1 m above the point, up to 100 m, to settle the piece on ground. If no
        /// ground is hit, the point's own position and up vector are used. SpawnPoint is set so
        /// Owns can match the piece back to its point.
        /// </summary>
        void SpawnAt(SalvageSpawnPoint point, GameObject requiredPart)
        {
            if (!HasOrder || !requiredPart || !Allowed(point) || !point.Free) return;
            Vector3 position = point.transform.position;
            Vector3 normal = point.transform.up;
            if (Ground(position + Vector3.up, 100f, out var groundedPosition, out var groundedNormal)) { position = groundedPosition; normal = groundedNormal; }
            point.Piece = SalvagePiece.Create(requiredPart, position, normal, link.robotScale * .5f);
            point.Piece.SpawnPoint = point;
        }

        /// <summary>
        /// Makes up to 24 attempts to place the part at a random direction and radius around the
        /// centre. Candidates are rejected inside the base footprint, inside the charge building's
        /// bounds grown by 4 m (tested horizontally), near other objects, or with no ground within
        /// 200 m below a point 100 m up.
        /// </summary>
        bool TrySpawn(GameObject requiredPart)
        {
            if (!HasOrder || !requiredPart || fallbackPieces.Count >= maxPieces) return false;
            var weather = MoonWeatherSystem.Active;
            for (int attempt = 0; attempt < 24; attempt++)
            {
                var direction = Random.insideUnitCircle.normalized;
                var candidate = center + new Vector3(direction.x, 0f, direction.y) * Random.Range(spawnDistance.x, spawnDistance.y);
                if (weather && weather.IsBaseFootprint(candidate)) continue;
                if (link.chargeBuilding)
                {
                    var b = link.chargeBuilding.bounds; b.Expand(4f);
                    if (b.Contains(new Vector3(candidate.x, b.center.y, candidate.z))) continue;
                }
                if (TooClose(candidate)) continue;
                if (!Ground(candidate + Vector3.up * 100f, 200f, out var ground, out var normal)) continue;
                fallbackPieces.Add(SalvagePiece.Create(requiredPart, ground, normal, link.robotScale * .5f));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Spacing uses horizontal distance only: 5 m from any piece, 4 m from any lever and 4 m
        /// from the robot.
        /// </summary>
        bool TooClose(Vector3 candidate)
        {
            foreach (var piece in SalvagePiece.All)
            {
                var o = Flat(piece.transform.position - candidate);
                if (o.magnitude < 5f) return true;
            }
            foreach (var lever in RobotLever.All)
            {
                var o = Flat(lever.transform.position - candidate);
                if (o.magnitude < 4f) return true;
            }
            if (link.robot)
            {
                var o = Flat(link.robot.position - candidate);
                if (o.magnitude < 4f) return true;
            }
            return false;
        }

        /// <summary>
        /// RaycastNonAlloc does not sort its hits, so the nearest qualifying hit is tracked by
        /// distance. Hits with normal.y below 0.7, which are too steep, are ignored, as are the
        /// robot's and the player's own colliders. Returns false when nothing qualifies.
        /// </summary>
        bool Ground(Vector3 origin, float distance, out Vector3 point, out Vector3 normal)
        {
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, hits, distance, groundLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            normal = point = default;
            for (int i = 0; i < count; i++)
            {
                var h = hits[i];
                if (h.normal.y < .7f || h.distance >= best) continue;
                if (h.collider.GetComponentInParent<ScavengerRobotState>() || h.collider.GetComponentInParent<FirstPersonController>()) continue;
                best = h.distance; point = h.point; normal = h.normal;
            }
            return best < float.MaxValue;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// The supply refill is throttled to once per second, while the Near and Closest scans run
        /// every frame. Unloading repeats each frame while cargo remains and the robot is in the
        /// charge building.
        /// </summary>
        void Update()
        {
            if (!link || !link.robot) return;
            if (Time.time >= nextSupplyCheck) { nextSupplyCheck = Time.time + 1f; EnsureOrderSupply(); }
            Near = Closest = null;
            ClosestDistance = float.MaxValue;
            foreach (var piece in SalvagePiece.All)
            {
                var offset = Flat(piece.transform.position - link.robot.position);
                float distance = offset.magnitude;
                if (distance < ClosestDistance) { ClosestDistance = distance; Closest = piece; }
                if ((!Near || distance < Flat(Near.transform.position - link.robot.position).magnitude) && CanPickUp(piece)) Near = piece;
            }
            if (link.state) link.state.Cargo = cargo.Count;
            if (cargo.Count > 0 && link.InChargeBuilding) Unload();
        }

        /// <summary>
        /// Needs are re-read first, so a part that is no longer needed triggers a resupply instead
        /// of being loaded. The cargo count is updated before Collect starts the flight, and
        /// Collect removes the piece from the registry at once.
        /// </summary>
        public void PickUp(ScavengerFeedHud hud)
        {
            if (!Near || !CanPickUp(Near)) return;
            messages.GetUnstockedSalvageNeeds(orderNeeds);
            if (!orderNeeds.TryGetValue(Near.prefab, out int needed) || needed <= 0) { EnsureOrderSupply(); return; }
            if (Full)
            {
                hud.Notify(Loc.T("CARGO FULL - UNLOAD AT THE CHARGE STATION"));
                return;
            }
            var collected = Near;
            cargo.Add(collected.prefab);
            GameAudio.At(Sound.ItemGet, link.robot.position);
            if (link.state) link.state.Cargo = cargo.Count;
            collected.Collect(link.robot);
            Near = null;
            hud.Notify(Loc.F("{0} LOADED  CARGO {1}/{2}", PartName(collected.prefab), cargo.Count, link.state.cargoCapacity));
        }

        /// <summary>
        /// Reach is armLength × 1.1 + 1.5 + the piece's radius; with the default arm of 1.5 and a
        /// radius of 0.3, that gives 3.45. The sight ray starts a quarter of the arm length above
        /// the robot. Any hit other than the robot, the piece or the player blocks pickup, and a
        /// full 32-hit buffer also counts as blocked because hits past the buffer are not seen.
        /// </summary>
        internal bool CanPickUp(SalvagePiece piece)
        {
            if (!HasOrder || !Owns(piece) || !piece || piece.Collected || !link || !link.robot || piece.SpawnPoint && !piece.SpawnPoint.AccessAvailable) return false;
            float armLength = link.Drive ? link.Drive.Length : 1.5f;
            Vector3 from = link.robot.position + Vector3.up * (armLength * .25f), to = piece.PickupPosition;
            Vector3 offset = to - from;
            if (offset.magnitude > armLength * 1.1f + 1.5f + piece.radius) return false;
            int count = Physics.RaycastNonAlloc(from, offset.normalized, hits, offset.magnitude, groundLayers, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                var h = hits[i];
                if (h.transform.IsChildOf(link.robot) || h.transform.IsChildOf(piece.transform) || h.collider.GetComponentInParent<ScavengerRobotState>() || h.collider.GetComponentInParent<FirstPersonController>()) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The index advances only when delivery fails, because RemoveAt shifts the next item into
        /// slot i. Parts the bay refuses stay in cargo, and the sound and message appear only when
        /// at least one part was delivered.
        /// </summary>
        void Unload()
        {
            int unloaded = 0;
            var bay = RepairBay.Active;
            if (!bay) return;
            for (int i = 0; i < cargo.Count;)
                if (bay.Deliver(cargo[i])) { cargo.RemoveAt(i); unloaded++; }
                else i++;
            if (unloaded == 0) return;
            GameAudio.At(Sound.Pipe, link.robot ? link.robot.position : transform.position);
            if (link.state) link.state.Cargo = cargo.Count;
            var hud = link.GetComponent<ScavengerFeedHud>();
            if (hud) hud.Notify(Loc.Russian ? $"ВЫГРУЖЕНО ДЕТАЛЕЙ: {unloaded} - В РЕМОНТНЫЙ ОТСЕК" : $"UNLOADED {unloaded} PARTS TO THE REPAIR BAY");
        }
    }

    /// <summary>
    /// A pickupable salvage part with a blinking beacon. Its physics bodies and colliders are removed; when collected it flies to the robot.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SalvagePiece : MonoBehaviour
    {
        /// <summary>
        /// The source prefab serves as the part's identity for order needs, assignments and cargo.
        /// </summary>
        public GameObject prefab;
        /// <summary>
        /// Holds pieces that are enabled and not yet collected; entries are added in OnEnable and
        /// removed in OnDisable or Collect.
        /// </summary>
        static readonly List<SalvagePiece> all = new List<SalvagePiece>();
        public float radius = .3f;
        Light beacon;
        /// <summary>
        /// A value of -1 means not collected; from 0 upward it is the elapsed time of the pickup
        /// flight.
        /// </summary>
        float collectTime = -1f;
        const float CollectDuration = .5f;
        Transform target;
        Vector3 startPosition, startScale;
        float phase;

        public static IReadOnlyList<SalvagePiece> All => all;
        public SalvageSpawnPoint SpawnPoint { get; internal set; }
        public bool Collected => collectTime >= 0f;
        /// <summary>
        /// Stored in local space so the pickup point follows the piece if its transform moves.
        /// </summary>
        public Vector3 PickupPosition => transform.TransformPoint(pickupLocal);
        Vector3 pickupLocal;

        /// <summary>
        /// Spawns a stripped copy of the prefab, scaled, tilted up to ±25° around the ground normal
        /// and randomly turned. It then sinks the copy so its lowest renderer point sits a quarter
        /// of its height below ground. Example: ground at 0 with bounds min at -0.1 and height 0.8
        /// gives a push of 0 + 0.1 - 0.2 = -0.1, so the new min is -0.2. Without renderers, a 0.2 m
        /// cube at the ground is used as the bounds.
        /// </summary>
        public static SalvagePiece Create(GameObject prefab, Vector3 ground, Vector3 normal, float scale)
        {
            var holder = Object.Instantiate(prefab);
            holder.name = "Salvage / " + prefab.name;
            foreach (var body in holder.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(body);
            foreach (var other in holder.GetComponentsInChildren<Collider>(true)) Object.Destroy(other);
            holder.transform.localScale *= scale;
            var rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(Random.Range(-25f, 25f), Random.Range(0f, 360f), Random.Range(-25f, 25f));
            holder.transform.SetPositionAndRotation(ground, rotation);
            var renderers = holder.GetComponentsInChildren<Renderer>();
            var bounds = new Bounds(ground, Vector3.one * .2f);
            if (renderers.Length > 0) { bounds = renderers[0].bounds; foreach (var r in renderers) bounds.Encapsulate(r.bounds); }
            var push = Vector3.up * (ground.y - bounds.min.y - bounds.size.y * .25f);
            holder.transform.position += push;
            var piece = holder.AddComponent<SalvagePiece>();
            piece.prefab = prefab;
            piece.pickupLocal = holder.transform.InverseTransformPoint(bounds.center + push);
            // Horizontal half-diagonal of the bounds, floored at 0.15; it feeds pickup reach,
            // beacon range and flight arc height.
            piece.radius = Mathf.Max(.15f, new Vector2(bounds.extents.x, bounds.extents.z).magnitude);
            var beaconObj = new GameObject("Beacon");
            var light = beaconObj.AddComponent<Light>();
            beaconObj.transform.SetParent(holder.transform, false);
            // Places the beacon above three quarters of the piece's height, measured from its
            // pivot.
            beaconObj.transform.position = holder.transform.position + Vector3.up * (bounds.size.y * .75f + .15f);
            light.type = LightType.Point;
            light.color = new Color(1f, .62f, .2f);
            light.range = Mathf.Max(2.5f, piece.radius * 6f);
            light.shadows = LightShadows.None;
            piece.beacon = light;
            piece.phase = Random.value;
            return piece;
        }

        void OnEnable() { all.Add(this); }
        void OnDisable() { all.Remove(this); }

        /// <summary>
        /// Ignored if the piece is already collected. Leaving the registry here stops the field
        /// from seeing the piece while it flies.
        /// </summary>
        public void Collect(Transform into)
        {
            if (Collected) return;
            target = into;
            collectTime = 0;
            startPosition = transform.position;
            startScale = transform.localScale;
            if (beacon) beacon.enabled = false;
            all.Remove(this);
        }

        /// <summary>
        /// Clears the static registry when the Unity subsystem registers, so no stale entries
        /// remain from a previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { all.Clear(); }

        /// <summary>
        /// The beacon runs at 2.4 for the first 18% of each 1.25 s cycle and 0.35 otherwise, with
        /// each piece offset by its phase. During collection, a smoothstep over 0.5 s moves the
        /// piece toward the target along a sine arc 1.5 radii high and shrinks it to 15%, then
        /// destroys it. If the target is gone, the piece stays at its start.
        /// </summary>
        void Update()
        {
            if (!Collected)
            {
                if (beacon) beacon.intensity = Mathf.Repeat(Time.time * .8f + phase, 1f) < .18f ? 2.4f : .35f;
                return;
            }
            collectTime += Time.deltaTime;
            float t = Mathf.Clamp01(collectTime / CollectDuration);
            float e = t * t * (3f - 2f * t);
            Vector3 arm = target ? target.position : startPosition;
            transform.position = Vector3.Lerp(startPosition, arm, e) + Vector3.up * Mathf.Sin(t * Mathf.PI) * radius * 1.5f;
            transform.localScale = startScale * Mathf.Lerp(1f, .15f, e);
            if (t >= 1f) Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Scene container for the authored salvage spawn points.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SalvageSpawnLayout : MonoBehaviour
    {
        /// <summary>
        /// Multi-line text for designers; nothing in this code reads it.
        /// </summary>
        [TextArea(3, 10)]
        public string balanceNotes;
        /// <summary>
        /// Only works in the scene named "Operator". It reuses any layout already in that scene,
        /// including inactive ones, and otherwise instantiates the "SalvageSpawnLayout" resource
        /// and moves it into the scene. Returns null when the resource is missing.
        /// </summary>
        public static SalvageSpawnLayout Ensure(UnityEngine.SceneManagement.Scene scene)
        {
            if (!scene.IsValid() || scene.name != "Operator") return null;
            foreach (var existing in FindObjectsByType<SalvageSpawnLayout>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (existing.gameObject.scene == scene) return existing;
            var prefab = Resources.Load<GameObject>("SalvageSpawnLayout");
            if (!prefab) return null;
            var instance = Object.Instantiate(prefab);
            instance.name = "Salvage Spawn Points";
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(instance, scene);
            return instance.GetComponent<SalvageSpawnLayout>();
        }
    }
}
