// Stand-in for the game's API, which does not run here (AGD.ModAPI, AGD.Modding, Items, DisputeLib,
// ThrownItems): only what the mod calls, and the calls through which the game's part drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AGD.ModAPI;
using DisputeLib;
using Items;
using UnityEngine;

namespace AGD.ModAPI
{
    public interface IModPlugin
    {
        void OnLoad(IModContext context);
        void OnUnload();
    }

    public interface IModContext
    {
        string InstallPath { get; }
        ModNetwork Network { get; }
        ModEvents Events { get; }
        Item CreateItemFromVanilla(string vanillaName, GameObject heldTemplate, GameObject pedestalTemplate);
        void RegisterItem(string id, Item item, ModItemMetadata metadata);
    }

    // The context the game creates for each mod it loads.
    public class ModContext : IModContext
    {
        public ModContext(string installPath)
        {
            InstallPath = installPath;
        }

        public string InstallPath { get; }
        public ModNetwork Network { get; } = new ModNetwork();
        public ModEvents Events { get; } = new ModEvents();
        public IModPlugin Plugin;
        public readonly Dictionary<string, (Item Item, ModItemMetadata Metadata)> Items = new Dictionary<string, (Item, ModItemMetadata)>();

        public Item CreateItemFromVanilla(string vanillaName, GameObject heldTemplate, GameObject pedestalTemplate)
        {
            var vanilla = GameSingleton.Instance.gameDesignData.itemList.FirstOrDefault(i => i.name == vanillaName);
            return vanilla ? UnityEngine.Object.Instantiate(vanilla) : null;
        }

        public void RegisterItem(string id, Item item, ModItemMetadata metadata)
        {
            Items[id] = (item, metadata);
            GameSingleton.Instance.gameDesignData.itemList.Add(item);
        }
    }

    public class ModItemMetadata
    {
        public string Title;
        public string Description;
        public string IconPath;
        public string BasedOnVanillaItem;
        public bool HideVanillaThrownMesh;
    }

    // The game's part raises an event by invoking it.
    public class ModEvents
    {
        public Action<RoundEvent> OnRoundStart;
        public Action<RoundEvent> OnRoundEnd;
        public Action<ItemThrownEvent> OnItemThrown;
    }

    public class RoundEvent
    {
    }

    public class ItemThrownEvent
    {
        public Item Item;
        public int ThrowerId;
        public Vector3 Position;
    }

    // One process is the server and the host's client, so a message to the clients runs the host's
    // handler on the bytes that were written.
    public class ModNetwork
    {
        private readonly Dictionary<string, Action<NetReader>> _clientHandlers = new Dictionary<string, Action<NetReader>>();

        public void RegisterClientHandler(string name, Action<NetReader> handler)
        {
            _clientHandlers[name] = handler;
        }

        public void SendToClients(string name, Action<NetWriter> write, bool reliable, bool includeHost)
        {
            var stream = new MemoryStream();
            write(new NetWriter(stream));
            if (includeHost && _clientHandlers.TryGetValue(name, out var handler))
            {
                handler(new NetReader(new MemoryStream(stream.ToArray())));
            }
        }
    }

    public class NetWriter : BinaryWriter
    {
        public NetWriter(Stream output) : base(output)
        {
        }

        public void WriteInt(int value) => Write(value);
        public void WriteFloat(float value) => Write(value);

        public void WriteVector3(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }
    }

    public class NetReader : BinaryReader
    {
        public NetReader(Stream input) : base(input)
        {
        }

        public int ReadInt() => ReadInt32();
        public float ReadFloat() => ReadSingle();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }
}

namespace AGD.Modding
{
    public static class ModPaths
    {
        public static string InstallModsPath;
        public static string PersistentModsPath;
    }

    public class DiscoveredMod
    {
        public string Id;
        public string Folder;
    }

    public static class LocalModProvider
    {
        // The game's scan of its Mods folders, keyed by mod id.
        public static Dictionary<string, DiscoveredMod> ScanModsFolders()
        {
            var byId = new Dictionary<string, DiscoveredMod>();
            ScanRoot(ModPaths.InstallModsPath, byId, true, false);
            ScanRoot(ModPaths.PersistentModsPath, byId, false, false);
            return byId;
        }

        private static void ScanRoot(string root, Dictionary<string, DiscoveredMod> byId, bool builtIn, bool rootIsMod)
        {
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (var folder in rootIsMod ? new[] { root } : Directory.GetDirectories(root))
            {
                string modJson = Path.Combine(folder, "mod.json");
                if (File.Exists(modJson))
                {
                    string id = JsonDocument.Parse(File.ReadAllText(modJson)).RootElement.GetProperty("id").GetString();
                    byId[id] = new DiscoveredMod { Id = id, Folder = folder };
                }
            }
        }

        public static ModContext LoadMod(DiscoveredMod mod)
        {
            var assembly = PluginAssembly.Load(Directory.GetFiles(mod.Folder, "*.dll").Single());
            var type = assembly.GetTypes().Single(t => typeof(IModPlugin).IsAssignableFrom(t));
            var context = new ModContext(mod.Folder) { Plugin = (IModPlugin)Activator.CreateInstance(type) };
            context.Plugin.OnLoad(context);
            return context;
        }
    }
}

namespace Items
{
    public class Item : UnityEngine.Object
    {
        public Sprite icon;
        public GameObject dropPrefab;
    }

    public class ThrowableConfig : Item
    {
        public ThrownItems.Deployable deployablePrefab;
        public GameObject thrownPrefab;
    }
}

namespace ThrownItems
{
    public class Deployable : MonoBehaviour
    {
    }

    public class TeaTable : Deployable
    {
    }
}

namespace DisputeLib
{
    public class GameSingleton
    {
        public static GameSingleton Instance;

        public GameDesignData gameDesignData = new GameDesignData();
        public List<Player> players = new List<Player>();

        // Kills every alive player within the radius.
        public void Explode(Vector3 position, float radius, int instigatorId)
        {
            Debug.Log("Explosion at " + position + " of radius " + radius + " by player " + instigatorId);
            foreach (var player in players.Where(p => p.alive && Vector3.Distance(p.position, position) <= radius))
            {
                player.alive = false;
                Debug.Log("Player " + player.id + " was killed by the explosion");
            }
        }
    }

    public class GameDesignData
    {
        public List<Item> itemList = new List<Item>();
    }

    public class Player
    {
        public int id;
        public Vector3 position;
        public bool alive = true;
    }
}
