// The start: does the mod loader's and the game's part and no more. It loads the plugins in its
// own folder through the stand-in chainloader, boots the stand-in game, runs the player loop and
// hands each line read on standard input to the game's console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

string dir = AppContext.BaseDirectory;
BepInEx.Bootstrap.Chainloader.Start(dir, Path.Combine(dir, "config"));
new GameObject("RoR2Application").AddComponent<RoR2.RoR2Application>();

// Standard input is read on its own thread, so the game goes on while nothing is typed.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!StandIn.Engine.quitRequested)
{
    StandIn.Engine.Frame();
    // A line is handed on only between frames in which no coroutine runs. While none is typed,
    // the frames keep a real-time pace; at end of input the host stops.
    if (StandIn.Engine.runningCoroutines > 0) continue;
    if (lines.TryTake(out string cmd, 16))
    {
        if (cmd.Trim() == "quit") break;
        // As the game's console does, a typed line is sent by the local player, once there is one.
        var players = RoR2.NetworkUser.readOnlyLocalPlayersList;
        if (cmd.Trim().Length > 0) RoR2.Console.instance.SubmitCmd(players.Count > 0 ? players[0] : null, cmd);
    }
    else if (lines.IsCompleted) break;
}
// The game closes as it does when it quits by itself (Application.quitting).
StandIn.Engine.Shutdown();
