/*
 * A console command that flips the path overlay's setting and prints a localized on or off
 * message.
 */
using Jotunn.Entities;

namespace ValheimNpc
{
    /// <summary>
    /// Console command that shows or hides the path overlay.
    /// </summary>
    internal class PathDebugCommand : ConsoleCommand
    {
        public override string Name => "vnpc_path";
        public override string Help => "- show or hide your vikings' paths and what they are doing (Valheim NPC)";

        public override void Run(string[] args)
        {
            VikingPathOverlay.Toggle();
            // Enabled is read after Toggle, so this reports the new state; it still says off while
            // smart navigation is disabled.
            Console.instance.Print(Localization.instance.Localize(
                VikingPathOverlay.Enabled ? "$vnpc_dbg_on" : "$vnpc_dbg_off"));
        }
    }
}
