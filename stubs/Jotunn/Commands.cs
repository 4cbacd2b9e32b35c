// Replacement for Jotunn's console commands (ConsoleCommand, CommandManager), written from its callers (see README).
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    /// <summary>A command typed into the game's console: its first word is Name, the rest are the arguments.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    /// <summary>Keeps the added console commands; Terminal.TryRunCommand runs a matching one instead of the game's.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.Name))
            {
                Main.Log.LogWarning("CommandManager: a console command needs a name.");
                return;
            }
            if (Find(cmd.Name) != null)
            {
                Main.Log.LogWarning($"CommandManager: console command '{cmd.Name}' already exists.");
                return;
            }
            _commands.Add(cmd);
        }

        /// <summary>True when the line named one of the added commands (which then ran).</summary>
        internal bool TryRun(string text)
        {
            string[] words = (text ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            ConsoleCommand command = words.Length > 0 ? Find(words[0]) : null;
            if (command == null)
            {
                return false;
            }
            string[] args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            try
            {
                command.Run(args);
            }
            catch (Exception ex)
            {
                Main.Log.LogError($"Console command '{command.Name}' failed: {ex}");
            }
            return true;
        }

        internal static void Reset()
        {
            _instance = null;
        }

        private ConsoleCommand Find(string name)
        {
            return _commands.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
