/*
 * Shows a book as dialogs: an index with one button per topic, each of which opens that topic's
 * page. A page offers a back button that rebuilds the index and a leave button. Titles and texts
 * are localization tokens built from the topic key, so "hire" becomes "$vnpc_book_hire" for the
 * title and "$vnpc_book_hire_text" for the body.
 */
namespace ValheimNpc;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Книга Ярла: диалог с 9 страницами правил мода, по кнопке на каждую тему.
// Со страницы темы можно вернуться к оглавлению или закрыть книгу.
internal static class JarlBook
{
    /// <summary>
    /// The order here is the order of the index buttons, and each key also forms the token names
    /// for its page.
    /// </summary>
    private static readonly string[] Topics =
    { "hire", "squad", "orders", "settlement", "work", "traits", "traders", "factions", "keys" };

    // Иконки страниц в оглавлении.
    private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
    {
        { "hire", "Coins" },
        { "squad", "SwordBronze|SwordIron" },
        { "orders", "sign" },
        { "settlement", "piece_banner01" },
        { "work", "Hammer" },
        { "traits", "Tankard|MeadTasty" },
        { "traders", "Coins" },
        { "factions", "TrophySkeleton" },
        { "keys", "Feathers" },
    };

    internal static void Open()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // A topic with no entry in Icons falls back to "Feathers", and the icon string is passed
        // to WithIcon exactly as written.
        var options = Topics.Select(topic =>
            new VikingDialog.Option("$vnpc_book_" + topic, true, () => OpenTopic(topic))
                .WithIcon(Icons.TryGetValue(topic, out string icon) ? icon : "Feathers")).ToList();
        // This option has only a label and no callback, so it adds a leave button after the
        // topics.
        options.Add(new VikingDialog.Option("$vnpc_opt_leave"));
        VikingDialog.Open(player.transform, "$vnpc_book_title",
            "$vnpc_book_intro", options);
    }

    /// <summary>
    /// Nothing happens without a local player, because the dialog is anchored to that player's
    /// transform.
    /// </summary>
    private static void OpenTopic(string topic)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Back calls Open again, which rebuilds the index from scratch.
        var options = new List<VikingDialog.Option>
        {
            new VikingDialog.Option("$vnpc_opt_back", true, Open),
            new VikingDialog.Option("$vnpc_opt_leave"),
        };
        VikingDialog.Open(player.transform, "$vnpc_book_" + topic,
            "$vnpc_book_" + topic + "_text", options);
    }
}
