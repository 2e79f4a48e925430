// Stand-in for Jotunn, the modding library (not the real library): the plug-in itself, console
// commands, custom build tabs, and renders. A renderer is not rebuilt here: a render is a blank
// placeholder image of the asked size, and with no graphics device there is none.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.24.0")]
    public class Main : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly Dictionary<string, ConsoleCommand> _commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (!_commands.ContainsKey(cmd.Name)) _commands[cmd.Name] = cmd;
        }

        /// The game's console: a typed line reaches its command with the remaining words as arguments.
        public bool TryRunCommand(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !_commands.TryGetValue(words[0], out ConsoleCommand cmd)) return false;
            try { cmd.Run(words.Skip(1).ToArray()); }
            catch (Exception ex) { Console.Error.WriteLine($"{cmd.Name} failed: {ex}"); }
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<string> _tabs = new List<string>();

        /// A custom build tab numbered past the game's own; a name seen before gets its tab back.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            int i = _tabs.FindIndex(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { _tabs.Add(name); i = _tabs.Count - 1; }
            return (Piece.PieceCategory)((int)Piece.PieceCategory.Max + 1 + i);
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { }

            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float FieldOfView { get; set; }
            public float DistanceMultiplier { get; set; } = 1f;
            public bool UseCache { get; set; }
        }

        public Sprite Render(RenderRequest req)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            var tex = new Texture2D(req.Width, req.Height);
            tex.SetPixels(new Color[req.Width * req.Height]);
            tex.Apply(false);
            return Sprite.Create(tex, new Rect(0, 0, req.Width, req.Height), new Vector2(0.5f, 0.5f));
        }
    }
}
