/*
 * A BepInEx plugin that runs alongside SLMAcore: Awake binds four static config entries, applies
 * the Harmony patches in this assembly, then, depending on config, wraps Unity's log handler to
 * drop certain messages, removes extra GOSLMA components and deletes a folder. The mod list mode
 * drives two patches: after SSLoader.SceneLoaded the "Mod List" object is destroyed in none mode,
 * and in fixd mode FhpListUI.Start is skipped and a fixedlist component is added instead.
 * fixedlist reads BepInEx's loaded plugins once and shows them three per page in named child rows.
 * Icons come from iconfinder, which tries an icon.png on disk, then an embedded mod.png, then a
 * shared default sprite, caching the result per GUID. The patches read the static config, so they
 * rely on Awake having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;


namespace SlimeCoreFixerr
{

    /// <summary>
    /// Set by the ModList/mode config entry: fixd swaps in fixedlist, none destroys the button
    /// after a scene loads, vanilla lets the original Start run and changes nothing.
    /// </summary>
    public enum modlistmode
    {
        fixd, none, vanilla
    }



    /// <summary>
    /// The hard dependency makes BepInEx load SLMAcore before this plugin and skip this plugin if
    /// SLMAcore is missing.
    /// </summary>
    [BepInPlugin("modauthor.slmacorefix", "SLMA Core Fix", "0.1.1")]
    [BepInDependency("org.bepinex.plugins.SLMAcore", BepInDependency.DependencyFlags.HardDependency)]
    public class slimecorefixermod : BaseUnityPlugin
    {



        /// <summary>
        /// Relative path, so it is resolved against the process working directory, not the plugin
        /// folder.
        /// </summary>
        private const string dumpfolder = "史莱姆的粘液";

        /// <summary>
        /// Stays null until Awake, so the static patch classes can only log after this plugin has
        /// loaded.
        /// </summary>
        internal static ManualLogSource log; ///how harmony uses log :D 

        /// <summary>
        /// Static so the Harmony patches and fixedlist can read the current mode without a plugin
        /// reference.
        /// </summary>
        internal static ConfigEntry<modlistmode> modlistmodecfg;
        internal static ConfigEntry<bool> deletedumpcfg, dedupecfg, silencecfg;



        /// <summary>
        /// Keeps the handler from being wrapped twice, which would stack two filters on top of each
        /// other.
        /// </summary>
        private static bool isloghook; 

        void Awake()
        {
            log = Logger;
            // Config has to be bound before patching, since the patches read modlistmodecfg when
            // they fire.
            bindcfg();





            // If patching throws, the error is logged and the cleanup steps below still run.
            try { new Harmony("modauthor.slmacorefix").PatchAll(); } //patch time 
            catch (Exception e) { Logger.LogError("harmony said no :( " + e); }

            if (silencecfg.Value) hooklogfilter();//spam 
            if (dedupecfg.Value) dedupegoslma(); //why dumb dupes did they make :| 
            if (deletedumpcfg.Value) yeetdump(); //chinese folder 
        }

        /// <summary>
        /// Bind returns the value already in the config file when there is one; the defaults only
        /// apply to new entries.
        /// </summary>
        void bindcfg()
        {
            modlistmodecfg = Config.Bind("ModList", "mode", modlistmode.fixd,
                "what do with mod list. fixd = it works now, none = no button, vanilla = it stays broken");
            deletedumpcfg = Config.Bind("Cleanup", "deletedump", true,
                "delete the chinese dump folder slma make every start. it still gets made; just deleted");
            dedupecfg = Config.Bind("Cleanup", "dedupegoslma", true,
                "slma put like 5 goslma on same thing. keep only 1");
            silencecfg = Config.Bind("Logging", "silencespam", true,
                "get rid of the random logs that SLMA spams");
        }

        void hooklogfilter()
        {
            if (isloghook) return; isloghook = true;
            // The old handler is kept inside the filter, so messages that are not spam still reach
            // it.
            Debug.unityLogger.logHandler = new spamfilter(Debug.unityLogger.logHandler);
        }

        void dedupegoslma()
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, not just objects
                // in the open scene.
                GOSLMA[] all = Resources.FindObjectsOfTypeAll<GOSLMA>();
                HashSet<int> seen = new HashSet<int>();
                foreach (GOSLMA g in all)
                {
                    if (g == null) continue;
                    // The first GOSLMA seen on each GameObject is kept and any later ones are
                    // destroyed; with three on one object, the second and third are removed.
                    if (!seen.Add(g.gameObject.GetInstanceID()))
                    {
                        // The true flag lets DestroyImmediate remove components that belong to
                        // assets, not only scene objects.
                        UnityEngine.Object.DestroyImmediate(g, true);
                    }
                }
            }
            catch (Exception e) { Logger.LogWarning("no dedupe thing :( " + e.Message); }
        }

        void yeetdump()
        {
            try
            {
                // Deletes recursively, with everything inside; an error such as a locked file is
                // only logged.
                if (Directory.Exists(dumpfolder))
                    Directory.Delete(dumpfolder, true); //yeet
            }
            catch (Exception e) { Logger.LogWarning("no get rid of dis: " + e.Message); }
        }
    }

    /// <summary>
    /// Drops matching messages and passes every other log call and every exception to the wrapped
    /// handler.
    /// </summary>
    public class spamfilter : ILogHandler
    {

        /// <summary>
        /// Whole-message match with exact case.
        /// </summary>
        private static readonly string[] exact = { "Cringed", "Instant" };
        private static readonly string[] prefixes =
        {
            "Models Load :", "Textures Load :", "Sounds Load :", "Bundles Load :"
        };

        private readonly ILogHandler orig;

        public spamfilter(ILogHandler orig) { this.orig = orig; }


        public void LogFormat(LogType logtype, UnityEngine.Object ctx, string fmt, params object[] fmtargs)
        {
            string msg;
            // Formatting is only used for the spam test; a bad format string falls back to testing
            // the raw fmt.
            try { msg = fmtargs != null && fmtargs.Length > 0 ? string.Format(fmt, fmtargs) : fmt; }
            catch { msg = fmt; }

            if (isspam(logtype, msg)) return; //drop spam 
            // The original fmt and args are passed on, so the wrapped handler does its own
            // formatting.
            orig.LogFormat(logtype, ctx, fmt, fmtargs);
        }

        public void LogException(Exception exc, UnityEngine.Object ctx) { orig.LogException(exc, ctx); }

        private bool isspam(LogType logtype, string msg)
        {
            // Needed before the digit test, because All returns true on an empty string.
            if (string.IsNullOrEmpty(msg)) return false;

            // Only plain Log messages made entirely of digits are dropped: "12345" goes, but "12
            // 34" or a warning "42" passes.
            if (logtype == LogType.Log && msg.All(char.IsDigit)) return true;

            if (exact.Contains(msg)) return true;
            foreach (string p in prefixes) if (msg.StartsWith(p, StringComparison.Ordinal)) return true;

            return false;
        }
    }






    //go back to menu scene button go boommmm
    [HarmonyPatch(typeof(SSLoader), "SceneLoaded")]
    public static class scenepostfix
    {
        /// <summary>
        /// Runs after every SceneLoaded call; GameObject.Find only finds active objects, and
        /// Destroy takes effect at the end of the frame.
        /// </summary>
        public static void Postfix()
        {
            try
            {
                if (slimecorefixermod.modlistmodecfg.Value != modlistmode.none) return; //no remove when not

                GameObject btn = GameObject.Find("Mod List");
                if (btn != null) UnityEngine.Object.Destroy(btn);
            }
            catch (Exception e) { slimecorefixermod.log.LogWarning("post the fix trhing for button  died :( " + e.Message); }
        }
    }



    //list fix
    [HarmonyPatch(typeof(FhpListUI), "Start")]
    public static class liststartpatch
    {
        /// <summary>
        /// Returning false skips FhpListUI's own Start in fixd mode; the other modes let it run
        /// unchanged.
        /// </summary>
        public static bool Prefix(FhpListUI __instance)
        {
            if (slimecorefixermod.modlistmodecfg.Value != modlistmode.fixd) return true;

            // The check means a second Start call does not add a second fixedlist.
            if (__instance.GetComponent<fixedlist>() == null)
                __instance.gameObject.AddComponent<fixedlist>();

            return false;
        }
    }

    /// <summary>
    /// Start builds the rows once, works out the page count, hooks the arrow buttons and shows page
    /// 0; the arrows then call turnpage.
    /// </summary>
    public class fixedlist : MonoBehaviour
    {
        /// <summary>
        /// Has to match the length of rownames, since showpage indexes rownames by slot.
        /// </summary>
        private const int perpage = 3;

        private readonly List<rowdata> rows = new List<rowdata>();
        private int page;
        private int pagecount = 1;

        /// <summary>
        /// Slot 0 fills "Memeber (2)", slot 2 fills "Memeber"; the names must match the prefab's
        /// children as they stand.
        /// </summary>
        private static readonly string[] rownames = { "Memeber (2)", "Memeber (1)", "Memeber" };

        private class rowdata { public Sprite spr; public string name, ver, guid; }






        void Start()
        {
            try { buildrows(); } catch (Exception e) { slimecorefixermod.log.LogError("no build mod row row  :( " + e); }
            // Rounds up: 7 plugins give (7+2)/3 = 3 pages; 0 plugins give 0, raised to 1 so the
            // label reads 1/1.
            pagecount = Math.Max(1, (rows.Count + perpage - 1) / perpage); //round up 
            page = 0;
            hookarrows();
            showpage();
        }

        void buildrows()
        {
            // Order follows the PluginInfos dictionary; a plugin whose metadata throws is skipped
            // and the rest are still listed.
            foreach (PluginInfo pinf in Chainloader.PluginInfos.Values)
            {
                try
                {
                    rows.Add(new rowdata
                    {
                        spr = iconfinder.geticon(pinf),
                        name = pinf.Metadata.Name,
                        ver = pinf.Metadata.Version.ToString(),
                        guid = pinf.Metadata.GUID
                    });
                }
                catch (Exception e) { slimecorefixermod.log.LogWarning("skip this one because it bad: " + e.Message); }
            }
        }

        void hookarrows()
        {
            // Transform.Find with a plain name only looks at direct children.
            Transform rr = transform.Find("Lick-r");
            Transform ll = transform.Find("Lick-l");
            Button rbtn = rr != null ? rr.GetComponentInChildren<Button>() : null;
            Button lbtn = ll != null ? ll.GetComponentInChildren<Button>() : null;

            if (rbtn != null) rbtn.onClick.AddListener(() => turnpage(+1));
            else slimecorefixermod.log.LogWarning("no get right arrow thingyt");

            if (lbtn != null) lbtn.onClick.AddListener(() => turnpage(-1));
            else slimecorefixermod.log.LogWarning("no get left arrow thing");
        }

        void turnpage(int dir)
        {
            // Clamps to the valid range: with 3 pages, +1 on index 2 stays at 2 and -1 on index 0
            // stays at 0.
            page = Math.Max(0, Math.Min(pagecount - 1, page + dir));
            showpage();
        }

        void showpage()
        {
            Transform index = transform.Find("ListIndex");
            if (index != null)
            {
                Text num = index.GetComponentInChildren<Text>();
                // Shown 1-based, so index 1 of 3 pages reads "2/3".
                if (num != null) num.text = (page + 1) + "/" + pagecount;
            }

            for (int s = 0; s < perpage; s++)
            {
                Transform row = transform.Find(rownames[s]);
                if (row == null) continue;

                // Page 1, slot 2 maps to row 5; with only 5 plugins that row is hidden.
                int slotidx = page * perpage + s;
                if (slotidx >= rows.Count) { row.gameObject.SetActive(false); continue; }
                row.gameObject.SetActive(true);

                // Expects child 0 icon, 1 name, 2 version, 3 GUID; a short row stays active but
                // keeps whatever it showed before.
                if (row.childCount < 4) continue; //somti bish messed wth prefab :( 

                rowdata r = rows[slotidx];
                Transform iconslot = row.GetChild(0);
                Image icon = iconslot.GetComponentInChildren<Image>();
                // If no sprite was found, the prefab's image stays.
                if (icon != null && r.spr != null) icon.sprite = r.spr; //yfileimage becomes sprite 
                settext(row.GetChild(1), r.name);
                settext(row.GetChild(2), r.ver);
                settext(row.GetChild(3), r.guid);
            }
        }

        private static void settext(Transform tr, string text)
        {
            Text t = tr.GetComponentInChildren<Text>();
            if (t != null) t.text = text ?? "";
        }
    }




    //iconviewerr
    public static class iconfinder
    {
        /// <summary>
        /// Keyed by GUID for the life of the process; null results are stored but looked up again
        /// on the next call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> iconcache = new Dictionary<string, Sprite>();

        private static Sprite defaulticon;



        public static Sprite geticon(PluginInfo pinf)
        {
            string guid = pinf.Metadata.GUID;
            Sprite cached;
            if (iconcache.TryGetValue(guid, out cached) && cached != null) return cached; 
            // The first source that returns a sprite wins.
            Sprite icon = fromdisk(pinf, "icon.png") ?? fromembed(pinf, "mod.png") ?? getdefault();
            iconcache[guid] = icon; return icon;
        }

        //read png straigt
        private static Sprite fromdisk(PluginInfo pinf, string filenm)
        {
            try
            {
                string path = findondisk(pinf.Location, filenm);
                if (path == null) return null;
                return spritefrombytes(File.ReadAllBytes(path));
            }
            catch (Exception e) { slimecorefixermod.log.LogWarning("could no load icon for " + pinf.Metadata.Name + " :( " + e.Message); return null; }
        }

        //grab img if isnt existenceed
        private static Sprite fromembed(PluginInfo pinf, string nm)
        {
            try
            {
                // Instance is null if the plugin was never created, so nothing embedded can be
                // read then.
                Assembly asm = pinf.Instance != null ? pinf.Instance.GetType().Assembly : null;
                if (asm == null) return null;

                // Matches the bare name or any name ending in ".mod.png", ignoring case; the first
                // match is used.
                string resname = asm.GetManifestResourceNames().FirstOrDefault(
                    rn => rn.Equals(nm, StringComparison.OrdinalIgnoreCase)
                                   || rn.EndsWith("." + nm, StringComparison.OrdinalIgnoreCase));
                if (resname == null) return null;

                using (Stream ss = asm.GetManifestResourceStream(resname))
                {
                    if (ss == null) return null;
                    using (MemoryStream ms = new MemoryStream()) { ss.CopyTo(ms); return spritefrombytes(ms.ToArray()); }
                }
            }
            catch (Exception e) { slimecorefixermod.log.LogWarning("no get the embed icon for " + pinf.Metadata.Name + " :( " + e.Message); return null; }
        }

        //get path from subfolder
        private static string findondisk(string plugloc, string filenm)
        {
            // Returns the path of the first filenm found, or null.
            if (string.IsNullOrEmpty(plugloc) || string.IsNullOrEmpty(filenm)) return null;
            try
            {
                char sep = Path.DirectorySeparatorChar;
                // Trailing separators are trimmed so the root + sep prefix test works whether or
                // not the paths end with one.
                string root = Path.GetFullPath(Paths.PluginPath).TrimEnd(sep);
                string dir = Path.GetFullPath(Path.GetDirectoryName(plugloc)).TrimEnd(sep);

                if (dir.StartsWith(root + sep, StringComparison.OrdinalIgnoreCase))
                {
                    //loopdy loop
                    while (dir != null && dir.StartsWith(root + sep, StringComparison.OrdinalIgnoreCase))
                    {
                        string cand = Path.Combine(dir, filenm);
                        if (File.Exists(cand)) return cand;
                        dir = Path.GetDirectoryName(dir); //up 1
                    }
                    //no find
                    return null;
                }
                // A DLL sitting directly in the plugins root gets no disk icon.
                if (dir.Equals(root, StringComparison.OrdinalIgnoreCase)) return null;
                // DLLs outside the plugins root only check their own folder.
                string fallback = Path.Combine(dir, filenm);
                return File.Exists(fallback) ? fallback : null;
            }
            catch { }
            return null;
        }

        private static Sprite spritefrombytes(byte[] bytes)
        {
            // The 2x2 size is replaced by LoadImage with the image's real size; on failure the
            // texture is destroyed.
            Texture2D tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, bytes)) { UnityEngine.Object.Destroy(tex); return null; }
            // The sprite covers the whole texture with its pivot at the center.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        private static Sprite getdefault()
        {
            if (defaulticon != null) return defaulticon;
            // A failure leaves defaulticon null, so the next call tries again.
            try { defaulticon = FhpListUI.GetSprite(typeof(FhpListUI).Assembly, "mod.jpg"); }
            catch (Exception e) { slimecorefixermod.log.LogWarning("no get the default icon :(" + e.Message); }
            return defaulticon;
        }
    }
}
