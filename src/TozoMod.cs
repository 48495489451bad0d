/*
 * Entry point of the mod: on load it stores the mod context in static fields shared with the other
 * classes, builds the texture and material, and registers a throwable item cloned from a vanilla
 * item. It then installs the network handlers and creates a persistent object carrying the server
 * and client components. Round start and round end both clear the server and client state. Every
 * load step sits in one try block, so a failure such as a missing or undecodable tozo.png stops
 * all later steps and only logs the error. Unload unsubscribes the events and destroys whatever
 * load managed to create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AGD.ModAPI;
using Items;
using UnityEngine;

namespace TozoDestructo
{
    public class TozoMod : IModPlugin
    {
        public const string ItemId = "tozo_destructo";

        internal static IModContext Context;
        internal static Item TozoItem;
        internal static Texture2D Texture;
        internal static Material Material;

        private GameObject _templateHolder;
        private GameObject _driver;
        private Sprite _icon;

        public void OnLoad(IModContext context)
        {
            // Set first, because the Send methods in Network go through this static and do nothing
            // while it is null.
            Context = context;

            try
            {
                var texturePath = Path.Combine(context.InstallPath, "tozo.png");
                Texture = LoadTexture(texturePath);
                Material = Visuals.CreateMaterial(Texture);

                // Templates for the cloned item (kept disabled and off-scene).
                _templateHolder = new GameObject("TozoDestructo_Templates");
                // Templates parented under this inactive holder stay inactive themselves, and the
                // flags keep it hidden, unsaved and alive across scene loads.
                _templateHolder.SetActive(false);
                _templateHolder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);

                // RegisterItem builds its templates under the holder created above, so this order
                // must stay.
                RegisterItem(context);
                Network.Register(context);

                _driver = new GameObject("TozoDestructo_Driver");
                _driver.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_driver);
                // TozoClient's Awake publishes its Instance when the component is added here.
                // Destroying this object in OnUnload also runs its OnDestroy, which clears its
                // views.
                _driver.AddComponent<TozoServer>();
                _driver.AddComponent<TozoClient>();

                context.Events.OnRoundStart += OnRoundChanged;
                context.Events.OnRoundEnd += OnRoundChanged;

                Debug.Log("[TozoDestructo] Loaded.");
            }
            catch (Exception e)
            {
                Debug.LogError("[TozoDestructo] Failed to load: " + e);
            }
        }

        public void OnUnload()
        {
            if (Context != null)
            {
                Context.Events.OnRoundStart -= OnRoundChanged;
                Context.Events.OnRoundEnd -= OnRoundChanged;
            }

            // Unity's bool check skips objects that a failed load never created.
            if (_driver)
            {
                UnityEngine.Object.Destroy(_driver);
            }
            if (_templateHolder)
            {
                UnityEngine.Object.Destroy(_templateHolder);
            }
            if (Material)
            {
                UnityEngine.Object.Destroy(Material);
            }
            if (Texture)
            {
                UnityEngine.Object.Destroy(Texture);
            }
            if (_icon)
            {
                // LoadSprite created this texture for the sprite alone, so it is destroyed along
                // with the sprite.
                UnityEngine.Object.Destroy(_icon.texture);
                UnityEngine.Object.Destroy(_icon);
            }

            TozoItem = null;
            Context = null;
        }

        private static void OnRoundChanged(RoundEvent e)
        {
            // Runs for both start and end, so server and client are emptied at each round
            // boundary.
            TozoServer.Instance?.ClearAll();
            TozoClient.Instance?.ClearAll();
        }

        private void RegisterItem(IModContext context)
        {
            // With no usable base the method returns before building templates, which leaves
            // TozoItem null and the item unregistered.
            string vanillaBase = FindTeaTableItemName();
            if (vanillaBase == null)
            {
                Debug.LogError("[TozoDestructo] Could not find the vanilla Tea Table item to base the item on.");
                return;
            }

            var pedestalTemplate = Visuals.CreatePedestalTemplate(_templateHolder.transform);
            var heldTemplate = Visuals.CreateHeldTemplate(_templateHolder.transform);

            var cfg = context.CreateItemFromVanilla(vanillaBase, heldTemplate, pedestalTemplate);
            if (cfg == null)
            {
                Debug.LogError("[TozoDestructo] CreateItemFromVanilla failed for " + vanillaBase);
                return;
            }

            cfg.name = "TozoDestructo";

            // The cloned Tea Table must not become a tea table on landing.
            if (cfg is ThrowableConfig throwable)
            {
                throwable.deployablePrefab = null;
            }
            // Cleared for every config type, unlike the deployable prefab above, which only
            // throwables have.
            cfg.dropPrefab = null;

            var metadata = new ModItemMetadata
            {
                Title = "Tozo Destructo",
                Description = "Throw to summon Tozo somewhere on the map. He floats after one opponent and explodes when he reaches them. He'll never chase you, but don't stand near the blast.",
                IconPath = "item_icon.png",
                BasedOnVanillaItem = vanillaBase,
                HideVanillaThrownMesh = true
            };

            context.RegisterItem(ItemId, cfg, metadata);

            // Also set the icon directly on the item.
            _icon = LoadSprite(Path.Combine(context.InstallPath, "item_icon.png"));
            // The item is registered before the icon is set on cfg. If item_icon.png is missing or
            // cannot be decoded, _icon is null and cfg.icon stays as CreateItemFromVanilla set it.
            if (_icon != null)
            {
                cfg.icon = _icon;
            }

            // Assigned last, so it is non-null only when every step above succeeded.
            TozoItem = cfg;
            Debug.Log("[TozoDestructo] Registered item based on vanilla '" + vanillaBase + "'.");
        }

        // The Tea Table is looked up by what it is rather than by a hardcoded name:
        //   - an item whose deployable or thrown prefab is a TeaTable.
        //   - failing that, the first item with a deployable prefab.
        //   - failing that, the first throwable with a thrown prefab.
        // If no Tea Table is found, the vanilla items are logged.
        private static string FindTeaTableItemName()
        {
            var design = DisputeLib.GameSingleton.Instance != null
                ? DisputeLib.GameSingleton.Instance.gameDesignData
                : null;
            // Returns null when the game singleton, its design data or its item list is not
            // available.
            if (design == null || design.itemList == null)
            {
                return null;
            }

            string firstDeployable = null;
            string firstThrowable = null;
            var seen = new List<string>();

            foreach (var item in design.itemList)
            {
                if (item == null)
                {
                    continue;
                }
                seen.Add(item.name + (item is ThrowableConfig ? "*" : ""));

                if (!(item is ThrowableConfig throwable))
                {
                    continue;
                }

                // The search with true also looks through inactive children, so a TeaTable on a
                // disabled part of the prefab is still found.
                if (throwable.deployablePrefab != null)
                {
                    if (throwable.deployablePrefab is ThrownItems.TeaTable
                        || throwable.deployablePrefab.GetComponentInChildren<ThrownItems.TeaTable>(true) != null)
                    {
                        return item.name;
                    }
                    if (firstDeployable == null)
                    {
                        firstDeployable = item.name;
                    }
                }

                if (throwable.thrownPrefab != null
                    && throwable.thrownPrefab.GetComponentInChildren<ThrownItems.TeaTable>(true) != null)
                {
                    return item.name;
                }

                if (firstThrowable == null && throwable.thrownPrefab != null)
                {
                    firstThrowable = item.name;
                }
            }

            Debug.LogWarning("[TozoDestructo] No Tea Table item found. Vanilla items (* = throwable): "
                + string.Join(", ", seen));
            // The warning is logged whenever no Tea Table matched, even when a fallback is
            // returned. A deployable anywhere in the list beats a throwable found earlier: with [A
            // thrown only, B deployable], B is returned.
            return firstDeployable ?? firstThrowable;
        }

        private static Sprite LoadSprite(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                byte[] data = File.ReadAllBytes(path);
                // The 2x2 size is a placeholder that LoadImage resizes to the image. The icon gets
                // no mipmaps, unlike the Tozo texture.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(data))
                {
                    return null;
                }
                tex.name = "tozo_icon";
                // The sprite covers the whole texture, with its pivot in the center.
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.name = "TozoDestructoIcon";
                return sprite;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TozoDestructo] Could not load icon: " + e.Message);
                return null;
            }
        }

        private static Texture2D LoadTexture(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // Throws instead of returning null, so OnLoad's catch stops loading when the image
            // cannot be decoded.
            if (!tex.LoadImage(data))
            {
                throw new Exception("Could not decode " + path);
            }
            tex.name = "tozo";
            // Clamping keeps bilinear filtering from blending in pixels from the opposite edge at
            // the image border.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }
    }
}
