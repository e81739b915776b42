/*
 * Tests a game folder built once in a temporary directory, holding SLMA core, the fix with a 1x1
 * icon beside it, and this assembly with two more plugins, after one Chainloader.Start in the
 * static constructor. Every test shares that loaded state, the fix's static config entries and the
 * working directory. open drives SLMA's menu in a chosen list mode and returns the newest list,
 * shown and click read its rows and page index back, and output captures the console to check
 * which log lines get through.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SlimeCoreFixerr;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// two more plugins, with mod.png (2x2) embedded in this assembly
[BepInPlugin("tests.a", "A", "1.0")] public class plugina : BaseUnityPlugin { }
/// <summary>
/// Because tests.dll is copied under plugins, these two are loaded as well, making four plugins in
/// all, one more than the three rows of a page.
/// </summary>
[BepInPlugin("tests.b", "B", "2.0")] public class pluginb : BaseUnityPlugin { }

public class Jobs
{
    /// <summary>
    /// A new folder name for each run, so files left by an earlier run never change the result.
    /// </summary>
    static readonly string game = Path.Combine(Path.GetTempPath(), "slmafix-" + Guid.NewGuid().ToString("N"));
    static readonly string plugins = Path.Combine(game, "BepInEx", "plugins");
    const string dump = "史莱姆的粘液";

    // a game folder with SLMA core, the fix (icon.png 1x1 beside it) and this assembly, started once
    static Jobs()
    {
        // Both paths are set before any plugin exists, since each BaseUnityPlugin constructor
        // builds its cfg path from ConfigPath.
        Paths.PluginPath = plugins;
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        put("SLMAcore.dll", "SLMAcore/SLMAcore.dll");
        put("slimecorefix.dll", "fix/slimecorefix.dll");
        put("one.png", "fix/icon.png");
        put("tests.dll", "tests/tests.dll");
        // The dump folder SLMA core makes is relative, so it lands here, where the dump checks
        // look for it.
        Directory.SetCurrentDirectory(game);
        Chainloader.Start();
    }

    static void put(string file, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(plugins, to)));
        File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(plugins, to), true);
    }

    // SLMA's menu loads; the "Mod List" button, if there, is clicked and the list returned
    static Transform open(modlistmode mode)
    {
        // The mode goes into the fix's static entry before SceneLoaded, so each call runs the menu
        // in the mode it was given.
        slimecorefixermod.modlistmodecfg.Value = mode;
        SSLoader.SceneLoaded();
        GameObject btn = GameObject.Find("Mod List");
        if (btn == null) return null;
        btn.GetComponent<Button>().onClick.Invoke();
        // GameObject.Find returns the first live match, so the clicked button is destroyed to let
        // the next open find its own new one.
        UnityEngine.Object.Destroy(btn);
        // Earlier lists stay live and each open adds another FhpListUI, so the newest is the last
        // one in the live list.
        return Resources.FindObjectsOfTypeAll<FhpListUI>().Last().transform;
    }

    static string text(Transform t) { return t.GetComponent<Text>().text; }

    static string[] shown(Transform list)
    {
        // Each visible row becomes name, version, third text and icon width joined by bars, for
        // example "A|1.0|tests.a|2".
        return new[] { "Memeber (2)", "Memeber (1)", "Memeber" }.Select(list.Find).Where(r => r.gameObject.activeSelf)
            .Select(r => text(r.GetChild(1)) + "|" + text(r.GetChild(2)) + "|" + text(r.GetChild(3)) + "|" + r.GetChild(0).GetComponent<Image>().sprite.texture.width).ToArray();
    }

    static string click(Transform list, string arrow)
    {
        list.Find(arrow).GetComponent<Button>().onClick.Invoke();
        return text(list.Find("ListIndex"));
    }

    [Fact]
    public void start_loads_slma_before_the_fix()
    {
        // Sorted by GUID the fix would come first, so SLMA core heading the list shows it was
        // loaded as the fix's dependency.
        Assert.Equal(new[] { "org.bepinex.plugins.SLMAcore", "modauthor.slmacorefix", "tests.a", "tests.b" }, Chainloader.PluginInfos.Keys);
    }

    [Fact]
    public void start_deletes_dump_and_dedupes_goslma()
    {
        Assert.False(Directory.Exists(dump));
        // SLMA core adds three GOSLMA components, and only one is left after start.
        Assert.Single(Resources.FindObjectsOfTypeAll<GOSLMA>());
    }

    [Fact]
    public void settings_off_in_cfg_leave_dump_and_goslma()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        // Bind matches enum values ignoring case, so "none" reads as modlistmode.none.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "modauthor.slmacorefix.cfg"),
            "[ModList]\nmode = none\n[Cleanup]\ndeletedump = false\ndedupegoslma = false\n[Logging]\nsilencespam = false\n");
        Directory.CreateDirectory(dump);
        GameObject g = new GameObject("dupes");
        g.AddComponent<GOSLMA>(); g.AddComponent<GOSLMA>();
        // Adding the fix again constructs a new plugin that reads this cfg, and the stub runs its
        // Awake at once, so the checks can follow right away.
        g.AddComponent<slimecorefixermod>();
        Assert.Equal(modlistmode.none, slimecorefixermod.modlistmodecfg.Value);
        Assert.False(slimecorefixermod.silencecfg.Value);
        Assert.True(Directory.Exists(dump));
        // Three is the one left by start plus these two, so none were removed.
        Assert.Equal(3, Resources.FindObjectsOfTypeAll<GOSLMA>().Length);
        UnityEngine.Object.Destroy(g);
        Directory.Delete(dump);
    }

    static string output(Action a)
    {
        TextWriter old = Console.Out;
        StringWriter o = new StringWriter();
        Console.SetOut(o);
        a();
        Console.SetOut(old);
        return o.ToString();
    }

    [Fact]
    public void slma_spam_is_dropped_other_lines_pass()
    {
        // Of the eight lines SceneLoaded logs, only the last one reaches the console.
        Assert.Equal("SLMA menu ready\n", output(() => open(modlistmode.fixd)));
    }

    [Fact]
    public void spam_rules()
    {
        ILogHandler f = Debug.unityLogger.logHandler;
        // The kept lines come from the calls with "{0}" and 42, the empty line, "Cringed!",
        // "Sounds Load: 3" and the exception; the warning "42", the error "Instant" and "Sounds
        // Load : {0}" with 3 are dropped, while the near misses still pass.
        Assert.Equal("42\n\nCringed!\nSounds Load: 3\nSystem.Exception: boom\n", output(() =>
        {
            f.LogFormat(LogType.Log, null, "{0}", 42);
            f.LogFormat(LogType.Warning, null, "42");
            f.LogFormat(LogType.Log, null, "");
            f.LogFormat(LogType.Error, null, "Instant");
            f.LogFormat(LogType.Log, null, "Cringed!");
            f.LogFormat(LogType.Log, null, "Sounds Load : {0}", 3);
            f.LogFormat(LogType.Log, null, "Sounds Load: 3");
            f.LogException(new Exception("boom"), null);
        }));
    }

    [Fact]
    public void fixd_list_shows_every_plugin_and_pages_within_bounds()
    {
        Transform list = open(modlistmode.fixd);
        // Icon widths trace their sources: 8 for SLMA core, whose folder has no icon; 1 from the
        // icon.png beside the fix; 2 from the mod.png embedded in this assembly.
        Assert.Equal(new[] { "SLMA core|1.0.0|org.bepinex.plugins.SLMAcore|8", "SLMA Core Fix|0.1.1|modauthor.slmacorefix|1", "A|1.0|tests.a|2" }, shown(list));
        // Four plugins over three rows give two pages, so left on page 1 and a second right on
        // page 2 both leave the index where it is.
        Assert.Equal("1/2", click(list, "Lick-l"));
        Assert.Equal("2/2", click(list, "Lick-r"));
        Assert.Equal("2/2", click(list, "Lick-r"));
        Assert.Equal(new[] { "B|2.0|tests.b|2" }, shown(list));
    }

    static int icon(string guid, string dir, BaseUnityPlugin instance)
    {
        // Only the GUID, folder and instance change, and the returned icon width shows which
        // source was used.
        PluginInfo p = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0"), Location = Path.Combine(plugins, dir, "x.dll"), Instance = instance };
        return iconfinder.geticon(p).texture.width;
    }

    [Fact]
    public void icon_from_nearest_folder_below_plugins_then_embedded_then_default_once_per_guid()
    {
        put("two.png", "up/icon.png");
        put("one.png", "up/own/icon.png");
        put("two.png", "icon.png");
        put("one.png", "../out/icon.png");
        File.WriteAllText(Path.Combine(plugins, "tests", "icon.png"), "no image");
        // In turn: up/own uses its own 1x1 icon; up/in has none and takes the 2x2 from up; a
        // plugin at the plugins root gets the 8-wide default, not the root icon.png; ../out uses
        // its own folder; a file that isn't an image falls back to the instance's embedded
        // mod.png.
        Assert.Equal(1, icon("own", "up/own", null));
        Assert.Equal(2, icon("above", "up/in", null));
        Assert.Equal(8, icon("root", ".", null));
        Assert.Equal(1, icon("out", "../out", null));
        Assert.Equal(2, icon("bad", "tests", Chainloader.PluginInfos["tests.a"].Instance));
        File.Delete(Path.Combine(plugins, "up/own/icon.png"));
        // The icon file is gone, yet the same GUID still gives 1, so the first result is kept per
        // GUID.
        Assert.Equal(1, icon("own", "up/own", null));
    }

    [Fact]
    public void none_removes_the_mod_list_button()
    {
        // With mode none there is no Mod List button, so open returns null.
        Assert.Null(open(modlistmode.none));
    }

    [Fact]
    public void vanilla_leaves_slma_list_and_button()
    {
        Transform list = open(modlistmode.vanilla);
        // In vanilla mode the list has no fixedlist, SLMA's Start writes the third plugin's name
        // into the "Memeber" row, and ListIndex is never set.
        Assert.Null(list.GetComponent<fixedlist>());
        Assert.Equal("A", text(list.Find("Memeber").GetChild(1)));
        Assert.Null(text(list.Find("ListIndex")));
    }
}
