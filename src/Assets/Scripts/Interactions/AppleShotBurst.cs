/*
 * Spawns short-lived apple fragment effects and runs scene-installed apple dispensers. After each
 * scene load, AppleStation.Install looks for meshes that match the asset's station mesh, then adds
 * or reuses an AppleStation on each one and configures its animator, drop point and collider.
 * Interacting calls TryDispense, which checks the cooldown, the nearby apple count and whether the
 * tray is clear. It then clones the apple prefab into the station's scene, plays the "shake" clip
 * and keeps the apple hidden until a coroutine releases it with a small push. AppleShotBurst.Emit
 * builds a one-shot particle system of cube fragments that destroys itself afterwards, and every
 * burst shares one cube mesh.
 */
using System.Collections;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Interactions {
/// <summary>Temporary pixel fragments emitted where a shot apple was.</summary>
public sealed class AppleShotBurst : MonoBehaviour {
    /// <summary>
    /// Cube mesh shared by every burst; Chunk builds it lazily and Reset destroys it at subsystem
    /// registration.
    /// </summary>
    static Mesh chunk;
    /// <summary>
    /// Material owned by this burst alone; OnDestroy destroys it together with the host.
    /// </summary>
    Material fragmentMaterial;

    public static void Emit(Bounds bounds, Vector3 direction, Vector3 inheritedVelocity, Material template, int count, float lifetime) {
        var host = new GameObject("Apple / shot burst");
        host.transform.position = bounds.center;
        var burst = host.AddComponent<AppleShotBurst>();
        // Without a template, a fresh material uses the URP unlit particle shader; with a
        // template, a copy is made so the texture and color overrides below never alter the shared
        // template.
        var shader = template ? template.shader : Shader.Find("Universal Render Pipeline/Particles/Unlit");
        burst.fragmentMaterial = template ? new Material(template) : new Material(shader);
        burst.fragmentMaterial.name = "Apple / fragment material";
        // A white map and a white base color leave each particle's start color as the only tint.
        burst.fragmentMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
        burst.fragmentMaterial.SetColor("_BaseColor", Color.white);
        // appleSize is the mean edge of a cube with the same diagonal: bounds size (0.1, 0.1, 0.1)
        // has magnitude 0.1732, and 0.1732 / 1.732 gives 0.1. A request of 200 fragments is cut to
        // 128, and one of 4 is raised to 8.
        float appleSize = Mathf.Clamp(bounds.size.magnitude / Mathf.Sqrt(3f), 0.06f, 2f); count = Mathf.Clamp(count, 8, 128); lifetime = Mathf.Clamp(lifetime, 0.5f, 4f);
        var particles = host.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before its main module is edited, because Unity does
        // not allow setting the duration on a playing system.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main; main.loop = false; main.playOnAwake = false; main.duration = 0.05f;
        // World space keeps fragments where they were emitted. Start speed is zero because each
        // Emit call below sets its own velocity.
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(appleSize * 0.045f, appleSize * 0.100f);
        // With a lifetime of 2, particles live 1.3 to 2 s, so all of them are gone before the host
        // is destroyed at 2.3 s.
        main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.65f, lifetime);
        main.gravityModifier = 0.06f; main.maxParticles = count; main.startRotation3D = true;
        // Emission and shape are off, so the only particles are the explicit Emit calls in the
        // loop.
        var emission = particles.emission; emission.enabled = false;
        var shape = particles.shape; shape.enabled = false;
        var fade = particles.colorOverLifetime; fade.enabled = true;
        var gradient = new Gradient();
        // Alpha stays at 1 until 70% of a particle's life, then fades to 0 at its end.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;
        var spin = particles.rotationOverLifetime; spin.enabled = true; spin.separateAxes = true;
        spin.x = new ParticleSystem.MinMaxCurve(-5f, 5f); spin.y = new ParticleSystem.MinMaxCurve(-5f, 5f); spin.z = new ParticleSystem.MinMaxCurve(-5f, 5f);
        // Fragments bounce off scene colliders. Each hit removes 40% of a fragment's speed and
        // reflects 25% of it, and the collision radius is 0.45 of the particle size.
        var collision = particles.collision; collision.enabled = true; collision.type = ParticleSystemCollisionType.World;
        collision.mode = ParticleSystemCollisionMode.Collision3D; collision.quality = ParticleSystemCollisionQuality.Low;
        collision.dampen = 0.4f; collision.bounce = 0.25f; collision.radiusScale = 0.45f;
        var renderer = host.GetComponent<ParticleSystemRenderer>();
        // Every particle is drawn as the shared cube mesh rather than as a billboard.
        renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = Chunk();
        renderer.sharedMaterial = burst.fragmentMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        particles.Play();
        for (int i = 0; i < count; i++) {
            var random = Random.onUnitSphere;
            // For the first 60% of indices the color is a red shade, and for the rest a pale
            // yellow. With count 10, indices 0 to 5 are red and 6 to 9 are yellow.
            var color = i < count * 0.6f
                ? Color.Lerp(new Color(0.38f, 0.025f, 0.015f), new Color(0.85f, 0.13f, 0.045f), Random.value)
                : Color.Lerp(new Color(0.72f, 0.64f, 0.36f), new Color(1f, 0.94f, 0.7f), Random.value);
            // Spawn points lie in an ellipsoid at 65% of the bounds extents. Velocity is the
            // inherited velocity, plus a random direction at 0.8 to 2.2 apple sizes per second,
            // plus 0.65 apple sizes along direction. A zero direction normalizes to zero and adds
            // no push.
            particles.Emit(new ParticleSystem.EmitParams {
                position = bounds.center + Vector3.Scale(Random.insideUnitSphere, bounds.extents) * 0.65f,
                velocity = inheritedVelocity + random * Random.Range(0.8f, 2.2f) * appleSize + direction.normalized * (appleSize * 0.65f),
                startColor = color,
                rotation3D = Random.insideUnitSphere * 180f
            }, 1);
        }
        // The 0.3 s margin outlasts the longest particle lifetime; OnDestroy then frees the
        // material copy.
        Destroy(host, lifetime + 0.3f);
    }

    /// <summary>
    /// Builds a unit cube centered on the origin from 8 vertices and 12 triangles.
    /// </summary>
    static Mesh Chunk() {
        // Unity's null check also catches a mesh destroyed by Reset, which is then rebuilt.
        if (chunk) return chunk;
        chunk = new Mesh { name = "Apple / pixel chunk" };
        chunk.vertices = new[] {
            new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f),
            new Vector3(-.5f,-.5f, .5f), new Vector3(.5f,-.5f, .5f), new Vector3(.5f,.5f, .5f), new Vector3(-.5f,.5f, .5f) };
        chunk.triangles = new[] { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 2,3,7, 2,7,6, 1,2,6, 1,6,5, 3,0,4, 3,4,7 };
        chunk.RecalculateNormals(); chunk.RecalculateBounds(); return chunk;
    }

    void OnDestroy() { if (fragmentMaterial) Destroy(fragmentMaterial); }
    /// <summary>
    /// Clears the static mesh so that a play session without a domain reload rebuilds it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { if (chunk) Destroy(chunk); chunk = null; }
}

