// Stand-in for the SLMA core mod (SLMAcore.dll): the parts of it that the fix patches and calls.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("org.bepinex.plugins.SLMAcore", "SLMA core", "1.0.0")]
public class SLMAcore : BaseUnityPlugin
{
    void Awake()
    {
        Directory.CreateDirectory("史莱姆的粘液");
        GameObject g = new GameObject("SLMA");
        for (int i = 0; i < 3; i++) g.AddComponent<GOSLMA>();
    }
}

public class GOSLMA : MonoBehaviour { }

public static class SSLoader
{
    internal static readonly string[] rows = { "Memeber (2)", "Memeber (1)", "Memeber" };

    // the menu scene has loaded
    public static void SceneLoaded()
    {
        foreach (string s in new[] { "1234", "Cringed", "Instant", "Models Load : 3", "Textures Load : 5", "Sounds Load : 2", "Bundles Load : 1", "SLMA menu ready" })
            Debug.Log(s);
        new GameObject("Mod List").AddComponent<Button>().onClick.AddListener(openlist);
    }

    private static void openlist()
    {
        GameObject list = new GameObject("Mod List Panel");
        child(list, "Lick-r").AddComponent<Button>();
        child(list, "Lick-l").AddComponent<Button>();
        child(list, "ListIndex").AddComponent<Text>();
        foreach (string r in rows)
        {
            GameObject row = child(list, r);
            child(row, "Icon").AddComponent<Image>();
            foreach (string t in new[] { "Name", "Version", "Author" }) child(row, t).AddComponent<Text>();
        }
        list.AddComponent<FhpListUI>();
    }

    private static GameObject child(GameObject parent, string name)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent.transform);
        return g;
    }
}

public class FhpListUI : MonoBehaviour
{
    // SLMA's own list: the first three plugins' names, and nothing more
    void Start()
    {
        PluginInfo[] all = Chainloader.PluginInfos.Values.ToArray();
        for (int i = 0; i < SSLoader.rows.Length && i < all.Length; i++)
            transform.Find(SSLoader.rows[i]).GetChild(1).GetComponent<Text>().text = all[i].Metadata.Name;
    }

    public static Sprite GetSprite(Assembly asm, string name)
    {
        string res = asm.GetManifestResourceNames().First(n => n.EndsWith(name));
        using (Stream s = asm.GetManifestResourceStream(res))
        using (MemoryStream ms = new MemoryStream())
        {
            s.CopyTo(ms);
            Texture2D tex = new Texture2D(2, 2);
            ImageConversion.LoadImage(tex, ms.ToArray());
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
