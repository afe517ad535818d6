// Stand-in for Jotunn: the managers and entities the mod calls, working on the game's stand-in.
using System.Collections;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main : MonoBehaviour
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly Main Instance = new GameObject("Jotunn").AddComponent<Main>();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    public enum AdminOnlyStrictness { Always }
    public class NetworkCompatibilityAttribute : Attribute { public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { } }
    public class SynchronizationModeAttribute : Attribute { public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { } }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public readonly GameObject PiecePrefab;
        public readonly Piece Piece;
        public readonly string PieceTable;
        public CustomPiece(string name, string basePieceName, PieceConfig config)
        {
            var source = ZNetScene.instance.GetPrefab(basePieceName);
            if (source == null) return;
            PiecePrefab = UnityEngine.Object.Instantiate(source, Managers.PrefabManager.Container);
            (PiecePrefab.name, PieceTable, Piece) = (name, config.PieceTable, PiecePrefab.GetComponent<Piece>());
            (Piece.m_name, Piece.m_description, Piece.m_category, Piece.m_craftingStation) = (config.Name, config.Description, config.Category, config.CraftingStation);
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_recover = r.Recover }).ToArray();
        }
    }

    public class CustomLocalization
    {
        public void AddTranslation(in string language, Dictionary<string, string> tokens)
        {
            foreach (var t in tokens) Localization.instance.AddWord(language, t.Key, t.Value);
        }
    }

    public class CustomRPC
    {
        private readonly string m_name;
        internal CustomRPC(string name) => m_name = name;
        public void SendPackage(long target, ZPackage package) => ZNet.instance.Send(ZNet.instance.GetPeer(target), "rpc." + m_name, package);
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        internal static readonly Transform Container = new GameObject("PrefabContainer").transform;
        static PrefabManager() => Container.gameObject.SetActive(false);
        public static void FireVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        public static readonly PieceManager Instance = new();
        public void AddPiece(CustomPiece piece)
        {
            ZNetScene.instance.GetPrefab(piece.PieceTable).GetComponent<PieceTable>().m_pieces.Add(piece.PiecePrefab);
            ZNetScene.instance.AddPrefab(piece.PiecePrefab);
        }
    }

    public class LocalizationManager
    {
        public static readonly LocalizationManager Instance = new();
        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class NetworkManager
    {
        public static readonly NetworkManager Instance = new();
        private NetworkManager()
        {
            ZNet.OnNewPeer += peer =>
            {
                var pkg = new ZPackage();
                pkg.Write(AdminOnly().Count());
                foreach (var e in AdminOnly()) { pkg.Write(e.Key); pkg.Write(e.GetSerializedValue()); }
                ZNet.instance.Send(peer, "jotunn.config", pkg);
            };
            ZNet.Register("jotunn.config", (peer, pkg) =>
            {
                for (int n = pkg.ReadInt(); n > 0; n--)
                {
                    string key = pkg.ReadString(), value = pkg.ReadString();
                    AdminOnly().FirstOrDefault(e => e.Key == key)?.SetSerializedValue(value);
                }
            });
        }

        private static IEnumerable<ConfigEntryBase> AdminOnly() => Chainloader.Plugins.SelectMany(p => p.Config.Entries)
            .Where(e => e.Description.Tags.Any(t => t.GetType().GetField("IsAdminOnly")?.GetValue(t) is true));
        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            ZNet.Register("rpc." + name, (peer, pkg) => Main.Instance.StartCoroutine((ZNet.instance.IsServer() ? serverReceive : clientReceive)(peer.m_uid, pkg)));
            return new CustomRPC(name);
        }
    }

    public static class GUIManager
    {
        /// <summary>
        /// Always false in this stub; Jotunn returns true on a dedicated server with no graphics.
        /// </summary>
        public static bool IsHeadless() => false;
    }

    public class RenderManager
    {
        public static readonly RenderManager Instance = new();
        /// <summary>
        /// Returns an empty sprite named after the object in this stub; Jotunn renders the object
        /// into an icon image.
        /// </summary>
        public Sprite Render(GameObject target, Quaternion rotation) => new Sprite { name = target.name };
    }
}