/// <summary>A scene-resident dispenser activates its animation; the dynamic clone starts only at release.</summary>
[DisallowMultipleComponent]
public sealed class AppleStation : Interactable {
    public AppleStationAssets assets;
    public Transform dropPoint;
    /// <summary>
    /// Seconds of cooldown after each dispense, during which Prompt shows DISPENSING.
    /// </summary>
    [Min(0.1f)] public float dispenseCooldown = 1f;
    /// <summary>
    /// Limit on tracked apples still near the drop position; once reached, dispensing stops.
    /// </summary>
    [Min(1)] public int maximumNearbyApples = 6;

    /// <summary>
    /// Apples this station created, pruned each time NearbyCount is read.
    /// </summary>
    readonly System.Collections.Generic.List<HeldProp> dispensed = new System.Collections.Generic.List<HeldProp>();
    /// <summary>
    /// Time.time at which the next dispense becomes allowed.
    /// </summary>
    float nextDispense;

    /// <summary>
    /// Reports the first blocking reason, testing the cooldown, nearby count and tray in the same
    /// order TryDispense does.
    /// </summary>
    public override string Prompt {
        get {
            if (!assets) return "Apple Station";
            if (Time.time < nextDispense) return Loc.T("DISPENSING...");
            if (NearbyCount >= maximumNearbyApples) return Loc.T("Collect the apples first");
            if (!TrayIsClear) return Loc.T("Clear the tray");
            return Loc.F("[{0}] Dispense Suspicious Apple", GameControls.Label(GameCommand.Interact));
        }
    }
    /// <summary>
    /// The drop point transform wins; without one, the asset's local drop position is used, which
    /// needs assets to be set.
    /// </summary>
    public Vector3 DropPosition => dropPoint ? dropPoint.position : transform.TransformPoint(assets.localDropPosition);
    public Vector3 OutwardDirection => transform.TransformDirection(assets.localOutwardDirection).normalized;
    int NearbyCount {
        get {
            // Drops destroyed apples, held ones and ones more than 4 units away. With six tracked
            // apples, one picked up and one rolled 5 units off, the count is 4.
            dispensed.RemoveAll(p => !p || p.IsHeld || Vector3.Distance(p.transform.position, DropPosition) > 4f);
            return dispensed.Count;
        }
    }

