/*
 * Runs an authoritative fixed-step world in which each Step clears Events, advances Tick and then
 * drives every entity through brains, combat orders, movement, body separation, projectiles,
 * vitals, loot expiry and resource regrowth. Deferred actions run last, and one-shot inputs are
 * cleared. A cast moves through TryBeginCast and Validate into a cast point, is checked again and
 * paid for in AdvanceAction, then resolves in Fire as an instant hit, a projectile, an area or a
 * displacement. Every hit funnels into ApplyHit and ApplyDamage, and Kill hands off to OnKilled
 * for experience, gold and loot. Items, crafting, quests, shops and trades share the same
 * inventory helpers, and all random rolls draw from the one Rng, so the order of calls changes the
 * results.
 */
using System;
using System.Collections.Generic;
using Cross_platform.Shared.Enums;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using System.Numerics;

namespace Cross_platform.Sim.Core;

/// <summary>
/// Authoritative fixed-step world: input and casting, movement, projectiles,
/// damage and statuses, death and respawn, rewards, items, quests and trading.
/// </summary>
public sealed partial class SimWorld
{
    /// <summary>
    /// Body radius used by hit tests: it is added to area radii, projectile radii and cone widths,
    /// so a body counts as hit once its edge, not its centre, is reached.
    /// </summary>
    public const float UnitHitRadius = 0.45f;
    /// <summary>
    /// Vertical extent of a body above its feet, used for vertical overlap, for area height bands,
    /// for projectile capsules and for placing damage events above the head.
    /// </summary>
    public const float UnitHeight = 1.8f;
    /// <summary>
    /// Heights above the feet: eye height is where sight lines start, chest height is where
    /// projectiles start and where tracking shots aim, and head height is the second sight-line
    /// target.
    /// </summary>
    public const float EyeHeight = 1.5f;
    public const float ChestHeight = 1.1f;
    public const float HeadHeight = 1.6f;

    /// <summary>Extra reach granted at cast end for non-attack unit casts.</summary>
    public const float RangeLeash = 0.5f;

    /// <summary>Extra reach granted at cast end for attacks.</summary>
    public const float AttackFireLeash = 1.5f;

    /// <summary>Vertical aim limit for skillshots.</summary>
    public const float MaxAimPitchDeg = 30f;

    /// <summary>
    /// Added above the higher of two foot heights to give the ceiling argument for sight checks,
    /// and above the caster's feet for the ground probe in ClampPointAim.
    /// </summary>
    public const float OverheadClearance = 2.2f;

    /// <summary>
    /// Largest horizontal centre distance at which a stop-on-hostile dash counts as touching a
    /// body; FirstHostileInContact starts its search at this value.
    /// </summary>
    public const float ChargeContact = 1.1f;

    /// <summary>Live summon budget per caster.</summary>
    public const int MaxSummonsPerCaster = 6;

    /// <summary>Armor constant: damage is scaled by K / (K + armor).</summary>
    public const float ArmorConstant = 100f;

    /// <summary>Fraction of max health taken per lava pulse.</summary>
    public const float LavaFractionPerPulse = 0.035f;

    public const ushort PotionAbilityBase = 90;
    /// <summary>
    /// Maximum number of stacks an inventory holds; GiveItem, AddTo and UnequipItem all refuse to
    /// add a stack once this count is reached.
    /// </summary>
    public const int InventoryCapacity = 24;
    /// <summary>
    /// Largest horizontal distance between picker and drop that PickupLoot accepts.
    /// </summary>
    public const float LootPickupRange = 2.5f;
    /// <summary>
    /// A ground wave hits a body only if its feet are no more than this height above the ground
    /// under the wave.
    /// </summary>
    public const float WaveHitHeight = 0.6f;
    /// <summary>
    /// The ground probe ahead of a wave starts this high (plus 0.05) above its current height, so
    /// any step taller than that stops the wave.
    /// </summary>
    public const float WaveMaxClimb = 0.5f;

    /// <summary>
    /// Respawn delays in ticks, converted from seconds; Kill picks one of them by kind, or the
    /// corpse time for entities whose respawn mode is Despawn.
    /// </summary>
    public static readonly int PlayerRespawnTicks = SimConfig.Ticks(3f);
    public static readonly int MonsterRespawnTicks = SimConfig.Ticks(12f);
    public static readonly int DummyRespawnTicks = SimConfig.Ticks(1.5f);
    public static readonly int CorpseTicks = SimConfig.Ticks(5f);

    /// <summary>How long damage keeps an attacker flagged as aggressor.</summary>
    public static readonly int AggressorTicks = SimConfig.Ticks(30f);

    /// <summary>
    /// StepVitals deals lava damage only on ticks that are exact multiples of this value, so the
    /// pulse rhythm follows the global tick, not the time each entity spent on lava.
    /// </summary>
    public static readonly int LavaPulseTicks = SimConfig.Ticks(1f / 3f);

    /// <summary>
    /// A freshly dropped item can be picked up only by its protected owner for this long, and it is
    /// removed from the world when the expiry time is reached.
    /// </summary>
    public static readonly int LootProtectionTicks = SimConfig.Ticks(12f);
    public static readonly int LootExpireTicks = SimConfig.Ticks(120f);

    /// <summary>
    /// Sort key for the separation sweep; ties on X fall back to Id, so the order does not depend
    /// on the order of the entity list even though List.Sort is unstable.
    /// </summary>
    private static readonly Comparison<Entity> ByX = (a, b) =>
        a.Position.X == b.Position.X ? a.Id.CompareTo(b.Id) : a.Position.X.CompareTo(b.Position.X);

    /// <summary>
    /// Scratch lists reused by OnKilled to avoid allocating on every kill: experience per player,
    /// loot receivers, and the looter's party sorted by id.
    /// </summary>
    private readonly List<(Entity, float)> _xpScratch = new();
    private readonly List<Entity> _lootScratch = new();
    private readonly List<Entity> _partyScratch = new();
    /// <summary>
    /// Per-party counter for round-robin loot; it persists across kills, so turns keep rotating
    /// from one kill to the next.
    /// </summary>
    private readonly Dictionary<uint, int> _partyLootTurn = new();
    /// <summary>
    /// _entities and _byId always hold the same entities; Spawn adds to both and Despawn removes
    /// from both.
    /// </summary>
    private readonly List<Entity> _entities = new();
    private readonly Dictionary<uint, Entity> _byId = new();
    /// <summary>
    /// Ids start at 1 because Get treats 0 as "no entity", and 0 is used throughout as an empty
    /// target.
    /// </summary>
    private uint _nextId = 1u;
    /// <summary>
    /// Actions queued during a step and run at its end by RunDeferred, so spawns and despawns never
    /// change _entities while a step is looping over it.
    /// </summary>
    private readonly List<Action> _deferred = new();
    private readonly List<Entity> _bodies = new();
    private readonly List<LootDrop> _lootDrops = new();
    private int _nextLootId = 1;
    private readonly List<ResourceNode> _resourceNodes = new();
    private int _nextNodeId = 1;
    private readonly List<Projectile> _projectiles = new();
    private uint _nextProjectileId = 1u;
    /// <summary>
    /// Candidate hits for a linear projectile, as distance along the path paired with the body,
    /// rebuilt each time the projectile steps.
    /// </summary>
    private readonly List<(float, Entity)> _hitScratch = new();

    /// <summary>
    /// A missing zone set becomes an empty ZoneVolumes, and Rng is built from the seed, so every
    /// random roll in this class comes from one stream.
    /// </summary>
    public SimWorld(CollisionWorld collision, ZoneVolumes zones = null, uint seed = 24301u)
    {
        Collision = collision;
        Zones = zones ?? new ZoneVolumes();
        Rng = new SimRng(seed);
    }

    /// <summary>
    /// Advanced by one at the start of each Step; AlignTick can overwrite it.
    /// </summary>
    public int Tick { get; private set; }

    public CollisionWorld Collision { get; }

    public ZoneVolumes Zones { get; }

    public SimRng Rng { get; }

    public MoverTuning Tuning { get; } = MoverTuning.Default;

    /// <summary>
    /// StepMovement kills any entity whose feet fall below this height, credited to no killer.
    /// </summary>
    public float KillY { get; set; } = -30f;

    /// <summary>
    /// Cleared at the start of each Step, so it holds the events of the latest step plus any added
    /// by public calls made since then.
    /// </summary>
    public List<SimEvent> Events { get; } = new();

    public IReadOnlyList<Entity> Entities => _entities;

    public IReadOnlyList<LootDrop> LootDrops => _lootDrops;

    public IReadOnlyList<ResourceNode> ResourceNodes => _resourceNodes;

    public IReadOnlyList<Projectile> Projectiles => _projectiles;

    /// <summary>The one hostility rule: factions, party, PvP flag and zones.</summary>
    public bool IsHostile(Entity a, Entity b)
    {
        // Self-checks and dead entities are decided here, before the faction, party, PvP and zone
        // rules are consulted.
        if (a == b || a.Dead || b.Dead)
        {
            return false;
        }

        return Hostility.Evaluate(a.Faction, a.PartyId, a.PvpFlag, a.Position, b.Faction, b.PartyId, b.PvpFlag, b.Position, Zones);
    }

    /// <summary>
    /// Friendly needs a living, non-hostile target of the same faction, which includes the caster
    /// itself; any other filter accepts every living entity that is not NonCombat, caster included.
    /// </summary>
    public bool PassesFilter(Entity caster, Entity target, TargetFilter filter) => filter switch
    {
        TargetFilter.Hostile => IsHostile(caster, target),
        TargetFilter.Friendly => !target.Dead && !IsHostile(caster, target) && caster.Faction == target.Faction,
        _ => !target.Dead && target.Faction != Faction.NonCombat
    };

