/*
 * Fills a caller-owned list with Target records for every other player. Loaded players come first,
 * from their live Player objects, then players the server reports who are not loaded locally, then
 * an optional test target. The set of loaded IDs from the first pass keeps a player from appearing
 * twice. Dead loaded players are added to that set even when skipped, so they never come back
 * through the server list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SolvoTia
{
    /// <summary>
    /// Builds the target list once a frame: every loaded player except yourself, plus
    /// everyone known from ZNet's public position table who is NOT loaded.
    /// </summary>
    internal sealed class TargetCollector
    {
        internal void Collect(Player local, List<Target> into)
        {
            // Both lists are cleared on each call, so the result holds only this call's targets.
            into.Clear();
            loaded.Clear();

            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                if (p == null || p == local)
                    continue;

                ZDOID id = p.GetZDOID();
                loaded.Add(id);

                if (p.IsDead() && !Settings.ShowDeadPlayers.Value)
                    continue;

                into.Add(new Target
                {
                    Id = id,
                    Name = p.GetPlayerName(),
                    // Above the head point rather than the transform pivot,
                    // so the arrow sits over the head and not the ground.
                    Position = p.GetHeadPoint() + Vector3.up * 0.6f,
                    Player = p,
                    Feet = p.transform.position,
                });
            }

            if (Settings.IncludeDistantPlayers.Value && ZNet.instance != null)
            {
                publicPlayers.Clear();
                ZNet.instance.GetOtherPublicPlayers(publicPlayers);
                for (int i = 0; i < publicPlayers.Count; i++)
                {
                    ZNet.PlayerInfo info = publicPlayers[i];
                    if (loaded.Contains(info.m_characterID))
                        continue;

                    // Server-only targets have no Player object, so Player stays null. Their
                    // marker point is placed 2.4 m above the reported position because no head
                    // point exists for them.
                    into.Add(new Target
                    {
                        Id = info.m_characterID,
                        Name = info.m_name,
                        Position = info.m_position + Vector3.up * 2.4f,
                        Feet = info.m_position,
                    });
                }
            }

            if (Settings.TestTarget.Value)
            {
                // At 0.35 rad/s, the test target completes one circle of 35 m radius about every
                // 18 seconds. The local player must be non-null here.
                float t = Time.time * 0.35f;
                Vector3 center = local.transform.position;
                Vector3 pos = center + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * 35f;
                into.Add(new Target
                {
                    Id = TestId,
                    Name = "Ixrator",
                    Position = pos + Vector3.up * 2f,
                    Feet = pos,
                });
            }
        }

        private readonly List<ZNet.PlayerInfo> publicPlayers = new List<ZNet.PlayerInfo>();
        private readonly HashSet<ZDOID> loaded = new HashSet<ZDOID>();
        /// <summary>
        /// A constant ID gives the test target the same identity on every call.
        /// </summary>
        private static readonly ZDOID TestId = new ZDOID(0L, 11648577u);
    }

    /// <summary>
    /// One other player for this frame. Position is the marker point above the head, Feet the
    /// ground position; Player is null for a player known only from the server.
    /// </summary>
    internal struct Target
    {
        internal ZDOID Id;
        internal string Name;
        internal Vector3 Position;
        internal Player Player;
        internal Vector3 Feet;
    }
}
