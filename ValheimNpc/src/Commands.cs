/*
 * Defines four cheat-only console commands. They spawn vikings, set the local player's trust, set
 * workers' sleepless nights, or spawn a trader, and each prints its result to the console.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    internal class SpawnVikingCommand : ConsoleCommand
    {
        public override string Name { get { return "vnpc_spawn"; } }
        public override string Help { get { return "[count] - spawn wandering vikings in front of you (Valheim NPC)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            int count = 1;
            int parsed;
            // A missing or non-numeric count falls back to 1; any other number goes to
            // SpawnInFront unchanged.
            if (args.Length > 0 && int.TryParse(args[0], out parsed)) count = parsed;
            int created = VikingSpawner.SpawnInFront(Player.m_localPlayer, count);
            // A result of 0 from SpawnInFront is printed as the failure line.
            Console.instance.Print(created > 0
                ? string.Format("Викингов создано: {0}", created)
                : "Нет игрока или префаб викинга не создан");
        }
    }

    internal class TrustCommand : ConsoleCommand
    {
        public override string Name { get { return "vnpc_trust"; } }
        public override string Help { get { return "[value] - show or set your trust among vikings (Valheim NPC)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            int value;
            // Trust is set by applying the difference as a change with a console reason, e.g.
            // current 10 and argument 25 apply +15; without a valid argument the command only
            // prints.
            if (args.Length > 0 && int.TryParse(args[0], out value)) Reputation.ApplyLocal(player, value - Reputation.Get(player), "$vnpc_reason_console");
            int trust = Reputation.Get(player);
            // Printed after any change, so the title and promise term come from the new value.
            Console.instance.Print(string.Format("Доверие: {0} ({1}), срок обещания: {2} дн.", trust, Localization.instance.Localize(Reputation.Title(trust)), Reputation.ContractDays(trust)));
        }
    }

    internal class SleeplessCommand : ConsoleCommand
    {
        public override string Name { get { return "vnpc_sleepless"; } }
        public override string Help { get { return "[nights 0-3] - set sleepless nights for your workers within 20 m (Valheim NPC)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            int nights;
            // Defaults to one night when the argument is missing or not a number.
            nights = args.Length > 0 && int.TryParse(args[0], out nights) ? nights : 1;
            Console.instance.Print(Localization.instance.Localize(TestTools.SetSleepless(nights)));
        }
    }

    internal class TraderCommand : ConsoleCommand
    {
        public override string Name { get { return "vnpc_trader"; } }
        public override string Help { get { return "- spawn a wandering trader in front of you (Valheim NPC)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            // TestTools does the spawning and returns the message, which is localized before
            // printing.
            Console.instance.Print(Localization.instance.Localize(TestTools.SpawnTrader()));
        }
    }
}
