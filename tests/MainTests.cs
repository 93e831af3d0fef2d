using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Drives Main as the host does, on the stand-in world, which is reset for each test.
public class MainTests
{
    /// <summary>
    /// Collects every line the stubs write, for the Assert.Contains checks on messages.
    /// </summary>
    readonly StringWriter output = new StringWriter();
    Main main;

    public MainTests()
    {
        // Reset runs first, so each test starts at noon with a new player and no entities or
        // native calls left over from an earlier test.
        World.Reset();
        // The ini test moves the working directory to a temp folder; this puts it back, so every
        // other Main reads its settings from the test binary's folder.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Console.SetOut(output);
        main = new Main();
    }

    static Ped Player => Game.Player.Character;
    /// <summary>
    /// SingleOrDefault throws if two props are attached to the player, so a doubled backpack fails
    /// the test.
    /// </summary>
    static Prop Backpack => World.Entities.OfType<Prop>().SingleOrDefault(p => p.AttachedTo == Player);
    /// <summary>
    /// Throws KeyNotFoundException if the native was never called; index 1 is the call's second
    /// argument.
    /// </summary>
    static bool ActionMode => (bool)Function.LastCalls[Hash.SET_PED_USING_ACTION_MODE][1];

    /// <summary>
    /// The player stands at the origin, so an entity placed at x is exactly x units away: Add(ped,
    /// 99f) is 99 away.
    /// </summary>
    static T Add<T>(T entity, float x) where T : Entity
    {
        entity.Position = new Vector3(x, 0f, 0f);
        World.Entities.Add(entity);
        return entity;
    }

    /// <summary>
    /// The car sits at x = 2 and its bones also lie on the X axis, so the distance to each bone is
    /// its x, which picks the door and whether the engine is within reach.
    /// </summary>
    static Vehicle CarWithBones(float engine, float bonnet, float boot)
    {
        var car = Add(new Vehicle { EngineHealth = 0f }, 2f);
        car.Bones["engine"] = new Vector3(engine, 0f, 0f);
        car.Bones["bonnet"] = new Vector3(bonnet, 0f, 0f);
        car.Bones["boot"] = new Vector3(boot, 0f, 0f);
        Player.LastVehicle = car;
        return car;
    }