    /// <summary>
    /// Ignores height: two entities stacked vertically are at distance 0.
    /// </summary>
    public static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return MathF.Sqrt((dx * dx) + (dz * dz));
    }

    /// <summary>Eye-to-chest or eye-to-head sight line, capped overhead.</summary>
    public bool HasLineOfSight(Entity a, Entity b)
    {
        // Two segments run from a's eye, one to b's chest and one to b's head, and either being
        // clear is enough; the ceiling is 2.2 above the higher foot, so for feet at Y 0 and Y 3 it
        // is 5.2.
        var from = a.Position + new Vector3(0f, EyeHeight, 0f);
        var overhead = MathF.Max(a.Position.Y, b.Position.Y) + OverheadClearance;
        return Collision.SegmentClear(from, b.Position + new Vector3(0f, ChestHeight, 0f), overhead)
            || Collision.SegmentClear(from, b.Position + new Vector3(0f, HeadHeight, 0f), overhead);
    }

    /// <summary>
    /// Melee measures body-surface distance; everything else measures centre distance.
    /// </summary>
    public static float ReachDistance(Entity a, Entity b, AbilityDef def) =>
        def.IsMelee
            ? HorizontalDistance(a.Position, b.Position) - a.BodyRadius - b.BodyRadius
            : HorizontalDistance(a.Position, b.Position);

    /// <summary>
    /// Strict comparison: feet exactly 1.8 apart in height do not overlap.
    /// </summary>
    public static bool BodiesOverlapVertically(Vector3 a, Vector3 b) =>
        MathF.Abs(a.Y - b.Y) < UnitHeight;

    /// <summary>
    /// For each living non-dummy entity, handles in order: potion use, Stop, ReleaseTarget, attack
    /// orders, stun, new casts, cancelling the backswing by moving, advancing the current action,
    /// and auto-attack on the held target.
    /// </summary>
    private void StepCombatOrders()
    {
        foreach (var e in _entities)
        {
            if (e.Dead || e.Kind == EntityKind.Dummy)
            {
                continue;
            }

            // Move length above 0.1 (squared 0.01) or a held jump counts as moving for the
            // backswing cancel below.
            ref var input = ref e.Input;
            var moving = input.Move.LengthSquared() > 0.01f || input.Has(InputButtons.Jump);
            var stunned = Statuses.Stunned(e.StatusUntil, Tick);
            var dashing = e.Dash.Active;

            if (input.ItemSlot != InputCmd.NoItem)
            {
                // Potions are handled before the stun check, so a stunned entity can still drink.
                TryUsePotion(e, input.ItemSlot);
            }

            if (input.Has(InputButtons.Stop))
            {
                if (e.Action.Busy)
                {
                    CancelAction(e);
                }

                // Stop clears the held target even when no action was running.
                e.AttackTarget = 0u;
            }

            if (input.Has(InputButtons.ReleaseTarget))
            {
                // ReleaseTarget cancels only an attack in progress; a spell cast keeps going while
                // the target is dropped.
                if (IsAttackAction(e))
                {
                    CancelAction(e);
                }

                e.AttackTarget = 0u;
            }

            if (input.Has(InputButtons.Attack) && input.TargetId != 0u)
            {
                var target = Get(input.TargetId);
                if (target != null && IsHostile(e, target))
                {
                    // Switching to a different hostile target cancels the current attack's windup
                    // or backswing so the new target is engaged at once; a repeat order on the
                    // same target leaves it running.
                    if (e.AttackTarget != target.Id && IsAttackAction(e))
                    {
                        CancelAction(e);
                    }

                    e.AttackTarget = target.Id;
                }
            }

            // The action is dropped by direct assignment, so no CastCancelled event is sent, while
            // any cast request this tick is reported as failed with Stunned; continue skips
            // casting, action advance and auto-attack.
            if (stunned)
            {
                if (e.Action.Busy)
                {
                    e.Action = default;
                }

                // Only a slot index below SlotCount counts as a cast request.
                if (input.CastSlot < Entity.SlotCount)
                {
                    Fail(e, e.Abilities[input.CastSlot], CastFailReason.Stunned);
                }

                continue;
            }

            if (input.CastSlot < Entity.SlotCount)
            {
                // While a dash or leap is moving the body, cast requests fail with Busy instead of
                // interrupting it.
                if (dashing)
                {
                    Fail(e, e.Abilities[input.CastSlot], CastFailReason.Busy);
                }
                else
                {
                    TryBeginCast(e, input.CastSlot, input.TargetId, input.AimPoint);
                }
            }

            // Moving cancels the recovery phase.
            if (moving && !Statuses.Immobile(e.StatusUntil, Tick) && e.Action.Phase == ActionPhase.Backswing)
            {
                e.Action = default;
            }

            // Runs after any new cast; for a cast begun this tick with a non-zero cast point the
            // elapsed time is 0, so it returns without firing.
            AdvanceAction(e);

            // Auto-attack the held target with the basic attack when it is ready and in reach.
            if (e.AttackTarget != 0u && !e.Action.Busy && !e.Dash.Active)
            {
                var target = Get(e.AttackTarget);
                // A target that has despawned, died or stopped being hostile ends the auto-attack.
                if (target == null || !IsHostile(e, target))
                {
                    e.AttackTarget = 0u;
                }
                else
                {
                    var basic = AbilityDefs.Get(e.Abilities[0]);
                    if (basic is not null
                        && Tick >= e.CooldownReadyTick[0]
                        && ReachDistance(e, target, basic) <= basic.Range
                        && HasLineOfSight(e, target))
                    {
                        TryBeginCast(e, 0, target.Id, target.Position, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports a failed cast, including the caster's position, for a slot chosen while stunned or
    /// dashing.
    /// </summary>
    private void Fail(Entity e, ushort ability, CastFailReason reason)
    {
        Events.Add(new SimEvent
        {
            Type = SimEventType.CastFailed, Tick = Tick, A = e.Id, Ability = ability,
            Reason = (byte)reason, Position = e.Position
        });
    }

    /// <summary>
    /// True only while an action is running and its slot's ability is flagged as an attack.
    /// </summary>
    private static bool IsAttackAction(Entity e)
    {
        return e.Action.Busy
            && AbilityDefs.Get(e.Abilities[e.Action.Slot])?.IsAttack == true;
    }

    /// <summary>
    /// Only interrupting a cast point emits CastCancelled; cutting a backswing short is silent,
    /// because the ability has already fired.
    /// </summary>
    private void CancelAction(Entity e)
    {
        if (e.Action.Phase == ActionPhase.CastPoint)
        {
            Events.Add(new SimEvent { Type = SimEventType.CastCancelled, Tick = Tick, A = e.Id, Ability = e.Abilities[e.Action.Slot] });
        }

        e.Action = default;
    }

    /// <summary>
    /// Returns true once an action has begun, not once it has fired; mana and cooldown are checked
    /// here but only charged when the cast point ends in AdvanceAction.
    /// </summary>
    public bool TryBeginCast(Entity e, int slot, uint targetId, Vector3 aim, bool silent = false)
    {
        var def = AbilityDefs.Get(e.Abilities[slot]);
        if (def is null)
        {
            return false;
        }

        // A friendly unit ability without a valid friendly target falls back to the caster.
        if (def.Targeting == Targeting.Unit && def.Filter == TargetFilter.Friendly)
        {
            var focus = Get(targetId);
            if (focus is null || !PassesFilter(e, focus, TargetFilter.Friendly))
            {
                targetId = e.Id;
            }
        }

        // aim is passed by ref because Validate may rewrite it, clamping point aims to range or
        // replacing an empty skillshot aim.
        var failure = Validate(e, def, slot, targetId, ref aim, atFire: false);
        if (failure != CastFailReason.None)
        {
            if (!silent)
            {
                Events.Add(new SimEvent { Type = SimEventType.CastFailed, Tick = Tick, A = e.Id, Ability = def.Id, Reason = (byte)failure });
            }

            return false;
        }

        // A new cast replaces the one in progress.
        if (e.Action.Busy)
        {
            CancelAction(e);
        }

        // An attack cast also becomes the held target, so auto-attack continues against it after
        // this swing.
        if (def.IsAttack)
        {
            e.AttackTarget = targetId;
        }

        // StartTick marks the beginning of the cast point, and AdvanceAction measures elapsed
        // ticks from it.
        e.Action = new ActionState
        {
            Phase = ActionPhase.CastPoint,
            Slot = (byte)slot,
            StartTick = Tick,
            TargetId = targetId,
            AimPoint = aim
        };
        FaceAction(e);
        Events.Add(new SimEvent
        {
            Type = SimEventType.CastStarted, Tick = Tick, A = e.Id, B = targetId,
            Ability = def.Id, Position = aim
        });

        // A zero-length cast point fires this same tick.
        if (def.CastPointTicks == 0)
        {
            // Fires within this call, so the CastFired event follows CastStarted in the same
            // tick's Events.
            AdvanceAction(e);
        }

        return true;
    }

    /// <summary>
    /// Returns the first failing check; atFire skips the cooldown and mana checks, and the range
    /// check at fire time allows a leash. Self targeting only passes through the dead, stun and
    /// root checks.
    /// </summary>
    private CastFailReason Validate(Entity e, AbilityDef def, int slot, uint targetId, ref Vector3 aim, bool atFire)
    {
        if (e.Dead)
        {
            return CastFailReason.Dead;
        }
        if (Statuses.Stunned(e.StatusUntil, Tick))
        {
            return CastFailReason.Stunned;
        }
        if (def.IsMovement && Statuses.Immobile(e.StatusUntil, Tick))
        {
            return CastFailReason.Rooted;
        }

        if (!atFire)
        {
            if (Tick < e.CooldownReadyTick[slot])
            {
                return CastFailReason.OnCooldown;
            }

            // Mana is checked when the cast starts, not when it fires.
            if (e.Mana < def.ManaCost)
            {
                return CastFailReason.NoMana;
            }
        }

        switch (def.Targeting)
        {
            case Targeting.Unit:
            {
                var target = Get(targetId);
                if (target is null || target.Dead)
                {
                    return CastFailReason.NoTarget;
                }

                if (!PassesFilter(e, target, def.Filter))
                {
                    return CastFailReason.InvalidTarget;
                }

                // At fire time a leash is added so a target stepping back slightly is still hit.
                var range = def.Range + (atFire ? (def.IsAttack ? AttackFireLeash : RangeLeash) : 0f);
                if (ReachDistance(e, target, def) > range)
                {
                    return CastFailReason.OutOfRange;
                }

                if (!HasLineOfSight(e, target))
                {
                    return CastFailReason.NoLineOfSight;
                }

                break;
            }

            case Targeting.Point:
            {
                // Point aims beyond Range are pulled in and dropped onto the ground; aims within
                // range are left as given.
                aim = ClampPointAim(Collision, e.Position, aim, def.Range);
                break;
            }

            case Targeting.Skillshot:
            {
                var planar = new Vector2(aim.X - e.Position.X, aim.Z - e.Position.Z);
                // An aim within 0.01 m horizontally of the caster has no direction, so it is
                // replaced by a point 5 m ahead; yaw 0 faces +Z because sine feeds X and cosine
                // feeds Z.
                if (planar.LengthSquared() < 0.0001f)
                {
                    // No usable aim: cast forward.
                    aim = e.Position + (new Vector3(MathF.Sin(e.Yaw), 0f, MathF.Cos(e.Yaw)) * 5f);
                }

                break;
            }
        }

        return CastFailReason.None;
    }

    /// <summary>Turns the caster toward its target or aim point; dashes and leaps keep their heading.</summary>
    private void FaceAction(Entity e)
    {
        var effect = AbilityDefs.Get(e.Abilities[e.Action.Slot])?.Effect;
        if (effect is AbilityEffect.Dash or AbilityEffect.Leap)
        {
            return;
        }

        Vector3 targetPos;
        var target = Get(e.Action.TargetId);
        if (target != null)
        {
            targetPos = target.Position;
        }
        else
        {
            // A zero aim point is treated as "no aim", so a non-unit cast aimed exactly at the
            // world origin does not turn the caster.
            if (e.Action.AimPoint == default)
            {
                return;
            }

            targetPos = e.Action.AimPoint;
        }

        var toward = targetPos - e.Position;
        // Turns only when the target is more than 0.3 m away horizontally (0.3 squared is 0.09),
        // which avoids a jittering heading when standing on top of the target.
        if ((toward.X * toward.X) + (toward.Z * toward.Z) > 0.09f)
        {
            e.Yaw = MathF.Atan2(toward.X, toward.Z);
        }
    }

    /// <summary>
    /// Drives the action through CastPoint, firing, Backswing and idle; an ability that no longer
    /// resolves clears the action.
    /// </summary>
    private void AdvanceAction(Entity e)
    {
        if (!e.Action.Busy)
        {
            return;
        }

        var def = AbilityDefs.Get(e.Abilities[e.Action.Slot]);
        if (def is null)
        {
            e.Action = default;
            return;
        }

        if (e.Action.Phase == ActionPhase.CastPoint)
        {
            FaceAction(e);

            // For example, with CastPointTicks 6 and a start at tick 100, ticks 100 to 105 wait
            // and tick 106 fires.
            if (Tick - e.Action.StartTick < def.CastPointTicks)
            {
                return;
            }

            // Unit-targeted casts fire at the target's current position.
            var aim = e.Action.AimPoint;
            // If the target has gone, the stored aim point is kept and Validate below reports
            // NoTarget.
            if (def.Targeting == Targeting.Unit)
            {
                var target = Get(e.Action.TargetId);
                if (target != null)
                {
                    aim = target.Position;
                }
            }

            var failure = Validate(e, def, e.Action.Slot, e.Action.TargetId, ref aim, atFire: true);
            if (failure != CastFailReason.None)
            {
                // Attack failures at fire time are silent, like auto-attack retries; either way
                // the action ends with no mana or cooldown spent.
                if (!def.IsAttack)
                {
                    Events.Add(new SimEvent { Type = SimEventType.CastFailed, Tick = Tick, A = e.Id, Ability = def.Id, Reason = (byte)failure });
                }

                e.Action = default;
                return;
            }

            // Cost and cooldown are paid only here, after the fire-time check passes, so an
            // interrupted or failed cast is free.
            e.Mana -= def.ManaCost;
            e.CooldownReadyTick[e.Action.Slot] = Tick + def.CooldownTicks;
            var targetId = e.Action.TargetId;
            Fire(e, def, targetId, aim);
            Events.Add(new SimEvent
            {
                Type = SimEventType.CastFired, Tick = Tick, A = e.Id, B = targetId,
                Ability = def.Id, Position = aim
            });
            // A dash or leap clears the action as it starts, so it takes no backswing.
            if (!e.Action.Busy)
            {
                return;
            }

            // StartTick is reset so the backswing length is counted from the firing tick.
            e.Action.Phase = ActionPhase.Backswing;
            e.Action.StartTick = Tick;
            // An ability with no backswing leaves the entity idle on the same tick it fires.
            if (def.BackswingTicks == 0)
            {
                e.Action = default;
            }

            return;
        }

        // A backswing ends once BackswingTicks have passed since firing.
        if (e.Action.Phase == ActionPhase.Backswing && Tick - e.Action.StartTick >= def.BackswingTicks)
        {
            e.Action = default;
        }
    }

    /// <summary>Resolves a cast at the end of its cast point.</summary>
    private void Fire(Entity e, AbilityDef def, uint targetId, Vector3 aim)
    {
        foreach (var status in def.OnSelf)
        {
            ApplyStatus(e, e, status, def.Id);
        }

        switch (def.Effect)
        {
            case AbilityEffect.Blink:
                DoBlink(e, def, aim);
                return;

            case AbilityEffect.Dash:
            case AbilityEffect.Leap:
                BeginDisplacement(e, def, aim);
                return;

            case AbilityEffect.Summon:
                DoSummon(e, def);
                return;
        }

        // Projectiles start at chest height above the caster's feet.
        var origin = e.Position + new Vector3(0f, ChestHeight, 0f);
        switch (def.Targeting)
        {
            case Targeting.Unit:
            {
                // The fire-time check in AdvanceAction already required this target to exist and
                // be alive, so it is used without a null check.
                var target = Get(targetId);
                var projectile = def.Projectile;
                if (projectile is not null && projectile.Kind == ProjectileKind.Tracking)
                {
                    // Only tracking projectiles are launched for unit casts, aimed from chest to
                    // the target's chest; any other unit ability lands instantly through ApplyHit.
                    SpawnProjectile(e, def, projectile, origin, Vector3.Normalize(target.Position + new Vector3(0f, ChestHeight, 0f) - origin), target.Id);
                    return;
                }

                ApplyHit(e, target, def);
                return;
            }

            case Targeting.Skillshot:
            {
                if (def.Projectile is not null)
                {
                    var projectile = def.Projectile;
                    if (projectile.Kind == ProjectileKind.GroundWave)
                    {
                        // A ground wave starts at the feet and moves only horizontally; Validate
                        // replaced any aim without a horizontal offset, so this vector has length
                        // to normalize.
                        var wavePlane = new Vector3(aim.X - e.Position.X, 0f, aim.Z - e.Position.Z);
                        SpawnProjectile(e, def, projectile, e.Position, Vector3.Normalize(wavePlane), 0u);
                        return;
                    }

                    // Other skillshot projectiles leave the chest along the pitch-capped
                    // direction; a skillshot ability without a projectile does nothing at this
                    // point.
                    SpawnProjectile(e, def, projectile, origin, SkillshotDirection(origin, aim), 0u);
                }

                break;
            }

            case Targeting.Point:
            {
                var projectile = def.Projectile;
                // A point-targeted ability acts only through a DelayedBlast; any other projectile
                // kind, or none, does nothing here.
                if (projectile is not null && projectile.Kind == ProjectileKind.DelayedBlast)
                {
                    SpawnBlast(e, def, projectile, aim);
                }

                break;
            }

            case Targeting.Self:
            {
                // Stomp: a circle or cone around the caster.
                if (def.Radius > 0f)
                {
                    if (def.ConeAngle > 0f)
                    {
                        ConeHit(e, def, e.Position, e.Yaw, def.Radius, def.ConeAngle);
                    }
                    else
                    {
                        AreaHit(e, def, e.Position, def.Radius);
                    }

                    // The Blast event is sent whether or not anything was inside the area.
                    Events.Add(new SimEvent { Type = SimEventType.Blast, Tick = Tick, A = e.Id, Ability = def.Id, Position = e.Position, Value = def.Radius });
                }

                break;
            }
        }
    }

    /// <summary>
    /// Direction of a skillshot from the caster's chest toward the aim point, with the
    /// pitch capped at MaxAimPitchDeg.
    /// </summary>
    public static Vector3 SkillshotDirection(Vector3 chest, Vector3 aimGround)
    {
        var direction = aimGround + new Vector3(0f, ChestHeight, 0f) - chest;
        var horizontal = MathF.Sqrt((direction.X * direction.X) + (direction.Z * direction.Z));
        if (horizontal < 0.0001f)
        {
            // An aim directly above or below the chest has no horizontal direction, so +Z is
            // returned.
            return Vector3.UnitZ;
        }

        var maxRise = horizontal * MathF.Tan(MaxAimPitchDeg * MathF.PI / 180f);
        direction.Y = Math.Clamp(direction.Y, -maxRise, maxRise);
        return Vector3.Normalize(direction);
    }

    /// <summary>
    /// A blink with no landing spot does nothing and sends no event, although the mana and cooldown
    /// were already charged when it fired.
    /// </summary>
    private void DoBlink(Entity e, AbilityDef def, Vector3 aim)
    {
        var from = e.Position;
        if (!FindBlinkLanding(Collision, Tuning, from, aim, out var dest))
        {
            return;
        }

        // Writes the mover directly with zero velocity and marks it grounded, so the next movement
        // step starts from rest at the landing spot.
        e.Mover.Position = dest;
        e.Mover.Velocity = Vector3.Zero;
        e.Mover.Grounded = true;
        Events.Add(new SimEvent { Type = SimEventType.Blinked, Tick = Tick, A = e.Id, Position = dest, Value = Vector3.Distance(from, dest), Ability = def.Id });

        if (def.Disjoints)
        {
            Disjoint(e);
        }
    }

    /// <summary>
    /// Displacement.Begin decides whether the dash or leap can start; on success the action is
    /// cleared, the caster faces the path, and DashStarted carries the duration in ticks.
    /// </summary>
    private void BeginDisplacement(Entity e, AbilityDef def, Vector3 aim)
    {
        if (!Displacement.Begin(def, e.Position, aim, e.Input.Move, e.Yaw, Tick, Collision, Tuning, out var dash))
        {
            return;
        }

        e.Dash = dash;
        e.Action = default;
        var planar = new Vector2(dash.To.X - dash.From.X, dash.To.Z - dash.From.Z);
        if (planar.LengthSquared() > 0.0001f)
        {
            e.Yaw = MathF.Atan2(planar.X, planar.Y);
        }

        Events.Add(new SimEvent { Type = SimEventType.DashStarted, Tick = Tick, A = e.Id, Ability = def.Id, Position = dash.To, Value = dash.EndTick - dash.StartTick });

        if (def.Disjoints)
        {
            Disjoint(e);
        }
    }

    /// <summary>Spawns summons in a ring around the caster, up to the live budget.</summary>
    private void DoSummon(Entity caster, AbilityDef def)
    {
        var alive = 0;
        foreach (var other in _entities)
        {
            if (other.SummonerId == caster.Id && !other.Dead)
            {
                alive++;
            }
        }

        var count = Math.Min(def.SummonCount, MaxSummonsPerCaster - alive);
        // Summons are three levels below the caster, but never below level 1; a level 2 caster
        // makes level 1 summons.
        var level = Math.Max(1, caster.Level - 3);

        for (int i = 0; i < count; i++)
        {
            // Slots are evenly spaced around a circle with a random shift of up to half a slot;
            // with count 3, the second summon falls between one third and one half of a turn.
            var angle = (i + (Rng.NextFloat() * 0.5f)) / Math.Max(1, count) * MathF.PI * 2f;
            var at = caster.Position + (new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle)) * 2.5f);
            // Each spot 2.5 m out is snapped onto ground found from 1.5 m above the caster's feet,
            // and a spot that is not free falls back to the caster's own position.
            if (Collision.GroundBelow(at.X, at.Z, caster.Position.Y + 1.5f, 6f, out var groundY, out _))
            {
                at.Y = groundY + Tuning.Skin;
            }
            if (!KinematicMover.IsFree(at, Tuning, Collision, 0.02f))
            {
                at = caster.Position;
            }

            var summonerId = caster.Id;
            // Spawning waits until RunDeferred at the end of the step, because this code runs
            // while _entities is being looped over; the lambda captures position, level and
            // summoner id as they are now.
            Defer(() =>
            {
                var spawned = Archetypes.Spawn(this, def.SummonKind, at, level, null);
                if (spawned == null)
                {
                    return;
                }

                spawned.SummonerId = summonerId;
                spawned.RespawnMode = RespawnMode.Despawn;
                Events.Add(new SimEvent { Type = SimEventType.Summoned, Tick = Tick, A = summonerId, B = spawned.Id, Position = at });
            });
        }
    }

    /// <summary>
    /// Runs only for entities that were dashing when their movement step began; before is the dash
    /// state from before that step, so its flags are still readable after the dash has ended.
    /// </summary>
    private void AfterDashStep(Entity e, in DashState before, DashStep result)
    {
        var def = AbilityDefs.Get(before.Ability);
        if (def is null)
        {
            return;
        }

        // A dash that stops on contact ends at the first hostile it touches and hits it.
        if (before.StopOnHostile)
        {
            // The contact check runs on every dash step, including the last one, and ends a dash
            // that is still moving; the hit uses the dash's own ability.
            var bump = FirstHostileInContact(e);
            if (bump != null)
            {
                if (e.Dash.Active)
                {
                    Displacement.End(ref e.Mover, ref e.Dash);
                }

                ApplyHit(e, bump, def);
                return;
            }
        }

        // Moving means the displacement is still travelling; any other result means it has
        // finished, which triggers the landing effect.
        if (result == DashStep.Moving)
        {
            return;
        }

        // Leap landing: area hit at the landing spot.
        if (before.Kind == DashKind.Leap && def.Radius > 0f)
        {
            AreaHit(e, def, e.Position, def.Radius);
            Events.Add(new SimEvent { Type = SimEventType.Blast, Tick = Tick, A = e.Id, Ability = def.Id, Position = e.Position, Value = def.Radius });
        }
    }

    /// <summary>Closest hostile (not an NPC) within contact distance on the same level.</summary>
    private Entity FirstHostileInContact(Entity e)
    {
        Entity first = null;
        // Equal distances favour the later entity because of the <= comparison.
        var firstDistance = ChargeContact;
        foreach (var other in _entities)
        {
            if (other == e || !IsHostile(e, other) || other.Kind == EntityKind.Npc || !BodiesOverlapVertically(e.Position, other.Position))
            {
                continue;
            }

            var distance = HorizontalDistance(e.Position, other.Position);
            if (distance <= firstDistance)
            {
                firstDistance = distance;
                first = other;
            }
        }

        return first;
    }

    /// <summary>
    /// Searches from the aim point back toward the start for the first walkable,
    /// unoccupied landing spot.
    /// </summary>
    public static bool FindBlinkLanding(CollisionWorld collision, MoverTuning tuning,
        Vector3 from, Vector3 aim, out Vector3 dest)
    {
        for (var step = 0; step <= 32; step++)
        {
            // Start at the far end so a clear landing keeps the whole blink.
            var t = 1f - (step / 32f);
            var probe = Vector3.Lerp(from, aim, t);
            // The ground is searched from 1 m above the higher of the probe and the start, down 12
            // m, so the search can find ledges higher than the start.
            var queryY = MathF.Max(probe.Y, from.Y) + 1f;
            if (collision.GroundBelow(probe.X, probe.Z, queryY, 12f, out var groundY, out var normal)
                && !(normal.Y < tuning.WalkableCos))
            {
                var land = new Vector3(probe.X, groundY + tuning.Skin, probe.Z);
                if (KinematicMover.IsFree(land, tuning, collision, 0.02f))
                {
                    dest = land;
                    return true;
                }
            }
        }

        // dest is still set when nothing is found, so callers get a defined value.
        dest = from;
        return false;
    }

    /// <summary>Clamps a ground-point aim to the cast range and drops it onto the ground.</summary>
    public static Vector3 ClampPointAim(CollisionWorld collision, Vector3 casterFeet, Vector3 aim, float range)
    {
        var planar = new Vector2(aim.X - casterFeet.X, aim.Z - casterFeet.Z);
        var length = planar.Length();
        if (length <= range || length < 0.0001f)
        {
            return aim;
        }

        // For example, a caster at the origin with an aim at (10, y, 0) and range 6 gets x 6 and z
        // 0, then a ground height under that point.
        planar *= range / length;
        var x = casterFeet.X + planar.X;
        var z = casterFeet.Z + planar.Y;
        var ceiling = casterFeet.Y + OverheadClearance;
        // Probes from 2 m above the higher of the aim and the feet, down 40 m, with the ceiling at
        // 2.2 above the caster; when no ground is found the caster's foot height is used.
        var y = collision.GroundBelow(x, z, MathF.Max(aim.Y, casterFeet.Y) + 2f, 40f, out var groundY, out _, ceiling)
            ? groundY
            : casterFeet.Y;
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Unit hit: cleanse, heal, slow, on-hit statuses, then (for non-friendly abilities)
    /// damage with crit and armor, and lifesteal.
    /// </summary>
    public void ApplyHit(Entity source, Entity target, AbilityDef def)
    {
        if (def.Cleanse)
        {
            Cleanse(target);
        }
        if (def.Heal > 0f)
        {
            HealFrom(source, target, def.Heal * source.DamageMult, def.Id);
        }
        if (def.SlowDuration > 0f)
        {
            ApplyStatus(source, target, new StatusApp(StatusType.Slow, def.SlowDuration, def.SlowFactor), def.Id);
        }

        foreach (var status in def.OnHit)
        {
            ApplyStatus(source, target, status, def.Id);
        }

        if (def.Filter == TargetFilter.Friendly)
        {
            return;
        }

        // For example, Damage 20 with DamageMult 1.5, equipment damage 5 and passive damage 2
        // gives 37; a crit doubles it to 74, and armor 50 cuts that to 74 × 100 / 150 ≈ 49.3.
        var damage = (def.Damage * source.DamageMult) + source.EquipAttackDamage + source.PassiveAttackDamageBonus;
        if (source.EquipCritChance > 0f && Rng.NextFloat() < source.EquipCritChance)
        {
            damage *= 2f;
        }

        var armor = target.EquipArmor + target.PassiveArmorBonus;
        if (armor > 0f)
        {
            damage *= ArmorConstant / (ArmorConstant + armor);
        }

        var dealt = ApplyDamage(source, target, damage, def.Id);
        // Ability lifesteal heals a fraction of the health actually lost, so damage taken by
        // shields or past zero health returns nothing.
        if (def.Lifesteal > 0f && dealt > 0f)
        {
            Heal(source, dealt * def.Lifesteal);
        }
    }

    /// <summary>
    /// Hits every entity that passes InArea, which can include the source when the ability's filter
    /// accepts it.
    /// </summary>
    public void AreaHit(Entity source, AbilityDef def, Vector3 center, float radius)
    {
        foreach (var target in _entities)
        {
            if (InArea(source, def, target, center, radius))
            {
                ApplyHit(source, target, def);
            }
        }
    }

    public void ConeHit(Entity source, AbilityDef def, Vector3 center, float yaw, float radius, float coneDeg)
    {
        // Yaw 0 points along +Z, the same convention as the rest of the class.
        var forward = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        foreach (var target in _entities)
        {
            if (!InArea(source, def, target, center, radius))
            {
                continue;
            }

            var offset = new Vector2(target.Position.X - center.X, target.Position.Z - center.Z);
            var distance = offset.Length();
            // A body within one hit radius of the centre is always hit, since its angle from the
            // centre is not meaningful that close.
            if (distance > UnitHitRadius)
            {
                // The body's angular half-width widens the cone for each target.
                var cos = Vector2.Dot(offset / distance, forward);
                // For example, a body 2 m away has a half-width of asin(0.225), about 13°, so with
                // a 60° cone its centre may be up to about 43° off forward and still be hit.
                var bodyAngle = MathF.Asin(MathF.Min(1f, UnitHitRadius / distance));
                if (MathF.Acos(Math.Clamp(cos, -1f, 1f)) - bodyAngle > coneDeg * 0.5f * MathF.PI / 180f)
                {
                    continue;
                }
            }

            ApplyHit(source, target, def);
        }
    }

    /// <summary>
    /// Uses the same rules as the ability filter, a horizontal reach of radius plus body radius,
    /// and a vertical band: the feet must not be above the top of the band and the head must not be
    /// below its bottom.
    /// </summary>
    private bool InArea(Entity source, AbilityDef def, Entity t, Vector3 center, float radius)
    {
        if (!PassesFilter(source, t, def.Filter))
        {
            return false;
        }

        if (HorizontalDistance(center, t.Position) > radius + UnitHitRadius)
        {
            return false;
        }

        var feetY = t.Position.Y;
        return !(feetY > center.Y + AbilityDefs.AoeHeightBand) && !(feetY + UnitHeight < center.Y - AbilityDefs.AoeHeightBand);
    }

    /// <summary>
    /// A duration of 1e6 seconds or more is permanent, and anything shorter lasts at least one
    /// tick; an evading target accepts only statuses it applies to itself.
    /// </summary>
    public void ApplyStatus(Entity source, Entity target, StatusApp s, ushort ability = 0)
    {
        if (target.Dead || s.Duration <= 0f)
        {
            return;
        }

        if (target.Evading && source != target)
        {
            return;
        }

        var index = (int)s.Type;
        var until = s.Duration >= 1e6f ? Statuses.Permanent : Tick + Math.Max(1, SimConfig.Ticks(s.Duration));
        var active = Tick < target.StatusUntil[index];
        var value = s.Value;
        // For example, a 0.5 slow running until tick 200 and a new 0.7 slow until tick 150 leave
        // factor 0.5 until tick 200.
        if (active)
        {
            // Slows keep the strongest (lowest) factor, everything else the highest value.
            var current = target.StatusValue[index];
            value = s.Type == StatusType.Slow ? MathF.Min(current, value) : MathF.Max(current, value);
        }

        // A refresh never shortens the expiry; an expired entry is overwritten outright, its value
        // included.
        target.StatusUntil[index] = Math.Max(active ? target.StatusUntil[index] : 0, until);
        target.StatusValue[index] = value;

        // A stun interrupts any action, with CastCancelled if it was still in its cast point.
        if (s.Type == StatusType.Stun && target.Action.Busy)
        {
            CancelAction(target);
        }

        // Value reports the requested duration in seconds, not the merged expiry.
        Events.Add(new SimEvent
        {
            Type = SimEventType.StatusApplied, Tick = Tick, A = source?.Id ?? 0u, B = target.Id,
            Ability = ability, Reason = (byte)s.Type, Value = s.Duration, Position = target.Position
        });
    }

    /// <summary>
    /// Zeroes every status's expiry tick and value, which is what Kill and Revive use to reset an
    /// entity.
    /// </summary>
    public void ClearStatuses(Entity e)
    {
        Array.Clear(e.StatusUntil);
        Array.Clear(e.StatusValue);
    }

    /// <summary>
    /// The event reports the health actually gained after the cap; source is read for its Id, so it
    /// must not be null.
    /// </summary>
    public void HealFrom(Entity source, Entity target, float amount, ushort ability)
    {
        if (target.Dead || amount <= 0f)
        {
            return;
        }

        var before = target.Hp;
        // A target already at full health gains nothing but still produces a Healed event with
        // value 0.
        target.Hp = MathF.Min(target.MaxHp, target.Hp + amount);
        Events.Add(new SimEvent
        {
            Type = SimEventType.Healed, Tick = Tick, A = source.Id, B = target.Id,
            Ability = ability, Value = target.Hp - before, Position = target.Position
        });
    }

    /// <summary>
    /// Ends only slow, root and stun by zeroing their expiry; their values and every other status
    /// stay as they were.
    /// </summary>
    public void Cleanse(Entity e)
    {
        foreach (var type in new[] { StatusType.Slow, StatusType.Root, StatusType.Stun })
        {
            e.StatusUntil[(int)type] = 0;
        }
    }

    /// <summary>
    /// Plain capped heal with no event, used for lifesteal and potions.
    /// </summary>
    public void Heal(Entity e, float amount)
    {
        if (e.Dead || amount <= 0f)
        {
            return;
        }

        e.Hp = MathF.Min(e.MaxHp, e.Hp + amount);
    }

    /// <summary>
    /// Applies damage after damage reduction and shields; returns the health actually lost.
    /// </summary>
    public float ApplyDamage(Entity source, Entity target, float amount, ushort ability)
    {
        if (target.Dead || amount <= 0f || target.Evading)
        {
            return 0f;
        }

        var reduction = target.StatusOf(StatusType.DamageReduction, Tick);
        if (reduction > 0f)
        {
            // For example, a reduction of 0.95 is capped at 0.9, so 100 incoming becomes 10.
            amount *= 1f - MathF.Min(reduction, 0.9f);
        }

        var absorbed = 0f;
        if (target.Has(StatusType.Shield, Tick))
        {
            var shield = (int)StatusType.Shield;
            // The shield's remaining strength is its status value; a shield worn down to 0.01 or
            // less is switched off by zeroing its expiry.
            absorbed = MathF.Min(target.StatusValue[shield], amount);
            target.StatusValue[shield] -= absorbed;
            amount -= absorbed;
            if (target.StatusValue[shield] <= 0.01f)
            {
                target.StatusUntil[shield] = 0;
            }
        }

        // Health drops by the full amount and may go below zero, while the return value is capped;
        // for example, 50 damage against 40 health returns 40 and leaves -10 until Kill sets it to
        // 0.
        var dealt = MathF.Min(amount, target.Hp);
        target.Hp -= amount;

        // Player-versus-player damage marks the source as aggressor for AggressorTicks.
        if (source != null && source.Faction == Faction.Players && target.Faction == Faction.Players)
        {
            source.AggressorUntilTick = Tick + AggressorTicks;
        }

        if (source != null && source != target)
        {
            // Credit counts damage before shield absorption, so hits into a shield still earn a
            // share of experience and loot.
            Credit(target, source.Id, amount + absorbed);
        }

        Events.Add(new SimEvent
        {
            Type = SimEventType.Damage, Tick = Tick, A = source?.Id ?? 0u, B = target.Id,
            Ability = ability, Value = amount, Reason = (byte)(absorbed > 0f ? 1 : 0),
            Position = target.Position + new Vector3(0f, UnitHeight, 0f)
        });

        // Status lifesteal uses the status value as the fraction of health actually lost.
        if (source != null && dealt > 0f && source.Has(StatusType.Lifesteal, Tick))
        {
            Heal(source, dealt * source.StatusValue[(int)StatusType.Lifesteal]);
        }

        if (target.Hp <= 0f)
        {
            Kill(target, source?.Id ?? 0u);
        }

        return dealt;
    }

    /// <summary>
    /// Accumulates damage per source id, merging repeat hits into one entry; contributors are
    /// stored as structs, so each entry is copied, changed and written back.
    /// </summary>
    private static void Credit(Entity target, uint sourceId, float amount)
    {
        var contributors = target.Contributors;
        for (int i = 0; i < contributors.Count; i++)
        {
            if (contributors[i].Id == sourceId)
            {
                var credit = contributors[i];
                credit.Amount += amount;
                contributors[i] = credit;
                return;
            }
        }

        contributors.Add(new DamageCredit { Id = sourceId, Amount = amount });
    }

    /// <summary>
    /// A second call on a dead entity does nothing. Killer 0 means no killer, as with lava or
    /// falling out of the world.
    /// </summary>
    public void Kill(Entity e, uint killer)
    {
        if (e.Dead)
        {
            return;
        }

        e.Dead = true;
        e.Hp = 0f;
        e.Action = default;
        e.AttackTarget = 0u;
        e.Dash = default;
        e.Mover.Velocity = Vector3.Zero;
        // Despawn-mode entities keep their corpse for CorpseTicks; others get a respawn delay by
        // kind, with anything that is not a player or dummy using the monster delay.
        e.RespawnTick = Tick + (e.RespawnMode == RespawnMode.Despawn
            ? CorpseTicks
            : e.Kind switch
            {
                EntityKind.Player => PlayerRespawnTicks,
                EntityKind.Dummy => DummyRespawnTicks,
                _ => MonsterRespawnTicks
            });
        Events.Add(new SimEvent { Type = SimEventType.Died, Tick = Tick, A = killer, B = e.Id, Position = e.Position });
        // Tracking shots aimed at the corpse fizzle, statuses end, and every entity that held it
        // as attack target lets go before rewards are handed out.
        Disjoint(e);
        ClearStatuses(e);
        foreach (var other in _entities)
        {
            if (other.AttackTarget == e.Id)
            {
                other.AttackTarget = 0u;
            }
        }

        OnKilled(e, killer);
    }

    /// <summary>
    /// Dead entities either respawn when due or, for Despawn mode, are queued once for removal;
    /// other modes stay dead. Living entities regenerate and may take lava damage.
    /// </summary>
    private void StepVitals()
    {
        foreach (var e in _entities)
        {
            if (e.Dead)
            {
                if (Tick >= e.RespawnTick)
                {
                    if (e.RespawnMode == RespawnMode.Auto)
                    {
                        Respawn(e);
                    }
                    else if (e.RespawnMode == RespawnMode.Despawn && e.RespawnTick != int.MaxValue)
                    {
                        // RespawnTick is set to int.MaxValue so the despawn is queued only once,
                        // even though the removal waits until the end of the step.
                        e.RespawnTick = int.MaxValue;
                        QueueDespawn(e.Id);
                    }
                }

                continue;
            }

            // Regeneration rates are per second, scaled by the tick length and capped at the
            // maximum.
            e.Hp = MathF.Min(e.MaxHp, e.Hp + (e.HpRegen * SimConfig.Dt));
            e.Mana = MathF.Min(e.MaxMana, e.Mana + (e.ManaRegen * SimConfig.Dt));
            if (Tick % LavaPulseTicks == 0 && OnLava(e))
            {
                // Lava damage has no source, so it earns no credit and a death from it has killer
                // 0.
                ApplyDamage(null, e, e.MaxHp * LavaFractionPerPulse, AbilityDefs.LavaBurn);
            }
        }
    }

    private bool OnLava(Entity e)
    {
        // Only grounded players and monsters burn; the ray starts 0.4 above the feet and reaches
        // 0.6 below them.
        if (e.Kind is not (EntityKind.Player or EntityKind.Monster) || !e.Mover.Grounded)
        {
            return false;
        }

        return Collision.RayCast(e.Position + new Vector3(0f, 0.4f, 0f), -Vector3.UnitY, 1f, out var hit)
            && Collision.SurfaceOf(hit.Triangle) == SurfaceType.Lava;
    }

    private void Respawn(Entity e)
    {
        Revive(e, e.HomePosition);
    }

    /// <summary>
    /// Also moves HomePosition to the revive point, so later automatic respawns happen there; the
    /// mover is rebuilt at that spot with a fresh state.
    /// </summary>
    public void Revive(Entity e, Vector3 at)
    {
        e.Dead = false;
        e.Evading = false;
        e.HomePosition = at;
        e.Hp = e.MaxHp;
        e.Mana = e.MaxMana;
        e.Mover = MoverState.At(at);
        e.Dash = default;
        e.Action = default;
        e.Contributors.Clear();
        ClearStatuses(e);
        if (e.Kind == EntityKind.Player)
        {
            // Players come back with at least RespawnPotions of each potion kind; larger counts
            // are kept.
            e.HealthPotions = Math.Max(e.HealthPotions, Progression.RespawnPotions);
            e.ManaPotions = Math.Max(e.ManaPotions, Progression.RespawnPotions);
        }

        Events.Add(new SimEvent { Type = SimEventType.Respawned, Tick = Tick, A = e.Id, Position = at });
    }

    /// <summary>Round-robin loot owner within the current party scratch list.</summary>
    private Entity NextInTurn(uint partyId)
    {
        _partyLootTurn.TryGetValue(partyId, out var turn);
        _partyLootTurn[partyId] = turn + 1;
        return _partyScratch[turn % _partyScratch.Count];
    }

    /// <summary>
    /// Player deaths cost experience and may pay a PvP bounty; non-player deaths hand out
    /// experience, gold and loot from the archetype. Contributors are cleared on every path.
    /// </summary>
    private void OnKilled(Entity dead, uint killerId)
    {
        if (dead.Kind == EntityKind.Player)
        {
            var penalty = Progression.DeathPenalty(dead.Level, dead.Xp);
            if (penalty > 0)
            {
                dead.Xp -= penalty;
                Events.Add(new SimEvent { Type = SimEventType.XpGained, Tick = Tick, A = dead.Id, Value = -penalty, Position = dead.Position });
            }

            var killer = Get(killerId);
            // Only a human-controlled player other than the victim collects the bounty: at least
            // the minimum reward, with the victim's bounty reset and the killer's raised.
            if (killer != null && killer.Kind == EntityKind.Player && killer.Brain == null && killer != dead)
            {
                dead.PvpDeaths++;
                killer.PvpKills++;
                var bounty = Math.Max(dead.Bounty, Progression.MinPvpBountyReward);
                dead.Bounty = 0;
                killer.Bounty += Progression.BountyPerKill;
                GrantGold(killer, bounty, dead.Id);
            }

            dead.Contributors.Clear();
            return;
        }

        var archetype = Archetypes.Get(dead.Archetype);
        // A kill with no credited damage, such as one by lava alone, gives no rewards.
        if (archetype is null || dead.Contributors.Count == 0)
        {
            dead.Contributors.Clear();
            return;
        }

        var totalDamage = 0f;
        foreach (var credit in dead.Contributors)
        {
            totalDamage += credit.Amount;
        }

        // Experience is shared by damage dealt, then split across nearby party members.
        var xp = Progression.MonsterXp(archetype.XpReward, dead.Level);
        _xpScratch.Clear();
        if (xp > 0 && totalDamage > 0f)
        {
            foreach (var credit in dead.Contributors)
            {
                var contributor = Get(credit.Id);
                if (contributor == null || contributor.Kind != EntityKind.Player || contributor.Brain != null)
                {
                    continue;
                }

                // For example, 100 experience with credits of 60 and 40 gives shares of 60 and 40,
                // before the party split and the level-gap scaling.
                var share = xp * credit.Amount / totalDamage;
                if (contributor.PartyId == 0u)
                {
                    AddXpShare(contributor, share);
                    continue;
                }

                var recipients = 0;
                foreach (var member in _entities)
                {
                    if (IsPartyRecipient(member, contributor, dead))
                    {
                        recipients++;
                    }
                }

                // A contributor who is dead and has no living party member nearby still keeps
                // their own share.
                if (recipients == 0)
                {
                    AddXpShare(contributor, share);
                }
                else
                {
                    foreach (var member in _entities)
                    {
                        if (IsPartyRecipient(member, contributor, dead))
                        {
                            // The share is split equally among living party members within range,
                            // the contributor included while alive.
                            AddXpShare(member, share / recipients);
                        }
                    }
                }
            }
        }

        foreach (var (who, amount) in _xpScratch)
        {
            // Shares merged per player are scaled by the level gap and rounded, with at least 1;
            // each recipient advances kill quests once per kill.
            var scaled = (int)MathF.Round(amount * Progression.LevelGapFactor(who.Level, dead.Level));
            GrantXp(who, Math.Max(1, scaled), dead.Id);
            NoteQuestKill(who, archetype.Key);
        }

        // The looter is the killing player, or else the player who dealt the most damage.
        var looter = Get(killerId);
        // A killer that is not a human-controlled player (a summon, a monster, lava) passes
        // looting to the human player with the largest credit; ties go to the one listed first,
        // because the comparison is strict.
        if (looter == null || looter.Kind != EntityKind.Player || looter.Brain != null)
        {
            looter = null;
            var best = 0f;
            foreach (var credit in dead.Contributors)
            {
                if (credit.Amount > best)
                {
                    var candidate = Get(credit.Id);
                    if (candidate != null && candidate.Kind == EntityKind.Player && candidate.Brain == null)
                    {
                        best = credit.Amount;
                        looter = candidate;
                    }
                }
            }
        }

        _partyScratch.Clear();
        if (looter != null)
        {
            _partyScratch.Add(looter);
            if (looter.PartyId != 0u)
            {
                foreach (var member in _entities)
                {
                    if (member != looter && IsPartyRecipient(member, looter, dead))
                    {
                        _partyScratch.Add(member);
                    }
                }
            }

            // Sorting by id fixes the round-robin order whatever the order of the entity list.
            _partyScratch.Sort((a, b) => a.Id.CompareTo(b.Id));
        }

        if (looter != null && archetype.GoldMax > 0)
        {
            // The gold is split evenly and the looter gets the remainder; for example, 10 gold
            // among three members gives 3, 3 and 4.
            var gold = (int)MathF.Round(Rng.Range(archetype.GoldMin, archetype.GoldMax + 0.999f) * Progression.GoldLevelMult(dead.Level));
            var each = gold / _partyScratch.Count;
            var remainder = gold - (each * _partyScratch.Count);
            foreach (var member in _partyScratch)
            {
                var amount = each + (member == looter ? remainder : 0);
                if (amount > 0)
                {
                    GrantGold(member, amount, dead.Id);
                }
            }
        }

        if (looter != null)
        {
            // Bosses roll their table once per party member; others once for the looter.
            _lootScratch.Clear();
            if (archetype.IsBoss)
            {
                _lootScratch.AddRange(_partyScratch);
            }
            else
            {
                _lootScratch.Add(looter);
            }

            var dropIndex = 0;
            foreach (var receiver in _lootScratch)
            {
                foreach (var entry in archetype.LootTable)
                {
                    if (Rng.NextFloat() >= entry.Chance)
                    {
                        continue;
                    }

                    // Boss drops belong to the member whose roll produced them; other drops rotate
                    // through the party via NextInTurn, or all go to the looter when alone.
                    var owner = archetype.IsBoss || _partyScratch.Count <= 1 ? receiver : NextInTurn(looter.PartyId);
                    // For example, a minimum of 2 and a maximum of 4 adds floor(roll × 3), which
                    // is 2, 3 or 4 for rolls below 1.
                    var count = entry.MaxCount <= entry.MinCount
                        ? entry.MinCount
                        : entry.MinCount + (int)(Rng.NextFloat() * (entry.MaxCount - entry.MinCount + 1));
                    // Boss drops spread out on a spiral, at 2.4 rad and 0.25 m more per drop
                    // starting from 0.8 m, so the third drop sits about 1.3 m out at 4.8 rad;
                    // other drops land on the corpse.
                    var at = _lootScratch.Count > 1 || archetype.IsBoss
                        ? dead.Position + (new Vector3(MathF.Sin(dropIndex * 2.4f), 0f, MathF.Cos(dropIndex * 2.4f)) * (0.8f + (0.25f * dropIndex)))
                        : dead.Position;
                    dropIndex++;
                    SpawnLootDrop(at, entry.ItemId, count, owner.Id);
                }
            }
        }

        dead.Contributors.Clear();
    }

    /// <summary>A living human player in the contributor's party, within 30 m of the kill.</summary>
    private bool IsPartyRecipient(Entity m, Entity contributor, Entity dead)
    {
        return m.Kind == EntityKind.Player
            && m.Brain == null
            && m.PartyId == contributor.PartyId
            && !m.Dead
            && (m == contributor || HorizontalDistance(m.Position, dead.Position) <= Progression.PartyShareRange);
    }

    /// <summary>
    /// Merges shares per player, so someone credited both directly and through the party split gets
    /// one combined grant.
    /// </summary>
    private void AddXpShare(Entity who, float xp)
    {
        for (int i = 0; i < _xpScratch.Count; i++)
        {
            if (_xpScratch[i].Item1 == who)
            {
                _xpScratch[i] = (who, _xpScratch[i].Item2 + xp);
                return;
            }
        }

        _xpScratch.Add((who, xp));
    }

    /// <summary>
    /// Players already at the maximum level gain nothing; several level-ups can happen in one
    /// grant, each restoring health and mana in full.
    /// </summary>
    public void GrantXp(Entity e, int amount, uint source = 0u)
    {
        if (amount <= 0 || e.Level >= Progression.MaxLevel)
        {
            return;
        }

        e.Xp += amount;
        Events.Add(new SimEvent { Type = SimEventType.XpGained, Tick = Tick, A = e.Id, B = source, Value = amount, Position = e.Position });

        // For example, at level 3 with 90 of 100 experience, a grant of 150 gives level 4 with 140
        // left over, which is then checked against the level 4 threshold.
        while (e.Level < Progression.MaxLevel && e.Xp >= Progression.XpToNext(e.Level))
        {
            e.Xp -= Progression.XpToNext(e.Level);
            Archetypes.ApplyLevel(e, e.Level + 1);
            e.Hp = e.MaxHp;
            e.Mana = e.MaxMana;
            if (e.Kind == EntityKind.Player)
            {
                e.PassivePoints += Progression.PassivePointsPerLevel;
            }

            Events.Add(new SimEvent { Type = SimEventType.LevelUp, Tick = Tick, A = e.Id, Value = e.Level, Position = e.Position });
        }

        // Experience left over on reaching the maximum level is discarded.
        if (e.Level >= Progression.MaxLevel)
        {
            e.Xp = 0;
        }
    }

    public void GrantGold(Entity e, int amount, uint source = 0u)
    {
        if (amount <= 0)
        {
            return;
        }

        e.Gold += amount;
        Events.Add(new SimEvent { Type = SimEventType.GoldGained, Tick = Tick, A = e.Id, B = source, Value = amount, Position = e.Position });
    }

    /// <summary>
    /// Id 0 and unknown ids both give null.
    /// </summary>
    public Entity Get(uint id)
    {
        if (id == 0u || !_byId.TryGetValue(id, out var entity))
        {
            return null;
        }

        return entity;
    }

    /// <summary>
    /// Ids are handed out in ascending order and are never reused by this class; the input starts
    /// empty, stamped with the current tick.
    /// </summary>
    public Entity Spawn(EntityKind kind, Vector3 feet, Faction faction, string name = "")
    {
        var entity = new Entity
        {
            Id = _nextId++,
            Kind = kind,
            Faction = faction,
            Name = name,
            Mover = MoverState.At(feet),
            HomePosition = feet
        };
        entity.Input = InputCmd.Empty((uint)Tick);
        _entities.Add(entity);
        _byId[entity.Id] = entity;
        return entity;
    }

    /// <summary>
    /// Removing from _entities while another loop here is enumerating it would break that
    /// enumeration, so code inside a step uses QueueDespawn instead.
    /// </summary>
    public void Despawn(uint id)
    {
        if (!_byId.Remove(id, out var entity))
        {
            return;
        }

        _entities.Remove(entity);
        Events.Add(SimEvent.Despawned(Tick, id));
    }

    /// <summary>
    /// Input for an unknown id is ignored. The command replaces the previous one whole, and Step
    /// later clears only its one-shot parts.
    /// </summary>
    public void SetInput(uint id, in InputCmd cmd)
    {
        if (_byId.TryGetValue(id, out var entity))
        {
            entity.Input = cmd;
        }
    }

    public void AlignTick(int tick)
    {
        Tick = tick;
    }

    /// <summary>
    /// The order matters: brains write inputs before orders are read, movement follows casting so
    /// cast locks apply, and deferred spawns and despawns run after all stepping.
    /// </summary>
    public void Step()
    {
        Events.Clear();
        Tick++;

        foreach (var e in _entities)
        {
            // Only living entities with a brain think, and they do so before any orders are
            // processed, so their input takes effect this same tick.
            if (e.Brain != null && e.Alive)
            {
                e.Brain.Think(this, e);
            }
        }

        StepCombatOrders();
        foreach (var e in _entities)
        {
            StepMovement(e);
        }

        SeparateUnits();
        StepProjectiles();
        StepVitals();
        StepLoot();
        StepResourceNodes();
        RunDeferred();

        // One-shot inputs are consumed each tick.
        foreach (var e in _entities)
        {
            // Move and the target persist until the next SetInput.
            e.Input.Buttons = InputButtons.None;
            e.Input.CastSlot = InputCmd.NoCast;
            e.Input.ItemSlot = InputCmd.NoItem;
        }
    }

    public void Defer(Action action)
    {
        _deferred.Add(action);
    }

    public void QueueDespawn(uint id)
    {
        _deferred.Add(() => Despawn(id));
    }

    /// <summary>
    /// An index loop that rereads Count, so actions queued by a deferred action also run in this
    /// pass before the list is cleared.
    /// </summary>
    private void RunDeferred()
    {
        for (int i = 0; i < _deferred.Count; i++)
        {
            _deferred[i]();
        }

        _deferred.Clear();
    }

    /// <summary>
    /// For example, SpeedScale 1 plus an equipment bonus of 0.1, under a status factor of 0.7,
    /// gives 0.77.
    /// </summary>
    public float MoveSpeedOf(Entity e)
    {
        return (e.SpeedScale + e.EquipMoveSpeedBonus) * Statuses.SpeedFactor(e.StatusUntil, e.StatusValue, Tick);
    }

    private void StepMovement(Entity e)
    {
        if (e.Dead || e.Kind == EntityKind.Dummy)
        {
            return;
        }

        var move = e.Input.Move;
        var jump = e.Input.Has(InputButtons.Jump);
        var wasDashing = e.Dash.Active;
        var dashBefore = e.Dash;
        // Spell cast points and immobility lock movement, but attack windups do not, so attackers
        // can reposition mid-swing.
        var locked = (e.Action.Phase == ActionPhase.CastPoint && !IsAttackAction(e)) || Statuses.Immobile(e.StatusUntil, Tick);
        // The dash state is passed by ref, so it may end inside this call; that is why the state
        // from before the step was copied above.
        var result = Displacement.StepMotion(ref e.Mover, ref e.Dash, move, jump, locked, MoveSpeedOf(e), Tick, Tuning, Collision);
        if (wasDashing)
        {
            AfterDashStep(e, in dashBefore, result);
        }
        else if (!locked && move.LengthSquared() > 0.01f && !e.Action.Busy)
        {
            // Move input is planar, with its Y meaning world Z, so this matches the yaw convention
            // of sine to X and cosine to Z; the body faces its movement only when no action is
            // running.
            e.Yaw = MathF.Atan2(move.X, move.Y);
        }

        if (e.Mover.Position.Y < KillY)
        {
            Kill(e, 0u);
        }
    }

    /// <summary>
    /// Pushes overlapping bodies apart, sweeping along X. Players in a safe zone do not
    /// push each other.
    /// </summary>
    private void SeparateUnits()
    {
        _bodies.Clear();
        foreach (var e in _entities)
        {
            if (!e.Dead && !e.Dash.Active
                && e.Kind is EntityKind.Player or EntityKind.Monster or EntityKind.Npc or EntityKind.Dummy)
            {
                _bodies.Add(e);
            }
        }

        _bodies.Sort(ByX);
        for (int i = 0; i < _bodies.Count; i++)
        {
            var first = _bodies[i];
            for (int j = i + 1; j < _bodies.Count; j++)
            {
                var second = _bodies[j];
                if (second.Position.X - first.Position.X > 1.54f)
                {
                    break;
                }

                if (first.Kind == EntityKind.Player && second.Kind == EntityKind.Player
                    && (Zones.IsIn(first.Position, ZoneKind.Safe) || Zones.IsIn(second.Position, ZoneKind.Safe)))
                {
                    continue;
                }

                var firstWeight = UnitCollision.WeightOf(first.Kind, first.Mover.Velocity);
                var secondWeight = UnitCollision.WeightOf(second.Kind, second.Mover.Velocity);
                // Each side's push is computed against the other's position as sent in snapshots,
                // and each call keeps only the push of the body using its own true position.
                var firstSent = UnitCollision.AsSentInSnapshots(first.Position);
                var secondSent = UnitCollision.AsSentInSnapshots(second.Position);
                var pushFirst = UnitCollision.Separate(first.Position, first.BodyRadius, firstWeight, first.Id, secondSent, second.BodyRadius, secondWeight, second.Id, out var firstPush, out var unused);
                var pushSecond = UnitCollision.Separate(firstSent, first.BodyRadius, firstWeight, first.Id, second.Position, second.BodyRadius, secondWeight, second.Id, out unused, out var secondPush);
                if (pushFirst)
                {
                    Shove(first, firstPush);
                }
                if (pushSecond)
                {
                    Shove(second, secondPush);
                }
            }
        }
    }

    /// <summary>
    /// Pushes shorter than 1e-4 m are ignored, and a push into blocked space is dropped whole,
    /// never shortened.
    /// </summary>
    private void Shove(Entity e, Vector3 push)
    {
        if (push.LengthSquared() < 1e-08f)
        {
            return;
        }

        var to = e.Mover.Position + push;
        if (KinematicMover.IsFree(to, Tuning, Collision, 0.02f))
        {
            e.Mover.Position = to;
        }
    }

    public static float YawToward(Vector3 from, Vector3 to)
    {
        return MathF.Atan2(to.X - from.X, to.Z - from.Z);
    }

    /// <summary>
    /// Needs the recipe's level and every ingredient across all stacks before anything is removed;
    /// for example, 3 ore for two crafts needs 6. A result that does not fit is undone by returning
    /// the ingredients.
    /// </summary>
    public CraftError Craft(Entity e, string recipeId, int times = 1)
    {
        var recipe = Recipes.Get(recipeId);
        if (recipe is null)
        {
            return CraftError.NotFound;
        }

        if (e.Level < recipe.RequiredLevel)
        {
            return CraftError.LevelTooLow;
        }

        times = Math.Max(1, times);
        foreach (var ingredient in recipe.Ingredients)
        {
            var have = 0;
            foreach (var stack in e.Inventory)
            {
                if (stack.ItemId == ingredient.ItemId)
                {
                    have += stack.Count;
                }
            }

            if (have < ingredient.Count * times)
            {
                return CraftError.MissingIngredients;
            }
        }

        foreach (var ingredient in recipe.Ingredients)
        {
            RemoveItem(e, ingredient.ItemId, ingredient.Count * times);
        }

        if (GiveItem(e, recipe.ResultItemId, recipe.ResultCount * times) != ItemError.None)
        {
            // Give the ingredients back.
            foreach (var ingredient in recipe.Ingredients)
            {
                GiveItem(e, ingredient.ItemId, ingredient.Count * times);
            }

            return CraftError.InventoryFull;
        }

        return CraftError.None;
    }

    /// <summary>
    /// All or nothing: a trial run on a copy of the inventory rejects an amount that cannot fit
    /// entirely, and only then is the real inventory changed. A count of zero or less reports
    /// UnknownItem.
    /// </summary>
    public ItemError GiveItem(Entity e, ushort itemId, int count = 1)
    {
        if (count <= 0)
        {
            return ItemError.UnknownItem;
        }

        var def = Items.Get(itemId);
        if (def is null)
        {
            return ItemError.UnknownItem;
        }

        // A trial run on a copy comes first, so an amount that does not all fit adds nothing.
        if (!AddTo(new List<ItemStack>(e.Inventory), def, count))
        {
            return ItemError.InventoryFull;
        }

        var requested = count;
        if (def.MaxStack > 1)
        {
            // Top up existing stacks first.
            for (int i = 0; i < e.Inventory.Count && count > 0; i++)
            {
                if (e.Inventory[i].ItemId != itemId)
                {
                    continue;
                }

                var room = def.MaxStack - e.Inventory[i].Count;
                if (room > 0)
                {
                    var add = Math.Min(room, count);
                    var stack = e.Inventory[i];
                    stack.Count += add;
                    e.Inventory[i] = stack;
                    count -= add;
                }
            }
        }

        // For example, MaxStack 20, 45 items and an existing stack of 15: the top-up adds 5, then
        // new stacks of 20 and 20 are made.
        while (count > 0)
        {
            if (e.Inventory.Count >= InventoryCapacity)
            {
                return ItemError.InventoryFull;
            }

            var size = def.MaxStack <= 1 ? 1 : Math.Min(def.MaxStack, count);
            e.Inventory.Add(new ItemStack { ItemId = itemId, Count = size });
            count -= size;
        }

        // Quest collection counts the whole amount given, once the items are in.
        NoteQuestCollect(e, def.Key, requested);
        return ItemError.None;
    }

    /// <summary>
    /// Checks the total across stacks first, so nothing is removed unless all of it can be; stacks
    /// are drained from the end of the list, and empty ones are removed.
    /// </summary>
    public ItemError RemoveItem(Entity e, ushort itemId, int count = 1)
    {
        if (count <= 0)
        {
            return ItemError.UnknownItem;
        }

        var have = 0;
        foreach (var stack in e.Inventory)
        {
            if (stack.ItemId == itemId)
            {
                have += stack.Count;
            }
        }

        if (have < count)
        {
            return ItemError.NotInInventory;
        }

        for (int i = e.Inventory.Count - 1; i >= 0 && count > 0; i--)
        {
            if (e.Inventory[i].ItemId != itemId)
            {
                continue;
            }

            var stack = e.Inventory[i];
            var take = Math.Min(stack.Count, count);
            stack.Count -= take;
            count -= take;
            if (stack.Count <= 0)
            {
                e.Inventory.RemoveAt(i);
            }
            else
            {
                e.Inventory[i] = stack;
            }
        }

        return ItemError.None;
    }

    /// <summary>
    /// Takes one item from the first matching stack, puts it in the slot, returns the item
    /// previously there to the inventory through GiveItem, then recomputes equipment stats.
    /// </summary>
    public ItemError EquipItem(Entity e, ushort itemId)
    {
        if (e.Dead)
        {
            return ItemError.Dead;
        }

        var def = Items.Get(itemId);
        if (def is null)
        {
            return ItemError.UnknownItem;
        }

        if (def.Kind != ItemKind.Equipment)
        {
            return ItemError.WrongKind;
        }

        if (e.Level < def.RequiredLevel)
        {
            return ItemError.LevelTooLow;
        }

        var index = e.Inventory.FindIndex(s => s.ItemId == itemId);
        if (index < 0)
        {
            return ItemError.NotInInventory;
        }

        var slot = (int)def.Slot;
        var previous = e.Equipment[slot];
        var stack = e.Inventory[index];
        stack.Count--;
        if (stack.Count <= 0)
        {
            e.Inventory.RemoveAt(index);
        }
        else
        {
            e.Inventory[index] = stack;
        }

        e.Equipment[slot] = itemId;
        if (previous != 0)
        {
            GiveItem(e, previous);
        }

        RecomputeEquipment(e);
        return ItemError.None;
    }

    public ItemError UnequipItem(Entity e, EquipmentSlot slot)
    {
        if (e.Dead)
        {
            return ItemError.Dead;
        }

        var itemId = e.Equipment[(int)slot];
        if (itemId == 0)
        {
            return ItemError.NoItemInSlot;
        }

        // Refuses while every inventory slot is taken, even if the item could join an existing
        // stack.
        if (e.Inventory.Count >= InventoryCapacity)
        {
            return ItemError.InventoryFull;
        }

        e.Equipment[(int)slot] = 0;
        GiveItem(e, itemId);
        RecomputeEquipment(e);
        return ItemError.None;
    }

    /// <summary>
    /// All consumables share one cooldown, PotionReadyTick; one item is removed before the effects
    /// apply.
    /// </summary>
    public ItemError UseConsumable(Entity e, ushort itemId)
    {
        if (e.Dead)
        {
            return ItemError.Dead;
        }

        var def = Items.Get(itemId);
        if (def is null)
        {
            return ItemError.UnknownItem;
        }

        if (def.Kind != ItemKind.Consumable)
        {
            return ItemError.WrongKind;
        }

        if (Tick < e.PotionReadyTick)
        {
            return ItemError.OnCooldown;
        }

        var removed = RemoveItem(e, itemId);
        if (removed != ItemError.None)
        {
            return removed;
        }

        var hpBefore = e.Hp;
        var manaBefore = e.Mana;
        if (def.HealFraction > 0f)
        {
            Heal(e, def.HealFraction * e.MaxHp);
        }
        if (def.ManaFraction > 0f)
        {
            e.Mana = MathF.Min(e.MaxMana, e.Mana + (def.ManaFraction * e.MaxMana));
        }

        e.PotionReadyTick = Tick + Progression.PotionCooldownTicks;
        // The event reports the health gained, or the mana gained for a drink that restores only
        // mana; for example, a 0.3 heal at 180 of 200 health reports 20.
        var manaOnly = def.HealFraction <= 0f && def.ManaFraction > 0f;
        Events.Add(new SimEvent
        {
            Type = SimEventType.PotionUsed, Tick = Tick, A = e.Id, Ability = itemId,
            Reason = manaOnly ? InputCmd.ManaPotion : InputCmd.HealthPotion,
            Value = manaOnly ? e.Mana - manaBefore : e.Hp - hpBefore,
            Position = e.Position
        });
        return ItemError.None;
    }

    /// <summary>
    /// Picks the drink to use: the smallest one that covers what is missing, or else the
    /// largest. Id 0 is the built-in potion; ushort.MaxValue means none.
    /// </summary>
    public static ushort BestDrink(Entity e, bool mana, int builtIn)
    {
        var missing = mana ? e.MaxMana - e.Mana : e.MaxHp - e.Hp;
        var max = mana ? e.MaxMana : e.MaxHp;
        var best = ushort.MaxValue;
        var bestAmt = 0f;
        var bestCovers = false;

        void Consider(ushort id, float amount)
        {
            var covers = amount >= missing;
            bool better;
            if (best == ushort.MaxValue)
            {
                better = true;
            }
            else if (covers && (!bestCovers || amount < bestAmt))
            {
                better = true;
            }
            else if (!covers && !bestCovers)
            {
                better = amount > bestAmt;
            }
            else
            {
                better = false;
            }

            if (better)
            {
                best = id;
                bestAmt = amount;
                bestCovers = covers;
            }
        }

        if (builtIn > 0)
        {
            Consider(0, max * (mana ? Progression.ManaPotionFraction : Progression.HealthPotionFraction));
        }

        foreach (var stack in e.Inventory)
        {
            var def = Items.Get(stack.ItemId);
            if (def is not null && def.Kind == ItemKind.Consumable)
            {
                var fraction = mana ? def.ManaFraction : def.HealFraction;
                if (fraction > 0f)
                {
                    Consider(def.Id, fraction * max);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Rebuilds equipment totals from scratch on each call, so equipping and unequipping never
    /// drift; ids that Items.Get does not resolve are skipped.
    /// </summary>
    public static void RecomputeEquipment(Entity e)
    {
        e.EquipArmor = e.EquipAttackDamage = e.EquipMoveSpeedBonus = e.EquipCritChance = 0f;
        e.EquipMaxHpBonus = e.EquipMaxManaBonus = e.EquipHpRegenBonus = e.EquipManaRegenBonus = 0f;
        foreach (var itemId in e.Equipment)
        {
            var def = Items.Get(itemId);
            if (def is null)
            {
                continue;
            }

            e.EquipArmor += def.Armor;
            e.EquipAttackDamage += def.AttackDamage;
            e.EquipMoveSpeedBonus += def.MoveSpeedBonus;
            e.EquipCritChance += def.CritChance;
            e.EquipMaxHpBonus += def.MaxHealthBonus;
            e.EquipMaxManaBonus += def.MaxManaBonus;
            e.EquipHpRegenBonus += def.HealthRegen;
            e.EquipManaRegenBonus += def.ManaRegen;
        }

        // A player class's basic attack comes from the equipped weapon when it has one.
        var archetype = Archetypes.Get(e.Archetype);
        if (archetype is not null && archetype.IsPlayerClass && archetype.Abilities.Length != 0)
        {
            // The main hand supplies the basic attack; without a weapon ability, the class default
            // returns.
            var basicAttack = Items.Get(e.Equipment[(int)EquipmentSlot.MainHand])?.BasicAttack ?? AbilityDefs.None;
            // Only player classes with abilities have slot 0 changed: the main-hand weapon's basic
            // attack if it has one, otherwise the class's first ability.
            e.Abilities[0] = basicAttack != AbilityDefs.None ? basicAttack : archetype.Abilities[0];
        }

        // Reapplies the current level through Archetypes.ApplyLevel after the equipment totals
        // have changed.
        Archetypes.ApplyLevel(e, e.Level);
    }

    public LootDrop SpawnLootDrop(Vector3 at, ushort itemId, int count, uint protectFor = 0u)
    {
        // The count is at least 1; protection and expiry are counted from now, and a protectFor of
        // 0 leaves the drop open to anyone.
        var drop = new LootDrop
        {
            Id = _nextLootId++,
            Position = at,
            ItemId = itemId,
            Count = Math.Max(1, count),
            ProtectedFor = protectFor,
            ProtectedUntilTick = Tick + LootProtectionTicks,
            ExpiresTick = Tick + LootExpireTicks
        };
        _lootDrops.Add(drop);
        Events.Add(new SimEvent
        {
            Type = SimEventType.LootDropped, Tick = Tick, A = (uint)drop.Id, B = protectFor,
            Ability = itemId, Value = drop.Count, Position = at
        });
        return drop;
    }

    public ItemError DropOnGround(Entity e, ushort itemId, int count)
    {
        var removed = RemoveItem(e, itemId, count);
        if (removed != ItemError.None)
        {
            return removed;
        }

        // A drop placed by a player records who dropped it and is unprotected from the start.
        var drop = SpawnLootDrop(e.Position, itemId, count);
        drop.DroppedBy = e.Id;
        drop.ProtectedUntilTick = 0;
        return ItemError.None;
    }

    /// <summary>
    /// Reports NotInInventory for an unknown drop id. Protection blocks only other pickers, and
    /// only until it runs out. A pickup that does not fit leaves the drop in place, since GiveItem
    /// adds all or nothing.
    /// </summary>
    public ItemError PickupLoot(Entity picker, int dropId)
    {
        if (picker.Dead)
        {
            return ItemError.Dead;
        }

        var drop = _lootDrops.Find(d => d.Id == dropId);
        if (drop == null)
        {
            return ItemError.NotInInventory;
        }

        if (HorizontalDistance(picker.Position, drop.Position) > LootPickupRange)
        {
            return ItemError.TooFar;
        }

        if (Tick < drop.ProtectedUntilTick && drop.ProtectedFor != 0u && drop.ProtectedFor != picker.Id)
        {
            return ItemError.Protected;
        }

        var given = GiveItem(picker, drop.ItemId, drop.Count);
        if (given != ItemError.None)
        {
            return given;
        }

        _lootDrops.Remove(drop);
        Events.Add(new SimEvent { Type = SimEventType.LootRemoved, Tick = Tick, A = (uint)dropId, Position = drop.Position });
        return ItemError.None;
    }

    private void StepLoot()
    {
        // Walks backwards so RemoveAt does not skip the next drop.
        for (int i = _lootDrops.Count - 1; i >= 0; i--)
        {
            var drop = _lootDrops[i];
            if (Tick >= drop.ExpiresTick)
            {
                _lootDrops.RemoveAt(i);
                Events.Add(new SimEvent { Type = SimEventType.LootRemoved, Tick = Tick, A = (uint)drop.Id, Position = drop.Position });
            }
        }
    }

    public PassiveError AllocatePassive(Entity e, PassiveStat stat, int points = 1)
    {
        var index = (int)stat;
        // Rejects a stat index outside the allocation array and any point count below 1.
        if (index < 0 || index >= Entity.PassiveStatCount || points <= 0)
        {
            return PassiveError.InvalidStat;
        }

        if (e.PassivePoints < points)
        {
            return PassiveError.NoPoints;
        }

        e.PassivePoints -= points;
        e.PassiveAllocation[index] += points;
        RecomputePassives(e);
        return PassiveError.None;
    }

    public static void RecomputePassives(Entity e)
    {
        // Bonuses are rebuilt from the point totals each time; for example, 3 points in Vitality
        // give three times VitalityHpPerPoint.
        e.PassiveMaxHpBonus = e.PassiveAllocation[(int)PassiveStat.Vitality] * Progression.VitalityHpPerPoint;
        e.PassiveMaxManaBonus = e.PassiveAllocation[(int)PassiveStat.Wisdom] * Progression.WisdomManaPerPoint;
        e.PassiveAttackDamageBonus = e.PassiveAllocation[(int)PassiveStat.Might] * Progression.MightDamagePerPoint;
        e.PassiveArmorBonus = e.PassiveAllocation[(int)PassiveStat.Fortitude] * Progression.FortitudeArmorPerPoint;
        Archetypes.ApplyLevel(e, e.Level);
    }

    /// <summary>
    /// Checks in order: known quest, not already completed, not already active, level,
    /// prerequisite. Progress starts at zero for each objective.
    /// </summary>
    public QuestError AcceptQuest(Entity e, string questId)
    {
        var def = Quests.Get(questId);
        if (def is null)
        {
            return QuestError.NotFound;
        }

        if (e.CompletedQuestIds.Contains(questId))
        {
            return QuestError.AlreadyCompleted;
        }

        if (e.ActiveQuests.Exists(q => q.QuestId == questId))
        {
            return QuestError.AlreadyActive;
        }

        if (e.Level < def.RequiredLevel)
        {
            return QuestError.LevelTooLow;
        }

        if (def.RequiresQuestId.Length > 0 && !e.CompletedQuestIds.Contains(def.RequiresQuestId))
        {
            return QuestError.RequirementNotMet;
        }

        e.ActiveQuests.Add(new ActiveQuest { QuestId = questId, Progress = new int[def.Objectives.Length] });
        return QuestError.None;
    }

    public QuestError AbandonQuest(Entity e, string questId)
    {
        var index = e.ActiveQuests.FindIndex(q => q.QuestId == questId);
        if (index < 0)
        {
            return QuestError.NotActive;
        }

        e.ActiveQuests.RemoveAt(index);
        return QuestError.None;
    }

    /// <summary>
    /// Rewards follow the move to completed, in order: experience, gold, then items, so experience
    /// from a quest can raise the level before items arrive.
    /// </summary>
    public QuestError TurnInQuest(Entity e, string questId)
    {
        var def = Quests.Get(questId);
        if (def is null)
        {
            return QuestError.NotFound;
        }

        var active = e.ActiveQuests.Find(q => q.QuestId == questId);
        if (active == null)
        {
            return QuestError.NotActive;
        }

        if (!IsQuestComplete(def, active))
        {
            return QuestError.NotComplete;
        }

        e.ActiveQuests.Remove(active);
        e.CompletedQuestIds.Add(questId);
        if (def.XpReward > 0)
        {
            GrantXp(e, def.XpReward);
        }
        if (def.GoldReward > 0)
        {
            GrantGold(e, def.GoldReward);
        }

        foreach (var reward in def.ItemRewards)
        {
            // A reward that does not fit drops at the player's feet, protected for the player.
            if (GiveItem(e, reward.ItemId, reward.Count) != ItemError.None)
            {
                SpawnLootDrop(e.Position, reward.ItemId, reward.Count, e.Id);
            }
        }

        return QuestError.None;
    }

    /// <summary>
    /// Compares only as many objectives as both arrays hold; a quest with no objectives is complete
    /// at once.
    /// </summary>
    public static bool IsQuestComplete(QuestDef def, ActiveQuest active)
    {
        for (int i = 0; i < def.Objectives.Length && i < active.Progress.Length; i++)
        {
            if (active.Progress[i] < def.Objectives[i].Count)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Each kill adds 1 to every matching kill objective, capped at its count, with one
    /// QuestProgress event per objective advanced.
    /// </summary>
    private void NoteQuestKill(Entity player, string archetypeKey)
    {
        foreach (var active in player.ActiveQuests)
        {
            var def = Quests.Get(active.QuestId);
            if (def is null)
            {
                continue;
            }

            for (int i = 0; i < def.Objectives.Length; i++)
            {
                var objective = def.Objectives[i];
                if (objective.Type == QuestObjectiveType.KillArchetype
                    && string.Equals(objective.Target, archetypeKey, StringComparison.OrdinalIgnoreCase)
                    && active.Progress[i] < objective.Count)
                {
                    active.Progress[i] = Math.Min(objective.Count, active.Progress[i] + 1);
                    Events.Add(new SimEvent { Type = SimEventType.QuestProgress, Tick = Tick, A = player.Id, Position = player.Position });
                }
            }
        }
    }

    /// <summary>
    /// Adds the whole amount received, capped at the objective's count; losing items later never
    /// lowers the progress.
    /// </summary>
    private void NoteQuestCollect(Entity player, string itemKey, int count)
    {
        foreach (var active in player.ActiveQuests)
        {
            var def = Quests.Get(active.QuestId);
            if (def is null)
            {
                continue;
            }

            for (int i = 0; i < def.Objectives.Length; i++)
            {
                var objective = def.Objectives[i];
                if (objective.Type == QuestObjectiveType.CollectItem
                    && string.Equals(objective.Target, itemKey, StringComparison.OrdinalIgnoreCase)
                    && active.Progress[i] < objective.Count)
                {
                    active.Progress[i] = Math.Min(objective.Count, active.Progress[i] + count);
                    Events.Add(new SimEvent { Type = SimEventType.QuestProgress, Tick = Tick, A = player.Id, Position = player.Position });
                }
            }
        }
    }

    /// <summary>
    /// A matching talk objective is filled at once, with no event; the return value tells whether
    /// any objective moved.
    /// </summary>
    public bool NoteQuestTalk(Entity player, string npcArchetypeKey)
    {
        var progressed = false;
        foreach (var active in player.ActiveQuests)
        {
            var def = Quests.Get(active.QuestId);
            if (def is null)
            {
                continue;
            }

            for (int i = 0; i < def.Objectives.Length; i++)
            {
                var objective = def.Objectives[i];
                if (objective.Type == QuestObjectiveType.TalkToNpc
                    && active.Progress[i] < objective.Count
                    && string.Equals(objective.Target, npcArchetypeKey, StringComparison.OrdinalIgnoreCase))
                {
                    active.Progress[i] = objective.Count;
                    progressed = true;
                }
            }
        }

        return progressed;
    }

    /// <summary>
    /// Each node gets a fresh id and an unprotected yield drop right away.
    /// </summary>
    public ResourceNode AddResourceNode(Vector3 at, string defKey)
    {
        var node = new ResourceNode { NodeId = _nextNodeId++, Position = at, DefKey = defKey };
        _resourceNodes.Add(node);
        RespawnNode(node);
        return node;
    }

    private void RespawnNode(ResourceNode node)
    {
        var def = Resources.Get(node.DefKey);
        if (def is null)
        {
            return;
        }

        // For example, a yield of 1 to 3 gives 1 plus floor(roll × 3), which is 1, 2 or 3 for
        // rolls below 1.
        var yield = def.YieldMax <= def.YieldMin
            ? def.YieldMin
            : def.YieldMin + (int)(Rng.NextFloat() * (def.YieldMax - def.YieldMin + 1));
        var drop = SpawnLootDrop(node.Position, def.YieldItemId, yield);
        // The drop id links the node to its drop; a node whose definition does not resolve never
        // gets one.
        node.ActiveDropId = drop.Id;
    }

    /// <summary>A node whose drop was taken or expired schedules its regrowth.</summary>
    private void StepResourceNodes()
    {
        foreach (var node in _resourceNodes)
        {
            if (node.ActiveDropId != 0)
            {
                var present = false;
                foreach (var drop in _lootDrops)
                {
                    if (drop.Id == node.ActiveDropId)
                    {
                        present = true;
                        break;
                    }
                }

                if (!present)
                {
                    node.ActiveDropId = 0;
                    var def = Resources.Get(node.DefKey);
                    var seconds = def is null ? 30f : Rng.Range(def.RespawnMin, MathF.Max(def.RespawnMin, def.RespawnMax));
                    node.RespawnAtTick = Tick + SimConfig.Ticks(seconds);
                }
            }
            else if (Tick >= node.RespawnAtTick)
            {
                RespawnNode(node);
            }
        }
    }

    /// <summary>
    /// Amounts of zero or less succeed without changing anything; spending is reported as a
    /// GoldGained event with a negative value.
    /// </summary>
    public bool TrySpendGold(Entity e, int amount, uint source = 0u)
    {
        if (amount <= 0)
        {
            return true;
        }

        if (e.Gold < amount)
        {
            return false;
        }

        e.Gold -= amount;
        Events.Add(new SimEvent { Type = SimEventType.GoldGained, Tick = Tick, A = e.Id, B = source, Value = -amount, Position = e.Position });
        return true;
    }

    /// <summary>
    /// The item must be on the shop's list; the price is multiplied by the count, and the gold is
    /// refunded if the items do not fit.
    /// </summary>
    public ItemError BuyItem(Entity buyer, string shopId, ushort itemId, int count = 1)
    {
        if (buyer.Dead)
        {
            return ItemError.Dead;
        }

        var shop = Shops.Get(shopId);
        if (shop is null)
        {
            return ItemError.NoSuchShop;
        }

        var item = Items.Get(itemId);
        if (item is null || Array.IndexOf(shop.ItemIds, itemId) < 0)
        {
            return ItemError.UnknownItem;
        }

        count = Math.Max(1, count);
        var price = Shops.BuyPrice(shop, item) * count;
        if (!TrySpendGold(buyer, price))
        {
            return ItemError.NotEnoughGold;
        }

        var given = GiveItem(buyer, itemId, count);
        if (given != ItemError.None)
        {
            GrantGold(buyer, price);
            return given;
        }

        return ItemError.None;
    }

    /// <summary>
    /// Sales check only that the shop and item exist, not the shop's list; gold is paid after the
    /// items are removed.
    /// </summary>
    public ItemError SellItem(Entity seller, string shopId, ushort itemId, int count = 1)
    {
        if (seller.Dead)
        {
            return ItemError.Dead;
        }

        var shop = Shops.Get(shopId);
        if (shop is null)
        {
            return ItemError.NoSuchShop;
        }

        var item = Items.Get(itemId);
        if (item is null)
        {
            return ItemError.UnknownItem;
        }

        count = Math.Max(1, count);
        var removed = RemoveItem(seller, itemId, count);
        if (removed != ItemError.None)
        {
            return removed;
        }

        GrantGold(seller, Shops.SellPrice(shop, item) * count);
        return ItemError.None;
    }

    /// <summary>Swaps items and gold between two players after checking both sides fit.</summary>
    public ItemError ExecuteTrade(Entity a, TradeOffer fromA, Entity b, TradeOffer fromB)
    {
        if (a.Dead || b.Dead)
        {
            return ItemError.Dead;
        }

        if (fromA.Gold < 0 || fromB.Gold < 0 || a.Gold < fromA.Gold || b.Gold < fromB.Gold)
        {
            return ItemError.NotEnoughGold;
        }

        var check = Simulate(a.Inventory, fromA, fromB);
        if (check != ItemError.None)
        {
            return check;
        }

        check = Simulate(b.Inventory, fromB, fromA);
        if (check != ItemError.None)
        {
            return check;
        }

        foreach (var (itemId, count) in fromA.Items)
        {
            RemoveItem(a, itemId, count);
        }
        foreach (var (itemId, count) in fromB.Items)
        {
            RemoveItem(b, itemId, count);
        }
        foreach (var (itemId, count) in fromA.Items)
        {
            GiveItem(b, itemId, count);
        }
        foreach (var (itemId, count) in fromB.Items)
        {
            GiveItem(a, itemId, count);
        }

        a.Gold += fromB.Gold - fromA.Gold;
        b.Gold += fromA.Gold - fromB.Gold;
        return ItemError.None;
    }

    /// <summary>
    /// Works on a copy: first removes what this side gives, then adds what it gets, so items given
    /// away free room for items received.
    /// </summary>
    private static ItemError Simulate(List<ItemStack> inv, TradeOffer give, TradeOffer get)
    {
        var copy = new List<ItemStack>(inv);
        foreach (var (itemId, count) in give.Items)
        {
            if (!TakeFrom(copy, itemId, count))
            {
                return ItemError.NotInInventory;
            }
        }

        foreach (var (itemId, count) in get.Items)
        {
            var def = Items.Get(itemId);
            if (def is null)
            {
                return ItemError.UnknownItem;
            }

            if (!AddTo(copy, def, count))
            {
                return ItemError.InventoryFull;
            }
        }

        return ItemError.None;
    }

    /// <summary>
    /// Same all-or-nothing removal as RemoveItem, run on a plain list so trades can be checked on a
    /// copy.
    /// </summary>
    private static bool TakeFrom(List<ItemStack> inv, ushort id, int count)
    {
        if (count <= 0)
        {
            return false;
        }

        var have = 0;
        foreach (var stack in inv)
        {
            if (stack.ItemId == id)
            {
                have += stack.Count;
            }
        }

        if (have < count)
        {
            return false;
        }

        for (int i = inv.Count - 1; i >= 0 && count > 0; i--)
        {
            if (inv[i].ItemId != id)
            {
                continue;
            }

            var stack = inv[i];
            var take = Math.Min(stack.Count, count);
            stack.Count -= take;
            count -= take;
            if (stack.Count <= 0)
            {
                inv.RemoveAt(i);
            }
            else
            {
                inv[i] = stack;
            }
        }

        return true;
    }

    /// <summary>
    /// Same filling as GiveItem, run on a plain list; it returns false once the capacity is
    /// reached, leaving the list partly filled, so it is used only on copies.
    /// </summary>
    private static bool AddTo(List<ItemStack> inv, ItemDef def, int count)
    {
        if (count <= 0)
        {
            return false;
        }

        if (def.MaxStack > 1)
        {
            for (int i = 0; i < inv.Count && count > 0; i++)
            {
                if (inv[i].ItemId != def.Id)
                {
                    continue;
                }

                var room = def.MaxStack - inv[i].Count;
                if (room > 0)
                {
                    var add = Math.Min(room, count);
                    var stack = inv[i];
                    stack.Count += add;
                    inv[i] = stack;
                    count -= add;
                }
            }
        }

        while (count > 0)
        {
            if (inv.Count >= InventoryCapacity)
            {
                return false;
            }

            var size = def.MaxStack <= 1 ? 1 : Math.Min(def.MaxStack, count);
            inv.Add(new ItemStack { ItemId = def.Id, Count = size });
            count -= size;
        }

        return true;
    }

    /// <summary>
    /// MaxRange falls back to the ability's range; ground waves get their already-hit set at spawn,
    /// because StepWave reads it without a null check, while linear shots create theirs on the
    /// first pierce.
    /// </summary>
    private Projectile SpawnProjectile(Entity owner, AbilityDef def, ProjectileDef pd, Vector3 from, Vector3 dir, uint target)
    {
        var projectile = new Projectile
        {
            Id = _nextProjectileId++,
            Ability = def.Id,
            Owner = owner.Id,
            Kind = pd.Kind,
            Position = from,
            Direction = dir,
            Speed = pd.Speed,
            Radius = pd.Radius,
            MaxRange = pd.MaxRange > 0f ? pd.MaxRange : def.Range,
            Target = target,
            SpawnTick = Tick
        };
        if (pd.Kind == ProjectileKind.GroundWave)
        {
            projectile.AlreadyHit = new HashSet<uint>();
        }

        _projectiles.Add(projectile);
        return projectile;
    }

    /// <summary>
    /// A blast is a stationary projectile that waits Delay seconds, with the ability's radius
    /// replacing the projectile's.
    /// </summary>
    private void SpawnBlast(Entity owner, AbilityDef def, ProjectileDef pd, Vector3 at)
    {
        var blast = SpawnProjectile(owner, def, pd, at, Vector3.UnitY, 0u);
        blast.DetonateTick = Tick + SimConfig.Ticks(def.Delay);
        blast.Radius = def.Radius;
    }

    /// <summary>Fizzles every tracking projectile aimed at this entity.</summary>
    public void Disjoint(Entity e)
    {
        foreach (var projectile in _projectiles)
        {
            if (!projectile.Ended && projectile.Kind == ProjectileKind.Tracking && projectile.Target == e.Id)
            {
                EndProjectile(projectile, ProjectileEndReason.Fizzled, 0u);
            }
        }
    }

    /// <summary>
    /// Ending twice does nothing, so one shot produces one ProjectileEnded event; Value carries the
    /// projectile id.
    /// </summary>
    private void EndProjectile(Projectile p, ProjectileEndReason reason, uint hit)
    {
        if (p.Ended)
        {
            return;
        }

        p.Ended = true;
        Events.Add(new SimEvent
        {
            Type = SimEventType.ProjectileEnded, Tick = Tick, A = p.Owner, B = hit,
            Ability = p.Ability, Reason = (byte)reason, Position = p.Position, Value = p.Id
        });
    }

    private void StepProjectiles()
    {
        // Projectiles spawned during this step start moving next tick.
        var count = _projectiles.Count;
        for (int i = 0; i < count; i++)
        {
            var projectile = _projectiles[i];
            if (projectile.Ended)
            {
                continue;
            }

            // The owner may have despawned, leaving null; the step methods then skip hits but keep
            // flying or counting down.
            var owner = Get(projectile.Owner);
            var def = AbilityDefs.Get(projectile.Ability);
            if (def is null)
            {
                EndProjectile(projectile, ProjectileEndReason.Fizzled, 0u);
                continue;
            }

            switch (projectile.Kind)
            {
                case ProjectileKind.Tracking:
                    StepTracking(projectile, owner, def);
                    break;
                case ProjectileKind.Linear:
                    StepLinear(projectile, owner, def);
                    break;
                case ProjectileKind.GroundWave:
                    StepWave(projectile, owner, def);
                    break;
                case ProjectileKind.DelayedBlast:
                    StepBlast(projectile, owner, def);
                    break;
            }
        }

        // Shots that ended by any path this tick, including through Disjoint, are removed here.
        _projectiles.RemoveAll(p => p.Ended);
    }

    /// <summary>
    /// Homes on the target's chest each tick and arrives once within one step plus 0.225; for
    /// example, with a 0.5 m step it lands from 0.725 m away.
    /// </summary>
    private void StepTracking(Projectile p, Entity owner, AbilityDef def)
    {
        var target = Get(p.Target);
        if (target == null || target.Dead)
        {
            EndProjectile(p, ProjectileEndReason.Fizzled, 0u);
            return;
        }

        var aimPoint = target.Position + new Vector3(0f, ChestHeight, 0f);
        var toTarget = aimPoint - p.Position;
        var distance = toTarget.Length();
        var step = p.Speed * SimConfig.Dt;
        if (distance <= step + 0.225f)
        {
            p.Position = aimPoint;
            EndProjectile(p, ProjectileEndReason.HitUnit, target.Id);
            // The filter is checked again on arrival, because the target's relation to the owner
            // may have changed while the shot was in flight.
            if (owner != null && PassesFilter(owner, target, def.Filter))
            {
                ApplyHit(owner, target, def);
            }

            return;
        }

        p.Direction = toTarget / distance;
        p.Position += p.Direction * step;
    }

    /// <summary>
    /// Straight-line projectile: hits bodies in path order up to its hit budget, stops at
    /// terrain, and explodes instead when it has an explosion radius.
    /// </summary>
    private void StepLinear(Projectile p, Entity owner, AbilityDef def)
    {
        // The last step is shortened so the path never overshoots MaxRange.
        var step = MathF.Min(p.Speed * SimConfig.Dt, p.MaxRange - p.Traveled);
        var start = p.Position;
        var end = start + (p.Direction * step);
        var pd = def.Projectile;
        var maxHits = Math.Max(1, pd?.MaxHits ?? 1);
        var explodeRadius = pd?.ExplodeRadius ?? 0f;
        // Terrain along this step limits hits: bodies found past the wall are ignored.
        var wallDistance = Collision.RayCast(start, p.Direction, step, out var wallHit) ? wallHit.Distance : float.MaxValue;

        _hitScratch.Clear();
        if (owner != null)
        {
            foreach (var other in _entities)
            {
                if (other.Id == p.Owner || !PassesFilter(owner, other, def.Filter))
                {
                    continue;
                }

                if (p.AlreadyHit != null && p.AlreadyHit.Contains(other.Id))
                {
                    continue;
                }

                // Each body is a capsule whose axis runs from 0.45 to 1.35 above the feet; a hit
                // needs the path within projectile radius plus 0.45 of that axis.
                var bodyBottom = other.Position + new Vector3(0f, UnitHitRadius, 0f);
                var bodyTop = other.Position + new Vector3(0f, UnitHeight - UnitHitRadius, 0f);
                Geometry.ClosestPointsSegmentSegment(in start, in end, in bodyBottom, in bodyTop, out var onPath, out var onBody);
                var reach = p.Radius + UnitHitRadius;
                if (Vector3.DistanceSquared(onPath, onBody) > reach * reach)
                {
                    continue;
                }

                var along = Vector3.Distance(start, onPath);
                if (along > wallDistance)
                {
                    continue;
                }

                _hitScratch.Add((along, other));
            }

            // Hits are handled nearest first, with ties broken by id.
            _hitScratch.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.Id.CompareTo(y.Item2.Id));
        }

        foreach (var (along, target) in _hitScratch)
        {
            // An exploding shot detonates on the first body in its path and hits the area instead
            // of that body alone.
            if (explodeRadius > 0f)
            {
                p.Position = start + (p.Direction * along);
                EndProjectile(p, ProjectileEndReason.Exploded, target.Id);
                Explode(p, owner, def, explodeRadius);
                return;
            }

            // For example, with MaxHits 3, the first two bodies are recorded in AlreadyHit so
            // later ticks skip them, and the third ends the shot at that body.
            p.HitCount++;
            var spent = p.HitCount >= maxHits;
            if (spent)
            {
                p.Position = start + (p.Direction * along);
                EndProjectile(p, ProjectileEndReason.HitUnit, target.Id);
            }
            else
            {
                (p.AlreadyHit ??= new HashSet<uint>()).Add(target.Id);
            }

            ApplyHit(owner, target, def);
            if (spent)
            {
                return;
            }
        }

        // No body stopped the shot, so a wall this step ends it, exploding when it has both an
        // explosion radius and a living owner.
        if (wallDistance != float.MaxValue)
        {
            p.Position = start + (p.Direction * wallDistance);
            if (explodeRadius > 0f && owner != null)
            {
                // Pull back off the wall so the blast is not buried in it.
                p.Position -= p.Direction * 0.2f;
                EndProjectile(p, ProjectileEndReason.Exploded, 0u);
                Explode(p, owner, def, explodeRadius);
                return;
            }

            EndProjectile(p, ProjectileEndReason.HitTerrain, 0u);
            return;
        }

        // A shot that stopped at nothing advances in full and expires once its travel reaches
        // MaxRange.
        p.Position = end;
        p.Traveled += step;
        if (p.Traveled >= p.MaxRange - 0.0001f)
        {
            EndProjectile(p, ProjectileEndReason.Expired, 0u);
        }
    }

    /// <summary>
    /// The area centre is 0.55 below the projectile, so a shot flying level at chest height, 1.1
    /// above the feet, centres its blast 0.55 above ground level.
    /// </summary>
    private void Explode(Projectile p, Entity owner, AbilityDef def, float radius)
    {
        var center = p.Position - new Vector3(0f, 0.55f, 0f);
        AreaHit(owner, def, center, radius);
        Events.Add(new SimEvent { Type = SimEventType.Blast, Tick = Tick, A = p.Owner, Ability = p.Ability, Position = p.Position, Value = radius });
    }

    /// <summary>
    /// Ground wave: follows the terrain, stops at walls and drops, and hits each body
    /// in its lane once.
    /// </summary>
    private void StepWave(Projectile p, Entity owner, AbilityDef def)
    {
        var step = MathF.Min(p.Speed * SimConfig.Dt, p.MaxRange - p.Traveled);
        var start = p.Position;
        var end = start + (p.Direction * step);
        var probe = start + new Vector3(0f, 0.55f, 0f);
        if (Collision.RayCast(probe, p.Direction, step, out _))
        {
            EndProjectile(p, ProjectileEndReason.HitTerrain, 0u);
            return;
        }

        if (!Collision.GroundBelow(end.X, end.Z, start.Y + WaveMaxClimb + 0.05f, 6f, out var groundY, out _))
        {
            EndProjectile(p, ProjectileEndReason.Expired, 0u);
            return;
        }

        p.Position = new Vector3(end.X, groundY, end.Z);
        p.Traveled += step;

        if (owner != null)
        {
            foreach (var other in _entities)
            {
                // The vertical check keeps bodies whose feet are at most 0.6 above the ground
                // under the wave and whose head is not below it.
                if (other.Id == p.Owner
                    || p.AlreadyHit.Contains(other.Id)
                    || !PassesFilter(owner, other, def.Filter)
                    || other.Position.Y > groundY + WaveHitHeight
                    || other.Position.Y + UnitHeight < groundY)
                {
                    continue;
                }

                var offset = new Vector2(other.Position.X - start.X, other.Position.Z - start.Z);
                var direction = new Vector2(p.Direction.X, p.Direction.Z);
                var along = Vector2.Dot(offset, direction);
                // along and lateral are the body's position along the wave's horizontal unit
                // direction and its distance across it; a body is in the lane from 0.45 behind the
                // start to 0.45 past the step, within radius plus 0.45 to the side.
                var lateral = MathF.Abs((offset.X * direction.Y) - (offset.Y * direction.X));
                if (along < -UnitHitRadius || along > step + UnitHitRadius || lateral > p.Radius + UnitHitRadius)
                {
                    continue;
                }

                p.AlreadyHit.Add(other.Id);
                ApplyHit(owner, other, def);
            }
        }

        if (p.Traveled >= p.MaxRange - 0.0001f)
        {
            EndProjectile(p, ProjectileEndReason.Expired, 0u);
        }
    }

    /// <summary>
    /// Waits until DetonateTick, then always sends Blast and ends, but hits only while the owner
    /// still exists.
    /// </summary>
    private void StepBlast(Projectile p, Entity owner, AbilityDef def)
    {
        if (Tick < p.DetonateTick)
        {
            return;
        }

        if (owner != null)
        {
            AreaHit(owner, def, p.Position, p.Radius);
        }

        Events.Add(new SimEvent { Type = SimEventType.Blast, Tick = Tick, A = p.Owner, Ability = p.Ability, Position = p.Position, Value = p.Radius });
        EndProjectile(p, ProjectileEndReason.Exploded, 0u);
    }
}
