using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TruckArmory
{
    /// <summary>
    /// The start: a level with the plug-in loaded, the keys named on the command line pressed one
    /// after another (LeftShift+F9 holds Shift), and what the plug-in did printed.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var truck = new TruckScene(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            truck.Start();
            foreach (var arg in args)
            {
                Console.WriteLine($"-- {arg}");
                truck.Press(arg.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray());
                truck.Run(0.5f);
            }

            foreach (var item in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
                Console.WriteLine($"item {item.name,-24} at {item.transform.position} {(item.isKinematic ? "racked" : "loose")}");
            foreach (var rack in truck.Racks)
                Console.WriteLine($"rack {rack.name,-24} at {rack.position} rotation {rack.eulerAngles}");
        }
    }
}
