/*
 * Tests for the example game: most of them host a GameScene, feed it input lines that begin with a
 * count and may name held inputs, then check the player, weapon, target and crate through the
 * scene's members. The last two test Protector.sha256 and StateMachine directly. Parallel runs are
 * off because GameScene.Tracers, GameScene.Weapons, Camera.main and Physics.touching are static
 * and shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test hosts the example's scene and drives it with the example's input lines.
public class GameTests
{
    /// <summary>
    /// xUnit builds a new GameTests for each test, so each test gets its own freshly hosted scene.
    /// </summary>
    readonly GameScene scene = new GameScene();

    /// <summary>
    /// Hosts and then plays the line "2", which names no input. Each test starts from the state
    /// that the first test checks.
    /// </summary>
    public GameTests()
    {
        scene.Host();
        Step("2");
    }

    Transform player => scene.player.transform;
    ActiveWeapon activeWeapon => scene.player.GetComponent<ActiveWeapon>();
    RaycastWeapon weapon => activeWeapon.GetActiveWeapon();
    ThridPersonAimController aim => scene.player.GetComponent<ThridPersonAimController>();
    Health health => scene.player.GetComponent<Health>();

    /// <summary>
    /// A line the scene reports as not handled fails the test at once.
    /// </summary>
    void Step(string line) => Assert.True(scene.Step(line));

    /// <summary>
    /// The tolerance is on the length of the difference vector, not on each axis.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"expected {expected}, got {actual}");

    [Fact]
    public void HostStartHandsThePlayerAWeaponInSlotZero()
    {
        Near(Vector3.zero, player.position);
        Assert.Equal("Rifle(Clone)", weapon.name);
        Assert.Same(activeWeapon.weaponSlots[0], weapon.transform.parent);
        Near(weapon.offset, weapon.transform.localPosition);
        Near(new Vector3(0, 0, -1), weapon.transform.localRotation * Vector3.forward);
        Assert.True(activeWeapon.weaponSlots[0].gameObject.activeSelf);
        Assert.False(activeWeapon.weaponSlots[1].gameObject.activeSelf);
        Assert.Same(aim, weapon.recoil.playerCamera);
    }

    [Fact]
    public void MovingAcceleratesAlongTheCameraAndDeceleratesToAStop()
    {
        // Sixty steps holding Vertical carry the player between 2 and 2.5 along z with Speed near
        // 1. The 50 idle steps leave time to decelerate, and the last 10 check that nothing
        // drifts.
        Step("60 Vertical=1");
        Assert.InRange(player.position.z, 2f, 2.5f);
        Assert.InRange(scene.player.GetComponent<Animator>().GetFloat("Speed"), 0.9f, 1.01f);
        Step("50");
        Vector3 stopped = player.position;
        Step("10");
        Near(stopped, player.position);
        Assert.Equal(0, stopped.x, 3);
    }

    [Fact]
    public void GTogglesTheAutomaticSideToSideMode()
    {
        // Pressing G for one step toggles the mode. With no axis held, the player still goes past
        // x = 1 in 60 steps, and a second G stops it.
        Step("1 G");
        Step("60");
        Assert.True(player.position.x > 1);
        Step("1 G");
        Step("60");
        Vector3 stopped = player.position;
        Step("10");
        Near(stopped, player.position);
    }

    [Fact]
    public void JumpRisesToJumpHeightAndLandsOnTheFloor()
    {
        // Jump held for 33 steps nears the peak of about 3. Sixty more steps land the player, and
        // the stub controller clamps them to the floor at y = 0.
        Step("33 Jump");
        Assert.InRange(player.position.y, 2.9f, 3.1f);
        Step("60");
        Assert.Equal(0, player.position.y, 3);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WalkingIntoACratePushesItSidewaysUnlessItIsKinematic(bool kinematic)
    {
        // A kinematic crate keeps zero velocity and is not moved by Physics.Step. Otherwise the
        // walk leaves it at velocity (2,0,0) and past x = 3.
        scene.crate.isKinematic = kinematic;
        Step("90 Horizontal=1");
        Near(new Vector3(kinematic ? 0 : 2, 0, 0), scene.crate.velocity);
        Assert.Equal(!kinematic, scene.crate.transform.position.x > 3);
    }

    [Fact]
    public void TheMouseTurnsTheCameraThePlayerFollowsAndRightMouseAims()
    {
        // After 60 steps of mouse input the camera settles at Euler (45,90,0). The player's yaw
        // trails it, between 30 and 36 degrees.
        Step("60 Mouse X=1 Mouse Y=0.5");
        Near(Quaternion.Euler(45, 90, 0) * Vector3.forward, Camera.main.transform.forward);
        Assert.InRange(player.eulerAngles.y, 30, 36);
        Step("1 Mouse1");
        Assert.True(scene.player.GetComponent<Animator>().GetBool("IsAiming"));
        Assert.Equal(0.5f, weapon.recoil.recoilModifier);
    }

    [Fact]
    public void TheAimPointSitsWhereTheCameraLooksElse100AheadAndTheGunFollows()
    {
        var gunPivotAim = scene.player.GetComponent<GunPivotAim>();
        Step("2");
        // At the start the camera ray hits at z 19.5, the same depth where the later test finds
        // the hit effect on the target.
        Near(new Vector3(0, 1.6f, 19.5f), gunPivotAim.aimTarget.position);
        Near((gunPivotAim.aimTarget.position - gunPivotAim.gunPivot.position).normalized, gunPivotAim.gunPivot.forward);
        // After 120 steps of Mouse X the camera faces back, along z below -99. Its ray hits
        // nothing there, so the aim point falls back to 100 units along the camera's forward.
        Step("120 Mouse X=1");
        Step("1");
        Transform camera = Camera.main.transform;
        Near(camera.position + camera.forward * 100, gunPivotAim.aimTarget.position);
        Assert.True(gunPivotAim.aimTarget.position.z < -99);
    }

    [Fact]
    public void HoldingFire1FiresAtTheFireRateUntilReleased()
    {
        // One step holding Fire1 gives exactly one tracer. Holding it 27 steps in all fires five
        // times, and the 30 released steps add no flash but let bullets reach something.
        Step("1 Fire1");
        Assert.Single(GameScene.Tracers);
        Step("26 Fire1");
        Assert.Equal(5, weapon.muzzleFlash.emitCount);
        Step("30");
        Assert.Equal(5, weapon.muzzleFlash.emitCount);
        Assert.True(weapon.hitEffect.emitCount > 0);
    }

    [Fact]
    public void ABulletHittingTheTargetTakes25FromItWhereItHits()
    {
        // One shot, 10 steps of flight, and 25 comes off the target's 100, hit once at z 19.5.
        Step("1 Fire1");
        Step("10");
        Assert.Equal(75, scene.target.sync_health);
        Assert.Equal(1, weapon.hitEffect.emitCount);
        Assert.Equal(19.5f, weapon.hitEffect.transform.position.z, 1);
    }

    [Fact]
    public void BulletsDropUnderBulletDropAndSlowWithDrag()
    {
        // With a single zero in both recoil patterns the shot does not kick the aim, so the muzzle
        // forward read below is still the direction fired.
        weapon.recoil.verticalRecoil = weapon.recoil.horizontalRecoil = new[] { 0f };
        weapon.bulletSpeed = 10;
        weapon.bulletDrop = 9.8f;
        Step("1 Fire1");
        // The 1 + 29 steps make the 0.5 s of the comment below. That gives 10 * 0.5 = 5 halved to
        // 2.5 along the muzzle, and 0.5 * 9.8 * 0.25 = 1.225 down.
        Step("29");
        Transform muzzle = weapon.raycastOrigin.transform;
        // After 0.5 s: half of v*t left by a drag of 0.5, and 0.5*g*t*t down.
        Near(muzzle.position + muzzle.forward * 2.5f + new Vector3(0, -1.225f, 0), GameScene.Tracers.Single().position);
    }

    [Theory]
    [InlineData(1f, 1)]
    [InlineData(0f, 0)]
    public void ABulletBouncesOffWhatItHitsOnlyWhenItMust(float bounceChance, int flying)
    {
        // The bullet hits once either way. With bounceChance 1 it bounces and one tracer is still
        // flying; with 0 none is. Any tracer left must sit back before z 18, short of the hit
        // point.
        weapon.bulletMaxBounces = 1;
        weapon.bounceChance = bounceChance;
        weapon.bulletSpeed = 60;
        Step("1 Fire1");
        Step("44");
        Assert.Equal(1, weapon.hitEffect.emitCount);
        Assert.Equal(flying, GameScene.Tracers.Length);
        Assert.All(GameScene.Tracers, t => Assert.True(t.position.z < 18));
    }

    [Fact]
    public void EachShotKicksTheAimByThePatternHalvedWhileAimingAndStartsOver()
    {
        // The first shot kicks y by -1 and x by 0.2, and the held steps reach -1.5. After one idle
        // step, an aimed shot adds -0.5, half of the pattern's first -1, giving -2.0.
        Step("1 Fire1");
        Assert.Equal(-1.0f, aim.yState.Value, 3);
        Assert.Equal(0.2f, aim.xState.Value, 3);
        Step("6 Fire1");
        Assert.Equal(-1.5f, aim.yState.Value, 3);
        Step("1");
        Step("1 Fire1 Mouse1");
        Assert.Equal(-2.0f, aim.yState.Value, 3);
    }

    [Theory]
    [InlineData(100, 100, true)]
    [InlineData(25, 75, false)]
    public void OnlyDeathRestoresHealthAndMovesThePlayerToTheStart(float damage, float left, bool moved)
    {
        Step("30 Vertical=1");
        Step("40");
        Vector3 walked = player.position;
        // The private CmdRestoreHealth is called by reflection before the damage. The 25-damage
        // case then leaves 75, so health is back at 100. Only the full 100 restores health and
        // returns the player to zero.
        typeof(Health).GetMethod("CmdRestoreHealth", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(health, null);
        health.AddDamage(damage);
        Step("1");
        Assert.Equal(left, health.sync_health);
        Near(moved ? Vector3.zero : walked, player.position);
    }

    [Fact]
    public void HReplacesTheWeaponWhileAnotherConnectionOnlySeesItAgain()
    {
        RaycastWeapon old = weapon;
        // CmdEquip is called with a new NetworkConnectionToClient, not the player's, and the held
        // weapon object stays the same. Pressing H then destroys the old one, which makes it
        // false, and leaves one weapon in slot 0.
        typeof(ActiveWeapon).GetMethod("CmdEquip", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(activeWeapon, new object[] { new NetworkConnectionToClient() });
        Step("1");
        Assert.Same(old, weapon);
        Assert.True(old);
        Step("1 H");
        Assert.NotSame(old, weapon);
        Assert.False(old);
        Assert.Same(activeWeapon.weaponSlots[0], weapon.transform.parent);
        Assert.Equal(1, GameScene.Weapons);
    }

    [Fact]
    public void OneAndTwoChooseTheShownSlot()
    {
        // With slot 1 shown, ten steps of Fire1 produce no muzzle flash. After Alpha1 the same
        // input fires again.
        Step("1 Alpha2");
        Assert.False(activeWeapon.weaponSlots[0].gameObject.activeSelf);
        Assert.True(activeWeapon.weaponSlots[1].gameObject.activeSelf);
        Step("10 Fire1");
        Assert.Equal(0, weapon.muzzleFlash.emitCount);
        Step("1 Alpha1");
        Assert.True(activeWeapon.weaponSlots[0].gameObject.activeSelf);
        Assert.False(activeWeapon.weaponSlots[1].gameObject.activeSelf);
        Step("10 Fire1");
        Assert.True(weapon.muzzleFlash.emitCount > 0);
    }

    [Fact]
    public void TheServerKeepsTenCapturesAndEDrawsThem()
    {
        Step("60");
        var output = new StringWriter();
        // Console output is captured only around the E step and restored in finally, so a failing
        // step still leaves stdout for later tests. Exactly ten DrawLine lines are expected.
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { Step("1 E"); }
        finally { Console.SetOut(console); }
        Assert.Equal(10, output.ToString().Split('\n').Count(line => line.StartsWith("DrawLine")));
    }

    [Fact]
    public void OnlyAPlayerEnteringThePickupGetsANewWeaponEquipped()
    {
        RaycastWeapon old = weapon;
        // The crate is sent left at 10 units per second. After 60 steps the weapon is unchanged,
        // so the crate does not take the pickup. Walking left for 60 steps swaps in a new weapon,
        // still counted as one.
        scene.crate.velocity = new Vector3(-10, 0, 0);
        Step("60");
        Assert.Same(old, weapon);
        Step("60 Horizontal=-1");
        Assert.NotSame(old, weapon);
        Assert.Same(activeWeapon.weaponSlots[0], weapon.transform.parent);
        Assert.Equal(1, GameScene.Weapons);
    }

    [Fact]
    public void Sha256IsLowercaseHex() =>
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Protector.sha256("abc"));

    [Fact]
    public void StateMachineExitsTheOldStateEntersTheNewAndForwardsUpdate()
    {
        // The recorded order shows that ChangeState exits the old state before entering the new
        // one, and that Update reaches only the current state.
        var calls = new List<string>();
        var machine = new StateMachine();
        machine.ChangeState(new Recorder("a", calls));
        machine.Update();
        machine.ChangeState(new Recorder("b", calls));
        machine.Update();
        Assert.Equal(new[] { "a.Enter", "a.Update", "a.Exit", "b.Enter", "b.Update" }, calls);
    }

    /// <summary>
    /// Appends "name.Method" for each IState call to a list shared with the test, so the order of
    /// calls can be compared.
    /// </summary>
    class Recorder : IState
    {
        readonly string name;
        readonly List<string> calls;

        public Recorder(string name, List<string> calls) { this.name = name; this.calls = calls; }

        public void Enter() => calls.Add(name + ".Enter");
        public void Update() => calls.Add(name + ".Update");
        public void Exit() => calls.Add(name + ".Exit");
    }
}
