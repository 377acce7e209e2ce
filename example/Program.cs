/*
 * The start: the host's part on the stand-ins. A player in view behind a low wall, one behind the
 * camera and one known only from the server, far away; then the plug-in runs for a second and a
 * half, with Alt+H pressed twice (the highlight goes off and back on), and the HUD is printed.
 */
using UnityEngine;

internal static class Program
{
    static void Main()
    {
        Host.BuildScene();
        Player inView = Host.AddPlayer("Birte", 2, new Vector3(2f, 0f, 14f));
        Host.AddBody(inView);
        Host.AddBody(Host.AddPlayer("Carl", 3, new Vector3(-6f, 0f, -40f)));
        Host.Net.m_players.Add(new ZNet.PlayerInfo { m_name = "Dora", m_characterID = new ZDOID(1000L, 4), m_position = new Vector3(1500f, 12f, 300f) });
        // Hides Birte's legs from the camera.
        Host.AddWall(new Vector3(1.6f, 0.5f, 9f), new Vector3(2f, 1f, 0.3f));

        Host.LoadPlugin();
        for (int frame = 1; frame <= 90; frame++)
            Host.RunFrame(frame == 30 || frame == 45 ? new[] { KeyCode.LeftAlt, KeyCode.H } : new KeyCode[0]);

        System.Console.WriteLine();
        System.Console.WriteLine("HUD nach " + Time.frameCount + " Bildern:");
        foreach (UnityEngine.UI.Graphic graphic in Host.Shown())
            System.Console.WriteLine("  " + Host.Describe(graphic));
        System.Console.WriteLine("Letzter Befehlspuffer der Markierung:");
        foreach (string command in Graphics.LastExecuted)
            System.Console.WriteLine("  " + command);
        Host.Reset();
    }
}