    [Fact]
    public void KeyBindingsComeFromTheIniAndFallBackToMainsDefaults()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "scripts"));
        // "NoKey" names no Keys member, so GetValue falls back to Main's default, and X still
        // toggles the weapon.
        File.WriteAllText(Path.Combine(dir, "scripts", "ThePurge.ini"), "[Options]\nToggle Backpack=N\nToggle Ready Weapon=NoKey\n");
        Environment.CurrentDirectory = dir;
        main = new Main();
        // B no longer places the backpack, since the ini moved that binding to N.
        main.PressKey(Keys.B);
        Assert.Null(Backpack);
        main.PressKey(Keys.N);
        Assert.NotNull(Backpack);
        main.PressKey(Keys.X);
        Assert.Contains("Weapon not ready", output.ToString());

        File.Delete(Path.Combine(dir, "scripts", "ThePurge.ini"));
        World.Reset();
        // With the file gone, Load finds nothing, and a fresh Main falls back to B.
        new Main().PressKey(Keys.B);
        Assert.NotNull(Backpack);
    }

    [Fact]
    public void StartingThePurgeArmsThePlayerAndPutsTheBackpackOn()
    {
        // Equipped first, so the test can check that starting the purge takes it away.
        Player.Weapons.Give(WeaponHash.Bat, 0, true, false);
        main.PressKey(Keys.Z);
        Assert.Contains("[shard] the purge begins / Find somewhere safe.", output.ToString());
        Assert.False(Player.Weapons.HasWeapon(WeaponHash.Bat));
        Assert.True(Player.Weapons.HasWeapon(WeaponHash.HeavySniper));
        Assert.Equal(WeaponHash.Pistol, Player.Weapons.Current.Hash);
        Assert.Equal(100, Player.Armor);
        Assert.True(Backpack.FreezePosition && Backpack.IsInvincible);
    }

    [Fact]
    public void EachPurgeTickDarkensTheCityClearsTrafficAndTurnsNearbyPedsOnThePlayer()
    {
        Game.Player.WantedLevel = 3;
        var driving = Add(new Vehicle { EngineRunning = true }, 20f);
        var owned = Add(new Vehicle { EngineRunning = true, PreviouslyOwnedByPlayer = true }, 20f);
        var parked = Add(new Vehicle(), 20f);
        // The peds sit at 99, 50 and 101: the one at 99 is armed, the one at 101 is not, and the
        // one at 50 already holds a pistol, so it gets no sniper but still fights.
        var near = Add(new Ped(), 99f);
        var armed = Add(new Ped(), 50f);
        armed.Weapons.Give(WeaponHash.Pistol, 10, false, true);
        var far = Add(new Ped(), 101f);
        main.PressKey(Keys.Z);
        for (int i = 0; i < 3; i++)
            main.RaiseTick();

        Assert.True(World.Blackout);
        Assert.Equal(GTA.Weather.Clouds, World.Weather);
        Assert.InRange(World.CurrentDayTime.Hours, 0, 4);
        Assert.Equal(0, Game.Player.WantedLevel);
        // Assert.Equal compares in order: only the running car without a previous owner is
        // deleted, and the rest keep their order.
        Assert.Equal(new Entity[] { owned, parked }, World.GetAllVehicles());
        Assert.True(near.Weapons.HasWeapon(WeaponHash.HeavySniper));
        Assert.False(armed.Weapons.HasWeapon(WeaponHash.HeavySniper));
        Assert.False(far.Weapons.HasWeapon(WeaponHash.Pistol));
        Assert.Same(Player, near.Task.FightTarget);
        Assert.Same(Player, armed.Task.FightTarget);
        Assert.Null(far.Task.FightTarget);
        Assert.Equal(RadioStation.RadioOff, Game.RadioStation);
        Assert.True(Player.IsWearingHelmet);
        // With the armour gone, the next tick takes the helmet off.
        Player.Armor = 0;
        main.RaiseTick();
        Assert.False(Player.IsWearingHelmet);
    }

    [Fact]
    public void DyingDuringThePurgeClearsArmourAndDeletesTheBackpack()
    {
        main.PressKey(Keys.Z);
        // Kept before death, because Backpack finds nothing once the prop is deleted.
        var backpack = Backpack;
        Player.IsDead = true;
        main.RaiseTick();
        Assert.Equal(0, Player.Armor);
        Assert.DoesNotContain(backpack, World.Entities);
    }

    [Fact]
    public void TicksWithoutThePurgeLeaveTheWorldAlone()
    {
        var driving = Add(new Vehicle { EngineRunning = true }, 20f);
        var ped = Add(new Ped(), 10f);
        main.RaiseTick();
        Assert.False(World.Blackout);
        Assert.Contains(driving, World.Entities);
        Assert.Null(ped.Task.FightTarget);
    }

    [Fact]
    public void EndingThePurgeDeletesEveryLivingPed()
    {
        // Placed 500 away to show that ending the purge deletes living peds at any distance, while
        // the player and the dead ped stay.
        var living = Add(new Ped(), 500f);
        var dead = Add(new Ped { IsDead = true }, 10f);
        main.PressKey(Keys.Z);
        main.RaiseTick();
        main.PressKey(Keys.Z);
        Assert.Contains("[shard] the purge ends / All crimes are now prohibited.", output.ToString());
        Assert.False(World.Blackout);
        Assert.DoesNotContain(living, World.Entities);
        Assert.Contains(Player, World.Entities);
        Assert.Contains(dead, World.Entities);
    }

    [Fact]
    public void RespawnPutsTheBackpackBackOnAfterTheWait()
    {
        var clock = Stopwatch.StartNew();
        main.PressKey(Keys.Return);
        // The Return handler waits inside the key press, and Wait sleeps in the stub, so PressKey
        // itself takes at least this long.
        Assert.True(clock.ElapsedMilliseconds >= 5800);
        Assert.NotNull(Backpack);
    }

    [Fact]
    public void BackpackKeyTogglesTheBackpack()
    {
        main.PressKey(Keys.B);
        var backpack = Backpack;
        Assert.NotNull(backpack);
        main.PressKey(Keys.B);
        Assert.DoesNotContain(backpack, World.Entities);
        // A third press adds a new backpack after the second deleted the old one.
        main.PressKey(Keys.B);
        Assert.NotNull(Backpack);
    }

    [Fact]
    public void EnteringAVehicleTheFirstTimeDamagesItsEngineOnce()
    {
        var car = Add(new Vehicle(), 2f);
        Player.CurrentVehicle = car;
        main.RaiseTick();
        Assert.InRange(car.EngineHealth, 0f, 799f);
        // Health is reset to 900, and it must still be 900 after leaving and re-entering, so the
        // damage is dealt once per vehicle.
        car.EngineHealth = 900f;
        Player.CurrentVehicle = null;
        main.RaiseTick();
        Player.CurrentVehicle = car;
        main.RaiseTick();
        Assert.Equal(900f, car.EngineHealth);
    }

    [Fact]
    public void FixEngineAtTheHoodOpensItAndRepairsWithTheWrench()
    {
        var car = CarWithBones(1.5f, 1.6f, 5f);
        main.RaiseTick();
        // The sequence is E to open the hood, E with the wrench to repair to 50, E again for the
        // second subtitle, and E unarmed to close the hood.
        main.PressKey(Keys.E);
        Assert.True(car.IsDoorOpen(VehicleDoor.Hood));
        Player.Weapons.Select(WeaponHash.Wrench);
        main.PressKey(Keys.E);
        Assert.Equal(50f, car.EngineHealth);
        Assert.Contains("[subtitle] Its only a quick fix", output.ToString());
        main.PressKey(Keys.E);
        Assert.Contains("[subtitle] She's alright for now...", output.ToString());
        Player.Weapons.Select(WeaponHash.Unarmed);
        main.PressKey(Keys.E);
        Assert.False(car.IsDoorOpen(VehicleDoor.Hood));
    }

    [Fact]
    public void FixEngineAtTheTrunkNearTheBoot()
    {
        // The bonnet is 3 units away and the boot 1.6, so the trunk opens instead of the hood.
        var car = CarWithBones(1.5f, -3f, 1.6f);
        main.RaiseTick();
        main.PressKey(Keys.E);
        Assert.True(car.IsDoorOpen(VehicleDoor.Trunk));
        Assert.False(car.IsDoorOpen(VehicleDoor.Hood));
        Player.Weapons.Select(WeaponHash.Wrench);
        main.PressKey(Keys.E);
        Assert.Equal(50f, car.EngineHealth);
        Player.Weapons.Select(WeaponHash.Unarmed);
        main.PressKey(Keys.E);
        Assert.False(car.IsDoorOpen(VehicleDoor.Trunk));
    }

    [Fact]
    public void FixEngineDoesNothingOutOfRangeOrInAVehicle()
    {
        // An engine bone 1.9 away is out of reach, while 1.5 is within reach; the second car sits
        // in reach, but the player is inside it, so neither press opens a door.
        var car = CarWithBones(1.9f, 1.6f, 1.6f);
        main.PressKey(Keys.E);
        Player.CurrentVehicle = CarWithBones(1.5f, 1.6f, 1.6f);
        main.PressKey(Keys.E);
        Assert.DoesNotContain(World.GetAllVehicles(), v => v.IsDoorOpen(VehicleDoor.Hood) || v.IsDoorOpen(VehicleDoor.Trunk));
    }

    [Fact]
    public void ReadyWeaponKeyTogglesActionModeOnFootWithAWeaponInHand()
    {
        Player.Weapons.Give(WeaponHash.Pistol, 10, true, true);
        // With a pistol in hand, the first tick turns action mode on.
        main.RaiseTick();
        Assert.True(ActionMode);
        main.PressKey(Keys.X);
        main.RaiseTick();
        Assert.Contains("Weapon not ready", output.ToString());
        Assert.False(ActionMode);
        main.PressKey(Keys.X);
        main.RaiseTick();
        Assert.Contains("Weapon ready", output.ToString());
        Assert.True(ActionMode);

        var shown = output.ToString();
        Player.CurrentVehicle = Add(new Vehicle(), 2f);
        main.PressKey(Keys.X);
        // In a vehicle, X prints nothing at all.
        Assert.Equal(shown, output.ToString());
        Player.CurrentVehicle = null;
        Player.Weapons.Select(WeaponHash.Unarmed);
        // Holding no weapon, the tick turns action mode off.
        main.RaiseTick();
        Assert.False(ActionMode);
    }

    [Fact]
    public void EveryTickGivesBackTheParachuteAndTheWrenchWithThePistolInHand()
    {
        Player.Weapons.Give(WeaponHash.Pistol, 10, true, true);
        // The parachute and wrench are given back without taking the pistol out of the player's
        // hand.
        main.RaiseTick();
        Assert.True(Player.Weapons.HasWeapon(WeaponHash.Parachute));
        Assert.True(Player.Weapons.HasWeapon(WeaponHash.Wrench));
        Assert.Equal(WeaponHash.Pistol, Player.Weapons.Current.Hash);
    }
}
