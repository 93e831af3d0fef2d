// Does the host's part for the script on the stand-ins in stubs/: lays out a small world, ticks Main
// every Interval ms and runs one command a line from standard input until the input ends.
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public static class Program
{
    /// <summary>
    /// Lays out the world before Main is built: the player stands at the origin, and the first
    /// vehicle is a wrecked car (engine health 0) 2.5 units ahead, with bones near the player, set
    /// as the player's last vehicle.
    /// </summary>
    public static void Main()
    {
        var player = Game.Player.Character;
        var car = new Vehicle { Position = new Vector3(0f, 2.5f, 0f), EngineHealth = 0f, PreviouslyOwnedByPlayer = true };
        car.Bones["engine"] = new Vector3(0f, 1.5f, 0.5f);
        car.Bones["bonnet"] = new Vector3(0f, 1.6f, 0.8f);
        car.Bones["boot"] = new Vector3(0f, 4.5f, 0.8f);
        player.LastVehicle = car;
        World.Entities.Add(car);
        World.Entities.Add(new Vehicle { Position = new Vector3(8f, 6f, 0f) });
        World.Entities.Add(new Vehicle { Position = new Vector3(30f, -4f, 0f), EngineRunning = true });
        World.Entities.Add(new Ped { Position = new Vector3(15f, 3f, 0f) });
        World.Entities.Add(new Ped { Position = new Vector3(-40f, 20f, 0f) });
        World.Entities.Add(new Ped { Position = new Vector3(60f, 60f, 0f), IsDead = true });
        World.Entities.Add(new Ped { Position = new Vector3(250f, 0f, 0f) });

        var main = new global::Main();
        // ReadLine runs on a pool thread, so ticks keep coming while no line has been typed.
        var input = Task.Run(() => Console.ReadLine());
        // ReadLine gives null at the end of input, which ends the loop; Result is read only after
        // the task has finished, so it never blocks here.
        while (!input.IsCompleted || input.Result != null)
        {
            Thread.Sleep(main.Interval);
            main.RaiseTick();
            if (!input.IsCompleted)
                continue;
            Run(main, input.Result.Trim());
            PrintState();
            input = Task.Run(() => Console.ReadLine());
        }
    }

    static void Run(global::Main main, string line)
    {
        var player = Game.Player.Character;
        // Splits on single spaces, so a doubled space leaves an empty word and "enter  1" fails
        // the two-word check.
        var words = line.Split(' ');
        var vehicles = World.GetAllVehicles();
        int n;
        // Vehicles are numbered in World.Entities order, as PrintState shows them, so "enter 0"
        // seats the player in the wrecked car; "exit" on foot matches nothing and prints Not a
        // command.
        if (words.Length == 2 && words[0] == "enter" && int.TryParse(words[1], out n) && n >= 0 && n < vehicles.Length)
            player.CurrentVehicle = vehicles[n];
        else if (line == "exit" && player.IsInVehicle())
        {
            player.LastVehicle = player.CurrentVehicle;
            player.CurrentVehicle = null;
        }
        else if (words.Length == 2 && words[0] == "select" && Enum.IsDefined(typeof(WeaponHash), words[1]))
            player.Weapons.Select((WeaponHash)Enum.Parse(typeof(WeaponHash), words[1]));
        else if (line == "die")
        {
            // The player is dead for exactly one tick and then revived, so the tick at the end
            // runs with the player alive.
            player.IsDead = true;
            main.RaiseTick();
            player.IsDead = false;
        }
        else if (Enum.IsDefined(typeof(Keys), line))
            main.PressKey((Keys)Enum.Parse(typeof(Keys), line));
        else
            Console.WriteLine("Not a command: " + line);
        // Every line, even an unknown one, is followed by one tick before the state is printed;
        // any other line naming a Keys member, such as "Z" or "E", is pressed as KeyDown then
        // KeyUp.
        main.RaiseTick();
    }

    static void PrintState()
    {
        var player = Game.Player.Character;
        object[] actionMode;
        // Stays null if SET_PED_USING_ACTION_MODE was never called, and then action mode prints
        // empty; index 1 is that call's second argument.
        Function.LastCalls.TryGetValue(Hash.SET_PED_USING_ACTION_MODE, out actionMode);
        var vehicles = World.GetAllVehicles();
        Console.WriteLine($"world: blackout {World.Blackout}, weather {World.Weather}, clock {World.CurrentDayTime}, wanted level {Game.Player.WantedLevel}, radio {Game.RadioStation}");
        Console.WriteLine($"player: armour {player.Armor}, helmet {player.IsWearingHelmet}, weapon {player.Weapons.Current.Hash}, action mode {actionMode?[1]}, "
            + $"vehicle {(player.IsInVehicle() ? Array.IndexOf(vehicles, player.CurrentVehicle).ToString() : "none")}, backpack {World.Entities.OfType<Prop>().Any(p => p.AttachedTo == player)}");
        // Here "armed" means holding a pistol, and "fighting" means the ped's fight target is the
        // player.
        foreach (var ped in World.GetAllPeds())
            Console.WriteLine($"  ped {ped.Handle}: alive {ped.IsAlive}, armed {ped.Weapons.HasWeapon(WeaponHash.Pistol)}, fighting {ped.Task.FightTarget == player}");
        for (int i = 0; i < vehicles.Length; i++)
            Console.WriteLine($"  vehicle {i}: engine health {vehicles[i].EngineHealth}, running {vehicles[i].EngineRunning}, hood open {vehicles[i].IsDoorOpen(VehicleDoor.Hood)}, trunk open {vehicles[i].IsDoorOpen(VehicleDoor.Trunk)}");
    }
}
