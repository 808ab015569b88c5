/*
 * Builds a fixed catalogue of quest definitions once, in the static constructor, and answers
 * lookups from it. Each QuestDef is registered through Add under its Id. Get fetches one quest by
 * id, All exposes the whole set, and OfferedBy filters it by the giver NPC's key. Quests link into
 * chains through RequiresQuestId and refer to archetypes, NPCs and items by string key, and to
 * reward items by Items id, so those strings must match the keys used elsewhere. Add is private
 * and only the constructor calls it, so the set never changes afterwards and every caller sees the
 * same shared dictionary.
 */
namespace Cross_platform.Sim.Content;

/// <summary>
/// Static registry of quest data; it only stores and returns QuestDef records and does no level,
/// prerequisite or progress checks itself.
/// </summary>
public static class Quests
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Bandit_Cleanup" and "bandit_cleanup" name the same
    /// entry in Add, Get and TryGetValue alike.
    /// </summary>
    private static readonly Dictionary<string, QuestDef> _byId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs once, before the first use of any Quests member. The field initializer above runs
    /// before this body, so _byId already exists when the first Add call reaches it.
    /// </summary>
    static Quests()
    {
        // Entry quest. A TalkToNpc objective is finished by speaking to "npc_merchant"; its Count
        // of 1 never reaches the text, because Describe and Track ignore Count for this objective
        // type.
        Add(new QuestDef
        {
            Id = "meet_the_merchant", Name = "A Friendly Face", GiverNpcKey = "npc_keeper",
            ProgressText = "Go on, the merchant's stall is just across the square.",
            CompleteText = "Good. Knowing who sells what keeps adventurers alive.",
            Description = "The keeper suggests introducing yourself to the merchant.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.TalkToNpc, "npc_merchant", 1)],
            XpReward = 30
        });
        // 220 XP is more than XpToNext(1) = round(100·1^1.5) = 100, so a level-1 player gains at
        // least one level from this reward alone.
        Add(new QuestDef
        {
            Id = "bandit_cleanup", Name = "Bandit Cleanup", GiverNpcKey = "npc_keeper",
            ProgressText = "The roads won't clear themselves. Ten of them, at least.",
            CompleteText = "The merchants will breathe easier. Here, you've earned this.",
            Description = "Bandits have been raiding the roads around Brightwater. Thin their numbers.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "bandit", 10)],
            XpReward = 220, GoldReward = 35
        });
        // Two objectives, each with its own count: Track clamps progress to Count, so 11 slimes
        // still shows 8/8 and 5 gels shows 3/3.
        Add(new QuestDef
        {
            Id = "slime_season", Name = "Slime Season", GiverNpcKey = "npc_keeper",
            ProgressText = "They ooze into the wells if you let them. Eight, and bring back some gel.",
            CompleteText = "Disgusting work. Thank you for doing it so I didn't have to.",
            Description = "Slimes are creeping out of the meadow ponds and into Brightwater's wells.",
            Objectives =
            [
                new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "slime", 8),
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "slime_gel", 3)
            ],
            XpReward = 160, GoldReward = 20,
            ItemRewards = [new ItemReward(Items.MinorElixir, 3)]
        });
        // Same item reward as slime_season's, three Minor Elixirs; ItemReward takes an item id and a count.
        Add(new QuestDef
        {
            Id = "gather_pelts", Name = "Wolf Pelts", GiverNpcKey = "npc_keeper",
            ProgressText = "Winter comes whether we're ready or not. The bandits wear the pelts; take them back.",
            CompleteText = "These will keep the children warm. Thank you.",
            Description = "The bandits strip wolf pelts from the hills. The keeper wants them for the winter stores.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.CollectItem, "wolf_pelt", 5)],
            XpReward = 140,
            ItemRewards = [new ItemReward(Items.MinorElixir, 3)]
        });
        // RequiredLevel = 2 with no RequiresQuestId, so the level is the only gate recorded here;
        // both objectives are item collections.
        Add(new QuestDef
        {
            Id = "gathering_storm", Name = "Gathering Storm", GiverNpcKey = "npc_keeper",
            ProgressText = "Ore from the veins, herbs from the meadow. Four of each.",
            CompleteText = "The blacksmith will be glad of these. Well gathered.",
            Description = "The blacksmith's stock is running thin. Bring back raw materials from the wilds.",
            Objectives =
            [
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "iron_ore", 4),
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "herb", 4)
            ],
            XpReward = 150, GoldReward = 25,
            RequiredLevel = 2
        });
        // Chained quest: RequiresQuestId names "bandit_cleanup", and the string must match that
        // quest's Id (case aside) for Get to resolve it. CompleteText is left empty, the same
        // value as the QuestDef default.
        Add(new QuestDef
        {
            Id = "to_the_hunting_camp", Name = "The Hunting Camp", GiverNpcKey = "npc_keeper",
            ProgressText = "North, where the meadow meets the trees. Rhea will have work for you.",
            CompleteText = "",
            Description = "Huntress Rhea keeps a camp on the edge of Whisperwood and could use a capable hand.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.TalkToNpc, "npc_huntress", 1)],
            XpReward = 60,
            RequiredLevel = 3, RequiresQuestId = "bandit_cleanup"
        });
        // Talk-only introduction to the Fen giver "npc_fisher", whose own quests start below; like
        // the hunting-camp quest it has an empty CompleteText.
        Add(new QuestDef
        {
            Id = "the_fishers_trouble", Name = "Trouble in the Fen", GiverNpcKey = "npc_keeper",
            ProgressText = "Cross the river at the south bridge and head west. Ole's camp is by the water.",
            CompleteText = "",
            Description = "Fisher Ole sends word that something's wrong in the Fen.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.TalkToNpc, "npc_fisher", 1)],
            XpReward = 40,
            RequiredLevel = 2
        });
        // Introduces "npc_gravekeeper" at level 5, the same level the first gravekeeper quest,
        // graveyard_shift, asks for.
        Add(new QuestDef
        {
            Id = "the_gravekeepers_call", Name = "The Gravekeeper's Call", GiverNpcKey = "npc_keeper",
            ProgressText = "West across the river, at the graveyard gate. Moss is expecting you.",
            CompleteText = "",
            Description = "The old gravekeeper has asked Brightwater for help. The dead won't stay down.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.TalkToNpc, "npc_gravekeeper", 1)],
            XpReward = 80,
            RequiredLevel = 5
        });
        // First quest given by "npc_huntress"; OfferedBy("npc_huntress") returns it along with
        // orc_threat, silence_the_shamans, mushroom_rot and the_buzzing_wood.
        Add(new QuestDef
        {
            Id = "hides_for_winter", Name = "Hides for Winter", GiverNpcKey = "npc_huntress",
            ProgressText = "Hares in the long grass, fowl near the farms. They run, so be quick.",
            CompleteText = "Good clean hides. Stitch the spares into a vest, if you like.",
            Description = "The camp needs hides and feathers before the cold sets in.",
            Objectives =
            [
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "rough_hide", 6),
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "feather", 6)
            ],
            XpReward = 180, GoldReward = 25,
            RequiredLevel = 2
        });
        // The kill target "orc_warrior" is an archetype key; the_warcamp below uses the same key
        // with a count of 8.
        Add(new QuestDef
        {
            Id = "orc_threat", Name = "The Orc Threat", GiverNpcKey = "npc_huntress",
            ProgressText = "Their warriors hold the woods. Break their line.",
            CompleteText = "The orcs will think twice before pushing south. Take this blade.",
            Description = "Orc warriors mass in Whisperwood. Break their line before they march on Brightwater.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "orc_warrior", 12)],
            XpReward = 520, GoldReward = 70,
            RequiredLevel = 3,
            ItemRewards = [new ItemReward(Items.BanditDagger, 1)]
        });
        // Second link of the orc chain: it needs orc_threat and level 4, one level above its
        // prerequisite's RequiredLevel of 3.
        Add(new QuestDef
        {
            Id = "silence_the_shamans", Name = "Silence the Shamans", GiverNpcKey = "npc_huntress",
            ProgressText = "The shamans keep the warband brave. Six of them.",
            CompleteText = "Without their shamans the warriors are just angry. That we can handle.",
            Description = "Orc shamans hex the woods and rally the warband. Silence them.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "orc_shaman", 6)],
            XpReward = 360, GoldReward = 50,
            RequiredLevel = 4, RequiresQuestId = "orc_threat",
            ItemRewards = [new ItemReward(Items.ManaDraught, 3)]
        });
        // Starts a separate huntress chain that the_buzzing_wood continues; it has no prerequisite
        // of its own.
        Add(new QuestDef
        {
            Id = "mushroom_rot", Name = "Mushroom Rot", GiverNpcKey = "npc_huntress",
            ProgressText = "The mushnubs are spreading rot through the trees. Ten of them.",
            CompleteText = "The trees will thank you. I certainly do.",
            Description = "Walking mushrooms are rotting the woods from the roots up.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "mushnub", 10)],
            XpReward = 300, GoldReward = 35,
            RequiredLevel = 3
        });
        // Gated by both level 4 and mushroom_rot; the reward is one LeatherVest, given by Items id
        // rather than by string key.
        Add(new QuestDef
        {
            Id = "the_buzzing_wood", Name = "The Buzzing Wood", GiverNpcKey = "npc_huntress",
            ProgressText = "Armoured bees, big as dogs. Eight of them, and mind the stings.",
            CompleteText = "Quiet at last. You can hear the birds again.",
            Description = "Something has made the bees of Whisperwood grow huge and armoured.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "armabee", 8)],
            XpReward = 360, GoldReward = 45,
            RequiredLevel = 4, RequiresQuestId = "mushroom_rot",
            ItemRewards = [new ItemReward(Items.LeatherVest, 1)]
        });
        // Opens the fisher's frog chain; deep_fen requires this Id, so renaming it means updating
        // that RequiresQuestId too.
        Add(new QuestDef
        {
            Id = "frog_bounty", Name = "Frog Bounty", GiverNpcKey = "npc_fisher",
            ProgressText = "Ten frogs. Big ones. They lash with those tongues, so keep your distance.",
            CompleteText = "Ha! Maybe I'll catch something besides frogs tomorrow.",
            Description = "Bog frogs have overrun the Fen and scared off every fish.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "bog_frog", 10)],
            XpReward = 260, GoldReward = 30,
            RequiredLevel = 2
        });
        // Same CollectItem key "slime_gel" as slime_season, with a higher count of 6 and four
        // Minor Elixirs instead of three.
        Add(new QuestDef
        {
            Id = "gel_for_the_nets", Name = "Gel for the Nets", GiverNpcKey = "npc_fisher",
            ProgressText = "Slime gel seals the nets like nothing else. Six blobs' worth.",
            CompleteText = "Nets'll hold for a season now. Take some of my tonic.",
            Description = "Ole needs slime gel to waterproof his nets.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.CollectItem, "slime_gel", 6)],
            XpReward = 180, GoldReward = 20,
            RequiredLevel = 2,
            ItemRewards = [new ItemReward(Items.MinorElixir, 4)]
        });
        // Two kill objectives with separate counts: 12 "bog_frog" and 6 "slime". Describe renders
        // them as two separate lines of text.
        Add(new QuestDef
        {
            Id = "deep_fen", Name = "The Deep Fen", GiverNpcKey = "npc_fisher",
            ProgressText = "The big ones live down south, by the reeds. Twelve more.",
            CompleteText = "You've cleared the whole fen. I owe you a fish dinner. And these.",
            Description = "The biggest frogs breed in the southern reeds. Clear them out for good.",
            Objectives =
            [
                new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "bog_frog", 12),
                new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "slime", 6)
            ],
            XpReward = 480, GoldReward = 60,
            RequiredLevel = 3, RequiresQuestId = "frog_bounty",
            ItemRewards = [new ItemReward(Items.TravelBoots, 1)]
        });
        // Head of the longest gravekeeper chain: graveyard_shift, then restless_spirits, then
        // vampire_hunters, then the_vampire_lord.
        Add(new QuestDef
        {
            Id = "graveyard_shift", Name = "Graveyard Shift", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "They're all over the yard, and more beyond the fence. Ten.",
            CompleteText = "Quiet graves again. For now.",
            Description = "The dead are rising in the old graveyard. Put them back down.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "zombie", 10)],
            XpReward = 420, GoldReward = 50,
            RequiredLevel = 5
        });
        // Stand-alone gravekeeper quest at level 6; no other quest names it in RequiresQuestId.
        Add(new QuestDef
        {
            Id = "skeletons_in_the_closet", Name = "Skeletons in the Closet", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "Those archers are still loosing at anyone who comes near. Six.",
            CompleteText = "The paths are safe to walk again. Good work.",
            Description = "Skeleton archers are picking off visitors around the graveyard. Thin them out.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "skeleton_archer", 6)],
            XpReward = 380, GoldReward = 45,
            RequiredLevel = 6
        });
        // Needs graveyard_shift and level 7; the reward repeats silence_the_shamans's three
        // ManaDraughts.
        Add(new QuestDef
        {
            Id = "restless_spirits", Name = "Restless Spirits", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "The spirits still wail. They need you, whether they know it or not. Six.",
            CompleteText = "At peace at last. Take these draughts; spirits leave a chill.",
            Description = "Ghosts linger where the dead were never properly laid to rest. Give them peace.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "ghost", 6)],
            XpReward = 520, GoldReward = 60,
            RequiredLevel = 7, RequiresQuestId = "graveyard_shift",
            ItemRewards = [new ItemReward(Items.ManaDraught, 3)]
        });
        // A single-kill objective (Count 1), so Track shows "0/1" until the kill and then "1/1".
        // It also heads the two-quest crypt chain that the_drowned_king finishes.
        Add(new QuestDef
        {
            Id = "the_warden_below", Name = "The Warden Below", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "The door's on Crypt Hill. Don't go down there alone.",
            CompleteText = "Bones and all. The crypt's first guardian is gone.",
            Description = "Something stands watch in the Sunken Crypt beneath Crypt Hill. Bring friends, and bring it down.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "bone_warden", 1)],
            XpReward = 900, GoldReward = 120,
            RequiredLevel = 7,
            ItemRewards = [new ItemReward(Items.GreaterElixir, 3)]
        });
        // Third gravekeeper chain step, at level 9, after restless_spirits.
        Add(new QuestDef
        {
            Id = "vampire_hunters", Name = "Vampire Hunters", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "The den on Crypt Hill still stirs. Five of them.",
            CompleteText = "Five fewer mouths feeding on the valley. Their master won't like it.",
            Description = "Vampires have made a den on Crypt Hill. Drive them out before they spread.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "vampire", 5)],
            XpReward = 700, GoldReward = 90,
            RequiredLevel = 9, RequiresQuestId = "restless_spirits",
            ItemRewards = [new ItemReward(Items.JadeAmulet, 1)]
        });
        // End of the gravekeeper chain. For scale: XpToNext(10) = round(100·10^1.5) =
        // round(3162.3) = 3162, so the 1100 XP reward covers about a third of that level.
        Add(new QuestDef
        {
            Id = "the_vampire_lord", Name = "The Vampire Lord", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "He's still up there. You'll know him when you see him.",
            CompleteText = "It's over. The whole valley owes you more than this fang can say.",
            Description = "Their master still holds court on the hilltop. End this for good.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "vampire_lord", 1)],
            XpReward = 1100, GoldReward = 150,
            RequiredLevel = 10, RequiresQuestId = "vampire_hunters",
            ItemRewards = [new ItemReward(Items.VampiricFang, 1)]
        });
        // Gated on the_warden_below, yet asks for level 9 rather than that quest's level 7, so
        // reaching it takes both the kill and two more levels.
        Add(new QuestDef
        {
            Id = "the_drowned_king", Name = "The Drowned King", GiverNpcKey = "npc_gravekeeper",
            ProgressText = "Past the flooded gallery, they say. A king who never stopped ruling.",
            CompleteText = "The tide's turned at last. Keep that - he won't need it.",
            Description = "At the crypt's bottom a drowned king still holds court. End his reign.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "drowned_king", 1)],
            XpReward = 1600, GoldReward = 300,
            RequiredLevel = 9, RequiresQuestId = "the_warden_below",
            ItemRewards = [new ItemReward(Items.PearlOfTheDeep, 1)]
        });
        // First quest given by "npc_quartermaster" and head of a five-step chain that ends with
        // the_cinder_warlord.
        Add(new QuestDef
        {
            Id = "ashes_and_embers", Name = "Ashes and Embers", GiverNpcKey = "npc_quartermaster",
            ProgressText = "The imps nest out on the Ash Flats. You'll hear them before you see them.",
            CompleteText = "Fewer fires on the road. That's a start.",
            Description = "Ember imps harry every supply run out of Cinderhold. Thin them out.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "ember_imp", 6)],
            XpReward = 900, GoldReward = 80,
            RequiredLevel = 10,
            ItemRewards = [new ItemReward(Items.GreaterElixir, 2)]
        });
        // Here RequiresQuestId is set before the text fields; with an object initializer the order
        // of assignments makes no difference to the record.
        Add(new QuestDef
        {
            Id = "golem_breaker", Name = "Golem Breaker", GiverNpcKey = "npc_quartermaster",
            RequiresQuestId = "ashes_and_embers",
            ProgressText = "Break them and pry out the cores. The forge runs on those.",
            CompleteText = "Good cores, still warm. The smith will want these - and you'll want these.",
            Description = "Magma golems wander up from the lava fields. Bring down four and bring back their burning cores.",
            Objectives =
            [
                new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "magma_golem", 4),
                new QuestObjectiveDef(QuestObjectiveType.CollectItem, "ember_core", 3)
            ],
            XpReward = 1200, GoldReward = 120,
            RequiredLevel = 11,
            ItemRewards = [new ItemReward(Items.DrakescaleBoots, 1)]
        });
        // Chain step three, after golem_breaker, at level 12.
        Add(new QuestDef
        {
            Id = "drake_hunt", Name = "Drake Hunt", GiverNpcKey = "npc_quartermaster",
            RequiresQuestId = "golem_breaker",
            ProgressText = "The drakes roost on Obsidian Ridge. Keep moving - they lead their shots.",
            CompleteText = "The ridge is quieter already. Take this blade; it was forged for this work.",
            Description = "Fire drakes rain fire on anyone crossing Obsidian Ridge. Hunt five of them.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "fire_drake", 5)],
            XpReward = 1500, GoldReward = 160,
            RequiredLevel = 12,
            ItemRewards = [new ItemReward(Items.CinderforgedBlade, 1)]
        });
        // Reuses the "orc_warrior" kill key from orc_threat at a higher level; each quest keeps
        // its own Count, 8 here and 12 there.
        Add(new QuestDef
        {
            Id = "the_warcamp", Name = "The Warcamp", GiverNpcKey = "npc_quartermaster",
            RequiresQuestId = "drake_hunt",
            ProgressText = "The warcamp's on the mesa in the far corner. Go with friends.",
            CompleteText = "They'll feel that. Their warlord won't stay hidden much longer.",
            Description = "The orcs on the mesa are massing for a raid. Break their warband before it marches.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "orc_warrior", 8)],
            XpReward = 1900, GoldReward = 200,
            RequiredLevel = 14,
            ItemRewards = [new ItemReward(Items.MagmaPlate, 1)]
        });
        // Top of the quartermaster chain. At level 15, XpToNext(15) = round(100·58.09) = 5809, so
        // the 3000 XP reward is roughly half a level.
        Add(new QuestDef
        {
            Id = "the_cinder_warlord", Name = "The Cinder Warlord", GiverNpcKey = "npc_quartermaster",
            RequiresQuestId = "the_warcamp",
            ProgressText = "He fights from the heart of the camp. Watch the ground when it starts to glow.",
            CompleteText = "Cinderhold will drink to you tonight. Wear his helm - let them remember who took it.",
            Description = "The Cinder Warlord commands the warcamp. End him and Emberfall breathes again.",
            Objectives = [new QuestObjectiveDef(QuestObjectiveType.KillArchetype, "cinder_warlord", 1)],
            XpReward = 3000, GoldReward = 400,
            RequiredLevel = 15,
            ItemRewards = [new ItemReward(Items.WarlordsHelm, 1)]
        });
    }

    /// <summary>
    /// Assigns through the indexer, not Dictionary.Add, so a duplicate Id (in any casing) quietly
    /// replaces the earlier entry instead of throwing; every Id above is currently distinct.
    /// </summary>
    private static void Add(QuestDef d) => _byId[d.Id] = d;

    /// <summary>
    /// Callers must pass a non-null id. An empty id returns null at once, without a lookup, and an
    /// unknown id also returns null, so callers such as prerequisite checks must handle null.
    /// </summary>
    public static QuestDef? Get(string id) => id.Length > 0 && _byId.TryGetValue(id, out var q) ? q : null;
    /// <summary>
    /// Exposes the live dictionary values. This is safe to enumerate repeatedly because nothing
    /// mutates _byId after the static constructor.
    /// </summary>
    public static IEnumerable<QuestDef> All => _byId.Values;

    /// <summary>
    /// Lazy iterator: the filter runs again on each enumeration and scans every quest, so a caller
    /// that needs the result more than once may want to materialize it.
    /// </summary>
    public static IEnumerable<QuestDef> OfferedBy(string giverNpcKey)
    {
        foreach (var q in _byId.Values)
        {
            // Case-insensitive match to the giver key. A null giverNpcKey matches no quest
            // (string.Equals with one null side is false), so the result is empty rather than an
            // error.
            if (string.Equals(q.GiverNpcKey, giverNpcKey, StringComparison.OrdinalIgnoreCase))
                yield return q;
        }
    }
}
