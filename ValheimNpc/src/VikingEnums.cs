namespace ValheimNpc
{
    /// <summary>Задача викинга-работника. Число хранится в ZDO (JobKey, JobsKey через запятую): порядок не менять,
    /// новые — в конец. Токен перевода: "$vnpc_job_" + имя строчными.</summary>
    public enum VikingJob
    {
        /// <summary>
        /// The number is what is saved, so None must stay 0 and reordering members would change
        /// every stored job.
        /// </summary>
        None,
        Woodcutter,
        Miner,
        Gatherer,
        Farmer,
        Stoker,
        Repairer,
        Guard,
        Cook,
        Sorter,
        Hunter,
        Keeper,
        Brewer,
        Medic,
        Trainer,
        Miller,
        Fisher,
        Steward
    }

    /// <summary>Режим нанятого викинга, хранится в ZDO (ModeKey): 0 — следовать за хозяином, 3 — жить дома.</summary>
    public enum VikingMode
    {
        /// <summary>
        /// Follow is 0, and FollowMe and Raider are the same value, so a test for Raider is also a
        /// test for Follow.
        /// </summary>
        Follow,
        Stay,
        Patrol,
        Home,
        Relax,
        Formation,
        // старые имена того же режима «за хозяином»
        FollowMe = Follow,
        Raider = Follow
    }

    /// <summary>Приказ викингу; по RPC идёт младшим байтом числа (старшие биты — флаги).</summary>
    public enum VikingOrder
    {
        /// <summary>
        /// Only the low byte carries the order, so at most 256 fit. Today they run from Follow = 0
        /// to GoHome = 19.
        /// </summary>
        Follow,
        Formation,
        FormationWedge,
        FormationRing,
        Stay,
        Relax,
        Guard,
        Patrol,
        Attack,
        Aggressive,
        Passive,
        Retreat,
        LootOn,
        LootOff,
        Chop,
        Break,
        MimicOn,
        MimicOff,
        SetHome,
        GoHome
    }

    /// <summary>Боевая роль спутника, хранится в ZDO (CombatRoleKey); 0 — роль не выбиралась.
    /// Токен перевода: "$vnpc_crole_" + имя строчными.</summary>
    public enum CombatRole
    {
        None,
        Auto,
        Melee,
        Tank,
        Archer,
        Healer,
        Mage,
        Berserker
    }

    /// <summary>Фракция жителя поселения, хранится в ZDO (FactionKey); 0 — не житель.</summary>
    public enum VikingFaction
    {
        None,
        Freeholders,
        Outlaws
    }

    /// <summary>Роль жителя поселения, хранится в ZDO (NpcRoleKey). Токен: "$vnpc_npcrole_" + имя строчными.</summary>
    public enum NpcRole
    {
        /// <summary>
        /// Worker is 0 and Farmer has the same value, so a check for Farmer also matches Worker.
        /// </summary>
        Worker,
        Guard,
        Trader,
        Chief,
        // работник-селянин, которого можно переманить
        Farmer = Worker
    }

    /// <summary>Возраст по внешности, хранится в ZDO (AgeKey). Токен: "$vnpc_age_" + число.</summary>
    public enum VikingAge
    {
        /// <summary>
        /// The token uses the number, not the name: Young gives $vnpc_age_0 and Elder gives
        /// $vnpc_age_2.
        /// </summary>
        Young,
        Adult,
        Elder
    }
}
