/*
 * Stand-in for the game's own types that the add-on uses, in the global namespace as the game
 * has them: settable state for the host to fill, and no game logic.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new List<Player>();

    public string m_playerName = "";
    public ZDOID m_zdoid;
    public bool m_dead;
    /// <summary>Height of the head point above the player's position.</summary>
    public float m_headHeight = 1.8f;

    public static List<Player> GetAllPlayers() => players;

    void Awake() => players.Add(this);
    void OnDestroy() => players.Remove(this);

    public ZDOID GetZDOID() => m_zdoid;
    public string GetPlayerName() => m_playerName;
    public bool IsDead() => m_dead;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * m_headHeight;

    /// <summary>Prints the message where the game would show it.</summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[" + type + "] " + msg);
}

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public override bool Equals(object other) => other is ZDOID z && z.UserID == UserID && z.ID == ID;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    /// <summary>The server's list of the other players' public positions, set by the host.</summary>
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    void Awake() => instance = this;

    public void GetOtherPublicPlayers(List<PlayerInfo> playerList) => playerList.AddRange(m_players);
}

public sealed class EnemyHud : MonoBehaviour
{
    public GameObject m_hudRoot;

    /// <summary>
    /// LateUpdate has an empty body in this stub, so nothing is drawn under m_hudRoot; the game's
    /// EnemyHud updates its enemy health bars there every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public sealed class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}
