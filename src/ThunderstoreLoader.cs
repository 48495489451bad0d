using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace TozoDestructo
{
    // Thunderstore only installs the BepInEx plugin, while the mod itself is
    // registered by the game scanning its Mods folder for a mod.json. This plugin
    // bridges that: it syncs the mod files to a folder under the BepInEx cache,
    // then patches the game's mod scanner (LocalModProvider.ScanRoot) so that
    // folder is scanned too.
    [BepInPlugin("tozodestructo.loader", "TozoDestructo Loader", "1.0.1")]
    public class ThunderstoreLoader : BaseUnityPlugin
    {
        // Mod data files to sync, by file name.
        public static readonly string[] ModFiles = { "mod.json", "tozo.png", "item_icon.png" };

        // The compiled plugin we ship. We sync it into the cache folder too.
        public const string DllName = "TozoDestructo.dll";

        internal static string ModRoot;

        private Harmony _harmony;

        private void Awake()
        {
            string pluginLocation = Info.Location; // .../plugins/X/TozoDestructo.dll
            string sourceDir = FindSourceFolder(Path.GetDirectoryName(pluginLocation));
            if (sourceDir == null)
            {
                Logger.LogError("Could not find TozoDestructo's mod.json near " + pluginLocation + ". Reinstall the mod from its zip.");
                return;
            }

            // Manual install: the folder already lives in the game's Mods folder and the
            // game picks it up itself.
            if (IsInsideGameModsFolder(sourceDir))
            {
                Logger.LogInfo("Mod is already in the game's Mods folder; nothing to do.");
                return;
            }

            try
            {
                ModRoot = Path.Combine(Paths.CachePath, "TozoDestructo");
                Directory.CreateDirectory(ModRoot);

                // Remove anything that is neither a known mod file nor the plugin itself.
                foreach (var stale in Directory.GetFiles(ModRoot, "*", SearchOption.AllDirectories))
                {
                    var name = Path.GetFileName(stale);
                    if (!ModFiles.Contains(name, StringComparer.OrdinalIgnoreCase) && !name.Equals(DllName, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(stale);
                    }
                }

                // Sync all known mod files
                foreach (var fileName in ModFiles)
                {
                    string from = Path.Combine(sourceDir, fileName);
                    // A missing source file only warns, and an earlier copy already in the cache
                    // is not deleted.
                    if (File.Exists(from))
                    {
                        CopyIfChanged(from, Path.Combine(ModRoot, fileName));
                    }
                    else
                    {
                        Logger.LogWarning("Missing " + fileName + " in " + sourceDir);
                    }
                }

                // Also mirror the compiled plugin.
                CopyIfChanged(pluginLocation, Path.Combine(ModRoot, DllName));
            }
            catch (Exception e)
            {
                Logger.LogError("Could not prepare the mod folder: " + e);
                return;
            }

            var scanRoot = AccessTools.Method(typeof(AGD.Modding.LocalModProvider), "ScanRoot");
            // If the method is missing, the cache folder is synced but never scanned.
            if (scanRoot == null)
            {
                Logger.LogError("LocalModProvider.ScanRoot not found (game update?). Install the mod manually into the game's Mods folder instead.");
                return;
            }

            ScanRootPatch.ScanRoot = scanRoot;
            _harmony = new Harmony("tozodestructo.loader");
            _harmony.Patch(scanRoot, postfix: new HarmonyMethod(typeof(ScanRootPatch), nameof(ScanRootPatch.Postfix)));
            Logger.LogInfo("Registered mod folder with the game's mod loader: " + ModRoot);
        }

        /// <summary>
        /// Returns the first folder whose mod.json contains the quoted id "tozodestructo". The
        /// DLL's folder is searched first, then every folder below it, then its parent. Returns
        /// null when none matches.
        /// </summary>
        private static string FindSourceFolder(string dllDir)
        {
            if (string.IsNullOrEmpty(dllDir))
            {
                return null;
            }
            var candidates = new List<string> { dllDir };
            try
            {
                // One unreadable subfolder makes this throw, which leaves only the DLL's folder
                // and its parent as candidates.
                candidates.AddRange(Directory.GetDirectories(dllDir, "*", SearchOption.AllDirectories));
            }
            catch { }
            string parent = Path.GetDirectoryName(dllDir);
            if (parent != null)
            {
                candidates.Add(parent);
            }
            foreach (var dir in candidates)
            {
                string candidate = Path.Combine(dir, "mod.json");
                try
                {
                    if (File.Exists(candidate) && File.ReadAllText(candidate).IndexOf("\"tozodestructo\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return dir;
                    }
                }
                catch { }
            }
            return null;
        }

        private static void CopyIfChanged(string from, string to)
        {
            if (File.Exists(to))
            {
                var a = new FileInfo(from);
                var b = new FileInfo(to);
                // Lengths are compared first so that differing files skip the full read. Identical
                // files are not rewritten.
                if (a.Length == b.Length && File.ReadAllBytes(from).SequenceEqual(File.ReadAllBytes(to)))
                {
                    return;
                }
            }
            File.Copy(from, to, true);
        }

        private static bool IsInsideGameModsFolder(string path)
        {
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\', '/');
                foreach (var mods in new[] { AGD.Modding.ModPaths.InstallModsPath, AGD.Modding.ModPaths.PersistentModsPath })
                {
                    string root = Path.GetFullPath(mods).TrimEnd('\\', '/');
                    // A separator is appended to the root so a sibling such as "Mods2" does not
                    // match "Mods", and the root itself does not count as inside. Case is ignored.
                    if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Any path error counts as not inside, which leads to the cache sync.
            return false;
        }

        // After the game scans a mods root, scan our cache folder into the same
        // dictionary of discovered mods.
        internal static class ScanRootPatch
        {
            internal static MethodInfo ScanRoot;

            internal static void Postfix(
                string root,
                Dictionary<string, AGD.Modding.DiscoveredMod> byId)
            {
                if (ModRoot == null || ScanRoot == null) return;

                // ScanRoot gets called for every mods root. Inject only into the
                // install folder scan so our folder is scanned exactly once.
                if (!string.Equals(
                        Path.GetFullPath(root).TrimEnd('\\', '/'),
                        Path.GetFullPath(AGD.Modding.ModPaths.InstallModsPath).TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // ScanRoot is static, so no instance is passed. This call re-enters the patched
                // method, but with the cache folder as root, which fails the install-folder check
                // above, so it does not recurse. Found mods land in the same byId dictionary.
                ScanRoot.Invoke(null, new object[] { ModRoot, byId, false, true });
            }
        }
    }
}
