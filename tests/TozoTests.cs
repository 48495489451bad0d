using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using AGD.Modding;
using BepInEx;
using DisputeLib;
using Items;
using ThrownItems;
using UnityEngine;
using Xunit;

namespace TozoDestructo.Tests
{
    // One class, so that the tests, which share the engine's and the mod's statics, run one by one.
    public class TozoTests : IDisposable
    {
        /// <summary>
        /// The files the build places next to the tests, which Install copies.
        /// </summary>
        private static readonly string[] ModFiles = { "TozoDestructo.dll", "mod.json", "tozo.png", "item_icon.png" };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        private readonly string _game = Path.Combine(Path.GetTempPath(), "TozoTests_" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _log = new StringWriter();
        private ModContext _context;

        public TozoTests()
        {
            ModPaths.InstallModsPath = Directory.CreateDirectory(Path.Combine(_game, "Mods")).FullName;
            ModPaths.PersistentModsPath = Directory.CreateDirectory(Path.Combine(_game, "Persistent")).FullName;
            Paths.CachePath = Directory.CreateDirectory(Path.Combine(_game, "cache")).FullName;
            GameSingleton.Instance = new GameSingleton();
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // Some tests never load a mod, so _context can be null.
            _context?.Plugin.OnUnload();
            Directory.Delete(_game, true);
        }

        [Fact]
        public void ModManagerInstallSyncsTheCacheFolderThatTheGameThenScans()
        {
            string cache = Directory.CreateDirectory(Path.Combine(Paths.CachePath, "TozoDestructo")).FullName;
            // An extra file in the cache; the assertion below expects only ModFiles, so the sync
            // has to delete it.
            File.WriteAllText(Path.Combine(cache, "stale.txt"), "");
            Install("BepInEx/plugins/Tozo", ModFiles);

            // Given the folder two levels above the plugin folder.
            Chainloader.LoadPlugins(Path.Combine(_game, "BepInEx"));

            Assert.Equal(ModFiles.OrderBy(f => f), Directory.GetFiles(cache).Select(Path.GetFileName).OrderBy(f => f));
            // The game's scan must report the cache folder as the mod's folder.
            Assert.Equal(cache, LocalModProvider.ScanModsFolders()["tozodestructo"].Folder);
        }

        [Fact]
        public void ResyncKeepsUnchangedFilesRewritesChangedOnesAndWarnsOfMissingOnes()
        {
            string plugin = Install("plugins/Tozo", ModFiles);
            Chainloader.LoadPlugins(plugin);
            string cache = Path.Combine(Paths.CachePath, "TozoDestructo");
            // Three changes: mod.json keeps its content but gets an old date, the cached tozo.png
            // gets new content, and item_icon.png leaves the plugin folder.
            var old = new DateTime(2000, 1, 1);
            File.SetLastWriteTime(Path.Combine(cache, "mod.json"), old);
            File.WriteAllText(Path.Combine(cache, "tozo.png"), "changed");
            File.Delete(Path.Combine(plugin, "item_icon.png"));

            Chainloader.LoadPlugins(plugin);

            // An unchanged file keeps its date, a changed one is copied again, and a missing
            // source only warns while the cached copy stays.
            Assert.Equal(old, File.GetLastWriteTime(Path.Combine(cache, "mod.json")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(plugin, "tozo.png")), File.ReadAllBytes(Path.Combine(cache, "tozo.png")));
            Assert.Contains("Missing item_icon.png", _log.ToString());
            Assert.True(File.Exists(Path.Combine(cache, "item_icon.png")));
        }

        [Fact]
        public void ManualInstallIsLeftToTheGameAndNoModJsonLogsTheError()
        {
            // Installed inside the game's own Mods folder.
            Chainloader.LoadPlugins(Install("Mods/Tozo", ModFiles));
            Assert.Contains("already in the game's Mods folder", _log.ToString());

            // A plugin folder without mod.json must not create a cache folder.
            Chainloader.LoadPlugins(Install("plugins/Tozo", "TozoDestructo.dll"));
            Assert.Contains("Could not find TozoDestructo's mod.json", _log.ToString());
            Assert.False(Directory.Exists(Path.Combine(Paths.CachePath, "TozoDestructo")));
        }

        [Fact]
        public void OnLoadRegistersTheItemAsACopyOfTheTeaTable()
        {
            // The base has a deployable, a thrown prefab and a drop prefab. The copy keeps only
            // the thrown prefab.
            var teaTable = Throwable("Tea Table", new GameObject("TeaTable").AddComponent<TeaTable>(), new GameObject("Thrown"));
            teaTable.dropPrefab = new GameObject("Drop");
            LoadMod(ModFiles, Throwable("Snowball", null, new GameObject("Snowball")), teaTable);

            var (item, metadata) = _context.Items[TozoMod.ItemId];
            var tozo = (ThrowableConfig)item;
            Assert.Equal("TozoDestructo", tozo.name);
            Assert.Same(teaTable.thrownPrefab, tozo.thrownPrefab);
            Assert.Null(tozo.deployablePrefab);
            Assert.Null(tozo.dropPrefab);
            Assert.Equal(128, tozo.icon.texture.width);
            Assert.Equal(("Tozo Destructo", "item_icon.png", "Tea Table"), (metadata.Title, metadata.IconPath, metadata.BasedOnVanillaItem));
            Assert.StartsWith("Throw to summon Tozo", metadata.Description);
            Assert.Same(TozoMod.Texture, TozoMod.Material.mainTexture);
            Assert.Equal(256, TozoMod.Texture.width);
            Assert.NotNull(TozoServer.Instance);
            // The loopback handler turns the spawn into the view object Tozo_1.
            Network.SendSpawn(1, new Vector3(), 0f);
            Assert.NotNull(GameObject.Find("Tozo_1"));
        }

        [Fact]
        public void TheTeaTableIsFoundByWhatItIsElseTheFirstDeployableElseTheFirstThrowable()
        {
            var child = new GameObject("Table");
            child.AddComponent<TeaTable>();
            var thrown = new GameObject("Thrown");
            child.transform.SetParent(thrown.transform, false);
            var bench = Throwable("Bench", new GameObject("Bench").AddComponent<Deployable>(), null);
            var snowball = Throwable("Snowball", null, new GameObject("Snowball"));

            // The TeaTable component sits on a child of the thrown prefab, and it still beats the
            // Bench that comes first.
            Assert.Equal("Tea Table", LoadedBase(snowball, bench, Throwable("Tea Table", null, thrown)));
            Assert.Equal("Bench", LoadedBase(snowball, bench));
            // Rock has neither prefab and is passed over for Snowball.
            Assert.Equal("Snowball", LoadedBase(Throwable("Rock", null, null), snowball));
            // A plain Item gives no registration and logs the error asserted next.
            Assert.Null(LoadedBase(new Item { name = "Cup" }));
            Assert.Contains("Could not find the vanilla Tea Table item", _log.ToString());
            // The client side exists even when registration failed.
            Assert.NotNull(TozoClient.Instance);

            // Without mod.json and tozo.png the load fails and logs it.
            LoadMod(new[] { "TozoDestructo.dll", "item_icon.png" }, snowball);
            Assert.Contains("Failed to load", _log.ToString());
        }

        [Fact]
        public void AThrowSummonsTozoWhoChasesAnOpponentAndExplodes()
        {
            // Players 2 and 3 stand 2 apart and 40 from the thrower, so a radius of 4 kills both,
            // whichever is the target, and spares player 1.
            var context = LoadModWithATeaTable();
            var players = GameSingleton.Instance.players;
            players.Add(new Player { id = 1, position = new Vector3(0f, 0f, 0f) });
            players.Add(new Player { id = 2, position = new Vector3(40f, 0f, 0f) });
            players.Add(new Player { id = 3, position = new Vector3(40f, 0f, 2f) });

            // An item that is not TozoItem summons nothing.
            context.Events.OnItemThrown(new ItemThrownEvent { Item = new Item(), ThrowerId = 1 });
            players[1].alive = players[2].alive = false;
            // With every opponent dead no Tozo appears, and the counter is not used, so the next
            // throw still gets id 1.
            Throw(context, 1);
            Assert.Null(GameObject.Find("Tozo_1"));

            players[1].alive = players[2].alive = true;
            Throw(context, 1);
            Assert.NotNull(GameObject.Find("Tozo_1"));
            // At 0.1 s a frame the Tozo closes 0.3 units, so the 19 units to reach take about 64
            // frames, well within the 200.
            for (int frame = 0; frame < 200 && players.All(p => p.alive); frame++)
            {
                Assert.NotNull(GameObject.Find("Tozo_1"));
                MonoBehaviour.RunFrame(0.1f);
            }

            Assert.Equal(new[] { true, false, false }, players.Select(p => p.alive));
            // The removal sent with the blast destroys the view.
            Assert.Null(GameObject.Find("Tozo_1"));
        }

        [Fact]
        public void ClientViewsFollowTheServersStatesAndBob()
        {
            LoadModWithATeaTable();
            Network.SendSpawn(1, new Vector3(0f, 0f, 0f), 0f);
            var view = GameObject.Find("Tozo_1");
            var body = view.GetComponentInChildren<Renderer>(true).transform.parent;
            Assert.Equal(new Vector3(0f, 0f, 0f), view.transform.position);

            Network.SendStates(new List<Network.State> { new Network.State { Id = 1, Position = new Vector3(10f, 0f, 0f), Yaw = 90f } });
            MonoBehaviour.RunFrame(1f / 60f);
            float x = view.transform.position.x;
            float bob = body.localPosition.y;
            MonoBehaviour.RunFrame(1f / 60f);
            // After one frame the view has moved only part of the way toward x = 10, and after the
            // second it has moved further.
            Assert.InRange(x, 0.1f, 5f);
            Assert.InRange(view.transform.position.x, x + 0.1f, 10f);
            Assert.NotEqual(bob, body.localPosition.y);

            Network.SendRemove(1);
            // A removed view is destroyed, and a destroyed object converts to false.
            Assert.False(view);
            // A state for an unknown id creates a view. Without further states the test expects it
            // gone within 3.5 simulated seconds.
            Network.SendStates(new List<Network.State> { new Network.State { Id = 2 } });
            Assert.NotNull(GameObject.Find("Tozo_2"));
            for (int frame = 0; frame < 7; frame++)
            {
                MonoBehaviour.RunFrame(0.5f);
            }
            Assert.Null(GameObject.Find("Tozo_2"));
        }

        [Fact]
        public void ARoundChangeClearsTheServersTozosAndTheClientsViews()
        {
            var context = LoadModWithATeaTable();
            GameSingleton.Instance.players.Add(new Player { id = 1 });
            // Player 2 is the only opponent and stands 40 away, so no blast comes within a single
            // 0.1 s frame.
            GameSingleton.Instance.players.Add(new Player { id = 2, position = new Vector3(0f, 0f, 40f) });

            Throw(context, 1);
            context.Events.OnRoundStart(new RoundEvent());
            MonoBehaviour.RunFrame(0.1f);
            Assert.Null(GameObject.Find("Tozo_1"));

            Throw(context, 1);
            // The second Tozo is Tozo_2 because ClearAll keeps the id counter.
            context.Events.OnRoundEnd(new RoundEvent());
            MonoBehaviour.RunFrame(0.1f);
            Assert.Null(GameObject.Find("Tozo_2"));
        }

        [Fact]
        public void OnUnloadUnsubscribesDestroysAndClears()
        {
            var context = LoadModWithATeaTable();
            // The driver object, pedestal template, material and texture that loading created;
            // after unload each must convert to false.
            var made = new UnityEngine.Object[] { GameObject.Find("TozoDestructo_Driver"), GameObject.Find("TozoPedestal"), TozoMod.Material, TozoMod.Texture };

            context.Plugin.OnUnload();

            Assert.All(made, o => Assert.False(o));
            Assert.Null(context.Events.OnRoundStart);
            Assert.Null(context.Events.OnRoundEnd);
            Assert.Null(context.Events.OnItemThrown);
            Assert.Null(TozoMod.Context);
            Assert.Null(TozoMod.TozoItem);
            bool sent = false;
            // A handler added after unload must not hear a spawn, which shows that Network no
            // longer sends through this context.
            context.Network.RegisterClientHandler("spawn", r => sent = true);
            Network.SendSpawn(1, new Vector3(), 0f);
            Assert.False(sent);
        }

        private static ThrowableConfig Throwable(string name, Deployable deployable, GameObject thrown)
        {
            return new ThrowableConfig { name = name, deployablePrefab = deployable, thrownPrefab = thrown };
        }

        private static void Throw(ModContext context, int throwerId)
        {
            context.Events.OnItemThrown(new ItemThrownEvent { Item = TozoMod.TozoItem, ThrowerId = throwerId });
        }

        // Puts the built mod's files into a folder of the temporary game.
        private string Install(string folder, params string[] files)
        {
            string dir = Directory.CreateDirectory(Path.Combine(_game, folder)).FullName;
            foreach (var file in files)
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
            }
            return dir;
        }

        private ModContext LoadMod(string[] files, params Item[] items)
        {
            _context?.Plugin.OnUnload();
            // Replaced, so each load sees only the items the test passes.
            GameSingleton.Instance.gameDesignData.itemList = items.ToList();
            // A new folder for every load, since File.Copy throws when the target file exists.
            string folder = Install("Mods/Tozo" + Guid.NewGuid().ToString("N"), files);
            // Only Folder is set; LoadMod reads nothing else.
            return _context = LocalModProvider.LoadMod(new DiscoveredMod { Folder = folder });
        }

        private ModContext LoadModWithATeaTable()
        {
            // The Tea Table has a deployable but no thrown prefab.
            return LoadMod(ModFiles, Throwable("Tea Table", new GameObject("TeaTable").AddComponent<TeaTable>(), null));
        }

        private string LoadedBase(params Item[] items)
        {
            LoadMod(ModFiles, items);
            // Returns null when the mod registered no item.
            return _context.Items.TryGetValue(TozoMod.ItemId, out var registered) ? registered.Metadata.BasedOnVanillaItem : null;
        }
    }
}
