using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using WebhookButtonMod;
using Xunit;

public class Jobs
{
    static readonly StringWriter Out = new();
    /// <summary>
    /// Lies in 20000–39999 and depends on the process id: id 45123 gives 20000 + 5123 = 25123. The
    /// game itself listens on Port + 1.
    /// </summary>
    static readonly int Port = 20000 + Environment.ProcessId % 20000;
    static readonly string Started;
    /// <summary>
    /// Written by the listener thread and read by the tests. A null s_body after Press means no
    /// request reached the listener. s_answer and s_status set the listener's next reply.
    /// </summary>
    static string s_body, s_sig, s_answer = "ok";
    static int s_status = 200, s_n;

    static Jobs()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.CreateDirectory("BepInEx/config");
        // Points the mod at the test listener with secret s, which J6 uses to recompute the
        // signature; J1 later expects the saved file to show TimeoutSeconds = 60 even though 999
        // is written here.
        File.WriteAllText("BepInEx/config/dalrobex.valheim.webhookbutton.cfg", $"[Webhook]\nUrl = http://127.0.0.1:{Port}/\nSharedSecret = s\nTimeoutSeconds = 999\n");
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        http.Start();
        new Thread(() =>
        {
            while (true)
            {
                var c = http.GetContext();
                (s_sig, s_body) = (c.Request.Headers["X-Valheim-Signature"], new StreamReader(c.Request.InputStream).ReadToEnd());
                c.Response.StatusCode = s_status;
                c.Response.Close(Encoding.UTF8.GetBytes(s_answer), false);
            }
        }) { IsBackground = true }.Start();
        // Redirected before the game starts, so the load message is captured in Started and later
        // HUD lines land in Out.
        Console.SetOut(Out);
        Program.Start(true, Port + 1, "Tester", "English");
        Started = Out.ToString();
    }

    /// <summary>
    /// Each call places a new button 30 units further along x, the first at 130, so buttons from
    /// different tests never share a position.
    /// </summary>
    static WebhookButton Button() => Program.Place(new Vector3(100 + 30 * ++s_n, 0, 0)).GetComponent<WebhookButton>();

    static string Press(WebhookButton b, float seconds = 1f)
    {
        (s_body, s_sig) = (null, null);
        Out.GetStringBuilder().Clear();
        b.Interact(Player.m_localPlayer, false, false);
        // Runs frames for the given seconds so the HTTP reply can come back before the output is
        // read.
        Program.Frames(seconds);
        return Out.ToString();
    }

    [Fact]
    public void J1_Load()
    {
        Assert.Contains("WebhookButton 0.1.0 loaded", Started);
        string cfg = File.ReadAllText("BepInEx/config/dalrobex.valheim.webhookbutton.cfg");
        // Each setting must appear in the saved file, and TimeoutSeconds is expected at 60
        // although the constructor wrote 999.
        foreach (string key in new[] { "Url", "SharedSecret", "TimeoutSeconds = 60", "ServerName", "CooldownSeconds", "RequireWardAccess", "ShowResultMessages" })
            Assert.Contains(key, cfg);
    }

    [Fact]
    public void J2_PieceOnce()
    {
        // The piece is looked up on the hammer's table only after this event has been fired.
        Jotunn.Managers.PrefabManager.FireVanillaPrefabsAvailable();
        var prefab = ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>().m_pieces.Single(p => p.name == "piece_webhookbutton");
        Assert.Null(prefab.GetComponent<ItemStand>());
        Assert.False(prefab.transform.Find("wood_pole (4)").gameObject.activeSelf);
        var cap = prefab.GetComponent<WebhookButton>().m_cap;
        Assert.Same(prefab.transform.Find("webhookbutton_cap"), cap);
        var mat = cap.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(("webhookbutton_cap_mat", 0.75f), (mat.name, mat.color.r));
    }

    [Fact]
    public void J3_Identity()
    {
        var zdo = Button().GetComponent<ZNetView>().GetZDO();
        string id = zdo.GetString(WebhookButton.ZdoKeyId);
        // The id is 32 characters long and must survive re-creating the object from the same ZDO.
        Assert.Equal(32, id.Length);
        ZNetScene.instance.CreateObject(zdo);
        Assert.Equal(id, zdo.GetString(WebhookButton.ZdoKeyId));
    }

    [Fact]
    public void J4_Hover()
    {
        var b = Button();
        Assert.EndsWith("button\n[<color=yellow><b>E</b></color>] Press\n[<color=yellow><b>Left Shift + E</b></color>] Rename", b.GetHoverText());
        // With no frames run after the press, the hover text still reports the full 5s wait.
        Press(b, 0f);
        Assert.Contains("<color=grey>Wait 5s</color>", b.GetHoverText());
        // The language is restored in finally because localization is shared by every later test.
        Localization.instance.SetLanguage("Polish");
        try { Assert.StartsWith("Przycisk webhook\n[<color=yellow><b>E</b></color>] Naciśnij", b.GetHoverText()); }
        finally { Localization.instance.SetLanguage("English"); }
    }

    [Fact]
    public void J5_Rename()
    {
        var b = Button();
        Out.GetStringBuilder().Clear();
        // The third argument, true, opens the rename prompt instead of pressing.
        b.Interact(Player.m_localPlayer, false, true);
        Assert.Contains("Button name (up to 64 characters)", Out.ToString());
        // Program.Run answers the prompt; the surrounding spaces are trimmed, and later a
        // 70-character name is cut to 64.
        Program.Run("  Front door ");
        Assert.Equal("Front door", b.GetLabel());
        b.SetText(new string('a', 70));
        Assert.Equal(64, b.GetLabel().Length);
    }

    [Fact]
    public void J6_Press()
    {
        s_answer = "Thanks";
        Assert.Contains("HUD: Thanks", Press(Button()));
        Assert.Contains("\"player\":{\"name\":\"Tester\"", s_body);
        // The signature header is the lowercase hex HMAC-SHA256 of the exact body, keyed with the
        // secret s from the config.
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("s"), Encoding.UTF8.GetBytes(s_body))), s_sig);
    }

    [Fact]
    public void J7_RemotePress()
    {
        s_answer = "Hello remote";
        // A second game process joins this one on Port + 1 as Remote and scripts place, press and
        // quit on its standard input.
        var child = Process.Start(new ProcessStartInfo("dotnet", $"example.dll join {Port + 1} --name Remote") { RedirectStandardInput = true, RedirectStandardOutput = true });
        var output = child.StandardOutput.ReadToEndAsync();
        child.StandardInput.Write("place\nwait 1\npress\nwait 3\nquit\n");
        // Keeps this game's frames running in 0.1 s steps, up to 300 times (30 s), while the child
        // is alive, so its press can be handled here.
        for (int i = 0; i < 300 && !child.HasExited; i++) Program.Frames(0.1f);
        Assert.Contains("HUD: Hello remote", output.Result);
        Assert.Contains("\"player\":{\"name\":\"Remote\",\"platformId\":\"127.0.0.1\"", s_body);
    }

    [Fact]
    public void Cooldowns()
    {
        var b = Button();
        Press(b);
        // A second press with no frames in between is refused with the 5 s wait.
        Assert.Contains("HUD: Wait 5s", Press(b, 0f));
        // A new object built from the same ZDO still refuses the press, so the cooldown is not
        // tied to the component instance; s_body being null shows that press sent nothing.
        var again = ZNetScene.instance.CreateObject(b.GetComponent<ZNetView>().GetZDO()).GetComponent<WebhookButton>();
        Assert.Contains("HUD: Wait ", Press(again));
        Assert.Null(s_body);
    }

    [Fact]
    public void Outcomes()
    {
        string url = ModConfig.WebhookUrl.Value;
        try
        {
            s_status = 500;
            Assert.Contains("HUD: Webhook error: HTTP 500", Press(Button()));
            ModConfig.WebhookUrl.Value = "http://127.0.0.1:1/";
            // Port 1 refuses the connection, so the error must not begin with the H of an HTTP
            // status.
            Assert.Matches("HUD: Webhook error: [^H]", Press(Button()));
            ModConfig.WebhookUrl.Value = "";
            Assert.Contains("HUD: No webhook configured on the server", Press(Button()));
            Out.GetStringBuilder().Clear();
            // A ZDOID that matches no object must be answered with Unknown button.
            ButtonNetwork.SendPress(new ZDOID(1, 99999), "x");
            Program.Frames(0.1f);
            Assert.Contains("HUD: Unknown button", Out.ToString());
            (s_status, ModConfig.WebhookUrl.Value, ModConfig.SharedSecret.Value, ModConfig.ShowResultMessages.Value) = (200, url, "", false);
            Assert.DoesNotContain("HUD:", Press(Button()));
            Assert.Null(s_sig);
        }
        finally { (s_status, ModConfig.WebhookUrl.Value, ModConfig.SharedSecret.Value, ModConfig.ShowResultMessages.Value) = (200, url, "s", true); }
    }

    [Fact]
    public void Wards()
    {
        var b = Button();
        // The test expects this ward to refuse the local player, naming Stranger as its owner.
        Program.Ward(b.transform.position);
        ModConfig.RequireWardAccess.Value = true;
        try { Assert.Contains("HUD: Private zone of Stranger", Press(b)); }
        finally { ModConfig.RequireWardAccess.Value = false; }
        Assert.Null(s_body);
        // Even with RequireWardAccess back off, renaming inside the ward is refused: no prompt
        // opens and SetText leaves the label empty.
        b.Interact(Player.m_localPlayer, false, true);
        Assert.False(TextInput.instance.IsVisible());
        b.SetText("x");
        Assert.Equal("", b.GetLabel());
    }

    [Fact]
    public void WrongProtocolRejected()
    {
        var pkg = new ZPackage(new byte[] { 2 });
        // Flags 40 are Static | NonPublic; the handler is called directly as sender 5 with a
        // package holding the single byte 2.
        var press = (System.Collections.IEnumerator)typeof(ButtonNetwork).GetMethod("OnServerReceive", (System.Reflection.BindingFlags)40).Invoke(null, new object[] { 5L, pkg });
        Out.GetStringBuilder().Clear();
        // The first step must end the coroutine after logging the rejection.
        Assert.False(press.MoveNext());
        Assert.Contains("Rejected button press from 5: protocol 2, expected 1", Out.ToString());
    }
}