    public bool TrayIsClear {
        get {
            if (!assets || !assets.applePrefab) return false;
            var box = assets.applePrefab.GetComponent<BoxCollider>(); if (!box) return false;
            // The test box uses half extents at 0.48 of the scaled collider size, a little under
            // the true 0.5.
            var corner = Vector3.Scale(box.size, assets.applePrefab.transform.localScale) * 0.48f;
            // The mask leaves out layer 2 and triggers are ignored. Any remaining overlap at the
            // drop position means the tray is occupied.
            return !Physics.CheckBox(DropPosition, corner, assets.applePrefab.transform.rotation, ~(1 << 2), QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// The button sound plays even when the dispense is refused.
    /// </summary>
    public override void Interact() { GameAudio.At(Sound.Button, transform.position); TryDispense(out _); }

    /// <summary>
    /// Returns true and outputs the new apple's HeldProp on success; on refusal it returns false
    /// with apple left null.
    /// </summary>
    public bool TryDispense(out HeldProp apple) {
        apple = null;
        if (!isActiveAndEnabled || !assets || !assets.applePrefab || GameSettingsMenu.BlockGameplayInput || Time.time < nextDispense
            || NearbyCount >= maximumNearbyApples || !TrayIsClear) return false;
        GameAudio.At(Sound.Dispenser, transform.position);
        // The prefab asset stays prefab-only; the clone is the scene-owned dynamic apple instance.
        var instance = Instantiate(assets.applePrefab);
        instance.name = "Suspicious Apple";
        // The clone is moved into the station's own scene instead of staying in whichever scene is
        // active.
        SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
        // Shifts the clone so its rendered center lands on DropPosition, whatever the prefab's
        // pivot.
        var renderer = instance.GetComponent<Renderer>(); instance.transform.position += DropPosition - renderer.bounds.center;
        apple = instance.GetComponent<HeldProp>();
        dispensed.Add(apple);
        nextDispense = Time.time + dispenseCooldown;
        var animator = GetComponent<Animator>();
        float delay = 0f;
        if (animator && animator.runtimeAnimatorController) {
            // delay becomes the length of the clip named "shake"; if none is found it stays 0 and
            // the apple is released next frame.
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
                if (clip.name == "shake") delay = clip.length;
            animator.Play("Base Layer.shake", 0, 0f);
        }
        // The apple stays hidden while the shake plays.
        if (delay > 0) instance.SetActive(false);
        // A prefab without a Rigidbody passes null, and Release then exits early.
        StartCoroutine(Release(instance.GetComponent<Rigidbody>(), delay));
        return true;
    }

    IEnumerator Release(Rigidbody body, float delay) {
        if (delay > 0) {
            yield return new WaitForSeconds(delay);
            if (!body) yield break;
            body.gameObject.SetActive(true);
            // After the apple is re-shown, it is centered again on the current DropPosition.
            var renderer = body.GetComponent<Renderer>(); body.transform.position += DropPosition - renderer.bounds.center;
        }
        yield return null;
        // Kinematic or destroyed bodies are left without a push.
        if (!body || body.isKinematic) yield break;
        body.WakeUp();
        // The apple drops at 0.65 m/s with a slight outward drift. Its spin axis is perpendicular
        // to both up and outward, so it tips toward the outward side.
        body.linearVelocity = Vector3.down * 0.65f + OutwardDirection * 0.04f;
        body.angularVelocity = Vector3.Cross(Vector3.up, OutwardDirection) * 0.6f;
    }

    /// <summary>
    /// Can run repeatedly on the same station: the animator controller is only filled when empty,
    /// the drop point is only created when missing, and an existing MeshCollider is reused.
    /// </summary>
    public void Configure(AppleStationAssets definition) {
        assets = definition; interactionDistance = 3f;
        if (assets.animatorController) {
            var animator = GetComponent<Animator>(); if (!animator) animator = gameObject.AddComponent<Animator>();
            if (!animator.runtimeAnimatorController) animator.runtimeAnimatorController = assets.animatorController;
        }
        if (!dropPoint) {
            dropPoint = new GameObject("Suspicious Apple drop point").transform;
            dropPoint.SetParent(transform, false); dropPoint.localPosition = assets.localDropPosition;
        }
        var mesh = GetComponent<MeshFilter>();
        // Box colliders that only wrap the render mesh bounds are disabled; the dedicated
        // collision mesh is attached as one MeshCollider instead.
        foreach (var box in GetComponents<BoxCollider>())
            if (mesh && (box.size - mesh.sharedMesh.bounds.size).sqrMagnitude < .000001f && (box.center - mesh.sharedMesh.bounds.center).sqrMagnitude < .000001f)
                box.enabled = false;
        var collider = GetComponent<MeshCollider>();
        if (!collider) collider = gameObject.AddComponent<MeshCollider>();
        collider.sharedMesh = assets.collisionMesh;
    }

    /// <summary>
    /// Each loaded scene's roots, inactive children included, are searched for any MeshFilter whose
    /// mesh is the station mesh.
    /// </summary>
    static void Install(Scene scene, LoadSceneMode mode) {
        var assets = Resources.Load<AppleStationAssets>("AppleStationAssets");
        if (!assets || !assets.stationMesh) return;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh == assets.stationMesh) {
                    var station = filter.GetComponent<AppleStation>(); if (!station) station = filter.gameObject.AddComponent<AppleStation>();
                    station.Configure(assets);
                }
    }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetRegistration() => SceneManager.sceneLoaded -= Install;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register() { SceneManager.sceneLoaded -= Install; SceneManager.sceneLoaded += Install; }
}

/// <summary>Reusable imported geometry, collision, and animation for scene-installed dispensers.</summary>
public sealed class AppleStationAssets : ScriptableObject {
    public Mesh stationMesh;
    public Mesh collisionMesh;
    public GameObject applePrefab;
    public RuntimeAnimatorController animatorController;
    /// <summary>
    /// Drop offset in the station's local space, used when no drop point transform exists.
    /// </summary>
    public Vector3 localDropPosition;
    public Vector3 localOutwardDirection;
}
}
