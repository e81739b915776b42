// The start: does the game's part on a game folder, then shows what SLMA's mod list shows.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

class Program
{
    static void Main(string[] args)
    {
        // The game folder is the first argument, else a folder named game beside the executable;
        // it is made absolute before the working directory moves into it.
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game"));
        // Relative paths then resolve inside the game folder, such as the folder SLMA core creates
        // and the existence check just below.
        Directory.SetCurrentDirectory(game);
        Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        Chainloader.Start();
        Console.WriteLine("dump folder still there: " + Directory.Exists("史莱姆的粘液"));
        // SLMA core adds three GOSLMA components in Awake, so a count below three means some were
        // removed while plugins started.
        Console.WriteLine("GOSLMA alive: " + Resources.FindObjectsOfTypeAll<GOSLMA>().Length);

        SSLoader.SceneLoaded();
        GameObject btn = GameObject.Find("Mod List");
        // The button can be missing, for example when the mod list mode removes it, and then there
        // is no list to show.
        if (btn == null) { Console.WriteLine("Mod List button is gone"); return; }
        btn.GetComponent<Button>().onClick.Invoke();
        Transform list = Resources.FindObjectsOfTypeAll<FhpListUI>()[0].transform;
        show(list);
        // Three clicks right and one left show whether paging moves past the last page and how it
        // comes back.
        foreach (string arrow in new[] { "Lick-r", "Lick-r", "Lick-r", "Lick-l" })
        {
            Console.WriteLine("click " + arrow);
            list.Find(arrow).GetComponent<Button>().onClick.Invoke();
            show(list);
        }
    }

    static void show(Transform list)
    {
        Console.WriteLine("  ListIndex: " + list.Find("ListIndex").GetComponent<Text>().text);
        foreach (string r in new[] { "Memeber (2)", "Memeber (1)", "Memeber" })
        {
            Transform row = list.Find(r);
            if (!row.gameObject.activeSelf) continue;
            Sprite icon = row.GetChild(0).GetComponent<Image>().sprite;
            // Children 1 to 3 of a row are its three texts and child 0 its icon; the icon's pixel
            // size is printed to tell the icon sources apart.
            Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(1, 3).Select(i => row.GetChild(i).GetComponent<Text>().text))
                + " | icon " + (icon == null ? "none" : icon.texture.width + "x" + icon.texture.height));
        }
    }
}
