/*
 * Turns a player's combat statistics into fixed-size structs that can be sent as raw bytes, and
 * merges two copies of the same player's figures. Capture reads a CombatPlayer's totals, impact
 * counters and its primary, special, class and melee slot weapons into a SyncSnapshot. Encode and
 * Decode convert that struct to bytes and back, and Apply writes a received snapshot into another
 * CombatPlayer. Combine reconciles an existing and an incoming snapshot group by group, ranking
 * values by their observed/estimated flags and by which side came from the host. A separate
 * SupplyKinds payload carries the tool/medical split of self supply uses, and it only takes effect
 * when its totals match the counters Apply last wrote.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SelroTra.GTFOCombatPanel;

public static class SyncProtocol
{
    public const uint Version = 8;
    public const ushort KindHello = 1;
    public const ushort KindSnapshot = 2;
    public const ushort KindSupplyKinds = 3;

    /// <summary>
    /// The size comes from the marshalled layout of SyncSnapshot and is recomputed on each access.
    /// Decode requires an incoming payload to be exactly this many bytes.
    /// </summary>
    public static int SnapshotSize => Marshal.SizeOf<SyncSnapshot>();

    /// <summary>
    /// Copies the struct's bytes straight into a new array of SnapshotSize bytes. The bytes are not
    /// converted field by field, so the result has the host's byte order and struct layout.
    /// </summary>
    public static byte[] Encode(in SyncSnapshot snapshot)
    {
        var buffer = new byte[SnapshotSize];
        MemoryMarshal.Write(buffer, in snapshot);
        return buffer;
    }

    /// <summary>
    /// Returns false and a default snapshot when the buffer is null, the offset is negative, fewer
    /// than SnapshotSize bytes remain after the offset, or count is not exactly SnapshotSize. A
    /// longer or shorter message is never partly read.
    /// </summary>
    public static bool Decode(byte[] buffer, int offset, int count, out SyncSnapshot snapshot)
    {
        snapshot = default;
        if (buffer == null || count != SnapshotSize || offset < 0 || buffer.Length - offset < SnapshotSize)
        {
            return false;
        }

        // The span covers exactly SnapshotSize bytes starting at offset, so any trailing bytes in
        // the buffer are ignored.
        snapshot = MemoryMarshal.Read<SyncSnapshot>(new ReadOnlySpan<byte>(buffer, offset, SnapshotSize));
        return true;
    }

    public static int SupplyKindsSize => Marshal.SizeOf<SupplyKinds>();

    public static byte[] EncodeSupplyKinds(in SupplyKinds kinds)
    {
        var buffer = new byte[SupplyKindsSize];
        MemoryMarshal.Write(buffer, in kinds);
        return buffer;
    }

    /// <summary>
    /// Uses the same length checks as Decode. It also returns false for a correctly sized payload
    /// that fails IsUsable, but in that case kinds still holds the bytes that were read, not the
    /// default value.
    /// </summary>
    public static bool DecodeSupplyKinds(byte[] buffer, int offset, int count, out SupplyKinds kinds)
    {
        kinds = default;
        if (buffer == null || count != SupplyKindsSize || offset < 0
            || buffer.Length - offset < SupplyKindsSize)
        {
            return false;
        }

        kinds = MemoryMarshal.Read<SupplyKinds>(new ReadOnlySpan<byte>(buffer, offset, SupplyKindsSize));
        return kinds.IsUsable;
    }

    /// <summary>
    /// A player's self supply uses split into ammo, tool and medical parts, keyed by the owner's
    /// lookup value.
    /// </summary>
    public struct SupplyKinds
    {
        public ulong Owner;
        public uint Total;
        public uint Ammo;
        public uint Tool;
        public uint Medical;
        /// <summary>
        /// The sum is taken in ulong so three large uint parts cannot wrap around and appear to
        /// match Total. For example, with Total 5, the parts 2, 1 and 2 pass. The parts 2, 1 and 1
        /// fail. A zero Owner or a zero Total also fails.
        /// </summary>
        public bool IsUsable =>
            Owner != 0 && Total != 0 && Ammo <= Total && Tool <= Total && Medical <= Total
            && (ulong)Ammo + Tool + Medical == Total;
    }

    /// <summary>
    /// Builds the split from the player's own counters. It gives up (false, default kinds) when
    /// there is no player, the lookup is zero, Impact is missing or the split is not marked known,
    /// any counter is negative, there are no uses at all, or ammo + tool + medical does not equal
    /// the total.
    /// </summary>
    public static bool TryCaptureSupplyKinds(CombatPlayer player, out SupplyKinds kinds)
    {
        kinds = default;
        if (player == null || player.Lookup == 0UL)
        {
            return false;
        }

        ImpactCounters self = player.Impact;
        if (self == null || !self.SelfSupplyKindsKnown)
        {
            return false;
        }

        long usesLong = self.SelfSupplyUses;
        long ammoLong = self.SelfAmmoUses;
        long toolLong = self.SelfToolUses;
        long medicalLong = self.SelfMedicalUses;
        if (usesLong < 0 || ammoLong < 0 || toolLong < 0 || medicalLong < 0)
        {
            return false;
        }

        if (usesLong == 0)
        {
            return false;
        }

        if (usesLong != ammoLong + toolLong + medicalLong)
        {
            return false;
        }

        // Each long is clamped into the uint range on its own. A total above uint.MaxValue would
        // be cut to uint.MaxValue while the parts are cut differently, so the final IsUsable check
        // rejects the result instead of sending an inconsistent split.
        kinds = new SupplyKinds
        {
            Owner = player.Lookup,
            Total = Clamp(usesLong),
            Ammo = Clamp(ammoLong),
            Tool = Clamp(toolLong),
            Medical = Clamp(medicalLong),
        };
        return kinds.IsUsable;
    }

    /// <summary>
    /// Never applies a split to the local player's own counters (own == true). It only applies a
    /// split whose Total and Ammo equal the counters already in impact. For that reason the
    /// matching snapshot must be applied with Apply first, because Apply is what writes
    /// SelfSupplyUses and SelfAmmoUses. Only tool and medical are written here. On success the
    /// split is marked known.
    /// </summary>
    public static bool ApplySupplyKinds(ImpactCounters impact, in SupplyKinds kinds, bool own)
    {
        if (impact == null || own || !kinds.IsUsable)
        {
            return false;
        }

        if ((long)kinds.Total != impact.SelfSupplyUses || (long)kinds.Ammo != impact.SelfAmmoUses)
        {
            return false;
        }

        impact.SelfToolUses = kinds.Tool;
        impact.SelfMedicalUses = kinds.Medical;
        impact.SelfSupplyKindsKnown = true;
        return true;
    }

    /// <summary>
    /// Clears every word first, so a null or empty name leaves all zeros, and a shorter name never
    /// leaves bytes from an earlier one behind. The words array is filled in place. A null array is
    /// ignored.
    /// </summary>
    public static void PackName(string name, uint[] words)
    {
        if (words == null)
        {
            return;
        }

        for (var index = 0; index < words.Length; index++)
        {
            words[index] = 0U;
        }

        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Each word holds four bytes, so six words allow at most 24 bytes of UTF-8.
        var maxBytes = words.Length * 4;
        var bytes = new byte[maxBytes];
        var utf16 = name.ToCharArray();
        var used = 0;
        // Encodes one character, or one surrogate pair, at a time and stops before any piece that
        // would not fit. A truncated name therefore never ends in half a multi-byte sequence. For
        // example, with 24 bytes and a name whose 23rd character needs 2 bytes after 22 bytes are
        // used, the loop stops at 22.
        for (var i = 0; i < utf16.Length;)
        {
            // A high surrogate followed by a low surrogate is measured and encoded as one unit of
            // two chars. Any other char is handled alone.
            var pairEnd = i + 1 < utf16.Length
                          && char.IsHighSurrogate(utf16[i])
                          && char.IsLowSurrogate(utf16[i + 1])
                ? 2
                : 1;
            var len = Encoding.UTF8.GetByteCount(utf16, i, pairEnd);
            if (used + len > maxBytes)
            {
                break;
            }

            used += Encoding.UTF8.GetBytes(utf16, i, pairEnd, bytes, used);
            i += pairEnd;
        }

        // Packs little-endian: byte i goes to word i / 4 at bit (i % 4) * 8. For example, "AB"
        // gives bytes 0x41 and 0x42, so words[0] becomes 0x4241 and all other words stay 0.
        for (var index = 0; index < used; index++)
        {
            words[index / 4] |= (uint)bytes[index] << ((index % 4) * 8);
        }
    }

    /// <summary>
    /// Reverses PackName. It reads bytes in the same little-endian order and stops at the first
    /// zero byte or at the end of the array. A name that fills every byte therefore still decodes
    /// without a terminator, and a name containing a NUL char comes back cut at that point.
    /// </summary>
    public static string UnpackName(uint[] words)
    {
        if (words == null || words.Length == 0)
        {
            return string.Empty;
        }

        var bytes = new byte[words.Length * 4];
        var length = 0;
        for (var index = 0; index < bytes.Length; index++)
        {
            var value = (byte)((words[index / 4] >> ((index % 4) * 8)) & 0xFFU);
            if (value == 0)
            {
                break;
            }

            bytes[length++] = value;
        }

        return length == 0 ? string.Empty : Encoding.UTF8.GetString(bytes, 0, length);
    }

    /// <summary>
    /// A null player gives a snapshot whose Owner is 0 and whose fields are all default. Accepts
    /// rejects such a snapshot. The four slot numbers choose which of the player's weapons fill the
    /// primary, special, class and melee sections.
    /// </summary>
    public static SyncSnapshot Capture(
        CombatPlayer player,
        int primarySlot,
        int specialSlot,
        int classSlot,
        int meleeSlot,
        double squadDamage,
        bool squadDamageKnown,
        bool squadDamagePartial = false)
    {
        var snap = new SyncSnapshot { Owner = player == null ? 0UL : player.Lookup };
        if (player == null)
        {
            return snap;
        }

        PlayerCombatStats stats = player.Total;
        // Copies the six observed/estimated bits for the overall enemy damage, friendly fire and
        // accuracy figures. Combine and Apply later read these bits to rank the values.
        Capture(stats, ref snap,
            SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated,
            SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated,
            SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated);
        snap.EnemyDamage = (float)stats.EnemyDamage;
        snap.FriendlyFire = (float)stats.FriendlyFireDamage;
        // Counters pass through Clamp, so negative values are sent as 0 and anything above
        // uint.MaxValue is sent as uint.MaxValue.
        snap.Shots = Clamp(stats.ShotsFired);
        snap.Hits = Clamp(stats.Hits);
        snap.WeakHits = Clamp(stats.WeakspotHits);
        // When squad damage is unknown, neither the value nor the SquadDamageKnown and
        // SquadDamagePartial bits are written, so they stay at their defaults.
        if (squadDamageKnown)
        {
            snap.SquadEnemyDamage = (float)squadDamage;
            snap.Set(SyncFlags.SquadDamageKnown);
            snap.Set(SyncFlags.SquadDamagePartial, squadDamagePartial);
        }
        snap.Set(SyncFlags.StatisticsAvailable, player.StatisticsAvailable);
        snap.Set(SyncFlags.SupportRole, player.SupportRole);

        ImpactCounters impact = player.Impact;
        // Impact is read without a null check here, unlike in TryCaptureSupplyKinds, so a non-null
        // player is expected to carry impact counters.
        snap.KillMinor = Clamp(impact.MinorKills);
        snap.KillElite = Clamp(impact.EliteKills);
        snap.KillBoss = Clamp(impact.BossKills);
        snap.KillMelee = Clamp(impact.MeleeKills);
        snap.KillScout = Clamp(impact.ScoutKills);
        snap.Set(SyncFlags.MeleeKillsObserved, impact.MeleeKillsObserved);
        snap.Set(SyncFlags.ScoutKillsObserved, impact.ScoutKillsObserved);
        snap.Stagger = Clamp(impact.Stagger);
        snap.Revives = Clamp(impact.Revives);
        snap.Downs = Clamp(impact.Downs);
        snap.LoneSurvivor = Clamp(impact.LoneSurvivor);
        snap.FriendlyFireDeaths = Clamp(impact.FriendlyFireDeaths);
        snap.SentryShots = Clamp(impact.SentryShots);
        snap.SentryHits = Clamp(impact.SentryHits);
        snap.SentryDamage = (float)impact.SentryDamage;
        snap.MineDeployments = Clamp(impact.MineDeployments);
        snap.MinePickups = Clamp(impact.MinePickups);
        snap.MineTriggers = Clamp(impact.MineTriggers);
        snap.MineDamage = (float)impact.MineDamage;
        snap.GlueShots = Clamp(impact.GlueShots);
        snap.GlueHits = Clamp(impact.GlueHits);
        snap.GluedEnemies = Clamp(impact.GluedEnemies);
        snap.SupplyUses = Clamp(impact.SupplyUses);
        snap.SupplyEfficiencySum = (float)impact.SupplyEfficiencySum;
        snap.ScanUses = Clamp(impact.ScanUses);
        snap.ScanFirstMarks = Clamp(impact.ScanFirstMarks);
        snap.ScanMarks = Clamp(impact.ScanMarks);
        snap.Set(SyncFlags.ScanEstimated, impact.ScanEstimated);

        // Set on every snapshot built from a non-null player, whatever the LoneSurvivor count is.
        snap.Set(SyncFlags.LoneSurvivorPresent);
        snap.SleepingMinorKills = Clamp(impact.SleepingMinorKills);
        snap.SleepingEliteKills = Clamp(impact.SleepingEliteKills);
        snap.SleepingBossKills = Clamp(impact.SleepingBossKills);
        snap.SleepingMeleeKills = Clamp(impact.SleepingMeleeKills);
        snap.SleepingScoutKills = Clamp(impact.SleepingScoutKills);
        snap.UnknownStateMinorKills = Clamp(impact.UnknownStateMinorKills);
        snap.UnknownStateEliteKills = Clamp(impact.UnknownStateEliteKills);
        snap.UnknownStateBossKills = Clamp(impact.UnknownStateBossKills);
        snap.UnknownStateMeleeKills = Clamp(impact.UnknownStateMeleeKills);
        snap.UnknownStateScoutKills = Clamp(impact.UnknownStateScoutKills);

        // Only the total and ammo parts of self supply use travel in the snapshot. The tool and
        // medical parts travel separately as SupplyKinds.
        snap.SelfSupplyUses = Clamp(impact.SelfSupplyUses);
        snap.SelfAmmoUses = Clamp(impact.SelfAmmoUses);

        // Health lost and scout damage are sanitized with PositiveFinite, so NaN, infinity or a
        // negative value is sent as 0. Sentry and mine damage above are cast without this step.
        snap.HealthLost = PositiveFinite((float)impact.HealthLost);

        snap.ScoutEnemyDamage = PositiveFinite((float)impact.ScoutDamage);
        snap.Set2(SyncFlags2.ScoutDamageObserved, impact.ScoutDamageObserved);
        snap.Set2(SyncFlags2.ScoutDamageEstimated, impact.ScoutDamageEstimated);

        // SlotOf prefers an entry with a nonzero archetype id in that slot. If there is no
        // matching entry, the section is left out and its Present bit stays clear.
        WeaponCombatStats primary = SlotOf(player, primarySlot);
        if (primary != null)
        {
            snap.Set(SyncFlags.PrimaryPresent);
            snap.PrimaryArchetypeId = primary.ArchetypeId;
            snap.PrimaryGearCategory = primary.GearCategoryId;
            snap.PrimaryShots = Clamp(primary.Counters.ShotsFired);
            snap.PrimaryHits = Clamp(primary.Counters.Hits);
            snap.PrimaryWeakHits = Clamp(primary.Counters.WeakspotHits);
            snap.PrimaryEnemyDamage = (float)primary.Counters.EnemyDamage;
            snap.PrimaryFriendlyFire = (float)primary.Counters.FriendlyFireDamage;
            Capture(primary.Counters, ref snap,
                SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated,
                SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated,
                SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated);
            snap.SetPrimaryName(primary.Name);
        }

        WeaponCombatStats special = SlotOf(player, specialSlot);
        if (special != null)
        {
            snap.Set(SyncFlags.SpecialPresent);
            snap.SpecialArchetypeId = special.ArchetypeId;
            snap.SpecialGearCategory = special.GearCategoryId;
            snap.SpecialShots = Clamp(special.Counters.ShotsFired);
            snap.SpecialHits = Clamp(special.Counters.Hits);
            snap.SpecialWeakHits = Clamp(special.Counters.WeakspotHits);
            snap.SpecialEnemyDamage = (float)special.Counters.EnemyDamage;
            snap.SpecialFriendlyFire = (float)special.Counters.FriendlyFireDamage;
            Capture(special.Counters, ref snap,
                SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated,
                SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated,
                SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated);
            snap.SetSpecialName(special.Name);
        }

        // The class slot carries only its archetype id and name, with no counters.
        WeaponCombatStats classWeapon = SlotOf(player, classSlot);
        if (classWeapon != null)
        {
            snap.Set(SyncFlags.ClassPresent);
            snap.ClassArchetypeId = classWeapon.ArchetypeId;
            snap.SetClassName(classWeapon.Name);
        }

        // The melee slot carries only enemy damage and its two flags, not accuracy or friendly
        // fire.
        WeaponCombatStats melee = SlotOf(player, meleeSlot);
        if (melee != null)
        {
            snap.Set(SyncFlags.MeleePresent);
            snap.MeleeArchetypeId = melee.ArchetypeId;
            snap.SetMeleeName(melee.Name);
            snap.MeleeEnemyDamage = (float)melee.Counters.EnemyDamage;
            snap.Set(SyncFlags.MeleeDamageObserved, melee.Counters.EnemyDamageObserved);
            snap.Set(SyncFlags.MeleeDamageEstimated, melee.Counters.EnemyDamageEstimated);
        }

        return snap;
    }

    /// <summary>
    /// Overwrites the target's combat figures with the snapshot's values. The only exceptions are
    /// scan uses already known locally and a self supply split that still matches. Weapon sections
    /// are restored only when their Present bit is set, and the same slot numbers as in Capture
    /// should be passed so each section lands in the right slot.
    /// </summary>
    public static void Apply(
        CombatPlayer target,
        in SyncSnapshot snap,
        int primarySlot,
        int specialSlot,
        int classSlot,
        int meleeSlot)
    {
        if (target == null)
        {
            return;
        }

        PlayerCombatStats stats = target.Total;
        // Restore clamps the accuracy counts before storing them so they stay ordered: 0 ≤ weak ≤
        // hits ≤ shots.
        Restore(stats, snap.Shots, snap.Hits, snap.WeakHits,
            snap.Has(SyncFlags.AccuracyObserved), snap.Has(SyncFlags.AccuracyEstimated));
        Restore(stats, snap.EnemyDamage,
            snap.Has(SyncFlags.EnemyDamageObserved), snap.Has(SyncFlags.EnemyDamageEstimated));
        RestoreFriendly(stats, snap.FriendlyFire,
            snap.Has(SyncFlags.FriendlyFireObserved), snap.Has(SyncFlags.FriendlyFireEstimated));
        target.StatisticsAvailable = snap.Has(SyncFlags.StatisticsAvailable);
        target.SupportRole = snap.Has(SyncFlags.SupportRole);

        ImpactCounters destination = target.Impact;
        destination.MinorKills = snap.KillMinor;
        destination.EliteKills = snap.KillElite;
        destination.BossKills = snap.KillBoss;
        destination.MeleeKills = snap.KillMelee;
        destination.ScoutKills = snap.KillScout;
        destination.MeleeKillsObserved = snap.Has(SyncFlags.MeleeKillsObserved);
        destination.ScoutKillsObserved = snap.Has(SyncFlags.ScoutKillsObserved);
        destination.Stagger = snap.Stagger;
        destination.Revives = snap.Revives;
        // These impact counters are ints, while the snapshot carries uint. Values above
        // int.MaxValue are capped rather than wrapping to negative.
        destination.Downs = (int)Math.Min(snap.Downs, int.MaxValue);
        destination.LoneSurvivor = (int)Math.Min(snap.LoneSurvivor, int.MaxValue);
        destination.FriendlyFireDeaths = (int)Math.Min(snap.FriendlyFireDeaths, int.MaxValue);
        destination.SentryShots = snap.SentryShots;
        destination.SentryHits = snap.SentryHits;
        // Received damage amounts go through PositiveFinite, so a NaN, infinite or negative value
        // in the bytes becomes 0.
        destination.SentryDamage = PositiveFinite(snap.SentryDamage);
        destination.MineDeployments = snap.MineDeployments;
        destination.MinePickups = snap.MinePickups;
        destination.MineTriggers = snap.MineTriggers;
        destination.MineDamage = PositiveFinite(snap.MineDamage);
        destination.GlueShots = snap.GlueShots;
        destination.GlueHits = snap.GlueHits;
        destination.GluedEnemies = snap.GluedEnemies;
        destination.SupplyUses = snap.SupplyUses;
        destination.SupplyEfficiencySum = snap.SupplyEfficiencySum;
        // Scan uses are kept when the destination already marks them known, so a received value
        // never replaces locally known scan uses. Scan marks, however, are always overwritten.
        if (!destination.ScanUsesKnown)
        {
            destination.ScanUses = snap.ScanUses;
            destination.ScanEstimated = snap.Has(SyncFlags.ScanEstimated);
        }
        destination.ScanFirstMarks = snap.ScanFirstMarks;
        destination.ScanMarks = snap.ScanMarks;
        destination.SleepingMinorKills = snap.SleepingMinorKills;
        destination.SleepingEliteKills = snap.SleepingEliteKills;
        destination.SleepingBossKills = snap.SleepingBossKills;
        destination.SleepingMeleeKills = snap.SleepingMeleeKills;
        destination.SleepingScoutKills = snap.SleepingScoutKills;
        destination.UnknownStateMinorKills = snap.UnknownStateMinorKills;
        destination.UnknownStateEliteKills = snap.UnknownStateEliteKills;
        destination.UnknownStateBossKills = snap.UnknownStateBossKills;
        destination.UnknownStateMeleeKills = snap.UnknownStateMeleeKills;
        destination.UnknownStateScoutKills = snap.UnknownStateScoutKills;

        // If a tool/medical split is known but the incoming total or ammo count differs, the old
        // split no longer adds up to the new total. It is zeroed, and both known flags are cleared
        // before the new counts are stored. A later SupplyKinds matching the new counts can
        // restore it through ApplySupplyKinds.
        if (destination.SelfSupplyKindsKnown
            && ((long)snap.SelfSupplyUses != destination.SelfSupplyUses
                || (long)snap.SelfAmmoUses != destination.SelfAmmoUses))
        {
            destination.SelfToolUses = 0L;
            destination.SelfMedicalUses = 0L;
            destination.SelfSupplyKindsKnown = false;
            destination.SelfMedicalKnown = false;
        }
        destination.SelfSupplyUses = snap.SelfSupplyUses;
        destination.SelfAmmoUses = snap.SelfAmmoUses;
        destination.HealthLost = PositiveFinite(snap.HealthLost);

        destination.ScoutDamage = PositiveFinite(snap.ScoutEnemyDamage);
        destination.ScoutDamageObserved = snap.Has2(SyncFlags2.ScoutDamageObserved);
        destination.ScoutDamageEstimated = snap.Has2(SyncFlags2.ScoutDamageEstimated);

        if (snap.Has(SyncFlags.PrimaryPresent))
        {
            // The weapon entry for the slot is obtained from target.Weapon using the snapshot's
            // archetype id, decoded name and gear category. Its counters then receive the
            // section's figures.
            WeaponCombatStats primary = target.Weapon(
                primarySlot, snap.PrimaryArchetypeId, snap.GetPrimaryName(),
                snap.PrimaryGearCategory, true);
            Restore(primary.Counters, snap.PrimaryShots, snap.PrimaryHits, snap.PrimaryWeakHits,
                snap.Has(SyncFlags.PrimaryAccuracyObserved), snap.Has(SyncFlags.PrimaryAccuracyEstimated));
            Restore(primary.Counters, snap.PrimaryEnemyDamage,
                snap.Has(SyncFlags.PrimaryDamageObserved), snap.Has(SyncFlags.PrimaryDamageEstimated));
            RestoreFriendly(primary.Counters, snap.PrimaryFriendlyFire,
                snap.Has(SyncFlags.PrimaryFriendlyFireObserved), snap.Has(SyncFlags.PrimaryFriendlyFireEstimated));
        }

        if (snap.Has(SyncFlags.SpecialPresent))
        {
            WeaponCombatStats special = target.Weapon(
                specialSlot, snap.SpecialArchetypeId, snap.GetSpecialName(),
                snap.SpecialGearCategory, true);
            Restore(special.Counters, snap.SpecialShots, snap.SpecialHits, snap.SpecialWeakHits,
                snap.Has(SyncFlags.SpecialAccuracyObserved), snap.Has(SyncFlags.SpecialAccuracyEstimated));
            Restore(special.Counters, snap.SpecialEnemyDamage,
                snap.Has(SyncFlags.SpecialDamageObserved), snap.Has(SyncFlags.SpecialDamageEstimated));
            RestoreFriendly(special.Counters, snap.SpecialFriendlyFire,
                snap.Has(SyncFlags.SpecialFriendlyFireObserved), snap.Has(SyncFlags.SpecialFriendlyFireEstimated));
        }

        if (snap.Has(SyncFlags.ClassPresent))
        {
            // The class section has no counters. Only the slot's id and name are passed on, with
            // gear category 0.
            target.Weapon(classSlot, snap.ClassArchetypeId, snap.GetClassName(), 0U, true);
        }

        if (snap.Has(SyncFlags.MeleePresent))
        {
            PlayerCombatStats melee = target.Weapon(
                meleeSlot, snap.MeleeArchetypeId, snap.GetMeleeName(), 0U, true).Counters;
            melee.RestoreEnemyDamage(
                snap.MeleeEnemyDamage,
                snap.Has(SyncFlags.MeleeDamageObserved),
                snap.Has(SyncFlags.MeleeDamageEstimated));
        }
    }

    /// <summary>
    /// Rejects snapshots whose Owner is 0 (built from a null player) and snapshots that describe
    /// the local player itself.
    /// </summary>
    public static bool Accepts(ulong localLookup, in SyncSnapshot snap) =>
        snap.Owner != 0UL && snap.Owner != localLookup;

    /// <summary>
    /// Compares wrapping uint sequence values. The unsigned difference candidate - current counts
    /// as newer when it is below 2^31. For example, current 0xFFFFFFFE and candidate 1 give a
    /// difference of 3, so the candidate is newer. Candidate 5 against current 10 wraps to
    /// 0xFFFFFFFB, so it is older.
    /// </summary>
    public static bool IsNewerOrSame(uint candidate, uint current) =>
        candidate == current || candidate - current < 0x8000_0000U;

    /// <summary>
    /// Starts from a copy of incoming, then decides each group of related fields separately.
    /// Flagged figures (damage, friendly fire, accuracy) go through Choose by rank and host status.
    /// Kill groups go through TakesIncomingKills. Plain counters keep whichever side is nonzero.
    /// Names are kept when the other side's name is empty. The Flags bits of each group are
    /// replaced with those of the side that won.
    /// </summary>
    public static SyncSnapshot Combine(in SyncSnapshot existing, bool existingIsHost, in SyncSnapshot incoming, bool incomingIsHost)
    {
        SyncSnapshot merged = incoming;
        Choose(existing.EnemyDamage, existing.Flags,
            SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated, existingIsHost,
            incoming.EnemyDamage, incoming.Flags,
            SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated, incomingIsHost, true,
            out float enemyDamage, out uint enemyFlags);
        merged.EnemyDamage = enemyDamage;
        Choose(existing.FriendlyFire, existing.Flags,
            SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated, existingIsHost,
            incoming.FriendlyFire, incoming.Flags,
            SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated, incomingIsHost, true,
            out float friendlyFire, out uint friendlyFlags);
        merged.FriendlyFire = friendlyFire;
        // Accuracy ties are resolved with preferHostOnTie false, so when both sides have the same
        // nonzero rank and only one is the host, the non-host's counts win. Hits and weak hits
        // follow whichever side supplied the shots, so the three counts always come from one
        // snapshot.
        if (Choose(existing.Shots, existing.Flags,
            SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated, existingIsHost,
            incoming.Shots, incoming.Flags,
            SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated, incomingIsHost, false,
            out uint accuracyShots, out uint accuracyFlags))
        {
            merged.Shots = accuracyShots;
            merged.Hits = incoming.Hits;
            merged.WeakHits = incoming.WeakHits;
        }
        else
        {
            merged.Shots = existing.Shots;
            merged.Hits = existing.Hits;
            merged.WeakHits = existing.WeakHits;
        }
        // Clears the six overall-figure bits inherited from incoming and sets only the bits
        // returned for each chosen value. Each value therefore keeps the flags of the side it came
        // from.
        merged.Flags = (merged.Flags & ~(uint)(SyncFlags.EnemyDamageObserved | SyncFlags.EnemyDamageEstimated
            | SyncFlags.FriendlyFireObserved | SyncFlags.FriendlyFireEstimated
            | SyncFlags.AccuracyObserved | SyncFlags.AccuracyEstimated))
            | enemyFlags | friendlyFlags | accuracyFlags;
        MergeWeapon(in existing, in incoming, incomingIsHost, ref merged, existingIsHost,
            SyncFlags.PrimaryPresent, SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated,
            SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated,
            SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated);
        MergeWeapon(in existing, in incoming, incomingIsHost, ref merged, existingIsHost,
            SyncFlags.SpecialPresent, SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated,
            SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated,
            SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated);
        Choose(existing.MeleeEnemyDamage, existing.Flags,
            SyncFlags.MeleeDamageObserved, SyncFlags.MeleeDamageEstimated, existingIsHost,
            incoming.MeleeEnemyDamage, incoming.Flags,
            SyncFlags.MeleeDamageObserved, SyncFlags.MeleeDamageEstimated, incomingIsHost, true,
            out float meleeEnemyDamage, out uint meleeFlags);
        merged.MeleeEnemyDamage = meleeEnemyDamage;
        merged.Flags = (merged.Flags & ~((uint)SyncFlags.MeleeDamageObserved | (uint)SyncFlags.MeleeDamageEstimated))
            | meleeFlags;
        // The minor, elite and boss kill counts, including their sleeping and unknown-state
        // variants, are taken as one block from a single side, so the block never mixes two
        // sources.
        SyncSnapshot best = TakesIncomingKills(in existing, existingIsHost, in incoming, incomingIsHost,
            CarriesTierKills(in existing), CarriesTierKills(in incoming)) ? incoming : existing;
        merged.KillMinor = best.KillMinor;
        merged.KillElite = best.KillElite;
        merged.KillBoss = best.KillBoss;
        merged.SleepingMinorKills = best.SleepingMinorKills;
        merged.SleepingEliteKills = best.SleepingEliteKills;
        merged.SleepingBossKills = best.SleepingBossKills;
        merged.UnknownStateMinorKills = best.UnknownStateMinorKills;
        merged.UnknownStateEliteKills = best.UnknownStateEliteKills;
        merged.UnknownStateBossKills = best.UnknownStateBossKills;
        // Melee and scout kills are chosen separately. A side with the Observed bit beats one
        // without it, whatever the counts are.
        SyncSnapshot bestMelee = TakesIncomingFlaggedKills(in existing, existingIsHost, in incoming, incomingIsHost,
            SyncFlags.MeleeKillsObserved, CarriesMeleeKills(in existing), CarriesMeleeKills(in incoming)) ? incoming : existing;
        merged.KillMelee = bestMelee.KillMelee;
        merged.Set(SyncFlags.MeleeKillsObserved, bestMelee.Has(SyncFlags.MeleeKillsObserved));
        merged.SleepingMeleeKills = bestMelee.SleepingMeleeKills;
        merged.UnknownStateMeleeKills = bestMelee.UnknownStateMeleeKills;
        SyncSnapshot bestScout = TakesIncomingFlaggedKills(in existing, existingIsHost, in incoming, incomingIsHost,
            SyncFlags.ScoutKillsObserved, CarriesScoutKills(in existing), CarriesScoutKills(in incoming)) ? incoming : existing;
        merged.KillScout = bestScout.KillScout;
        merged.Set(SyncFlags.ScoutKillsObserved, bestScout.Has(SyncFlags.ScoutKillsObserved));
        merged.SleepingScoutKills = bestScout.SleepingScoutKills;
        merged.UnknownStateScoutKills = bestScout.UnknownStateScoutKills;
        // CombineCount keeps a nonzero incoming count and otherwise falls back to existing. A
        // count therefore cannot be brought back to zero by a merge.
        merged.Stagger = CombineCount(existing.Stagger, incoming.Stagger);
        merged.Revives = CombineCount(existing.Revives, incoming.Revives);
        merged.Downs = CombineCount(existing.Downs, incoming.Downs);
        merged.LoneSurvivor = CombineCount(existing.LoneSurvivor, incoming.LoneSurvivor);
        merged.FriendlyFireDeaths = CombineCount(existing.FriendlyFireDeaths, incoming.FriendlyFireDeaths);
        merged.SentryShots = CombineCount(existing.SentryShots, incoming.SentryShots);
        merged.SentryHits = CombineCount(existing.SentryHits, incoming.SentryHits);
        merged.MineDeployments = CombineCount(existing.MineDeployments, incoming.MineDeployments);
        merged.MinePickups = CombineCount(existing.MinePickups, incoming.MinePickups);
        merged.MineTriggers = CombineCount(existing.MineTriggers, incoming.MineTriggers);
        // Glue shots, hits and glued enemies are taken together from incoming whenever it reports
        // any glue shots, and from existing otherwise.
        SyncSnapshot bestGlue = incoming.GlueShots != 0 ? incoming : existing;
        merged.GlueShots = bestGlue.GlueShots;
        merged.GlueHits = bestGlue.GlueHits;
        merged.GluedEnemies = bestGlue.GluedEnemies;
        merged.HealthLost = CombineAmount(existing.HealthLost, existingIsHost, incoming.HealthLost, incomingIsHost);

        Choose2(existing.ScoutEnemyDamage, existing.Flags2,
            SyncFlags2.ScoutDamageObserved, SyncFlags2.ScoutDamageEstimated, existingIsHost,
            incoming.ScoutEnemyDamage, incoming.Flags2,
            SyncFlags2.ScoutDamageObserved, SyncFlags2.ScoutDamageEstimated, incomingIsHost, true,
            out float scoutDamage, out uint scoutFlags);
        merged.ScoutEnemyDamage = scoutDamage;
        merged.Flags2 = (merged.Flags2 & ~((uint)SyncFlags2.ScoutDamageObserved | (uint)SyncFlags2.ScoutDamageEstimated))
            | scoutFlags;

        // Both damage values are sanitized first. A positive incoming value replaces existing, and
        // 0, NaN or a negative incoming value keeps the sanitized existing one.
        float existingSentryDamage = PositiveFinite(existing.SentryDamage);
        float incomingSentryDamage = PositiveFinite(incoming.SentryDamage);
        float existingMineDamage = PositiveFinite(existing.MineDamage);
        float incomingMineDamage = PositiveFinite(incoming.MineDamage);
        merged.SentryDamage = incomingSentryDamage > 0F ? incomingSentryDamage : existingSentryDamage;
        merged.MineDamage = incomingMineDamage > 0F ? incomingMineDamage : existingMineDamage;

        // Supply figures keep existing when incoming has none, and also when incoming is from the
        // host while existing already has a nonzero count. The use count and efficiency sum always
        // move together.
        if (incoming.SupplyUses == 0U || (existing.SupplyUses != 0U && incomingIsHost))
        {
            merged.SupplyUses = existing.SupplyUses;
            merged.SupplyEfficiencySum = existing.SupplyEfficiencySum;
        }

        if (incoming.SelfSupplyUses == 0U
            || (existing.SelfSupplyUses != 0U && incomingIsHost))
        {
            merged.SelfSupplyUses = existing.SelfSupplyUses;
            merged.SelfAmmoUses = existing.SelfAmmoUses;
        }

        // Scan uses, first marks, marks and the ScanEstimated bit move as one group. Existing is
        // kept when incoming reports no uses, or when incoming is the host and existing has any
        // nonzero scan figure.
        if (incoming.ScanUses == 0U
            || ((existing.ScanUses != 0U || existing.ScanFirstMarks != 0U || existing.ScanMarks != 0U)
                && incomingIsHost))
        {
            merged.ScanUses = existing.ScanUses;
            merged.ScanFirstMarks = existing.ScanFirstMarks;
            merged.ScanMarks = existing.ScanMarks;
            merged.Set(SyncFlags.ScanEstimated, existing.Has(SyncFlags.ScanEstimated));
        }

        // merged already holds incoming's squad damage and bits, so only the partial bit is
        // restated here. Existing's squad damage is used only when incoming does not mark it
        // known.
        if (incoming.Has(SyncFlags.SquadDamageKnown))
        {
            merged.Set(SyncFlags.SquadDamagePartial, incoming.Has(SyncFlags.SquadDamagePartial));
        }
        else if (existing.Has(SyncFlags.SquadDamageKnown))
        {
            merged.SquadEnemyDamage = existing.SquadEnemyDamage;
            merged.Set(SyncFlags.SquadDamageKnown);
            merged.Set(SyncFlags.SquadDamagePartial, existing.Has(SyncFlags.SquadDamagePartial));
        }

        // These two bits are ORed, so once either side reports them, the merged snapshot keeps
        // them.
        merged.Set(SyncFlags.StatisticsAvailable,
            existing.Has(SyncFlags.StatisticsAvailable) || incoming.Has(SyncFlags.StatisticsAvailable));
        merged.Set(SyncFlags.SupportRole,
            existing.Has(SyncFlags.SupportRole) || incoming.Has(SyncFlags.SupportRole));

        CarryName(in existing, in incoming, incomingIsHost, ref merged, SyncFlags.ClassPresent,
            existing.ClassName0, existing.ClassName1, existing.ClassName2, existing.ClassName3,
            existing.ClassName4, existing.ClassName5, existing.ClassArchetypeId,
            incoming.ClassName0, incoming.ClassName1, incoming.ClassName2, incoming.ClassName3,
            incoming.ClassName4, incoming.ClassName5, incoming.ClassArchetypeId);
        CarryName(in existing, in incoming, incomingIsHost, ref merged, SyncFlags.MeleePresent,
            existing.MeleeName0, existing.MeleeName1, existing.MeleeName2, existing.MeleeName3,
            existing.MeleeName4, existing.MeleeName5, existing.MeleeArchetypeId,
            incoming.MeleeName0, incoming.MeleeName1, incoming.MeleeName2, incoming.MeleeName3,
            incoming.MeleeName4, incoming.MeleeName5, incoming.MeleeArchetypeId);

        return merged;
    }

    /// <summary>
    /// True when any of the nine minor, elite or boss kill counters (plain, sleeping or
    /// unknown-state) is nonzero.
    /// </summary>
    public static bool CarriesTierKills(in SyncSnapshot snap) =>
        snap.KillMinor != 0U || snap.KillElite != 0U || snap.KillBoss != 0U
        || snap.SleepingMinorKills != 0U || snap.SleepingEliteKills != 0U || snap.SleepingBossKills != 0U
        || snap.UnknownStateMinorKills != 0U || snap.UnknownStateEliteKills != 0U || snap.UnknownStateBossKills != 0U;

    public static bool CarriesMeleeKills(in SyncSnapshot snap) =>
        snap.KillMelee != 0U || snap.SleepingMeleeKills != 0U || snap.UnknownStateMeleeKills != 0U;

    public static bool CarriesScoutKills(in SyncSnapshot snap) =>
        snap.KillScout != 0U || snap.SleepingScoutKills != 0U || snap.UnknownStateScoutKills != 0U;

    /// <summary>
    /// When both sides have the same host status, incoming wins if it has any figures. When
    /// incoming is the host, it wins only if it has figures. When existing is the host, incoming
    /// wins only if existing has none. For example, a host existing with 3 elite kills keeps them
    /// against any non-host incoming.
    /// </summary>
    private static bool TakesIncomingKills(in SyncSnapshot existing, bool existingIsHost, in SyncSnapshot incoming, bool incomingIsHost,
        bool existingHasFigures, bool incomingHasFigures)
    {
        if (existingIsHost == incomingIsHost)
        {
            return incomingHasFigures;
        }

        return incomingIsHost
            ? incomingHasFigures
            : existingIsHost && !existingHasFigures;
    }

    /// <summary>
    /// The Observed bit decides first: the flagged side wins. When both are flagged, incoming wins
    /// unless existing is the host and incoming is not. When neither is flagged, the choice falls
    /// back to TakesIncomingKills by figures.
    /// </summary>
    private static bool TakesIncomingFlaggedKills(in SyncSnapshot existing, bool existingIsHost,
        in SyncSnapshot incoming, bool incomingIsHost, SyncFlags observed,
        bool existingHasFigures, bool incomingHasFigures)
    {
        bool existingFlagged = existing.Has(observed);
        bool incomingFlagged = incoming.Has(observed);

        if (existingFlagged != incomingFlagged)
        {
            return incomingFlagged;
        }

        if (existingFlagged)
        {
            return incomingIsHost || !existingIsHost;
        }

        return TakesIncomingKills(in existing, existingIsHost, in incoming, incomingIsHost, existingHasFigures, incomingHasFigures);
    }

    /// <summary>
    /// Does nothing when neither side has the weapon, and keeps incoming's copy unchanged when only
    /// incoming has it. Otherwise accuracy, damage and friendly fire are each chosen by Choose, as
    /// in Combine. Existing's name, archetype id and gear category are restored when incoming's
    /// name decodes empty.
    /// </summary>
    private static void MergeWeapon(
        in SyncSnapshot existing,
        in SyncSnapshot incoming,
        bool incomingIsHost,
        ref SyncSnapshot result,
        bool existingIsHost,
        SyncFlags present,
        SyncFlags accuracyObserved,
        SyncFlags accuracyEstimated,
        SyncFlags damageObserved,
        SyncFlags damageEstimated,
        SyncFlags friendlyObserved,
        SyncFlags friendlyEstimated)
    {
        if (!(incoming.Has(present) ? true : existing.Has(present)))
        {
            return;
        }

        result.Set(present);
        if (!existing.Has(present))
        {
            return;
        }

        // Only the primary and special sections are merged here. Any present flag other than
        // PrimaryPresent is treated as the special section.
        bool primary = present == SyncFlags.PrimaryPresent;
        bool shotsFromIncoming = Choose(
            primary ? existing.PrimaryShots : existing.SpecialShots, existing.Flags,
            accuracyObserved, accuracyEstimated, existingIsHost,
            primary ? incoming.PrimaryShots : incoming.SpecialShots, incoming.Flags,
            accuracyObserved, accuracyEstimated, incomingIsHost, false,
            out uint shots, out uint accuracyFlags);
        if (primary)
        {
            result.PrimaryShots = shots;
            result.PrimaryHits = shotsFromIncoming ? incoming.PrimaryHits : existing.PrimaryHits;
            result.PrimaryWeakHits = shotsFromIncoming ? incoming.PrimaryWeakHits : existing.PrimaryWeakHits;
        }
        else
        {
            result.SpecialShots = shots;
            result.SpecialHits = shotsFromIncoming ? incoming.SpecialHits : existing.SpecialHits;
            result.SpecialWeakHits = shotsFromIncoming ? incoming.SpecialWeakHits : existing.SpecialWeakHits;
        }

        result.Flags = (result.Flags & ~((uint)accuracyObserved | (uint)accuracyEstimated)) | accuracyFlags;

        Choose(
            primary ? existing.PrimaryEnemyDamage : existing.SpecialEnemyDamage, existing.Flags,
            damageObserved, damageEstimated, existingIsHost,
            primary ? incoming.PrimaryEnemyDamage : incoming.SpecialEnemyDamage, incoming.Flags,
            damageObserved, damageEstimated, incomingIsHost, true,
            out float damage, out uint damageFlags);
        if (primary)
        {
            result.PrimaryEnemyDamage = damage;
        }
        else
        {
            result.SpecialEnemyDamage = damage;
        }

        result.Flags = (result.Flags & ~((uint)damageObserved | (uint)damageEstimated)) | damageFlags;

        Choose(
            primary ? existing.PrimaryFriendlyFire : existing.SpecialFriendlyFire, existing.Flags,
            friendlyObserved, friendlyEstimated, existingIsHost,
            primary ? incoming.PrimaryFriendlyFire : incoming.SpecialFriendlyFire, incoming.Flags,
            friendlyObserved, friendlyEstimated, incomingIsHost, true,
            out float friendlyFire, out uint friendlyFlags);
        if (primary)
        {
            result.PrimaryFriendlyFire = friendlyFire;
        }
        else
        {
            result.SpecialFriendlyFire = friendlyFire;
        }

        result.Flags = (result.Flags & ~((uint)friendlyObserved | (uint)friendlyEstimated)) | friendlyFlags;

        // The name, archetype id and gear category move together. This keeps a named entry from
        // pairing with the id of an unnamed one.
        if (primary
            && string.IsNullOrEmpty(UnpackName(new[] { incoming.PrimaryName0, incoming.PrimaryName1,
                incoming.PrimaryName2, incoming.PrimaryName3, incoming.PrimaryName4, incoming.PrimaryName5 }))
            && !string.IsNullOrEmpty(UnpackName(new[] { existing.PrimaryName0, existing.PrimaryName1,
                existing.PrimaryName2, existing.PrimaryName3, existing.PrimaryName4, existing.PrimaryName5 })))
        {
            result.PrimaryName0 = existing.PrimaryName0;
            result.PrimaryName1 = existing.PrimaryName1;
            result.PrimaryName2 = existing.PrimaryName2;
            result.PrimaryName3 = existing.PrimaryName3;
            result.PrimaryName4 = existing.PrimaryName4;
            result.PrimaryName5 = existing.PrimaryName5;
            result.PrimaryArchetypeId = existing.PrimaryArchetypeId;
            result.PrimaryGearCategory = existing.PrimaryGearCategory;
        }

        if (!primary
            && string.IsNullOrEmpty(UnpackName(new[] { incoming.SpecialName0, incoming.SpecialName1,
                incoming.SpecialName2, incoming.SpecialName3, incoming.SpecialName4, incoming.SpecialName5 }))
            && !string.IsNullOrEmpty(UnpackName(new[] { existing.SpecialName0, existing.SpecialName1,
                existing.SpecialName2, existing.SpecialName3, existing.SpecialName4, existing.SpecialName5 })))
        {
            result.SpecialName0 = existing.SpecialName0;
            result.SpecialName1 = existing.SpecialName1;
            result.SpecialName2 = existing.SpecialName2;
            result.SpecialName3 = existing.SpecialName3;
            result.SpecialName4 = existing.SpecialName4;
            result.SpecialName5 = existing.SpecialName5;
            result.SpecialArchetypeId = existing.SpecialArchetypeId;
            result.SpecialGearCategory = existing.SpecialGearCategory;
        }
    }

    /// <summary>
    /// Chooses the class or melee name and archetype id. Incoming's pair is used when only incoming
    /// has the slot, when its name is non-empty, or when existing's name is also empty. For
    /// example, an incoming class with an empty name loses to an existing class named "X", and the
    /// merged snapshot keeps "X" and existing's id.
    /// </summary>
    private static void CarryName(
        in SyncSnapshot existing,
        in SyncSnapshot incoming,
        bool incomingIsHost,
        ref SyncSnapshot result,
        SyncFlags present,
        uint existingName0,
        uint existingName1,
        uint existingName2,
        uint existingName3,
        uint existingName4,
        uint existingName5,
        uint existingId,
        uint incomingName0,
        uint incomingName1,
        uint incomingName2,
        uint incomingName3,
        uint incomingName4,
        uint incomingName5,
        uint incomingId)
    {
        if (!(incoming.Has(present) ? true : existing.Has(present)))
        {
            return;
        }

        result.Set(present);
        var names = new[] { existingName0, existingName1, existingName2, existingName3, existingName4, existingName5 };
        var incomingNames = new[] { incomingName0, incomingName1, incomingName2, incomingName3, incomingName4, incomingName5 };
        bool useIncoming = incoming.Has(present)
            && (!existing.Has(present)
                || !string.IsNullOrEmpty(UnpackName(incomingNames))
                || string.IsNullOrEmpty(UnpackName(names)));
        uint id = useIncoming ? incomingId : existingId;
        if (useIncoming)
        {
            names = incomingNames;
        }
        if (present == SyncFlags.ClassPresent)
        {
            result.ClassName0 = names[0];
            result.ClassName1 = names[1];
            result.ClassName2 = names[2];
            result.ClassName3 = names[3];
            result.ClassName4 = names[4];
            result.ClassName5 = names[5];
            result.ClassArchetypeId = id;
        }
        else
        {
            result.MeleeName0 = names[0];
            result.MeleeName1 = names[1];
            result.MeleeName2 = names[2];
            result.MeleeName3 = names[3];
            result.MeleeName4 = names[4];
            result.MeleeName5 = names[5];
            result.MeleeArchetypeId = id;
        }
    }

    /// <summary>
    /// Zero means "nothing reported", so it never overwrites a nonzero existing count. Otherwise
    /// incoming replaces existing rather than being added to it.
    /// </summary>
    private static uint CombineCount(uint existing, uint incoming)
    {
        return incoming == 0U ? existing : incoming;
    }

    /// <summary>
    /// Both values are first forced to finite and positive. With both positive, incoming wins
    /// unless existing is from the host and incoming is not. For example, existing 40 from the host
    /// and incoming 55 from a client give 40, and the same values with incoming from the host give
    /// 55.
    /// </summary>
    private static float CombineAmount(float existing, bool existingIsHost, float incoming, bool incomingIsHost)
    {
        float existingValue = PositiveFinite(existing);
        float incomingValue = PositiveFinite(incoming);
        if (incomingValue <= 0F) return existingValue;
        if (existingValue <= 0F) return incomingValue;
        if (!incomingIsHost & existingIsHost) return existingValue;
        return incomingValue;
    }

    /// <summary>
    /// Ranks each side with Rank: 0 when unobserved, 1 when observed but estimated, 2 when observed
    /// exactly. The higher rank wins. At an equal nonzero rank, incoming wins when both sides share
    /// host status, or when incomingIsHost equals preferHostOnTie. At rank 0 on both sides,
    /// existing is kept. The returned flags are limited to this group's two bits.
    /// </summary>
    private static bool Choose(
        float existingValue,
        uint existingFlags,
        SyncFlags existingObserved,
        SyncFlags existingEstimated,
        bool existingIsHost,
        float incomingValue,
        uint incomingFlags,
        SyncFlags incomingObserved,
        SyncFlags incomingEstimated,
        bool incomingIsHost,
        bool preferHostOnTie,
        out float value,
        out uint flags)
    {
        int existingRank = Rank(existingFlags, existingObserved, existingEstimated);
        int incomingRank = Rank(incomingFlags, incomingObserved, incomingEstimated);
        bool takeIncoming = incomingRank > existingRank
            || (incomingRank == existingRank && incomingRank > 0 && (existingIsHost == incomingIsHost
                || preferHostOnTie == incomingIsHost));
        value = takeIncoming ? incomingValue : existingValue;
        // The mask uses existing's two flags. Every caller passes the same flag pair for both
        // sides, so the mask fits either snapshot.
        flags = (takeIncoming ? incomingFlags : existingFlags)
            & ((uint)existingObserved | (uint)existingEstimated);
        return takeIncoming;
    }

    private static bool Choose(
        uint existingValue,
        uint existingFlags,
        SyncFlags existingObserved,
        SyncFlags existingEstimated,
        bool existingIsHost,
        uint incomingValue,
        uint incomingFlags,
        SyncFlags incomingObserved,
        SyncFlags incomingEstimated,
        bool incomingIsHost,
        bool preferHostOnTie,
        out uint value,
        out uint flags)
    {
        // Counts are compared through the float overload and converted back to uint.
        bool result = Choose(
            existingValue, existingFlags, existingObserved, existingEstimated, existingIsHost,
            incomingValue, incomingFlags, incomingObserved, incomingEstimated, incomingIsHost, preferHostOnTie,
            out float chosen,
            out flags);
        value = (uint)chosen;
        return result;
    }

    /// <summary>
    /// Uses the estimated bit only when the observed bit is set. An estimated-only value still
    /// ranks 0.
    /// </summary>
    private static int Rank(uint flags, SyncFlags observed, SyncFlags estimated)
    {
        if ((flags & (uint)observed) == 0U)
        {
            return 0;
        }

        return (flags & (uint)estimated) != 0U ? 1 : 2;
    }

    /// <summary>
    /// Same rule as Choose, but reads the two bits from the second flag word (Flags2).
    /// </summary>
    private static bool Choose2(
        float existingValue, uint existingFlags, SyncFlags2 existingObserved, SyncFlags2 existingEstimated, bool existingIsHost,
        float incomingValue, uint incomingFlags, SyncFlags2 incomingObserved, SyncFlags2 incomingEstimated, bool incomingIsHost,
        bool preferHostOnTie, out float value, out uint flags)
    {
        int existingRank = Rank2(existingFlags, existingObserved, existingEstimated);
        int incomingRank = Rank2(incomingFlags, incomingObserved, incomingEstimated);
        bool takeIncoming = incomingRank > existingRank
            || (incomingRank == existingRank && incomingRank > 0
                && (existingIsHost == incomingIsHost || preferHostOnTie == incomingIsHost));
        value = takeIncoming ? incomingValue : existingValue;
        flags = (takeIncoming ? incomingFlags : existingFlags) & ((uint)existingObserved | (uint)existingEstimated);
        return takeIncoming;
    }

    private static int Rank2(uint flags, SyncFlags2 observed, SyncFlags2 estimated)
    {
        return (flags & (uint)observed) == 0U ? 0 : ((flags & (uint)estimated) != 0U ? 1 : 2);
    }

    /// <summary>
    /// Returns the first entry in the slot with a nonzero archetype id. If the slot only has
    /// entries with id 0, it returns the first of them, and it returns null when the slot has no
    /// entry at all.
    /// </summary>
    private static WeaponCombatStats SlotOf(CombatPlayer player, int slot)
    {
        WeaponCombatStats retained = null;
        foreach (WeaponCombatStats entry in player.Weapons)
        {
            if (entry.Slot != slot)
            {
                continue;
            }

            if (retained == null || entry.ArchetypeId != 0U)
            {
                retained = entry;
            }

            if (entry.ArchetypeId != 0U)
            {
                break;
            }
        }

        return retained;
    }

    /// <summary>
    /// Copies the six flags for one statistics source into the bits the caller names. This lets the
    /// same code fill the overall, primary and special sections.
    /// </summary>
    private static void Capture(
        PlayerCombatStats source,
        ref SyncSnapshot snap,
        SyncFlags damageObserved,
        SyncFlags damageEstimated,
        SyncFlags friendlyObserved,
        SyncFlags friendlyEstimated,
        SyncFlags accuracyObserved,
        SyncFlags accuracyEstimated)
    {
        snap.Set(damageObserved, source.EnemyDamageObserved);
        snap.Set(damageEstimated, source.EnemyDamageEstimated);
        snap.Set(friendlyObserved, source.FriendlyFireObserved);
        snap.Set(friendlyEstimated, source.FriendlyFireEstimated);
        snap.Set(accuracyObserved, source.AccuracyObserved);
        snap.Set(accuracyEstimated, source.AccuracyEstimated);
    }

    /// <summary>
    /// Clamps before restoring: shots at least 0, hits between 0 and shots, weak hits between 0 and
    /// hits. For example, shots 10, hits 12 and weak 15 are restored as 10, 10 and 10.
    /// </summary>
    private static void Restore(
        PlayerCombatStats target,
        long shots,
        long hits,
        long weak,
        bool observed,
        bool estimated)
    {
        long safeShots = Math.Max(0L, shots);
        long safeHits = Math.Max(0L, Math.Min(hits, safeShots));
        target.RestoreAccuracy(safeShots, safeHits, Math.Max(0L, Math.Min(weak, safeHits)), observed, estimated);
    }

    private static void Restore(PlayerCombatStats target, double amount, bool observed, bool estimated)
    {
        target.RestoreEnemyDamage(amount, observed, estimated);
    }

    private static void RestoreFriendly(PlayerCombatStats target, double amount, bool observed, bool estimated)
    {
        target.RestoreFriendlyFireDamage(amount, observed, estimated);
    }

    /// <summary>
    /// For example, -3 gives 0, 7 gives 7, and 5,000,000,000 gives uint.MaxValue.
    /// </summary>
    private static uint Clamp(long value)
    {
        return value <= 0 ? 0U : value >= uint.MaxValue ? uint.MaxValue : (uint)value;
    }

    /// <summary>
    /// NaN, either infinity, zero and negative values all give 0. Only finite positive values pass
    /// through.
    /// </summary>
    private static float PositiveFinite(float value)
    {
        return !float.IsFinite(value) || value <= 0F ? 0F : value;
    }
}
