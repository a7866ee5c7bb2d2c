using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace MoonThemedGame.Scavenger
{
	[DisallowMultipleComponent]
	public sealed class RoverRouteTrail : MonoBehaviour
	{
		[Min(0.4f)]
		public float clearance = 1.1f;
		[Min(0.2f)]
		public float dashLength = 1.2f;
		[Min(0.2f)]
		public float dashGap = 0.9f;
		[Min(10f)]
		public float visibleDistance = 65;

		private ScavengerLink link;
		private Computer.RoutePlannerApp map;
		private NavMeshData data;
		private NavMeshDataInstance instance;
		private NavMeshBuildSettings settings;
		private AsyncOperation building;
		private NavMeshPath path;
		private NavMeshPath candidate;
		private readonly List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>();
		private readonly List<NavMeshBuildMarkup> excluded = new List<NavMeshBuildMarkup>();
		private readonly RaycastHit[] visibilityHits = new RaycastHit[16];
		private Vector3[] corners = Array.Empty<Vector3>();
		private Vector3[] visualSource;
		private readonly List<Vector3> visualPath = new List<Vector3>();
		private readonly List<Vector3> rounded = new List<Vector3>();
		private readonly List<float> visualDistances = new List<float>();
		private Texture2D lineFeather;
		private float nextPlan;
		private float bakeAt = 1;
		/// <summary>
		/// Starts at a value the hash is unlikely to produce, so the first Update counts as a
		/// change and schedules the first bake.
		/// </summary>
		private int passageState = int.MinValue;
		private bool dirty = true;
		private bool ownsSettings;
		public bool Ready => data && building is null;
		public bool HasRoute => corners.Length > 1;
		public RobotLever AccessControl { get; private set; }
		public SalvagePiece Target { get; private set; }
		public IReadOnlyList<Vector3> Corners => corners;

		private NavMeshQueryFilter Filter => new NavMeshQueryFilter { agentTypeID = settings.agentTypeID, areaMask = ~0 };

		private void Awake()
		{
			link = GetComponent<ScavengerLink>();
			map = GetComponent<Computer.RoutePlannerApp>();
			path = new NavMeshPath();
			candidate = new NavMeshPath();
		}

		private int PassageState()
		{
			var state = 17;
			foreach (var control in RobotLever.All)
			{
				if (!control || control.gameObject.scene != gameObject.scene || !control.Mechanism)
				{
					continue;
				}
				// Folds every bound lever's id and open bit into one hash, and int arithmetic
				// wraps on overflow. Any lever opening or closing changes the value and triggers a
				// rebake.
				state = state * 31 + control.GetInstanceID() * 2 + (control.PassageOpen ? 1 : 0);
			}
			return state;
		}

		private void Update()
		{
			if (!map)
			{
				map = GetComponent<Computer.RoutePlannerApp>();
			}

			var state = PassageState();
			if (state != passageState)
			{
				passageState = state;
				dirty = true;
				// The first bake waits 0.5 s. Later rebakes wait 2.8 s after the last passage
				// change. The stale route is dropped at once and replanning is allowed
				// immediately.
				bakeAt = Time.time + (data ? 2.8f : 0.5f);
				corners = Array.Empty<Vector3>();
				nextPlan = 0;
			}
			if (building is not null && building.isDone)
			{
				building = null;
				if (!instance.valid)
				{
					// The async update refills the same NavMeshData, so it is registered only
					// once.
					instance = NavMesh.AddNavMeshData(data);
				}
				nextPlan = 0;
			}
			if (dirty && building is null && Time.time >= bakeAt && map && map.SurveyReady)
			{
				Rebuild();
			}
		}

		private void Rebuild()
		{
			// Bake only the fixed room structure. Loose bodies, the rover itself,
			// repair targets and characters are left out so the route answers
			// “can the rover pass in an empty room?”.
			if (!ownsSettings)
			{
				settings = NavMesh.CreateSettings();
				ownsSettings = true;
				settings.agentRadius = clearance;
				settings.agentHeight = 1.7f;
				// Steepness is read as a cosine: 0.3 gives acos ≈ 72.5°, minus a 7.5° margin is
				// 65°, which is the cap.
				var walkable = Mathf.Acos(Mathf.Clamp01(link.Drive ? link.Drive.maxGroundSteepness : 0.3f)) * Mathf.Rad2Deg;
				settings.agentClimb = 0.9f;
				settings.agentSlope = Mathf.Clamp(walkable - 7.5f, 0, 65);
				settings.overrideVoxelSize = true;
				// Three voxels across the clearance radius: 1.1 m gives about 0.37 m voxels.
				settings.voxelSize = clearance / 3f;
				settings.minRegionArea = 1f;
				data = new NavMeshData(settings.agentTypeID) { name = "Rover route survey" };
			}
			excluded.Clear();
			foreach (var body in FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
			{
				if (!body.isKinematic || body.GetComponent<ScavengerDrive>() || body.GetComponentInParent<Repair.RepairRobotTarget>())
				{
					excluded.Add(new NavMeshBuildMarkup { root = body.transform, ignoreFromBuild = true });
				}
			}
			foreach (var body in FindObjectsByType<CharacterController>(FindObjectsSortMode.None))
			{
				excluded.Add(new NavMeshBuildMarkup { root = body.transform, ignoreFromBuild = true });
			}
			sources.Clear();
			var bounds = map.WorldBounds;
			bounds.Expand(new Vector3(10, 30, 10));
			// Gathers physics colliders on all layers within the survey bounds, padded by 10 m
			// sideways and 30 m vertically.
			NavMeshBuilder.CollectSources(bounds, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, excluded, sources);
			building = NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
			// Cleared when the bake starts. A passage change during the bake sets it again and
			// causes another bake afterwards.
			dirty = false;
		}

		private RobotLever RequiredControl(SalvagePiece piece)
		{
			var origin = piece ? piece.SpawnPoint : null;
			if (!origin || string.IsNullOrEmpty(origin.accessButton))
			{
				return null;
			}
			foreach (var candidateControl in RobotLever.All)
			{
				if (candidateControl && candidateControl.gameObject.scene == gameObject.scene && !candidateControl.PassageOpen && candidateControl.MatchesAccessButton(origin.accessButton))
				{
					return candidateControl;
				}
			}
			return null;
		}

		private bool Plan(Vector3 from, Vector3 to, NavMeshPath result)
		{
			result.ClearCorners();
			if (!NavMesh.SamplePosition(from, out var start, 5, Filter) || !NavMesh.SamplePosition(to, out var destination, 5, Filter))
			{
				return false;
			}
			// A partial path counts as failure. Both ends must snap to the mesh within 5 m.
			return NavMesh.CalculatePath(start.position, destination.position, Filter, result) && result.status == NavMeshPathStatus.PathComplete;
		}

		private bool PlanToControl(Vector3 from, RobotLever control, NavMeshPath result)
		{
			// RobotLever reach is measured from its grip. Try standoff points around
			// the grip and keep the one with the shortest complete route that ends
			// within reach and from which the arm can touch the lever.
			var limit = control.reach + (link.Drive ? link.Drive.Length * 0.45f : 1);
			var destination = Vector3.zero;
			var found = false;
			var bestLength = float.PositiveInfinity;
			for (int ring = 0; ring < 37; ring++)
			{
				// The first candidate is the grip itself; the others lie on three
				// rings of twelve points around it.
				var radius = ring == 0 ? 0 : limit * 0.8f * (1 + (ring - 1) / 12) / 3f;
				var offset = ring == 0 ? Vector3.zero
					: Quaternion.Euler(0, ring * 30, 0) * Vector3.forward * radius;
				if (!Plan(from, control.GripPosition + offset, result) || result.corners.Length == 0)
				{
					continue;
				}
				var point = result.corners[result.corners.Length - 1];
				if (Vector3.Distance(point, control.GripPosition) <= limit && link.ArmCanReachFrom(control, point))
				{
					var length = Length(result);
					if (length < bestLength)
					{
						bestLength = length;
						destination = point;
						found = true;
					}
				}
			}
			if (!found)
			{
				result.ClearCorners();
				return false;
			}
			// result holds whichever candidate was tried last, so the chosen point is planned
			// again.
			return Plan(from, destination, result);
		}

		private bool PlanToPart(Vector3 from, SalvagePiece piece, NavMeshPath result)
		{
			// Aim at the pickup point rather than the collider centre, which can sit
			// far inside cabinetry, and require a complete NavMesh route.
			var target = piece.PickupPosition;
			// The rover must end within reach of the part and see it from there.
			var length = link.Drive ? link.Drive.Length : 1.5f;
			// Example: drive length 1.5 and part radius 0.2 give a limit of 3.35 m and a step of
			// about 2.18 m.
			var limit = length * 1.1f + 1.5f + piece.radius;
			var step = Mathf.Min(3, limit * 0.65f);
			// Compare every candidate route rather than choosing the first sample
			// that looks plausible; a point beside the part may only be reached by
			// a long loop around furniture.
			var bestLength = float.PositiveInfinity;
			var destination = Vector3.zero;
			var found = false;
			// The part itself, then eight directions 45 degrees apart at half a
			// step, then the same directions at a full step.
			for (var ring = 0; ring < 17; ring++)
			{
				// Rings 9–16 repeat the directions of rings 1–8, because 405° to 720° wrap around.
				var radius = ring <= 8 ? step * 0.5f : step;
				var offset = ring == 0 ? Vector3.zero
					: Quaternion.Euler(0, ring * 45, 0) * Vector3.forward * radius;
				if (!Plan(from, target + offset, result) || result.corners.Length == 0)
				{
					continue;
				}
				var point = result.corners[result.corners.Length - 1];
				var head = point + Vector3.up * (link.Drive ? link.Drive.Length * 0.25f : 0.6f);
				var access = piece.prefab ? target : target + Vector3.up * 0.15f;
				if (Vector3.Distance(head, target) <= limit && Visible(head, access, piece.transform, 0.03f))
				{
					var pathLength = Length(result);
					if (pathLength < bestLength)
					{
						found = true;
						bestLength = pathLength;
						destination = point;
					}
				}
			}
			if (!found)
			{
				result.ClearCorners();
				return false;
			}
			// Replan to the navigation point that was selected.
			return Plan(from, destination, result);
		}

		private static float Length(NavMeshPath route)
		{
			var corners = route.corners;
			var distance = 0f;
			for (int index = 1; index < corners.Length; index++)
			{
				distance += Vector3.Distance(corners[index - 1], corners[index]);
			}
			return distance;
		}

		private bool Visible(Vector3 eye, Vector3 point, Transform ignore = null, float terminalMargin = 0.3f)
		{
			var offset = point - eye;
			var distance = offset.magnitude;
			if (distance < 0.01f)
			{
				return true;
			}
			// The rover and the ignored target are not obstructions. The ray stops a
			// small margin short of the point so whatever rests there is not mistaken
			// for a wall.
			var count = Physics.RaycastNonAlloc(eye, offset / distance, visibilityHits,
				Mathf.Max(0, distance - terminalMargin), ~0, QueryTriggerInteraction.Ignore);
			for (var i = 0; i < count; i++)
			{
				if (visibilityHits[i].collider
					&& !visibilityHits[i].collider.transform.IsChildOf(link.robot)
					&& (!ignore || !visibilityHits[i].collider.transform.IsChildOf(ignore)))
				{
					return false;
				}
			}
			return true;
		}

		internal void Refresh(IReadOnlyList<SalvagePiece> targets)
		{
			if (!link || !link.robot || !link.Connected || !link.Powered
				|| targets.Count == 0 || (link.Salvage && link.Salvage.Full))
			{
				corners = Array.Empty<Vector3>();
				Target = null;
				AccessControl = null;
				return;
			}
			if (Time.time < nextPlan)
			{
				return;
			}
			// Bound route-planning work per game second rather than per rendered
			// frame. Cache the previous path until the next eligible refresh.
			nextPlan = Time.time + 0.8f;
			// Cleared before the readiness check, so no old route survives a pending bake.
			corners = Array.Empty<Vector3>();
			Target = null;
			AccessControl = null;
			if (!Ready || dirty)
			{
				return;
			}
			var start = link.robot.position;
			var best = float.PositiveInfinity;
			foreach (var piece in targets)
			{
				if (!piece || piece.Collected)
				{
					continue;
				}
				RobotLever control = null;
				if (!PlanToPart(start, piece, candidate))
				{
					// If the part sits behind a closed hold, drive to a point from
					// which the arm can operate the lever that opens it.
					control = RequiredControl(piece);
					if (!control || !PlanToControl(start, control, candidate))
					{
						// No complete path for this item; other targets may still
						// have one.
						continue;
					}
				}
				var observe = control ? control.GripPosition : piece.PickupPosition;
				// Routes to a lever are also charged the straight distance from its grip to the
				// part, so a direct route tends to win.
				var score = Length(candidate) + (control ? Vector3.Distance(observe, piece.PickupPosition) : 0);
				if (score < best)
				{
					best = score;
					Target = piece;
					AccessControl = control;
					corners = candidate.corners;
				}
			}
			// When no part is reachable, fall back to the nearest remaining part and
			// look for a closed passage lever near where its route ends.
			if (Target)
			{
				return;
			}
			SalvagePiece nearest = null;
			var nearestDistance = float.PositiveInfinity;
			foreach (var piece in targets)
			{
				if (piece && !piece.Collected)
				{
					var d = (piece.PickupPosition - start).sqrMagnitude;
					if (d < nearestDistance)
					{
						nearest = piece;
						nearestDistance = d;
					}
				}
			}
			if (!nearest)
			{
				return;
			}
			// The return value is ignored. A route that stops short still yields the corner where
			// it ends, which is what the lever search needs.
			Plan(start, nearest.PickupPosition, path);
			var routeCorners = path.corners;
			if (routeCorners.Length == 0)
			{
				return;
			}
			var observationPoint = routeCorners[routeCorners.Length - 1];
			best = float.PositiveInfinity;
			foreach (var control in RobotLever.All)
			{
				if (!control || control.gameObject.scene != gameObject.scene || !control.Mechanism || control.PassageOpen)
				{
					continue;
				}
				// Prefer the closed mechanism nearest to where the route to the part
				// ends, weighing in the route length to its lever only slightly.
				var mechanismGap = Vector3.Distance(control.Mechanism.transform.position, observationPoint);
				// Only mechanisms within 35 m of that end point count. The score is mostly that
				// gap: a gap of 8 m with a 40 m route scores 12.
				if (mechanismGap > 35 || !PlanToControl(start, control, candidate))
				{
					continue;
				}
				var routeScore = mechanismGap + Length(candidate) * 0.1f;
				if (routeScore < best)
				{
					best = routeScore;
					Target = nearest;
					AccessControl = control;
					corners = candidate.corners;
				}
			}
		}

		private void PrepareVisualPath()
		{
			// A reference check: Refresh assigns a fresh corners array for every new route, which
			// forces the smoothing to rerun.
			if (visualSource == corners)
			{
				return;
			}
			visualSource = corners;
			visualPath.Clear();
			visualDistances.Clear();
			if (corners.Length < 2)
			{
				return;
			}
			visualPath.Add(corners[0]);
			for (int index = 1; index < corners.Length - 1; index++)
			{
				var before = corners[index] - corners[index - 1];
				var after = corners[index + 1] - corners[index];
				// The turn radius is at most 1.6 m and 22 % of each leg: legs of 5 and 3 m give
				// 0.66 m. Turns under 0.15 m stay sharp.
				var radius = Mathf.Min(1.6f, before.magnitude * 0.22f, after.magnitude * 0.22f);
				if (radius < 0.15f)
				{
					visualPath.Add(corners[index]);
					continue;
				}
				var entry = corners[index] - before.normalized * radius;
				var exit = corners[index] + after.normalized * radius;
				// Sample the turn as a quadratic Bezier. Accept it only if every
				// sample lies on the NavMesh and each small segment is unobstructed;
				// otherwise keep the sharp corner.
				rounded.Clear();
				var ok = true;
				// Each sample is raycast from the previous accepted point, starting at the last
				// visual point, so the curve is continuous on the mesh.
				var last = visualPath[visualPath.Count - 1];
				for (int sample = 0; sample <= 6; sample++)
				{
					var amount = sample / 6f;
					var curvePoint = (1 - amount) * (1 - amount) * entry
						+ 2 * (1 - amount) * amount * corners[index]
						+ amount * amount * exit;
					if (!NavMesh.SamplePosition(curvePoint, out var sampled, 0.8f, Filter)
						|| NavMesh.Raycast(last, sampled.position, out _, Filter))
					{
						ok = false;
						break;
					}
					rounded.Add(sampled.position);
					last = sampled.position;
				}
				if (ok)
				{
					visualPath.AddRange(rounded);
				}
				else
				{
					visualPath.Add(corners[index]);
				}
			}
			visualPath.Add(corners[corners.Length - 1]);
			var distance = 0f;
			visualDistances.Add(0);
			for (int index = 1; index < visualPath.Count; index++)
			{
				distance += Vector3.Distance(visualPath[index - 1], visualPath[index]);
				visualDistances.Add(distance);
			}
		}

		private Vector3 VisualPoint(float distance)
		{
			for (int index = 1; index < visualPath.Count; index++)
			{
				// Distances at or below 0 return the first point, and past the end return the
				// last.
				if (distance <= visualDistances[index])
				{
					return Vector3.Lerp(visualPath[index - 1], visualPath[index],
						Mathf.InverseLerp(visualDistances[index - 1], visualDistances[index], distance));
				}
			}
			return visualPath[visualPath.Count - 1];
		}

		private void EnsureLineTexture()
		{
			if (lineFeather)
			{
				return;
			}
			// Blur the stroke itself with a texture that fades out across its width.
			lineFeather = new Texture2D(2, 16, TextureFormat.RGBA32, false)
			{
				name = "Route line soft edge",
				hideFlags = HideFlags.HideAndDontSave,
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp
			};
			for (int y = 0; y < 16; y++)
			{
				for (int x = 0; x < 2; x++)
				{
					// Alpha is 0 on the outer rows and 0.65 one row in. Rows 2 to 13 are fully
					// opaque.
					lineFeather.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((7.5f - Mathf.Abs(y - 7.5f)) * 0.65f)));
				}
			}
			lineFeather.Apply();
		}

		internal static float TrailOpacity(float time)
		{
			// A gentle pulse around a fixed translucent white.
			const float period = 3.4f;
			// Alpha swings between 0.72 and 0.88.
			return 0.8f + 0.08f * Mathf.Sin(time * Mathf.PI * 2 / period);
		}

		internal void Draw(Camera camera)
		{
			// Must run inside OnGUI, as GUI drawing does. Nothing is drawn while a rebake is
			// pending.
			if (!camera || !HasRoute || dirty)
			{
				return;
			}
			// Draw a dashed overlay whose pattern is anchored at the destination, so
			// the dashes keep their place on the ground as the rover advances.
			PrepareVisualPath();
			EnsureLineTexture();
			var oldColor = GUI.color;
			var oldMatrix = GUI.matrix;
			var opacity = TrailOpacity(Time.time);
			var period = dashLength + dashGap;
			var remainingLength = visualDistances[visualDistances.Count - 1];
			var drawEnd = Mathf.Min(remainingLength, visibleDistance);
			// Dash starts are measured back from the destination. For example, with 10 m left and
			// a period of 2.1 m, the first start is -0.5 and the next is 1.6, so the dashes stay
			// fixed relative to the end.
			var first = -Mathf.Repeat(-remainingLength, period);
			// If the rover is in the middle of a gap, let the front fragment of the
			// already-visible dash continue rather than popping out a full period later.
			if (first + dashLength <= 0)
			{
				first += period;
			}
			for (var dashStart = first; dashStart < drawEnd; dashStart += period)
			{
				var dashEnd = Mathf.Min(dashStart + dashLength, drawEnd);
				if (dashEnd <= 0 || dashStart >= drawEnd)
				{
					continue;
				}
				// Each dash is drawn as 0.5 m pieces, so it follows curves and can be partly
				// hidden.
				for (var start = Mathf.Max(0, dashStart); start < dashEnd; start += 0.5f)
				{
					var end = Mathf.Min(dashEnd, start + 0.5f);
					var world0 = VisualPoint(start);
					var world1 = VisualPoint(end);
					// Pieces within max(2, drive length) of the rover are skipped so the line does
					// not run under the vehicle.
					if (Vector3.Distance(world0, link.robot.position) < Mathf.Max(2, link.Drive ? link.Drive.Length : 2))
					{
						continue;
					}
					if (NavMesh.SamplePosition(world0, out var snap0, 2, Filter))
					{
						world0 = snap0.position;
					}
					if (NavMesh.SamplePosition(world1, out var snap1, 2, Filter))
					{
						world1 = snap1.position;
					}
					if (!Visible(camera.transform.position, (world0 + world1) * 0.5f + Vector3.up * 0.2f))
					{
						continue;
					}
					var sample0 = camera.WorldToScreenPoint(world0 + Vector3.up * 0.15f);
					var sample1 = camera.WorldToScreenPoint(world1 + Vector3.up * 0.15f);
					if (sample0.z < camera.nearClipPlane || sample1.z < camera.nearClipPlane)
					{
						continue;
					}
					var p0 = new Vector2(sample0.x, Screen.height - sample0.y);
					var p1 = new Vector2(sample1.x, Screen.height - sample1.y);
					// Stroke width in pixels: 1080 px gives about 3.9, clamped between 2 and 4.
					var thickness = Mathf.Clamp(Screen.height / 280f, 2, 4);
					// RotateAroundPivot accumulates, so the matrix is reset before each piece.
					GUI.matrix = oldMatrix;
					GUIUtility.RotateAroundPivot(Vector2.SignedAngle(Vector2.right, p1 - p0), p0);
					// A wider, 40 % darker underlay is drawn first, giving the white stroke an
					// outline.
					GUI.color = new Color(0, 0, 0, opacity * 0.4f);
					GUI.DrawTexture(new Rect(p0.x, p0.y - thickness * 0.5f - 1f,
						Vector2.Distance(p0, p1), thickness + 2), lineFeather);
					GUI.color = new Color(1, 1, 1, opacity);
					GUI.DrawTexture(new Rect(p0.x, p0.y - thickness * 0.5f,
						Vector2.Distance(p0, p1), thickness), lineFeather);
				}
			}
			GUI.matrix = oldMatrix;
			GUI.color = oldColor;
		}

		private void OnDestroy()
		{
			if (building is not null)
			{
				// Cancel the bake before the data it writes into is removed or destroyed.
				NavMeshBuilder.Cancel(data);
			}
			if (instance.valid)
			{
				instance.Remove();
			}
			if (data)
			{
				Destroy(data);
			}
			if (lineFeather)
			{
				Destroy(lineFeather);
			}
			if (ownsSettings)
			{
				// The agent type was created by Rebuild and is removed only if this component
				// created it.
				NavMesh.RemoveSettings(settings.agentTypeID);
			}
		}
	}
}
