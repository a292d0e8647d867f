/*
 * Builds a playable test world entirely in code and drives it from text. The constructor resets
 * the engine, then creates cameras, a spawn point, a wall, a networked target, a physics crate, a
 * trigger pickup and the rifle and player prefabs. Host must follow; it instantiates the player
 * and spawns the target and pickup. Step checks one line against Holds and Axes, writes it into
 * the static Input device and advances Engine that many frames, and Status reads the player and
 * scene back as one line. Everything sits in the engine's static lists, so constructing a second
 * GameScene wipes the first.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Cinemachine;
using Mirror;
using UnityEngine;

/// <summary>
/// The engine's part: builds the scene and the prefabs in code, wired as an inspector would, starts a
/// host game and feeds typed input to the input device. The tests run the game through it too.
/// </summary>
public class GameScene
{
    /// <summary>
    /// Names the same inputs as Holds and Axes; change them together, or the help text and what
    /// IsInput accepts drift apart.
    /// </summary>
    public const string Format = "FRAMES [HELD ...]: HELD is Fire1, Jump, E, G, H, Alpha1, Alpha2, Mouse0, Mouse1, "
        + "or AXIS=VALUE with AXIS Horizontal, Vertical, Mouse X or Mouse Y; e.g. 60 Vertical=1 Fire1";
    static readonly string[] Holds = { "Fire1", "Jump", "E", "G", "H", "Alpha1", "Alpha2", "Mouse0", "Mouse1" };
    static readonly string[] Axes = { "Horizontal", "Vertical", "Mouse X", "Mouse Y" };

    public readonly Health target;
    public readonly Rigidbody crate;
    public readonly GameObject pickup;
    public readonly NetworkManager manager;

    public GameScene()
    {
        // Must run before any GameObject is built, since each constructor registers itself in the
        // engine's object list, which Reset clears along with time and input.
        Engine.Reset();
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        new GameObject("Virtual Camera") { tag = "VirtualCamera" }.AddComponent<CinemachineVirtualCamera>();
        // startPositions is static and outlives a scene, so it is cleared first; StartHost takes
        // entry 0, so the player spawns at this "Start", which sits at the origin.
        NetworkManager.startPositions.Clear();
        NetworkManager.startPositions.Add(new GameObject("Start") { tag = "Respawn" }.transform);

        Box("Wall", new Vector3(0, 2, 30), new Vector3(20, 4, 1));
        // A box 3 high centred at y 1.5 stands on y 0, 20 units ahead of the start and 10 short of
        // the wall's centre.
        GameObject targetObject = Box("Target", new Vector3(0, 1.5f, 20), new Vector3(1, 3, 1)).gameObject;
        targetObject.AddComponent<NetworkIdentity>();
        target = targetObject.AddComponent<Health>();
        crate = Box("Crate", new Vector3(3, 0.5f, 0), new Vector3(1, 1, 1)).gameObject.AddComponent<Rigidbody>();

        // Built first because the pickup is handed this prefab's RaycastWeapon.
        GameObject weapon = WeaponPrefab();
        BoxCollider trigger = Box("Pickup", new Vector3(-3, 1, 0), new Vector3(1, 2, 1));
        trigger.isTrigger = true;
        pickup = trigger.gameObject;
        pickup.AddComponent<NetworkIdentity>();
        pickup.AddComponent<PickupWeapon>().weaponPrefab = weapon.GetComponent<RaycastWeapon>();

        manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.playerPrefab = PlayerPrefab(weapon);
    }

    /// <summary>
    /// Reads the local connection that StartHost creates, so calling this, or Status, before Host
    /// throws a NullReferenceException.
    /// </summary>
    public GameObject player => NetworkServer.localConnection.identity.gameObject;
    /// <summary>
    /// Instantiate names copies "Tracer(Clone)", and the search skips prefabs, so only live tracers
    /// are counted.
    /// </summary>
    public static Transform[] Tracers => Object.FindObjectsOfType<Transform>().Where(t => t.name == "Tracer(Clone)").ToArray();
    /// <summary>
    /// Passing true also counts weapons on inactive objects; prefabs never count.
    /// </summary>
    public static int Weapons => Object.FindObjectsOfType<RaycastWeapon>(true).Length;

    /// <summary>Starts the host: the player joins, and the server spawns the scene's networked objects.</summary>
    public void Host()
    {
        manager.StartHost();
        // StartHost clears the spawned list, so these are spawned after it; spawning runs their
        // OnStartClient.
        NetworkServer.Spawn(target.gameObject);
        NetworkServer.Spawn(pickup);
    }

    /// <summary>Runs one input line, "FRAMES [HELD ...]"; false, with nothing run, where it doesn't parse.</summary>
    public bool Step(string line)
    {
        // The first alternative keeps "Mouse X=…" and "Mouse Y=…" whole despite their space, e.g.
        // "60 Mouse X=2 Fire1" gives "60", "Mouse X=2", "Fire1".
        string[] tokens = Regex.Matches(line, @"Mouse [XY]=\S+|\S+").Select(m => m.Value).ToArray();
        // Every token is checked before anything changes, so a rejected line leaves input and time
        // untouched.
        if (tokens.Length == 0 || !int.TryParse(tokens[0], out int frames) || frames < 1 || !tokens.Skip(1).All(IsInput))
        {
            return false;
        }

        // Each line replaces the whole input state: unnamed buttons are released, unnamed axes
        // read 0. A button named in two lines in a row stays held, so the second gives no new
        // GetButtonDown; a line without it must come between.
        Input.held.Clear();
        Input.axes.Clear();
        foreach (string[] token in tokens.Skip(1).Select(t => t.Split('=')))
        {
            if (token.Length == 2) Input.axes[token[0]] = float.Parse(token[1], CultureInfo.InvariantCulture);
            else Input.held.Add(token[0]);
        }
        for (int i = 0; i < frames; i++) Engine.Frame();
        return true;
    }

    static bool IsInput(string token)
    {
        string[] parts = token.Split('=');
        // One part must be a known button; two parts a known axis and a float; "A=B=C" has three
        // parts and is rejected.
        return parts.Length == 1 ? Holds.Contains(token)
            : parts.Length == 2 && Axes.Contains(parts[0]) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    public string Status()
    {
        var aim = player.GetComponent<ThridPersonAimController>();
        var activeWeapon = player.GetComponent<ActiveWeapon>();
        RaycastWeapon weapon = activeWeapon.GetActiveWeapon();
        int slot = System.Array.FindIndex(activeWeapon.weaponSlots, s => s.gameObject.activeSelf);
        return $"t={Time.time:F2} pos={player.transform.position} yaw={player.transform.eulerAngles.y:F1} "
            + $"axes=({aim.xState.Value:F1}, {aim.yState.Value:F1}) health={player.GetComponent<Health>().sync_health} "
            + $"weapon={(weapon ? weapon.name : "none")} slot={(slot < 0 ? "none" : slot.ToString())} bullets={Tracers.Length} "
            + $"hits={(weapon ? weapon.hitEffect.emitCount : 0)} target={target.sync_health} crate={crate.transform.position} "
            + $"weapons={Weapons}";
    }

    static BoxCollider Box(string name, Vector3 position, Vector3 size)
    {
        var box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.position = position;
        box.size = size;
        return box;
    }

    /// <summary>
    /// The parent is set first because its setter keeps the world pose; the local values written
    /// afterwards are therefore relative to the parent.
    /// </summary>
    static GameObject Child(GameObject parent, string name, Vector3 localPosition = default, float yaw = 0)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.localPosition = localPosition;
        child.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        return child;
    }

    static GameObject WeaponPrefab()
    {
        // As a prefab, this hierarchy gets no messages and is skipped by searches until
        // Instantiate copies it.
        GameObject weapon = Engine.Prefab(new GameObject("Rifle"));
        weapon.AddComponent<NetworkIdentity>();
        var recoil = weapon.AddComponent<WeaponRecoil>();
        // Shots cycle through these three entries, so the fourth kicks up 1.0 and sideways 0.2
        // again.
        recoil.verticalRecoil = new[] { 1.0f, 0.5f, 0.5f };
        recoil.horizontalRecoil = new[] { 0.2f, -0.2f, 0.0f };
        var raycastWeapon = weapon.AddComponent<RaycastWeapon>();
        raycastWeapon.weaponName = "Rifle";
        // The weapon sits turned by its rotation (-180) in the slot, so the muzzle faces out of the
        // barrel at the weapon's back.
        raycastWeapon.raycastOrigin = Child(weapon, "Muzzle", new Vector3(0, 0, -0.5f), 180);
        raycastWeapon.muzzleFlash = Child(raycastWeapon.raycastOrigin, "MuzzleFlash").AddComponent<ParticleSystem>();
        raycastWeapon.hitEffect = Child(weapon, "HitEffect").AddComponent<ParticleSystem>();
        raycastWeapon.tracerEffect = Engine.Prefab(new GameObject("Tracer")); // blank placeholder for the trail
        return weapon;
    }

    static GameObject PlayerPrefab(GameObject weapon)
    {
        GameObject player = Engine.Prefab(new GameObject("Player"));
        player.AddComponent<NetworkIdentity>();
        var controller = player.AddComponent<CharacterController>();
        controller.center = new Vector3(0, 1, 0);
        var animator = player.AddComponent<Animator>();
        player.AddComponent<ThirdPersonCharacterController>();
        var aim = player.AddComponent<ThridPersonAimController>();
        aim.characterController = controller;
        aim.cameraLookAt = Child(player, "CameraLookAt", new Vector3(0, 1.6f, 0)).transform;
        // With this AxisState, Value moves by axis × 90 × deltaTime per Update call, so Mouse X=1
        // over 60 calls of 1/60 s adds 90.
        aim.xState = new AxisState { m_InputAxisName = "Mouse X", m_MaxSpeed = 90 };
        aim.yState = new AxisState { m_InputAxisName = "Mouse Y", m_MaxSpeed = 90 };
        aim.lensSettings = new LensSettings { FieldOfView = 60 };

        GameObject gunPivot = Child(player, "GunPivot", new Vector3(0.3f, 1.4f, 0.2f));
        var activeWeapon = player.AddComponent<ActiveWeapon>();
        activeWeapon.weaponSlots = new[] { Child(gunPivot, "Primary").transform, Child(gunPivot, "Secondary").transform };
        activeWeapon.anim = animator;
        activeWeapon.playerCamera = aim;
        activeWeapon.weaponPrefab = weapon;
        player.AddComponent<Health>();

        GameObject aimTarget = Child(player, "AimTarget");
        aimTarget.AddComponent<AimPointMovement>();
        var gunPivotAim = player.AddComponent<GunPivotAim>();
        gunPivotAim.gunPivot = gunPivot.transform;
        gunPivotAim.aimTarget = aimTarget.transform;
        return player;
    }
}
