/*
 * Holds shared state and send helpers for the private NPC shop: accepted purchase names, a queue
 * of pending purchases, placements keyed by string and a config lock. Three routines send
 * feedback, presentation data or a chat line to a peer. PendingPurchase and PendingPlacement each
 * carry a Done event and a Result, so a thread that waits on Done can read Result once the event
 * is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BepInEx;

namespace Valhalla_Server_Shop
{
    public partial class ValhallaServerShop : BaseUnityPlugin
    {
        private static partial class PrivateNpcShop
        {
            /// <summary>
            /// Purchase identifiers and display names, two of them in Cyrillic.
            /// </summary>
            private static readonly string[] PurchaseKeys =
            {
                "valh_private_npc",
                "Valheim Private NPC",
                "ValheimPrivateNPC",
                "Private NPC",
                "Личный NPC",
                "Личный баффер"
            };

            /// <summary>
            /// Enqueue and dequeue may come from different threads without an outside lock.
            /// </summary>
            private static readonly ConcurrentQueue<PendingPurchase> PendingPurchases = new ConcurrentQueue<PendingPurchase>();
            /// <summary>
            /// Keys match by exact, case-sensitive ordinal comparison.
            /// </summary>
            private static readonly Dictionary<string, PendingPlacement> PendingPlacements = new Dictionary<string, PendingPlacement>(StringComparer.Ordinal);
            private static readonly object ConfigReloadLock = new object();
            /// <summary>
            /// After NormalizePassword, every comma and pipe is removed and the ends are trimmed,
            /// so the result contains neither character.
            /// </summary>
            private static string SanitizeDialogueCommandValue(string value) => NormalizePassword(value).Replace(",", "").Replace("|", "").Trim();
            private static void SendFeedback(long target, ZDOID npcId, bool success, string message)
            {
                // Without a routed RPC instance nothing is sent and no error is raised.
                if (ZRoutedRpc.instance == null) return;
                var package = new ZPackage();
                package.Write(npcId); package.Write(success); package.Write(message ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcFeedback, package);
            }
            private static void SendPresentation(long target, ZDOID npcId, int npcType, string greeting)
            {
                if (ZRoutedRpc.instance == null) return;
                var package = new ZPackage();
                package.Write(npcId); package.Write(npcType); package.Write(greeting ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcPresentation, package);
            }
            private static void SendIngameMessage(ZNetPeer peer, string message)
            {
                // A null peer or RPC skips the call; the text is wrapped in fixed rich-text colour
                // tags with a bracketed prefix.
                peer?.m_rpc?.Invoke("ServerCharacters IngameMessage", new object[] { "<color=green>[RENDAVO]</color> <color=white>" + message + "</color>" });
            }

            private sealed class PendingPurchase
            {
                public string Player;
                public string Item;
                public int Count;
                public PendingPlacement Placement;
                public ManualResetEventSlim Done = new ManualResetEventSlim(false);
                public bool Result;
            }

            private sealed class PendingPlacement
            {
                public string Token, OwnerId, PlayerName, Item, Name, Profile, DialogueUid, DialogueFileBaseUid, Model, Password;
                public float Scale;
                public DateTime ExpiresAtUtc;
                public DateTime WaitUntilUtc;
                public int PlacementSeconds;
                /// <summary>
                /// Starts at MinValue, earlier than any real send time.
                /// </summary>
                public DateTime LastPlacementStartSentUtc = DateTime.MinValue;
                public int PlacementStartSendCount;
                public bool PlacementStartConfirmed;
                public bool CreationStarted;
                public ManualResetEventSlim Done = new ManualResetEventSlim(false);
                public bool Result;
            }

            private enum RequestType
            {
                ApplySettings,
                Rotate,
                CheckPassword,
                PlaceNpc,
                LogAction,
                Move,
                LinkExisting,
                UpdateOwners,
                RemoveOwner,
                SetPosition,
                GetPresentation,
                UpdatePresentation
            }
        }
    }


}
