// Stand-in for the game-scripting host's API (GTA, GTA.Math, GTA.Native); the game is not rebuilt.
// It keeps one static world that a script changes and a host or test reads back, and writes what
// the host would draw on screen as one line to standard output.
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    public enum WeaponHash { Unarmed, Parachute, Wrench, Pistol, HeavySniper, PumpShotgun, AssaultRifle, Bat, Poolcue, GolfClub, Machete, Flashlight, Flare, Molotov, SmokeGrenade, Revolver }
    public enum Weather { Clear, Clouds }
    public enum HelmetType { RegularMotorcycleHelmet }
    public enum VehicleDoor { Hood, Trunk }
    public enum Bone { SKEL_Spine3 }
    public enum RadioStation { LosSantosRockRadio, RadioOff = 255 }

    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public int Interval { get; set; }

        /// <summary>
        /// Blocks the calling thread; in ScriptHookVDotNet, Wait hands control back to the game,
        /// which keeps running, while here nothing else happens during the wait.
        /// </summary>
        public void Wait(int ms) => Thread.Sleep(ms);

        // The host's part: one tick, and a key press as KeyDown then KeyUp.
        public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);

        public void PressKey(Keys key)
        {
            KeyDown?.Invoke(this, new KeyEventArgs(key));
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }
    }

    public class ScriptSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings();
            var section = "";
            foreach (var line in File.Exists(filename) ? File.ReadAllLines(filename) : new string[0])
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2).Trim();
                else if (equals > 0 && !text.StartsWith(";"))
                    settings.values[section + "]" + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            string text;
            if (!values.TryGetValue(section + "]" + name, out text))
                return defaultvalue;
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T));
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }
    }

    public class Player
    {
        int wantedLevel;
        public Ped Character { get; } = new Ped();

        // The player's character is one of the world's peds.
        public Player()
        {
            World.Entities.Add(Character);
        }

        // The game holds the wanted level between 0 and 5.
        public int WantedLevel
        {
            get { return wantedLevel; }
            set { wantedLevel = System.Math.Max(0, System.Math.Min(5, value)); }
        }
    }

    public static class Game
    {
        public static Player Player { get; set; } = new Player();
        public static RadioStation RadioStation { get; set; }
    }

    public abstract class Entity
    {
        static int lastHandle;
        public int Handle { get; } = ++lastHandle;
        public Vector3 Position { get; set; }

        public void Delete() => World.Entities.Remove(this);
    }

    public class Ped : Entity
    {
        public bool IsDead { get; set; }
        public bool IsAlive => !IsDead;
        public int Armor { get; set; }
        public bool IsWearingHelmet { get; private set; }
        public Vehicle CurrentVehicle { get; set; }
        public Vehicle LastVehicle { get; set; }
        public Tasks Task { get; } = new Tasks();
        public Weapons Weapons { get; } = new Weapons();

        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInRangeOf(Vector3 position, float range) => Position.DistanceTo(position) < range;

        public void GiveHelmet(bool canBeRemovedByPed, HelmetType helmetType, int textureIndex) => IsWearingHelmet = true;
        public void RemoveHelmet(bool instantly) => IsWearingHelmet = false;
    }

    public class Tasks
    {
        public Ped FightTarget { get; private set; }

        public void FightAgainst(Ped target) => FightTarget = target;
    }

    public class Weapon
    {
        public WeaponHash Hash { get; set; }
    }

    public class Weapons
    {
        readonly HashSet<WeaponHash> held = new HashSet<WeaponHash>();
        public Weapon Current { get; } = new Weapon();

        public bool HasWeapon(WeaponHash hash) => held.Contains(hash);

        /// <summary>
        /// ammoCount and isAmmoLoaded are ignored, so no ammo is kept, unlike the game, which gives
        /// the weapon that ammo.
        /// </summary>
        public void Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            held.Add(hash);
            if (equipNow)
                Current.Hash = hash;
        }

        public void Select(WeaponHash hash)
        {
            if (hash == WeaponHash.Unarmed || HasWeapon(hash))
                Current.Hash = hash;
        }

        public void RemoveAll()
        {
            held.Clear();
            Current.Hash = WeaponHash.Unarmed;
        }
    }

    public class Vehicle : Entity
    {
        readonly HashSet<VehicleDoor> openDoors = new HashSet<VehicleDoor>();
        public Dictionary<string, Vector3> Bones { get; } = new Dictionary<string, Vector3>();
        public float EngineHealth { get; set; } = 1000f;
        public bool EngineRunning { get; set; }
        public bool PreviouslyOwnedByPlayer { get; set; }

        public bool HasBone(string boneName) => Bones.ContainsKey(boneName);
        public Vector3 GetBoneCoord(string boneName) => HasBone(boneName) ? Bones[boneName] : Position;
        public bool IsDoorOpen(VehicleDoor door) => openDoors.Contains(door);

        public void OpenDoor(VehicleDoor door, bool loose, bool instantly) => openDoors.Add(door);
        public void CloseDoor(VehicleDoor door, bool instantly) => openDoors.Remove(door);
    }

    public class Prop : Entity
    {
        public bool FreezePosition { get; set; }
        public bool IsInvincible { get; set; }
        public Entity AttachedTo { get; private set; }

        /// <summary>
        /// boneIndex, position and rotation are ignored, so the prop neither moves to the bone nor
        /// follows the entity, as it would in the game.
        /// </summary>
        public void AttachTo(Entity entity, int boneIndex, Vector3 position, Vector3 rotation) => AttachedTo = entity;
    }

    public class Model
    {
        public Model(string name)
        {
        }
    }

    public static class World
    {
        static TimeSpan dayTime = new TimeSpan(12, 0, 0);
        public static List<Entity> Entities { get; } = new List<Entity>();
        public static bool Blackout { get; private set; }
        public static Weather Weather { get; set; }

        // The game's clock keeps the time of day alone.
        public static TimeSpan CurrentDayTime
        {
            get { return dayTime; }
            set { dayTime = new TimeSpan(value.Hours, value.Minutes, value.Seconds); }
        }

        public static void SetBlackout(bool enable) => Blackout = enable;

        public static Ped[] GetAllPeds() => Entities.OfType<Ped>().ToArray();
        public static Vehicle[] GetAllVehicles() => Entities.OfType<Vehicle>().ToArray();
        public static Ped[] GetNearbyPeds(Ped ped, float radius) => GetAllPeds().Where(p => p != ped && p.IsInRangeOf(ped.Position, radius)).ToArray();

        /// <summary>
        /// model, dynamic and placeOnGround are ignored; the prop is a bare entity at the given
        /// position, where the game spawns the named model.
        /// </summary>
        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            var prop = new Prop { Position = position };
            Entities.Add(prop);
            return prop;
        }

        // A new world at noon, with a new player.
        public static void Reset()
        {
            Entities.Clear();
            Blackout = false;
            Weather = Weather.Clear;
            dayTime = new TimeSpan(12, 0, 0);
            Game.Player = new Player();
            Game.RadioStation = RadioStation.LosSantosRockRadio;
            Function.LastCalls.Clear();
        }
    }

    public static class UI
    {
        public static void Notify(string message) => Console.WriteLine("[notification] " + message);
        /// <summary>
        /// duration is ignored; in the game the subtitle stays on screen for that many
        /// milliseconds.
        /// </summary>
        public static void ShowSubtitle(string message, int duration) => Console.WriteLine("[subtitle] " + message);
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3();

        public float DistanceTo(Vector3 position) => (float)System.Math.Sqrt((X - position.X) * (X - position.X) + (Y - position.Y) * (Y - position.Y) + (Z - position.Z) * (Z - position.Z));
    }
}

namespace GTA.Native
{
    public enum Hash { SET_ENTITY_PROOFS, GET_PED_BONE_INDEX, SET_PED_USING_ACTION_MODE }

    public class InputArgument
    {
        InputArgument(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
    }

    public static class Function
    {
        // The last arguments that each native was called with.
        public static Dictionary<Hash, object[]> LastCalls { get; } = new Dictionary<Hash, object[]>();

        public static void Call(Hash hash, params InputArgument[] arguments) => LastCalls[hash] = arguments.Select(a => a.Value).ToArray();

        // There is no skeleton here: a ped's bone index is the bone's id.
        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            Call(hash, arguments);
            // Every other native returns default(T) here, not the value the game's native would
            // give.
            return hash == Hash.GET_PED_BONE_INDEX ? (T)arguments[1].Value : default(T);
        }
    }
}
