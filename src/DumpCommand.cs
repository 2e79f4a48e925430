/*
 * Registers the plug-in's console commands (Commands.cs) with Jotunn's CommandManager.
 */
using Jotunn.Managers;

namespace PritaNex
{
    internal static class DumpCommand
    {
        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new WhyCommand());
            CommandManager.Instance.AddConsoleCommand(new IconCommand());
        }
    }
}
