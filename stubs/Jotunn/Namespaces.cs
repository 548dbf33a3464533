// Stand-in for the Jotunn library: configuration types of items and pieces.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; } = true;

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = true)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ObjectExtension
    {
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool IsSecret => false;
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager s_instance;
        public static CommandManager Instance => s_instance ??= new CommandManager();
        public System.Collections.Generic.List<Jotunn.Entities.ConsoleCommand> CustomCommands { get; } = new System.Collections.Generic.List<Jotunn.Entities.ConsoleCommand>();

        public void AddConsoleCommand(Jotunn.Entities.ConsoleCommand cmd) => CustomCommands.Add(cmd);
    }
}
