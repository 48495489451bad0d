// Does the hosts' part through the stand-ins: a mod manager installs the mod as a BepInEx plugin,
// BepInEx starts the loader, and the game scans its Mods folders, loads the mod and plays a round.
using System;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using AGD.Modding;
using BepInEx;
using DisputeLib;
using Items;
using ThrownItems;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            // Cleared first because File.Copy below throws when a file is already there from an
            // earlier run.
            string game = Path.Combine(Path.GetTempPath(), "TozoDestructoExample");
            if (Directory.Exists(game))
            {
                Directory.Delete(game, true);
            }
            // Statics read later: the mod paths by ScanModsFolders, the cache path by the loader
            // and the listing below. They must be set before either runs.
            ModPaths.InstallModsPath = Directory.CreateDirectory(Path.Combine(game, "Mods")).FullName;
            ModPaths.PersistentModsPath = Directory.CreateDirectory(Path.Combine(game, "Persistent", "Mods")).FullName;
            Paths.CachePath = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "cache")).FullName;
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            // One folder per plugin under plugins, filled from the build output next to this
            // program.
            string pluginFolder = Directory.CreateDirectory(Path.Combine(plugins, "Tozo-TozoDestructo")).FullName;
            foreach (var file in new[] { "TozoDestructo.dll", "mod.json", "tozo.png", "item_icon.png" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(pluginFolder, file));
            }

            // Afterwards the mod's files are expected in its cache folder. Directory.GetFiles
            // below throws if that folder was not made.
            Chainloader.LoadPlugins(plugins);
            string cache = Path.Combine(Paths.CachePath, "TozoDestructo");
            Console.WriteLine("Cache folder holds: " + string.Join(", ", Directory.GetFiles(cache).Select(Path.GetFileName)));

            // The game data must exist before LoadMod, because OnLoad copies a vanilla item out of
            // itemList.
            var teaTable = new GameObject("TeaTable").AddComponent<TeaTable>();
            GameSingleton.Instance = new GameSingleton();
            GameSingleton.Instance.gameDesignData.itemList.AddRange(new Item[]
            {
                new ThrowableConfig { name = "Snowball", thrownPrefab = new GameObject("Snowball") },
                new ThrowableConfig { name = "Tea Table", deployablePrefab = teaTable, thrownPrefab = new GameObject("Thrown") }
            });
            // Keyed by the id in each mod.json, so the lookup below throws if the mod was not
            // found.
            var mods = LocalModProvider.ScanModsFolders();
            foreach (var mod in mods.Values)
            {
                Console.WriteLine("Found mod " + mod.Id + " in " + mod.Folder);
            }
            var context = LocalModProvider.LoadMod(mods["tozodestructo"]);

            var players = GameSingleton.Instance.players;
            // Players 2 and 3 stand more than 60 apart and about 30 from the thrower, so a blast
            // of radius 4 at one of them kills only that one.
            players.Add(new Player { id = 1, position = new Vector3(0f, 0f, 0f) });
            players.Add(new Player { id = 2, position = new Vector3(30f, 0f, 0f) });
            players.Add(new Player { id = 3, position = new Vector3(-30f, 0f, 10f) });
            // The ?. is there because an event with no subscriber is null.
            context.Events.OnRoundStart?.Invoke(new RoundEvent());
            Console.WriteLine("Player 1 throws Tozo Destructo");
            // Uses the registered item itself, so it matches TozoMod.TozoItem, and the server
            // spawns Tozo_1.
            context.Events.OnItemThrown?.Invoke(new ItemThrownEvent { Item = context.Items["tozo_destructo"].Item, ThrowerId = 1 });

            // Ten seconds at 30 frames a second; the Tozo is gone well before.
            for (int frame = 1; frame <= 300 && GameObject.Find("Tozo_1"); frame++)
            {
                MonoBehaviour.RunFrame(1f / 30f);
                var view = GameObject.Find("Tozo_1");
                // Prints once per simulated second, and only while the view still exists after
                // this frame.
                if (view && frame % 30 == 0)
                {
                    Console.WriteLine("Frame " + frame + ": the Tozo's view stands at " + view.transform.position);
                }
            }
            foreach (var player in players)
            {
                Console.WriteLine("Player " + player.id + " at " + player.position + (player.alive ? " survived" : " is dead"));
            }

            // Ends the round before unloading, since OnUnload removes the mod's handlers.
            context.Events.OnRoundEnd?.Invoke(new RoundEvent());
            context.Plugin.OnUnload();
            Console.WriteLine("Round ended and mod unloaded");
            Directory.Delete(game, true);
        }
    }
}
