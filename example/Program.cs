// The start: plays the game's part for the mod (load, prefabs, network, frames) and runs typed commands.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using WebhookButtonMod;

public static class Program
{
    /// <summary>
    /// Written by the console reader thread and drained by the main loop, hence a concurrent queue.
    /// </summary>
    private static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
    private static float s_waitUntil;
    public static int Main(string[] args)
    {
        bool host = args[0] == "host";
        // A numeric second argument picks the port; host alone or host abc uses 2456.
        int port = args.Length > 1 && int.TryParse(args[1], out int p) ? p : 2456;
        Start(host, port, Option(args, "--name") ?? (host ? "Host" : "Client"), Option(args, "--lang") ?? "English");
        // ReadLine blocks, so it runs on its own thread while the main loop keeps pumping frames;
        // at end of input it queues quit, which makes Main return 0.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) s_lines.Enqueue(line);
            s_lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        while (true)
        {
            Frames(0f);
            // Each pass runs one frame and at most one command; during a wait no line is dequeued,
            // so commands keep their order.
            if (Time.realtimeSinceStartup >= s_waitUntil && s_lines.TryDequeue(out string line) && !Run(line)) return 0;
        }
    }

    private static string Option(string[] args, string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

    public static void Start(bool host, int port, string playerName, string language)
    {
        Chainloader.LoadPlugins(typeof(WebhookButton).Assembly);
        Game.Start(playerName, language);
        // Fired only after Game.Start has registered the itemstand and Hammer prefabs, so handlers
        // can look them up.
        PrefabManager.FireVanillaPrefabsAvailable();
        if (host) { ZNet.instance.StartHost(port); return; }
        ZNet.instance.Connect(port);
        while (ZNet.instance.GetServerPeer() == null) Frames(0.016f);
    }

    public static void Frames(float seconds)
    {
        float end = Time.realtimeSinceStartup + seconds;
        // Runs one frame even for zero seconds.
        do { MonoBehaviour.Frame(); Thread.Sleep(16); } while (Time.realtimeSinceStartup < end);
    }

    public static GameObject Place(Vector3 at)
    {
        var table = ZNetScene.instance.GetPrefab("Hammer").GetComponent<PieceTable>();
        return UnityEngine.Object.Instantiate(table.m_pieces.Find(p => p.name == "piece_webhookbutton"), at, Quaternion.identity);
    }

    public static void Ward(Vector3 at)
    {
        var ward = new GameObject("guard_stone");
        ward.transform.position = at;
        ward.AddComponent<PrivateArea>().m_ownerName = "Stranger";
    }

    public static bool Run(string line)
    {
        // While a text prompt is open, the whole line is its answer, even quit.
        if (TextInput.instance.IsVisible()) { TextInput.instance.Submit(line); return true; }
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var player = Player.m_localPlayer;
        var me = player.transform.position;
        // Nearest button within 5 units of the player among networked objects, or null.
        var button = ZNetScene.instance.m_instances.Values.Select(v => v.GetComponent<WebhookButton>())
            .Where(b => b != null && Vector3.Distance(b.transform.position, me) < 5f)
            .OrderBy(b => Vector3.Distance(b.transform.position, me)).FirstOrDefault();
        switch (w.FirstOrDefault())
        {
            case "place":
                // Exactly three numbers give the position, parsed invariantly so 1.5 works in any
                // locale; otherwise the piece goes 2 units along +z from the player.
                var at = w.Length == 4 ? new Vector3(F(w[1]), F(w[2]), F(w[3])) : me + new Vector3(0f, 0f, 2f);
                Console.WriteLine("Placed " + Place(at).GetComponent<ZNetView>().GetZDO().m_uid);
                break;
            case "hover" when button != null: Console.WriteLine(button.GetHoverText()); break;
            case "press" when button != null: button.Interact(player, false, false); break;
            case "rename" when button != null: button.Interact(player, false, true); break;
            case "hover": case "press": case "rename": Console.WriteLine("No button near"); break;
            case "ward": Ward(me); break;
            // wait 2.5 holds the queue for 2.5 seconds of realtime.
            case "wait": s_waitUntil = Time.realtimeSinceStartup + F(w[1]); break;
            case "quit": return false;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
        return true;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
