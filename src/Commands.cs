/*
 * Two console commands for diagnostics. One finds the loaded Shredder nearest the local player and
 * writes its Explain lines to the log. The other renders the Shredder prefab from eight yaws to
 * PNG files through IconMaker and reports the result in the log and on screen.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace PritaNex
{
    /// Diagnostics. pritanex_why logs, for the nearest loaded Shredder, what
    /// would happen to each item within range and why.
    internal class WhyCommand : ConsoleCommand
    {
        public override string Name => "pritanex_why";
        public override string Help => "PritaNex: log why each item in range of the nearest Shredder would or wouldn't be shredded";

        public override void Run(string[] args)
        {
            var p = Player.m_localPlayer;
            if (p == null) { Plugin.Log.LogInfo("why: no player"); return; }
            // Null entries in ShredderPiece.All are skipped before sorting by straight-line
            // distance to the player, so the first element is the closest live Shredder;
            // FirstOrDefault gives null when none remain.
            var s = ShredderPiece.All.Where(x => x != null)
                .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            if (s == null) { Plugin.Log.LogInfo("why: no Shredder loaded"); return; }
            foreach (var line in s.Explain()) Plugin.Log.LogInfo(line);
            p.Message(MessageHud.MessageType.TopLeft, "Shredder report written to the log");
        }
    }

    /// Saves Shredder renders from eight yaws around the model.
    internal class IconCommand : ConsoleCommand
    {
        public override string Name => "pritanex_icon";
        public override string Help => "PritaNex: save Shredder renders from 8 angles (optional size, default 512) to BepInEx/config/PritaNex_icons";

        public override void Run(string[] args)
        {
            int size = 512;
            // A missing or non-numeric argument keeps 512, and a number is clamped to 64..2048, so
            // "4000" renders at 2048 and "10" at 64.
            if (args.Length > 0 && int.TryParse(args[0], out int s)) size = Mathf.Clamp(s, 64, 2048);
            var msg = IconMaker.RenderSet(Registration.Prefab, size);
            Plugin.Log.LogInfo("pritanex_icon: " + msg);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Shredder icons: " + msg);
        }
    }
}
