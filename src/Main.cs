/*
 * Runs a purge game mode for the player, switched by a key. While it is on, each tick blacks out
 * the city, fixes weather and time, clears the wanted level, deletes running unowned vehicles, and
 * arms nearby peds and sets them fighting the player. Outside the purge, ticks still randomize
 * engine health once per newly entered vehicle, give a parachute and wrench when missing, and
 * drive action mode from the ready flag. Key handlers share state through fields: the fix key's
 * key-down records the last vehicle, and its key-up uses it to open, close or repair the hood or
 * trunk.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows.Forms;

public class Main : Script
{
    /// <summary>
    /// Loaded as a field initializer so the constructor can read each key binding, with the given
    /// default used when an entry is absent.
    /// </summary>
    ScriptSettings Config = ScriptSettings.Load("scripts//ThePurge.ini");
    /// <summary>
    /// Refilled each purge tick with the peds within 100 units of the player; only OnTick reads it.
    /// </summary>
    Ped[] Peds;
    SoundPlayer soundplayer;
    public Prop backpack;
    Keys respawn;
    Keys toggleBackpack;
    public bool isBackpackOn;

    Keys togglePurge;
    bool isPurgeOn;

    public Vehicle lastVehicle;
    Keys fixEngineKey;

    /// <summary>
    /// Handles of vehicles whose engine health has already been randomized, so a vehicle is damaged
    /// only the first time it is entered.
    /// </summary>
    public List<int> uniqueVehicles;
    /// <summary>
    /// Fed to readyWeapon each tick while a weapon is held; toggled by readyWeaponKey, set true
    /// when the purge starts and false when it ends.
    /// </summary>
    public bool isWeaponReady;
    Keys readyWeaponKey;

    public Main()
    {
        Tick += OnTick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;

        // OnTick runs about every 10 ms.
        Interval = 10;
        isPurgeOn = false;
        isBackpackOn = false;
        isWeaponReady = true;
        uniqueVehicles = new List<int>();

        togglePurge = Config.GetValue("Options", "Toggle Purge", Keys.Z);
        respawn = Config.GetValue("Options", "Respawn", Keys.Return);
        toggleBackpack = Config.GetValue("Options", "Toggle Backpack", Keys.B);

        fixEngineKey = Config.GetValue("Options", "Fix Engine", Keys.E);

        readyWeaponKey = Config.GetValue("Options", "Toggle Ready Weapon", Keys.X);

        soundplayer = new SoundPlayer("scripts//PurgeAmbience.wav");
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (Game.Player.Character.IsInVehicle() && !uniqueVehicles.Contains(Game.Player.Character.CurrentVehicle.Handle))
            setEngineHealth();

        if (!Game.Player.Character.Weapons.HasWeapon(WeaponHash.Parachute))
            Game.Player.Character.Weapons.Give(WeaponHash.Parachute, 0, true, false);
        if (!Game.Player.Character.Weapons.HasWeapon(WeaponHash.Wrench))
        {
            // After the wrench is given, selection passes through unarmed and then pistol, so the
            // wrench is not the weapon left in hand.
            Game.Player.Character.Weapons.Give(WeaponHash.Wrench, 0, false, false);
            Game.Player.Character.Weapons.Select(WeaponHash.Unarmed);
            Game.Player.Character.Weapons.Select(WeaponHash.Pistol);
        }
        // Unarmed always turns action mode off; any other weapon follows isWeaponReady.
        if (Game.Player.Character.Weapons.Current.Hash == WeaponHash.Unarmed)
        {
            readyWeapon(false);
        }

        if (Game.Player.Character.Weapons.Current.Hash != WeaponHash.Unarmed)
            readyWeapon(isWeaponReady);

        if (isPurgeOn)
        {
            World.SetBlackout(true);
            World.Weather = GTA.Weather.Clouds;
            World.CurrentDayTime = TimeSpan.MaxValue;
            // Setting it to zero every tick keeps the wanted level pinned at zero, so police never
            // stay on the player during the purge.
            Game.Player.WantedLevel = 0;
            // Runs every purge tick, so vehicles that start their engines are removed as soon as
            // they appear.
            clearTraffic();

            Peds = World.GetNearbyPeds(Game.Player.Character, 100f);

            for (int j = 0; j < Peds.Length; j++)
            {
                if (Peds[j] != Game.Player.Character)
                {
                    // A pistol marks a ped as already armed, so the loadout below is handed out
                    // once per ped rather than every tick.
                    if (Peds[j].Weapons.HasWeapon(WeaponHash.Pistol) == false)
                    {
                        Peds[j].Weapons.Give(WeaponHash.Pistol, 50, false, true);
                        Peds[j].Weapons.Give(WeaponHash.HeavySniper, 10, false, true);
                        Peds[j].Weapons.Give(WeaponHash.PumpShotgun, 20, false, true);
                        Peds[j].Weapons.Give(WeaponHash.AssaultRifle, 30, false, true);
                        Peds[j].Weapons.Give(WeaponHash.Bat, 0, false, false);
                        Peds[j].Weapons.Give(WeaponHash.Poolcue, 0, false, false);
                        Peds[j].Weapons.Give(WeaponHash.GolfClub, 0, false, false);
                        Peds[j].Weapons.Give(WeaponHash.Machete, 0, false, false);
                        Peds[j].Weapons.Give(WeaponHash.Flashlight, 0, false, false);
                        Peds[j].Weapons.Give(WeaponHash.Flare, 5, false, true);
                        Peds[j].Weapons.Give(WeaponHash.Molotov, 5, false, true);
                        Peds[j].Weapons.Give(WeaponHash.SmokeGrenade, 5, false, true);
                        Peds[j].Weapons.Give(WeaponHash.Revolver, 20, false, true);
                    }
                }
            }

            // Every tick each nearby ped gets the fight task again, which keeps newly arrived peds
            // hostile too.
            for (int k = 0; k < Peds.Length; k++)
            {
                if (Peds[k] != Game.Player.Character) Peds[k].Task.FightAgainst(Game.Player.Character);
            }

            // Helmet tracks armor: any armor above zero puts it on, and exactly zero takes it off.
            if (Game.Player.Character.Armor > 0)
                Game.Player.Character.GiveHelmet(false, HelmetType.RegularMotorcycleHelmet, 0);
            if (Game.Player.Character.Armor == 0)
                Game.Player.Character.RemoveHelmet(true);
            // On death the armor is cleared and the backpack removed; the respawn key puts the
            // backpack back later.
            if (Game.Player.Character.IsDead)
            {
                Game.Player.Character.Armor = 0;
                deleteBackpack();
            }

            Game.RadioStation = RadioStation.RadioOff;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Captured on key down so that the key-up handler's openEngineBay works on the vehicle the
        // player last left.
        if (e.KeyCode == fixEngineKey)
            lastVehicle = Game.Player.Character.LastVehicle;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == togglePurge)
        {
            if (!isPurgeOn)
            {
                soundplayer.Play();

                var title = "the purge begins";
                var subtitle = "Find somewhere safe.";
                BigMessageThread.MessageInstance.ShowColoredShard(title, subtitle, HudColor.HUD_COLOUR_REDDARK, HudColor.HUD_COLOUR_BLACK, 5000);

                // The player's loadout is replaced with a sniper and an equipped pistol plus full
                // armor.
                Game.Player.Character.Weapons.RemoveAll();
                Game.Player.Character.Weapons.Give(WeaponHash.HeavySniper, 10, false, true);
                Game.Player.Character.Weapons.Give(WeaponHash.Pistol, 20, true, true);
                Game.Player.Character.Armor = 100;

                isPurgeOn = true;
                isWeaponReady = true;
                putBackpackOn();
            }
            else
            {
                var title = "the purge ends";
                var subtitle = "All crimes are now prohibited.";
                BigMessageThread.MessageInstance.ShowColoredShard(title, subtitle, HudColor.HUD_COLOUR_RED, HudColor.HUD_COLOUR_BLACK, 5000);
                soundplayer.Stop();
                isPurgeOn = false;
                isWeaponReady = false;
                World.SetBlackout(false);
                // Ending the purge deletes every living ped in the world but the player, not only
                // the ones armed during it.
                foreach (Ped item in World.GetAllPeds())
                    if (item.IsAlive && item != Game.Player.Character) item.Delete();
            }
        }
        // Wait blocks this script for 5.8 s so the backpack is attached after the respawn has
        // happened.
        if (e.KeyCode == respawn)
        {
            Wait(5800);
            putBackpackOn();
        }
        if (e.KeyCode == toggleBackpack)
        {
            if (isBackpackOn)
            {
                deleteBackpack();
                // Returning here stops this key event from also reaching the put-on call or the
                // later key checks.
                return;
            }
            putBackpackOn();
        }
        if (e.KeyCode == fixEngineKey)
        {
            openEngineBay();
        }

        if (e.KeyCode == readyWeaponKey)
        {
            // Weapon readiness cannot be toggled from inside a vehicle.
            if (Game.Player.Character.IsInVehicle())
                return;
            if (isWeaponReady)
            {
                isWeaponReady = false;
                UI.Notify("Weapon not ready");
            }
            else
            {
                isWeaponReady = true;
                UI.Notify("Weapon ready");
            }
        }
    }

    public void putBackpackOn()
    {
        // The guard stops a second prop from being created while one is already attached.
        if (!isBackpackOn)
        {
            // Created at the origin and attached straight away; freezing, invincibility and all
            // proofs keep the prop from being moved or destroyed.
            backpack = World.CreateProp(new Model("prop_glasscutter_01"), Vector3.Zero, false, false);
            backpack.FreezePosition = true;
            backpack.IsInvincible = true;
            Function.Call(Hash.SET_ENTITY_PROOFS, backpack, true, true, true, true, true, true, true, true);
            // Attached to the spine bone with a 0.1, 0.1, 0 offset and a 180, 90, 0 rotation; the
            // bone enum's hash code is its integer value passed to the native.
            backpack.AttachTo(
                Game.Player.Character,
                Function.Call<int>(Hash.GET_PED_BONE_INDEX, Game.Player.Character.Handle, Bone.SKEL_Spine3.GetHashCode()),
                new Vector3(0.1f, 0.1f, 0f),
                new Vector3(180f, 90f, 0f)
                );
            isBackpackOn = true;
        }
    }

    public void deleteBackpack()
    {
        // Clearing the flag lets putBackpackOn create a fresh prop next time.
        backpack.Delete();
        isBackpackOn = false;
    }

    public void setEngineHealth()
    {
        Random r = new Random();
        // Next(0, 800) gives 0 to 799, so a vehicle can start at 0, which fixEngine treats as
        // broken.
        int health = r.Next(0, 800);
        Game.Player.Character.CurrentVehicle.EngineHealth = health;
        uniqueVehicles.Add(Game.Player.Character.CurrentVehicle.Handle);
    }
    public void fixEngine()
    {
        // Only health below 1 counts as broken: a vehicle at 0 is raised to 50, while one at 300
        // is left as is.
        if (lastVehicle.EngineHealth < 1)
        {
            lastVehicle.EngineHealth = 50;
            UI.ShowSubtitle("Its only a quick fix. But it should start up at least...", 4000);
        }
        else { UI.ShowSubtitle("She's alright for now...", 2000); }
    }
    public void clearTraffic()
    {
        // Any vehicle with its engine running is deleted, occupied or not, unless the player has
        // owned it before.
        foreach (Vehicle veh in World.GetAllVehicles())
            if (veh.EngineRunning && !veh.PreviouslyOwnedByPlayer) veh.Delete();
    }
    public void openEngineBay()
    {
        // The player must be on foot and must have a recorded last vehicle.
        if (!Game.Player.Character.IsInVehicle() && lastVehicle != null)
        {
            // The player must stand within 1.8 of the engine bone before either the hood or the
            // trunk is handled.
            if (lastVehicle.HasBone("engine") && Game.Player.Character.IsInRangeOf(lastVehicle.GetBoneCoord("engine"), 1.8f))
            {
                if (Game.Player.Character.IsInRangeOf(lastVehicle.GetBoneCoord("bonnet"), 2.3f))
                {
                    // With the hood open, holding the wrench repairs and anything else closes it;
                    // the return skips the trunk check, while opening a closed hood falls through
                    // to it.
                    if (lastVehicle.IsDoorOpen(VehicleDoor.Hood))
                    {
                        if (Game.Player.Character.Weapons.Current.Hash != WeaponHash.Wrench)
                            lastVehicle.CloseDoor(VehicleDoor.Hood, false);
                        else
                            fixEngine();
                        return;
                    }
                    else lastVehicle.OpenDoor(VehicleDoor.Hood, false, false);
                }
                // The trunk branch serves vehicles whose engine bone sits at the rear, with the
                // same wrench-or-close rule.
                if (Game.Player.Character.IsInRangeOf(lastVehicle.GetBoneCoord("boot"), 2.3f))
                {
                    if (lastVehicle.IsDoorOpen(VehicleDoor.Trunk))
                    {
                        if (Game.Player.Character.Weapons.Current.Hash != WeaponHash.Wrench)
                            lastVehicle.CloseDoor(VehicleDoor.Trunk, false);
                        else
                            fixEngine();
                    }
                    else lastVehicle.OpenDoor(VehicleDoor.Trunk, false, false);
                }
            }
        }
    }

    public void readyWeapon(bool armed)
    {
        // Passing true puts the player into action mode and false takes the player out of it.
        Function.Call(Hash.SET_PED_USING_ACTION_MODE, Game.Player.Character, armed, -1, "DEFAULT_ACTION");
    }
}
