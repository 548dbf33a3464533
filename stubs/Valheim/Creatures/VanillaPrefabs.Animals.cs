// Stand-in for the game itself: the vanilla animals and objects that the hunter, keeper and trainer jobs look for — prey that
// drops meat and hide (the hunter's prey list, HuntPrey, names Hare too), the food tame animals eat (MonsterAI.m_consumeItems,
// read by the keeper), a young boar that grows up (Growup, which the keeper's cull spares), and the training dummy (a
// Character of the TrainingDummy faction) that the trainer coaches at.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    // Tame animals and the food each eats; fed, one is not hungry for ten minutes.
    private static readonly (string animal, string[] food)[] AnimalFood =
    {
        ("Boar", new[] { "Raspberry", "Blueberries", "Carrot", "Mushroom" }),
        ("Wolf", new[] { "RawMeat", "CookedMeat", "CookedDeerMeat" }),
        ("Lox", new[] { "Barley", "Flax" }),
        ("Asksvin", new[] { "Vineberry" }),
    };

    private static void BuildAnimals()
    {
        // hides of the prey
        AddDrop("Deer", "DeerHide", 1, 2);
        AddDrop("Boar", "LeatherScraps", 1, 2);

        foreach ((string animal, string[] food) in AnimalFood)
        {
            GameObject prefab = s_scene.GetPrefab(animal);
            prefab.GetComponent<Tameable>().m_fedDuration = 600f;
            List<ItemDrop> eats = prefab.GetComponent<MonsterAI>().m_consumeItems;
            foreach (string item in food) eats.Add(Item(item));
        }

        Humanoid hare = Beast("Hare", 20f, Character.Faction.AnimalsVeg, 0.6f, 0.3f);
        hare.gameObject.AddComponent<AnimalAI>().m_viewRange = 20f;
        hare.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("RawMeat").gameObject });
        AddToScene(hare.gameObject);

        // the young boar: tame, eats what the boar eats, grows up into a boar
        Humanoid piggy = Beast("Boar_piggy", 5f, Character.Faction.ForestMonsters, 0.8f, 0.3f);
        MonsterAI piggyAI = piggy.gameObject.AddComponent<MonsterAI>();
        piggyAI.m_viewRange = 20f;
        piggyAI.m_consumeItems.AddRange(s_scene.GetPrefab("Boar").GetComponent<MonsterAI>().m_consumeItems);
        Tameable piggyTame = piggy.gameObject.AddComponent<Tameable>();
        piggyTame.m_startsTamed = true;
        piggyTame.m_fedDuration = 600f;
        Growup growup = piggy.gameObject.AddComponent<Growup>();
        growup.m_growTime = 3000f;
        growup.m_grownPrefab = s_scene.GetPrefab("Boar");
        AddToScene(piggy.gameObject);

        GameObject dummy = Body("TrainingDummy", 1.8f, 0.4f);
        Character target = dummy.AddComponent<Character>();
        target.m_name = "$piece_trainingdummy";
        AddWord(target.m_name, "TrainingDummy");
        target.m_faction = Character.Faction.TrainingDummy;
        target.m_health = 100000f;
        AddToScene(dummy);
    }

    private static void AddDrop(string creature, string item, int min, int max)
    {
        s_scene.GetPrefab(creature).GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop
        {
            m_prefab = Item(item).gameObject, m_amountMin = min, m_amountMax = max, m_chance = 1f,
        });
    }
}
