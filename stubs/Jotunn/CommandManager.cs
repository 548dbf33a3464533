// Stand-in for the Jotunn library: CommandManager registers a mod's console commands on the game's console.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ??= new CommandManager();

        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        /// <summary>Typing the command's name on the console runs its Run with the words that follow.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (CustomCommands.Any(c => c.Name == cmd.Name))
            {
                Logger.LogWarning($"Console command {cmd.Name} is already registered");
                return;
            }
            CustomCommands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, false, cmd.IsSecret);
        }
    }
}
