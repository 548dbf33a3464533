/*
 * Adds a console command that hides the chat window, when a console exists, and then opens the
 * creature ignore window.
 */
using Jotunn.Entities;

namespace ValheimNpc;

internal class IgnoreCommand : ConsoleCommand
{
    public override string Name => "vnpc_ignore";
    public override string Help => "- creatures vikings ignore (Vikings for Hire)";

    public override void Run(string[] args)
    {
        if (Console.instance != null) Console.instance.m_chatWindow.gameObject.SetActive(false);
        IgnoreWindow.Open();
    }
}
