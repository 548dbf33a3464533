using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

// Состояние варга, прочитанное из его ZDO: база (знамя), дом (кровать), сон, путь домой.
public partial class VikingNpc
{
    /// <summary>Уклон и блок — часть боя спутников.</summary>
    private bool DefenseEnabled => VikingModules.Companions;

    /// <summary>Привязан к знамени поселения.</summary>
    public bool HasBase() => m_nview.IsValid() && Zdo.GetBool(HasBaseKey, false);

    /// <summary>Точка у знамени, где варг стоит «дома» в поселении.</summary>
    internal Vector3 BasePosition => Zdo.GetVec3(BaseKey, transform.position);

    /// <summary>Место сна на своей кровати.</summary>
    internal Vector3 HomePosition => Zdo.GetVec3(HomeKey, transform.position);

    /// <summary>Середина его работ: знамя, без знамени — кровать, без неё — где стоит.</summary>
    internal Vector3 WorkCenter => HasBase() ? BasePosition : HasHome() ? HomePosition : transform.position;

    /// <summary>Есть куда идти домой: кровать или знамя.</summary>
    public bool HasDestination() => HasHome() || HasBase();

    /// <summary>Куда идти домой: к кровати, без неё — к знамени.</summary>
    internal Vector3 DestinationPosition => HasHome() ? HomePosition : BasePosition;

    /// <summary>Ид знамени его поселения; без базы — ZDOID.None.</summary>
    internal ZDOID GetSettlementId()
    {
        if (!HasBase())
        {
            return ZDOID.None;
        }
        // The stored id is a long narrowed to uint, so a value above uint range wraps. Missing
        // keys give user 0 and id 0.
        return new ZDOID(Zdo.GetLong(BaseUserKey, 0L), (uint)Zdo.GetLong(BaseIdKey, 0L));
    }

    /// <summary>Имя поселения: с живого знамени, иначе запомненное.</summary>
    internal string SettlementName()
    {
        // Without a base the lookup uses ZDOID.None. The stored name is used whenever the banner
        // check fails.
        ZDO banner = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(GetSettlementId()) : null;
        return Settlements.IsBanner(banner) ? Settlements.NameOf(banner) : Zdo.GetString(BaseNameKey, "$vnpc_settlement");
    }

    public bool IsSleeping() => m_nview.IsValid() && Zdo.GetBool(SleepingKey, false);

    public bool IsGoingHome() => m_nview.IsValid() && Zdo.GetBool(GoingHomeKey, false);

    /// <summary>Строка «Дом» в диалоге: поселение и кровать.</summary>
    private string HomeLine()
    {
        // Built before the branch because both returns use it.
        string bed = !HasHome() ? "$vnpc_home_no_bed" : BedLost() ? "$vnpc_home_bed_lost" : "$vnpc_home_has_bed";
        if (!HasBase())
        {
            return HasHome() ? "$vnpc_home: " + bed : "$vnpc_home_none";
        }
        string banner = BannerLost() ? " ($vnpc_banner_lost)" : "";
        return string.Format("$vnpc_home: $vnpc_home_settlement {0}{1}, {2}", SettlementName(), banner, bed);
    }

    /// <summary>Сундук для вещи: подписанный под неё; иначе неподписанный, где она уже лежит или где
    /// таких вещей большинство; без строгой сортировки — ближайший неподписанный со свободным местом.</summary>
    private Container ChestForInner(ItemDrop.ItemData item, List<Container> chests)
    {
        // Null, private and full chests are dropped here. Every later pick comes from this list
        // only.
        List<Container> fits = chests.Where(chest => chest != null && !IsPrivateChest(chest) && chest.GetInventory().CanAddItem(item)).ToList();
        Container labeled = LabeledChestFor(item, fits, out List<Container> unlabeled);
        if (labeled != null)
        {
            return labeled;
        }
        string name = item.m_shared.m_name;
        // Only chests already holding this item or suiting it qualify. Most copies win, then
        // distance: A with 5 at 10 m beats B with 2 at 3 m.
        Container sorted = unlabeled.Where(chest => chest.GetInventory().CountItems(name) > 0 || ChestSuits(chest, item))
            .OrderByDescending(chest => chest.GetInventory().CountItems(name))
            .ThenBy(chest => Vector3.Distance(chest.transform.position, transform.position))
            .FirstOrDefault();
        // With strict sorting a null result is returned as is, so callers must accept no chest.
        if (sorted != null || Plugin.StrictChestSorting.Value)
        {
            return sorted;
        }
        // Fallback ignores contents and takes the nearest unlabeled chest with room, or null if
        // none.
        return unlabeled.OrderBy(chest => Vector3.Distance(chest.transform.position, transform.position)).FirstOrDefault();
    }

    /// <summary>Лекарь держится поодаль от ближнего врага, но не уходит от хозяина дальше поводка.
    /// True — в этот тик отходит сам.</summary>
    internal bool HealerKeepsDistance()
    {
        if (!IsHired() || IsDowned() || IsBusy() || GetCombatRole() != CombatRole.Healer)
        {
            return false;
        }
        // Rescans at most every 0.5 s. Between scans the cached threat is reused.
        if (Time.time >= m_healerScanAt)
        {
            m_healerScanAt = Time.time + 0.5f;
            Vector3 here = transform.position;
            m_healerThreat = global::Character.GetAllCharacters()
                .Where(c => c != null && c != m_character && !c.IsDead() && BaseAI.IsEnemy(m_character, c)
                            && Vector3.Distance(c.transform.position, here) < HealerSafeDistance)
                .OrderBy(c => Vector3.Distance(c.transform.position, here))
                .FirstOrDefault();
        }
        // The cached threat may have died since the last scan.
        if (m_healerThreat == null || m_healerThreat.IsDead())
        {
            return false;
        }
        Vector3 away = transform.position - m_healerThreat.transform.position;
        // Flattened so the retreat stays horizontal.
        away.y = 0f;
        // Below 0.1 m of horizontal separation (sqrMagnitude 0.01) the direction is unreliable, so
        // the healer steps backwards instead.
        away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
        Player owner = Player.GetPlayer(GetOwnerId());
        // Probes the spot 2 m along the escape line. If that leaves the leash, it returns false
        // without moving. With no owner found, there is no leash at all.
        if (owner != null && Vector3.Distance(transform.position + away * 2f, owner.transform.position) > HealerLeash)
        {
            return false;
        }
        m_ai.MoveTowards(away, true);
        return true;
    }

    /// <summary>Как скоро культура вырастает: чем короче рост, тем выше.</summary>
    private static float CropFitness(string crop)
    {
        // crop must be a key of Crops, since the indexer throws on a missing key.
        Plant plant = Crops[crop].Sapling.GetComponent<Plant>();
        // Grow time is clamped to at least 1 so the ratio stays finite: 4000 gives 0.00025, and
        // 0.5 gives 1. No Plant gives 0.
        return plant != null ? 1f / Mathf.Max(1f, plant.m_growTime) : 0f;
    }

    /// <summary>Растёт ли культура в биоме поселения: 1 — да, 0 — нет.</summary>
    private static float SettlementFitness(string crop, Heightmap.Biome biome)
    {
        Plant plant = Crops[crop].Sapling.GetComponent<Plant>();
        // A sapling without Plant counts as fitting. Sharing any biome bit with the settlement's
        // mask is enough.
        return plant == null || (plant.m_biome & biome) != 0 ? 1f : 0f;
    }
}
