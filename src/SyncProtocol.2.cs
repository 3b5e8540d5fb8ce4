/*
 * Converts one player's combat statistics into a fixed-size SyncSnapshot struct, turns it into raw
 * bytes and back, and writes a received snapshot onto another player record. Capture reads the
 * totals, impact counters and up to four slot weapons. Encode and Decode copy the struct's memory
 * image with MemoryMarshal. Apply pushes the values back through the player's restore methods.
 * Combine merges two snapshots of the same owner one field group at a time, choosing by
 * observed/estimated rank, host status and whether figures are nonzero. Names travel as UTF-8
 * bytes packed little-end-first into uint words, zero-padded.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SelroTra.GTFOCombatPanel
{
    public static class SyncProtocol
    {
        public const uint Version = 8u;
        /// <summary>
        /// Message kind tags for callers; nothing in this class reads them.
        /// </summary>
        public const ushort KindHello = 1;
        public const ushort KindSnapshot = 2;
        /// <summary>
        /// Decode requires a payload of exactly this many bytes, so a peer whose SyncSnapshot
        /// layout differs in size is refused rather than misread.
        /// </summary>
        public static int SnapshotSize { get { return Marshal.SizeOf<SyncSnapshot>(); } }

        /// <summary>
        /// Returns a new array exactly SnapshotSize long holding the struct's raw memory image.
        /// </summary>
        public static byte[] Encode(in SyncSnapshot snapshot)
        {
            byte[] bytes = new byte[SnapshotSize];
            var copy = snapshot;
            // MemoryMarshal.Write copies the struct's bytes in the machine's native byte order
            // with no per-field conversion, so Decode reads them back the same way.
            MemoryMarshal.Write(bytes, in copy);
            return bytes;
        }

        /// <summary>
        /// On any rejection the out value is a default snapshot, and the method returns false
        /// instead of throwing.
        /// </summary>
        public static bool Decode(byte[] buffer, int offset, int count, out SyncSnapshot snapshot)
        {
            snapshot = new SyncSnapshot();
            // Count must equal the struct size exactly. The window check also handles an offset
            // past the end: with Length 100 and offset 120, Length - offset is -20, which is below
            // the size, so the call returns false.
            if (buffer == null || count != SnapshotSize || offset < 0 || buffer.Length - offset < SnapshotSize)
                return false;
            // Field contents are not checked here, so flags and counters are taken exactly as
            // sent; later steps such as Restore and PositiveFinite bound some of them.
            snapshot = MemoryMarshal.Read<SyncSnapshot>(new ReadOnlySpan<byte>(buffer, offset, SnapshotSize));
            return true;
        }

        /// <summary>
        /// Fills the whole words array. Every word is zeroed first, so a null or empty name, or the
        /// unused tail after a short name, reads back as zero bytes.
        /// </summary>
        public static void PackName(string name, uint[] words)
        {
            if (words == null)
                return;
            for (int i = 0; i < words.Length; i++)
                words[i] = 0U;
            if (string.IsNullOrEmpty(name))
                return;
            // Each word holds four bytes, so six words give 24 bytes of UTF-8.
            int capacity = words.Length * 4;
            byte[] encoded = new byte[capacity];
            char[] chars = name.ToCharArray();
            int bytes = 0;
            // Encodes one character or one valid surrogate pair at a time and stops at the first
            // that would not fit. Truncation therefore never splits a code point: with 24 bytes,
            // 23 ASCII characters followed by a 2-byte character give 23 + 2 = 25 > 24, so only 23
            // bytes are kept.
            for (int i = 0; i < chars.Length; ++i)
            {
                // A high surrogate followed by a low surrogate is encoded as one 4-byte unit. Any
                // other character, including a lone surrogate, is encoded alone; Encoding.UTF8
                // turns a lone surrogate into the 3-byte replacement character.
                int consumed = i + 1 < chars.Length && char.IsHighSurrogate(chars[i]) && char.IsLowSurrogate(chars[i + 1]) ? 2 : 1;
                int encodedBytes = Encoding.UTF8.GetByteCount(chars, i, consumed);
                if (bytes + encodedBytes > capacity)
                    break;
                bytes += Encoding.UTF8.GetBytes(chars, i, consumed, encoded, bytes);
                // Skips the low surrogate that was already encoded; the loop's own ++i then moves
                // past the pair.
                i += consumed - 1;
            }
            // Byte i goes into word i/4 at bit offset (i%4)*8, lowest byte first. For example "AB"
            // gives word 0 = 0x00004241.
            for (int i = 0; i < bytes; ++i)
                words[i / 4] |= (uint)encoded[i] << ((i % 4) * 8);
        }

        /// <summary>
        /// Reverses PackName. It returns an empty string for a null or empty array, or when the
        /// first byte is zero.
        /// </summary>
        public static string UnpackName(uint[] words)
        {
            if (words == null || words.Length == 0)
                return string.Empty;
            byte[] bytes = new byte[words.Length * 4];
            int count = 0;
            // Reads bytes in the same order PackName wrote them and stops at the first zero byte,
            // so the zero padding is dropped. A name that fills every byte has no terminator and
            // is read in full. A '\0' character inside a packed name cuts the name at that point.
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte item = (byte)((words[i / 4] >> ((i % 4) * 8)) & 0xFFU);
                if (item == 0)
                    break;
                bytes[count++] = item;
            }
            // Bytes that are not valid UTF-8, such as a truncated sequence from another sender,
            // decode to replacement characters rather than throwing.
            return count == 0 ? string.Empty : Encoding.UTF8.GetString(bytes, 0, count);
        }

        /// <summary>
        /// Builds a snapshot from live player state. Slot arguments choose which weapon records
        /// fill the primary, special, class and melee sections. When squadDamageKnown is false,
        /// SquadEnemyDamage stays zero and neither squad flag is set.
        /// </summary>
        public static SyncSnapshot Capture(CombatPlayer player, int primarySlot, int specialSlot, int classSlot, int meleeSlot, double squadDamage, bool squadDamageKnown, bool squadDamagePartial = false)
        {
            var snap = default(SyncSnapshot);
            // A null player yields a snapshot with Owner 0 and nothing else, and Accepts refuses
            // any snapshot whose owner is 0.
            snap.Owner = player == null ? 0UL : player.Lookup;
            if (player == null)
                return snap;

            PlayerCombatStats total = player.Total;
            // The same Capture helper serves the totals and each weapon; only the six flag bits
            // passed in differ.
            Capture(total, ref snap, SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated,
                SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated, SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated);
            // Doubles are narrowed to float here, so large or fine-grained damage values lose
            // precision on the wire.
            snap.EnemyDamage = (float)total.EnemyDamage;
            snap.FriendlyFire = (float)total.FriendlyFireDamage;
            // Long counters are saturated into the uint range by Clamp, so negative values become
            // 0 and values above uint.MaxValue become uint.MaxValue.
            snap.Shots = Clamp(total.ShotsFired);
            snap.Hits = Clamp(total.Hits);
            snap.WeakHits = Clamp(total.WeakspotHits);
            if (squadDamageKnown)
            {
                snap.SquadEnemyDamage = (float)squadDamage;
                snap.Set(SyncFlags.SquadDamageKnown, true);
                snap.Set(SyncFlags.SquadDamagePartial, squadDamagePartial);
            }
            snap.Set(SyncFlags.StatisticsAvailable, player.StatisticsAvailable);
            snap.Set(SyncFlags.SupportRole, player.SupportRole);

            ImpactCounters impact = player.Impact;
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
            // Set unconditionally whenever a player exists, so a snapshot with this flag clear can
            // only come from a null player.
            snap.Set(SyncFlags.LoneSurvivorPresent, true);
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
            snap.SelfSupplyUses = Clamp(impact.SelfSupplyUses);
            snap.SelfAmmoUses = Clamp(impact.SelfAmmoUses);
            // Unlike the other float fields, these two pass through PositiveFinite, so NaN,
            // infinity or a negative value is sent as 0.
            snap.HealthLost = PositiveFinite((float)impact.HealthLost);
            snap.ScoutEnemyDamage = PositiveFinite((float)impact.ScoutDamage);
            // Scout damage flags live in the second flag word and use Set2/Has2 instead of
            // Set/Has.
            snap.Set2(SyncFlags2.ScoutDamageObserved, impact.ScoutDamageObserved);
            snap.Set2(SyncFlags2.ScoutDamageEstimated, impact.ScoutDamageEstimated);

            // SlotOf may return null. In that case the present flag stays clear and every field in
            // that section stays at its default zero.
            WeaponCombatStats primary = SlotOf(player, primarySlot);
            if (primary != null)
            {
                snap.Set(SyncFlags.PrimaryPresent, true);
                snap.PrimaryArchetypeId = primary.ArchetypeId;
                snap.PrimaryGearCategory = primary.GearCategoryId;
                snap.PrimaryShots = Clamp(primary.Counters.ShotsFired);
                snap.PrimaryHits = Clamp(primary.Counters.Hits);
                snap.PrimaryWeakHits = Clamp(primary.Counters.WeakspotHits);
                snap.PrimaryEnemyDamage = (float)primary.Counters.EnemyDamage;
                snap.PrimaryFriendlyFire = (float)primary.Counters.FriendlyFireDamage;
                Capture(primary.Counters, ref snap, SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated,
                    SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated, SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated);
                snap.SetPrimaryName(primary.Name);
            }

            WeaponCombatStats special = SlotOf(player, specialSlot);
            if (special != null)
            {
                snap.Set(SyncFlags.SpecialPresent, true);
                snap.SpecialArchetypeId = special.ArchetypeId;
                snap.SpecialGearCategory = special.GearCategoryId;
                snap.SpecialShots = Clamp(special.Counters.ShotsFired);
                snap.SpecialHits = Clamp(special.Counters.Hits);
                snap.SpecialWeakHits = Clamp(special.Counters.WeakspotHits);
                snap.SpecialEnemyDamage = (float)special.Counters.EnemyDamage;
                snap.SpecialFriendlyFire = (float)special.Counters.FriendlyFireDamage;
                Capture(special.Counters, ref snap, SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated,
                    SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated, SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated);
                snap.SetSpecialName(special.Name);
            }

            // The class slot carries only identity (archetype id and name), with no counters or
            // category.
            WeaponCombatStats @class = SlotOf(player, classSlot);
            if (@class != null)
            {
                snap.Set(SyncFlags.ClassPresent, true);
                snap.ClassArchetypeId = @class.ArchetypeId;
                snap.SetClassName(@class.Name);
            }
            // The melee section carries identity plus enemy damage and its two flags, but no
            // accuracy or friendly-fire figures.
            WeaponCombatStats melee = SlotOf(player, meleeSlot);
            if (melee != null)
            {
                snap.Set(SyncFlags.MeleePresent, true);
                snap.MeleeArchetypeId = melee.ArchetypeId;
                snap.SetMeleeName(melee.Name);
                snap.MeleeEnemyDamage = (float)melee.Counters.EnemyDamage;
                snap.Set(SyncFlags.MeleeDamageObserved, melee.Counters.EnemyDamageObserved);
                snap.Set(SyncFlags.MeleeDamageEstimated, melee.Counters.EnemyDamageEstimated);
            }
            return snap;
        }

        /// <summary>
        /// Writes a received snapshot onto the target's existing records. A weapon section is
        /// applied only when its present flag is set, so a section the snapshot lacks leaves that
        /// slot untouched by this method.
        /// </summary>
        public static void Apply(CombatPlayer target, in SyncSnapshot snap, int primarySlot, int specialSlot, int classSlot, int meleeSlot)
        {
            if (target == null)
                return;
            PlayerCombatStats total = target.Total;
            // Accuracy goes through Restore, which clamps the triple so that weak hits ≤ hits ≤
            // shots before it reaches the target.
            Restore(total, snap.Shots, snap.Hits, snap.WeakHits, snap.Has(SyncFlags.AccuracyObserved), snap.Has(SyncFlags.AccuracyEstimated));
            Restore(total, snap.EnemyDamage, snap.Has(SyncFlags.EnemyDamageObserved), snap.Has(SyncFlags.EnemyDamageEstimated));
            RestoreFriendly(total, snap.FriendlyFire, snap.Has(SyncFlags.FriendlyFireObserved), snap.Has(SyncFlags.FriendlyFireEstimated));
            target.StatisticsAvailable = snap.Has(SyncFlags.StatisticsAvailable);
            target.SupportRole = snap.Has(SyncFlags.SupportRole);

            ImpactCounters impact = target.Impact;
            impact.MinorKills = snap.KillMinor;
            impact.EliteKills = snap.KillElite;
            impact.BossKills = snap.KillBoss;
            impact.MeleeKills = snap.KillMelee;
            impact.ScoutKills = snap.KillScout;
            impact.MeleeKillsObserved = snap.Has(SyncFlags.MeleeKillsObserved);
            impact.ScoutKillsObserved = snap.Has(SyncFlags.ScoutKillsObserved);
            impact.Stagger = snap.Stagger;
            impact.Revives = snap.Revives;
            // These three impact fields are ints, so the uint wire values are saturated:
            // 3,000,000,000 becomes 2,147,483,647 rather than wrapping negative.
            impact.Downs = (int)(snap.Downs > int.MaxValue ? int.MaxValue : snap.Downs);
            impact.LoneSurvivor = (int)(snap.LoneSurvivor > int.MaxValue ? int.MaxValue : snap.LoneSurvivor);
            impact.FriendlyFireDeaths = (int)(snap.FriendlyFireDeaths > int.MaxValue ? int.MaxValue : snap.FriendlyFireDeaths);
            impact.SentryShots = snap.SentryShots;
            impact.SentryHits = snap.SentryHits;
            // Float amounts here pass through PositiveFinite, so NaN, infinity or a negative value
            // from the wire becomes 0; SupplyEfficiencySum is assigned as received.
            impact.SentryDamage = PositiveFinite(snap.SentryDamage);
            impact.MineDeployments = snap.MineDeployments;
            impact.MinePickups = snap.MinePickups;
            impact.MineTriggers = snap.MineTriggers;
            impact.MineDamage = PositiveFinite(snap.MineDamage);
            impact.GlueShots = snap.GlueShots;
            impact.GlueHits = snap.GlueHits;
            impact.GluedEnemies = snap.GluedEnemies;
            impact.SupplyUses = snap.SupplyUses;
            impact.SupplyEfficiencySum = snap.SupplyEfficiencySum;
            impact.ScanUses = snap.ScanUses;
            impact.ScanFirstMarks = snap.ScanFirstMarks;
            impact.ScanMarks = snap.ScanMarks;
            impact.ScanEstimated = snap.Has(SyncFlags.ScanEstimated);
            impact.SleepingMinorKills = snap.SleepingMinorKills;
            impact.SleepingEliteKills = snap.SleepingEliteKills;
            impact.SleepingBossKills = snap.SleepingBossKills;
            impact.SleepingMeleeKills = snap.SleepingMeleeKills;
            impact.SleepingScoutKills = snap.SleepingScoutKills;
            impact.UnknownStateMinorKills = snap.UnknownStateMinorKills;
            impact.UnknownStateEliteKills = snap.UnknownStateEliteKills;
            impact.UnknownStateBossKills = snap.UnknownStateBossKills;
            impact.UnknownStateMeleeKills = snap.UnknownStateMeleeKills;
            impact.UnknownStateScoutKills = snap.UnknownStateScoutKills;
            impact.SelfSupplyUses = snap.SelfSupplyUses;
            impact.SelfAmmoUses = snap.SelfAmmoUses;
            impact.HealthLost = PositiveFinite(snap.HealthLost);
            impact.ScoutDamage = PositiveFinite(snap.ScoutEnemyDamage);
            impact.ScoutDamageObserved = snap.Has2(SyncFlags2.ScoutDamageObserved);
            impact.ScoutDamageEstimated = snap.Has2(SyncFlags2.ScoutDamageEstimated);

            if (snap.Has(SyncFlags.PrimaryPresent))
            {
                // target.Weapon is given the slot, archetype id, unpacked name and gear category.
                // The Counters of the record it returns receive the accuracy, damage and
                // friendly-fire values.
                var weapon = target.Weapon(primarySlot, snap.PrimaryArchetypeId, snap.GetPrimaryName(), snap.PrimaryGearCategory, true);
                Restore(weapon.Counters, snap.PrimaryShots, snap.PrimaryHits, snap.PrimaryWeakHits, snap.Has(SyncFlags.PrimaryAccuracyObserved), snap.Has(SyncFlags.PrimaryAccuracyEstimated));
                Restore(weapon.Counters, snap.PrimaryEnemyDamage, snap.Has(SyncFlags.PrimaryDamageObserved), snap.Has(SyncFlags.PrimaryDamageEstimated));
                RestoreFriendly(weapon.Counters, snap.PrimaryFriendlyFire, snap.Has(SyncFlags.PrimaryFriendlyFireObserved), snap.Has(SyncFlags.PrimaryFriendlyFireEstimated));
            }
            if (snap.Has(SyncFlags.SpecialPresent))
            {
                var weapon = target.Weapon(specialSlot, snap.SpecialArchetypeId, snap.GetSpecialName(), snap.SpecialGearCategory, true);
                Restore(weapon.Counters, snap.SpecialShots, snap.SpecialHits, snap.SpecialWeakHits, snap.Has(SyncFlags.SpecialAccuracyObserved), snap.Has(SyncFlags.SpecialAccuracyEstimated));
                Restore(weapon.Counters, snap.SpecialEnemyDamage, snap.Has(SyncFlags.SpecialDamageObserved), snap.Has(SyncFlags.SpecialDamageEstimated));
                RestoreFriendly(weapon.Counters, snap.SpecialFriendlyFire, snap.Has(SyncFlags.SpecialFriendlyFireObserved), snap.Has(SyncFlags.SpecialFriendlyFireEstimated));
            }
            if (snap.Has(SyncFlags.ClassPresent))
                target.Weapon(classSlot, snap.ClassArchetypeId, snap.GetClassName(), 0U, true);
            if (snap.Has(SyncFlags.MeleePresent))
                target.Weapon(meleeSlot, snap.MeleeArchetypeId, snap.GetMeleeName(), 0U, true).Counters.RestoreEnemyDamage(
                    snap.MeleeEnemyDamage, snap.Has(SyncFlags.MeleeDamageObserved), snap.Has(SyncFlags.MeleeDamageEstimated));
        }

        /// <summary>
        /// Refuses snapshots with no owner (from a null player) and snapshots describing the local
        /// player itself, so a client's own figures are not overwritten by an echo.
        /// </summary>
        public static bool Accepts(ulong localLookup, in SyncSnapshot snap)
        {
            return snap.Owner != 0UL && snap.Owner != localLookup;
        }

        /// <summary>
        /// Sequence comparison with wraparound: candidate counts as newer when it lies less than
        /// 2^31 steps ahead of current. With current 0xFFFFFFFE and candidate 1, the difference is
        /// 3, so the candidate is newer. With current 10 and candidate 5, the difference is
        /// 0xFFFFFFFB, so the candidate is older.
        /// </summary>
        public static bool IsNewerOrSame(uint candidate, uint current)
        {
            return candidate == current || unchecked(candidate - current) < 0x80000000U;
        }

        /// <summary>
        /// The result starts as a full copy of incoming, so any field not reassigned below (such as
        /// Owner) comes from incoming. Each flagged value is then chosen together with its own flag
        /// bits. Those bits are cleared in result and replaced by the winner's, so a value never
        /// ends up paired with the other snapshot's flags.
        /// </summary>
        public static SyncSnapshot Combine(in SyncSnapshot existing, bool existingIsHost, in SyncSnapshot incoming, bool incomingIsHost)
        {
            var result = incoming;
            float enemy;
            uint flags;
            // Enemy damage: the higher observed/estimated rank wins. On an equal, nonzero rank
            // between a host and a non-host, the host's report wins because preferHostOnTie is
            // true.
            Choose(existing.EnemyDamage, existing.Flags, SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated, existingIsHost,
                incoming.EnemyDamage, incoming.Flags, SyncFlags.EnemyDamageObserved, SyncFlags.EnemyDamageEstimated, incomingIsHost,
                true, out enemy, out flags);
            result.EnemyDamage = enemy;
            result.Flags = (result.Flags & ~((uint)SyncFlags.EnemyDamageObserved | (uint)SyncFlags.EnemyDamageEstimated)) | flags;
            float friendly;
            uint friendlyFlags;
            Choose(existing.FriendlyFire, existing.Flags, SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated, existingIsHost,
                incoming.FriendlyFire, incoming.Flags, SyncFlags.FriendlyFireObserved, SyncFlags.FriendlyFireEstimated, incomingIsHost,
                true, out friendly, out friendlyFlags);
            result.FriendlyFire = friendly;
            result.Flags = (result.Flags & ~((uint)SyncFlags.FriendlyFireObserved | (uint)SyncFlags.FriendlyFireEstimated)) | friendlyFlags;
            uint shots;
            uint accuracyFlags;
            // Accuracy passes preferHostOnTie false, so on an equal rank between host and non-host
            // the non-host report wins. When neither side is observed, existing is kept.
            if (Choose(existing.Shots, existing.Flags, SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated, existingIsHost,
                incoming.Shots, incoming.Flags, SyncFlags.AccuracyObserved, SyncFlags.AccuracyEstimated, incomingIsHost,
                false, out shots, out accuracyFlags))
            {
                // Hits and weak hits follow whichever side supplied shots, so the three numbers
                // always come from one report and stay mutually consistent.
                result.Shots = shots;
                result.Hits = incoming.Hits;
                result.WeakHits = incoming.WeakHits;
            }
            else
            {
                result.Shots = existing.Shots;
                result.Hits = existing.Hits;
                result.WeakHits = existing.WeakHits;
            }
            // Only the accuracy pair is replaced here. The damage flags chosen above were already
            // written back into Flags.
            result.Flags = (result.Flags & ~((uint)SyncFlags.AccuracyObserved | (uint)SyncFlags.AccuracyEstimated))
                | accuracyFlags;
            // Primary and special weapons merge separately by the same rules; see MergeWeapon.
            MergeWeapon(in existing, in incoming, incomingIsHost, ref result, existingIsHost, SyncFlags.PrimaryPresent,
                SyncFlags.PrimaryAccuracyObserved, SyncFlags.PrimaryAccuracyEstimated,
                SyncFlags.PrimaryDamageObserved, SyncFlags.PrimaryDamageEstimated,
                SyncFlags.PrimaryFriendlyFireObserved, SyncFlags.PrimaryFriendlyFireEstimated);
            MergeWeapon(in existing, in incoming, incomingIsHost, ref result, existingIsHost, SyncFlags.SpecialPresent,
                SyncFlags.SpecialAccuracyObserved, SyncFlags.SpecialAccuracyEstimated,
                SyncFlags.SpecialDamageObserved, SyncFlags.SpecialDamageEstimated,
                SyncFlags.SpecialFriendlyFireObserved, SyncFlags.SpecialFriendlyFireEstimated);
            float meleeDamage;
            uint meleeFlags;
            // Melee damage is chosen whether or not either side has MeleePresent; with no observed
            // flags on either side, existing's value is kept.
            Choose(existing.MeleeEnemyDamage, existing.Flags, SyncFlags.MeleeDamageObserved, SyncFlags.MeleeDamageEstimated, existingIsHost,
                incoming.MeleeEnemyDamage, incoming.Flags, SyncFlags.MeleeDamageObserved, SyncFlags.MeleeDamageEstimated, incomingIsHost,
                true, out meleeDamage, out meleeFlags);
            result.MeleeEnemyDamage = meleeDamage;
            result.Flags = (result.Flags & ~((uint)SyncFlags.MeleeDamageObserved | (uint)SyncFlags.MeleeDamageEstimated)) | meleeFlags;

            // The nine minor/elite/boss figures are taken as one block from a single snapshot,
            // never mixed field by field. If the existing host reports 4 minor kills and an
            // incoming non-host reports 6, the host's 4 remain.
            var tierFigures = TakesIncomingKills(in existing, existingIsHost, in incoming, incomingIsHost,
                CarriesTierKills(in existing), CarriesTierKills(in incoming)) ? incoming : existing;
            result.KillMinor = tierFigures.KillMinor;
            result.KillElite = tierFigures.KillElite;
            result.KillBoss = tierFigures.KillBoss;
            result.SleepingMinorKills = tierFigures.SleepingMinorKills;
            result.SleepingEliteKills = tierFigures.SleepingEliteKills;
            result.SleepingBossKills = tierFigures.SleepingBossKills;
            result.UnknownStateMinorKills = tierFigures.UnknownStateMinorKills;
            result.UnknownStateEliteKills = tierFigures.UnknownStateEliteKills;
            result.UnknownStateBossKills = tierFigures.UnknownStateBossKills;

            // Melee and scout kill blocks are decided by their observed flag first, then as tier
            // kills are. The observed flag travels with the chosen block.
            var meleeFigures = TakesIncomingFlaggedKills(in existing, existingIsHost, in incoming, incomingIsHost,
                SyncFlags.MeleeKillsObserved, CarriesMeleeKills(in existing), CarriesMeleeKills(in incoming)) ? incoming : existing;
            result.KillMelee = meleeFigures.KillMelee;
            result.Set(SyncFlags.MeleeKillsObserved, meleeFigures.Has(SyncFlags.MeleeKillsObserved));
            result.SleepingMeleeKills = meleeFigures.SleepingMeleeKills;
            result.UnknownStateMeleeKills = meleeFigures.UnknownStateMeleeKills;

            var scoutFigures = TakesIncomingFlaggedKills(in existing, existingIsHost, in incoming, incomingIsHost,
                SyncFlags.ScoutKillsObserved, CarriesScoutKills(in existing), CarriesScoutKills(in incoming)) ? incoming : existing;
            result.KillScout = scoutFigures.KillScout;
            result.Set(SyncFlags.ScoutKillsObserved, scoutFigures.Has(SyncFlags.ScoutKillsObserved));
            result.SleepingScoutKills = scoutFigures.SleepingScoutKills;
            result.UnknownStateScoutKills = scoutFigures.UnknownStateScoutKills;
            // Each of these counts is replaced only by a nonzero incoming value, so a merge can
            // never drop a count back to zero.
            result.Stagger = CombineCount(existing.Stagger, incoming.Stagger);
            result.Revives = CombineCount(existing.Revives, incoming.Revives);
            result.Downs = CombineCount(existing.Downs, incoming.Downs);
            result.LoneSurvivor = CombineCount(existing.LoneSurvivor, incoming.LoneSurvivor);
            result.FriendlyFireDeaths = CombineCount(existing.FriendlyFireDeaths, incoming.FriendlyFireDeaths);
            result.SentryShots = CombineCount(existing.SentryShots, incoming.SentryShots);
            result.SentryHits = CombineCount(existing.SentryHits, incoming.SentryHits);
            result.MineDeployments = CombineCount(existing.MineDeployments, incoming.MineDeployments);
            result.MinePickups = CombineCount(existing.MinePickups, incoming.MinePickups);
            result.MineTriggers = CombineCount(existing.MineTriggers, incoming.MineTriggers);
            // The glue triple comes as a block from incoming when incoming fired any glue shots,
            // otherwise from existing.
            var glue = incoming.GlueShots != 0U ? incoming : existing;
            result.GlueShots = glue.GlueShots;
            result.GlueHits = glue.GlueHits;
            result.GluedEnemies = glue.GluedEnemies;
            result.HealthLost = CombineAmount(existing.HealthLost, existingIsHost, incoming.HealthLost, incomingIsHost);
            float scoutDamage;
            uint scoutFlags;
            Choose2(existing.ScoutEnemyDamage, existing.Flags2, SyncFlags2.ScoutDamageObserved, SyncFlags2.ScoutDamageEstimated,
                existingIsHost, incoming.ScoutEnemyDamage, incoming.Flags2, SyncFlags2.ScoutDamageObserved,
                SyncFlags2.ScoutDamageEstimated, incomingIsHost, true, out scoutDamage, out scoutFlags);
            result.ScoutEnemyDamage = scoutDamage;
            result.Flags2 = (result.Flags2 & ~((uint)SyncFlags2.ScoutDamageObserved | (uint)SyncFlags2.ScoutDamageEstimated)) | scoutFlags;
            // Sentry and mine damage keep incoming's value when it is positive and finite;
            // otherwise they fall back to existing's filtered value, which may itself be 0.
            var existingSentry = PositiveFinite(existing.SentryDamage);
            var incomingSentry = PositiveFinite(incoming.SentryDamage);
            var existingMine = PositiveFinite(existing.MineDamage);
            var incomingMine = PositiveFinite(incoming.MineDamage);
            result.SentryDamage = incomingSentry > 0f ? incomingSentry : existingSentry;
            result.MineDamage = incomingMine > 0f ? incomingMine : existingMine;
            // result already holds incoming's supply pair. It reverts to existing's when incoming
            // has no uses, or when existing has uses and incoming is the host. For example,
            // existing 3 uses with incoming host 5 keeps 3.
            if (incoming.SupplyUses == 0U || (existing.SupplyUses != 0U && incomingIsHost))
            {
                result.SupplyUses = existing.SupplyUses;
                result.SupplyEfficiencySum = existing.SupplyEfficiencySum;
            }
            if (incoming.SelfSupplyUses == 0U || (existing.SelfSupplyUses != 0U && incomingIsHost))
            {
                result.SelfSupplyUses = existing.SelfSupplyUses;
                result.SelfAmmoUses = existing.SelfAmmoUses;
            }
            // The scan block, including its estimated flag, reverts to existing under the same
            // rule as supply. Here existing counts as having data if any of its three scan figures
            // is nonzero.
            if (incoming.ScanUses == 0U
                || ((existing.ScanUses != 0U || existing.ScanFirstMarks != 0U || existing.ScanMarks != 0U) && incomingIsHost))
            {
                result.ScanUses = existing.ScanUses;
                result.ScanFirstMarks = existing.ScanFirstMarks;
                result.ScanMarks = existing.ScanMarks;
                result.Set(SyncFlags.ScanEstimated, existing.Has(SyncFlags.ScanEstimated));
            }
            // When incoming knows squad damage, its value and known flag are already in result
            // from the initial copy. Otherwise existing's squad figures are carried forward whole.
            if (incoming.Has(SyncFlags.SquadDamageKnown))
            {
                result.Set(SyncFlags.SquadDamagePartial, incoming.Has(SyncFlags.SquadDamagePartial));
            }
            else if (existing.Has(SyncFlags.SquadDamageKnown))
            {
                result.SquadEnemyDamage = existing.SquadEnemyDamage;
                result.Set(SyncFlags.SquadDamageKnown, true);
                result.Set(SyncFlags.SquadDamagePartial, existing.Has(SyncFlags.SquadDamagePartial));
            }
            // Both flags are ORed, so once either snapshot sets them the merged result keeps them.
            result.Set(SyncFlags.StatisticsAvailable, existing.Has(SyncFlags.StatisticsAvailable) || incoming.Has(SyncFlags.StatisticsAvailable));
            result.Set(SyncFlags.SupportRole, existing.Has(SyncFlags.SupportRole) || incoming.Has(SyncFlags.SupportRole));
            // Class and melee identity are restored from existing only when incoming lacks them;
            // see CarryName.
            CarryName(in existing, in incoming, incomingIsHost, ref result, SyncFlags.ClassPresent,
                existing.ClassName0, existing.ClassName1, existing.ClassName2, existing.ClassName3, existing.ClassName4, existing.ClassName5, existing.ClassArchetypeId,
                incoming.ClassName0, incoming.ClassName1, incoming.ClassName2, incoming.ClassName3, incoming.ClassName4, incoming.ClassName5, incoming.ClassArchetypeId);
            CarryName(in existing, in incoming, incomingIsHost, ref result, SyncFlags.MeleePresent,
                existing.MeleeName0, existing.MeleeName1, existing.MeleeName2, existing.MeleeName3, existing.MeleeName4, existing.MeleeName5, existing.MeleeArchetypeId,
                incoming.MeleeName0, incoming.MeleeName1, incoming.MeleeName2, incoming.MeleeName3, incoming.MeleeName4, incoming.MeleeName5, incoming.MeleeArchetypeId);
            return result;
        }

        // Detects that a snapshot actually carries tier-kill figures.
        public static bool CarriesTierKills(in SyncSnapshot snap)
        {
            return snap.KillMinor != 0U || snap.KillElite != 0U || snap.KillBoss != 0U
                || snap.SleepingMinorKills != 0U || snap.SleepingEliteKills != 0U || snap.SleepingBossKills != 0U
                || snap.UnknownStateMinorKills != 0U || snap.UnknownStateEliteKills != 0U || snap.UnknownStateBossKills != 0U;
        }

        // Detects that a snapshot actually reports melee-kill figures.
        public static bool CarriesMeleeKills(in SyncSnapshot snap)
        {
            return snap.KillMelee != 0U || snap.SleepingMeleeKills != 0U || snap.UnknownStateMeleeKills != 0U;
        }

        // Detects that a snapshot actually reports scout-kill figures.
        public static bool CarriesScoutKills(in SyncSnapshot snap)
        {
            return snap.KillScout != 0U || snap.SleepingScoutKills != 0U || snap.UnknownStateScoutKills != 0U;
        }

        // Whether the incoming kill set should replace the existing one.
        private static bool TakesIncomingKills(in SyncSnapshot existing, bool existingIsHost, in SyncSnapshot incoming, bool incomingIsHost,
            bool existingHasFigures, bool incomingHasFigures)
        {
            if (existingIsHost == incomingIsHost)
                return incomingHasFigures;
            return incomingIsHost && incomingHasFigures || (existingIsHost && !existingHasFigures);
        }

        // The observed flag decides first: an observed report, even of zero, beats an unobserved one.
        // When both are observed the host is preferred; otherwise the figures decide.
        private static bool TakesIncomingFlaggedKills(in SyncSnapshot existing, bool existingIsHost,
            in SyncSnapshot incoming, bool incomingIsHost, SyncFlags observed,
            bool existingHasFigures, bool incomingHasFigures)
        {
            bool existingObserved = existing.Has(observed);
            bool incomingObserved = incoming.Has(observed);
            // One side observed and the other not: the observed side wins regardless of figures.
            if (existingObserved != incomingObserved)
                return incomingObserved;
            // Both observed: incoming wins unless existing is the host and incoming is not.
            if (existingObserved)
                return incomingIsHost || !existingIsHost;
            return TakesIncomingKills(in existing, existingIsHost, in incoming, incomingIsHost, existingHasFigures, incomingHasFigures);
        }

        /// <summary>
        /// Merges one weapon section (primary or special, told apart by the present flag) into
        /// result. Only `present` decides which field set is touched.
        /// </summary>
        private static void MergeWeapon(in SyncSnapshot existing, in SyncSnapshot incoming, bool incomingIsHost, ref SyncSnapshot result, bool existingIsHost,
            SyncFlags present, SyncFlags accuracyObserved, SyncFlags accuracyEstimated, SyncFlags damageObserved, SyncFlags damageEstimated,
            SyncFlags friendlyObserved, SyncFlags friendlyEstimated)
        {
            // Neither snapshot carries the weapon, so result keeps incoming's fields unchanged.
            if (!incoming.Has(present) && !existing.Has(present))
                return;
            result.Set(present, true);
            // Only incoming carries the weapon, and result already holds incoming's fields from
            // the initial copy.
            if (!existing.Has(present))
                return;
            bool primary = (present == SyncFlags.PrimaryPresent);
            uint shots;
            uint flags;
            // Both sides carry the weapon. Shots, damage and friendly fire go through the same
            // rank-and-host choice as the totals, and each flag pair is rewritten next to its
            // value.
            bool takeShots = Choose(primary ? existing.PrimaryShots : existing.SpecialShots, existing.Flags, accuracyObserved, accuracyEstimated, existingIsHost,
                primary ? incoming.PrimaryShots : incoming.SpecialShots, incoming.Flags, accuracyObserved, accuracyEstimated, incomingIsHost,
                false, out shots, out flags);
            if (primary)
            {
                result.PrimaryShots = shots;
                result.PrimaryHits = takeShots ? incoming.PrimaryHits : existing.PrimaryHits;
                result.PrimaryWeakHits = takeShots ? incoming.PrimaryWeakHits : existing.PrimaryWeakHits;
            }
            else
            {
                result.SpecialShots = shots;
                result.SpecialHits = takeShots ? incoming.SpecialHits : existing.SpecialHits;
                result.SpecialWeakHits = takeShots ? incoming.SpecialWeakHits : existing.SpecialWeakHits;
            }
            result.Flags = (result.Flags & ~((uint)accuracyObserved | (uint)accuracyEstimated)) | flags;
            float damage;
            uint damageFlags;
            Choose(primary ? existing.PrimaryEnemyDamage : existing.SpecialEnemyDamage, existing.Flags, damageObserved, damageEstimated, existingIsHost,
                primary ? incoming.PrimaryEnemyDamage : incoming.SpecialEnemyDamage, incoming.Flags, damageObserved, damageEstimated, incomingIsHost,
                true, out damage, out damageFlags);
            if (primary)
                result.PrimaryEnemyDamage = damage;
            else
                result.SpecialEnemyDamage = damage;
            result.Flags = (result.Flags & ~((uint)damageObserved | (uint)damageEstimated)) | damageFlags;
            float friendly;
            uint friendlyFlags;
            Choose(primary ? existing.PrimaryFriendlyFire : existing.SpecialFriendlyFire, existing.Flags, friendlyObserved, friendlyEstimated, existingIsHost,
                primary ? incoming.PrimaryFriendlyFire : incoming.SpecialFriendlyFire, incoming.Flags, friendlyObserved, friendlyEstimated, incomingIsHost,
                true, out friendly, out friendlyFlags);
            if (primary)
                result.PrimaryFriendlyFire = friendly;
            else
                result.SpecialFriendlyFire = friendly;
            result.Flags = (result.Flags & ~((uint)friendlyObserved | (uint)friendlyEstimated)) | friendlyFlags;
            // An empty incoming name does not wipe a known existing name. Existing's name words,
            // archetype id and gear category are then copied together, keeping identity
            // consistent.
            if (primary && string.IsNullOrEmpty(UnpackName(new[] { incoming.PrimaryName0, incoming.PrimaryName1, incoming.PrimaryName2, incoming.PrimaryName3, incoming.PrimaryName4, incoming.PrimaryName5 }))
                && !string.IsNullOrEmpty(UnpackName(new[] { existing.PrimaryName0, existing.PrimaryName1, existing.PrimaryName2, existing.PrimaryName3, existing.PrimaryName4, existing.PrimaryName5 })))
            {
                result.PrimaryName0 = existing.PrimaryName0; result.PrimaryName1 = existing.PrimaryName1;
                result.PrimaryName2 = existing.PrimaryName2; result.PrimaryName3 = existing.PrimaryName3;
                result.PrimaryName4 = existing.PrimaryName4; result.PrimaryName5 = existing.PrimaryName5;
                result.PrimaryArchetypeId = existing.PrimaryArchetypeId;
                result.PrimaryGearCategory = existing.PrimaryGearCategory;
            }
            if (!primary && string.IsNullOrEmpty(UnpackName(new[] { incoming.SpecialName0, incoming.SpecialName1, incoming.SpecialName2, incoming.SpecialName3, incoming.SpecialName4, incoming.SpecialName5 }))
                && !string.IsNullOrEmpty(UnpackName(new[] { existing.SpecialName0, existing.SpecialName1, existing.SpecialName2, existing.SpecialName3, existing.SpecialName4, existing.SpecialName5 })))
            {
                result.SpecialName0 = existing.SpecialName0; result.SpecialName1 = existing.SpecialName1;
                result.SpecialName2 = existing.SpecialName2; result.SpecialName3 = existing.SpecialName3;
                result.SpecialName4 = existing.SpecialName4; result.SpecialName5 = existing.SpecialName5;
                result.SpecialArchetypeId = existing.SpecialArchetypeId;
                result.SpecialGearCategory = existing.SpecialGearCategory;
            }
        }

        /// <summary>
        /// Copies existing's class or melee identity into result only when existing has the slot
        /// and incoming does not. The name words are passed as separate values because the struct
        /// stores them as six fields rather than an array.
        /// </summary>
        private static void CarryName(in SyncSnapshot existing, in SyncSnapshot incoming, bool incomingIsHost, ref SyncSnapshot result, SyncFlags present,
            uint existingName0, uint existingName1, uint existingName2, uint existingName3, uint existingName4, uint existingName5, uint existingId,
            uint incomingName0, uint incomingName1, uint incomingName2, uint incomingName3, uint incomingName4, uint incomingName5, uint incomingId)
        {
            if (incoming.Has(present) || !existing.Has(present))
                return;
            result.Set(present, true);
            uint[] names = new[] { existingName0, existingName1, existingName2, existingName3, existingName4, existingName5 };
            if (present == SyncFlags.ClassPresent)
            {
                result.ClassName0 = names[0]; result.ClassName1 = names[1]; result.ClassName2 = names[2]; result.ClassName3 = names[3];
                result.ClassName4 = names[4]; result.ClassName5 = names[5]; result.ClassArchetypeId = existingId;
            }
            else
            {
                result.MeleeName0 = names[0]; result.MeleeName1 = names[1]; result.MeleeName2 = names[2]; result.MeleeName3 = names[3];
                result.MeleeName4 = names[4]; result.MeleeName5 = names[5]; result.MeleeArchetypeId = existingId;
            }
        }

        /// <summary>
        /// Zero in incoming means "no data", so existing survives. For example, existing 7 with
        /// incoming 0 gives 7, and existing 7 with incoming 9 gives 9.
        /// </summary>
        private static uint CombineCount(uint existing, uint incoming)
        {
            return incoming == 0U ? existing : incoming;
        }

        /// <summary>
        /// A positive amount beats a zero one. When both are positive, incoming wins unless
        /// existing is the host and incoming is not. NaN or negative inputs count as zero.
        /// </summary>
        private static float CombineAmount(float existing, bool existingIsHost, float incoming, bool incomingIsHost)
        {
            float existingAmount = PositiveFinite(existing);
            float incomingAmount = PositiveFinite(incoming);
            if (incomingAmount <= 0f)
                return existingAmount;
            if (existingAmount <= 0f)
                return incomingAmount;
            return incomingIsHost || !existingIsHost ? incomingAmount : existingAmount;
        }

        /// <summary>
        /// Core tie-break for flagged values: the higher Rank wins outright. On an equal nonzero
        /// rank, incoming wins when host status matches, or when incoming's host status equals
        /// preferHostOnTie. At rank 0 on both sides, existing is kept.
        /// </summary>
        private static bool Choose(float existingValue, uint existingFlags, SyncFlags existingObserved, SyncFlags existingEstimated, bool existingIsHost,
            float incomingValue, uint incomingFlags, SyncFlags incomingObserved, SyncFlags incomingEstimated, bool incomingIsHost,
            bool preferHostOnTie, out float value, out uint flags)
        {
            int existingRank = Rank(existingFlags, existingObserved, existingEstimated);
            int incomingRank = Rank(incomingFlags, incomingObserved, incomingEstimated);
            bool takeIncoming = incomingRank > existingRank || (incomingRank == existingRank && incomingRank > 0
                && (existingIsHost == incomingIsHost || preferHostOnTie == incomingIsHost));
            value = takeIncoming ? incomingValue : existingValue;
            // Only the two bits of this field's pair are returned, so the caller can OR them into
            // a word whose pair it has just cleared.
            flags = (takeIncoming ? incomingFlags : existingFlags)
                & ((uint)existingObserved | (uint)existingEstimated);
            return takeIncoming;
        }

        /// <summary>
        /// Ranks through the float overload but returns the original uint. The float copy would
        /// round counts above 2^24; for example, 16,777,217 would become 16,777,216.
        /// </summary>
        private static bool Choose(uint existingValue, uint existingFlags, SyncFlags existingObserved, SyncFlags existingEstimated, bool existingIsHost,
            uint incomingValue, uint incomingFlags, SyncFlags incomingObserved, SyncFlags incomingEstimated, bool incomingIsHost,
            bool preferHostOnTie, out uint value, out uint flags)
        {
            float merged;
            uint mergedFlags;
            bool takeIncoming = Choose(existingValue, existingFlags, existingObserved, existingEstimated, existingIsHost,
                incomingValue, incomingFlags, incomingObserved, incomingEstimated, incomingIsHost, preferHostOnTie, out merged, out mergedFlags);
            value = takeIncoming ? incomingValue : existingValue;
            flags = mergedFlags;
            return takeIncoming;
        }

        /// <summary>
        /// 0 means not observed, even if the estimated bit is set; 1 means observed but estimated;
        /// 2 means observed exactly.
        /// </summary>
        private static int Rank(uint flags, SyncFlags observed, SyncFlags estimated)
        {
            if ((flags & (uint)observed) == 0U)
                return 0;
            return (flags & (uint)estimated) != 0U ? 1 : 2;
        }

        /// <summary>
        /// Same decision as Choose, but for flag pairs stored in the second flag word.
        /// </summary>
        private static bool Choose2(float existingValue, uint existingFlags, SyncFlags2 existingObserved, SyncFlags2 existingEstimated, bool existingIsHost,
            float incomingValue, uint incomingFlags, SyncFlags2 incomingObserved, SyncFlags2 incomingEstimated, bool incomingIsHost,
            bool preferHostOnTie, out float value, out uint flags)
        {
            int existingRank = Rank2(existingFlags, existingObserved, existingEstimated);
            int incomingRank = Rank2(incomingFlags, incomingObserved, incomingEstimated);
            bool takeIncoming = incomingRank > existingRank || (incomingRank == existingRank && incomingRank > 0
                && (existingIsHost == incomingIsHost || preferHostOnTie == incomingIsHost));
            value = takeIncoming ? incomingValue : existingValue;
            flags = (takeIncoming ? incomingFlags : existingFlags)
                & ((uint)existingObserved | (uint)existingEstimated);
            return takeIncoming;
        }

        private static int Rank2(uint flags, SyncFlags2 observed, SyncFlags2 estimated)
        {
            if ((flags & (uint)observed) == 0U)
                return 0;
            return (flags & (uint)estimated) != 0U ? 1 : 2;
        }

        /// <summary>
        /// Picks the weapon for a slot. The first record found in that slot is kept as a fallback
        /// until a record with a nonzero archetype id appears, which is returned at once. Returns
        /// null when no record uses the slot.
        /// </summary>
        private static WeaponCombatStats SlotOf(CombatPlayer player, int slot)
        {
            WeaponCombatStats fallback = null;
            foreach (var weapon in player.Weapons)
            {
                if (weapon.Slot != slot)
                    continue;
                if (fallback == null || weapon.ArchetypeId != 0U)
                    fallback = weapon;
                if (weapon.ArchetypeId != 0U)
                    break;
            }
            return fallback;
        }

        /// <summary>
        /// Copies the six observed/estimated booleans of a stats record into the flag bits given,
        /// letting totals and each weapon share one routine.
        /// </summary>
        private static void Capture(PlayerCombatStats source, ref SyncSnapshot snap, SyncFlags damageObserved,
            SyncFlags damageEstimated, SyncFlags friendlyObserved, SyncFlags friendlyEstimated,
            SyncFlags accuracyObserved, SyncFlags accuracyEstimated)
        {
            snap.Set(damageObserved, source.EnemyDamageObserved);
            snap.Set(damageEstimated, source.EnemyDamageEstimated);
            snap.Set(friendlyObserved, source.FriendlyFireObserved);
            snap.Set(friendlyEstimated, source.FriendlyFireEstimated);
            snap.Set(accuracyObserved, source.AccuracyObserved);
            snap.Set(accuracyEstimated, source.AccuracyEstimated);
        }

        /// <summary>
        /// Clamps before restoring so that 0 ≤ weak ≤ hits ≤ shots. For example, shots 10, hits 12,
        /// weak 15 become 10, 10, 10.
        /// </summary>
        private static void Restore(PlayerCombatStats target, long shots, long hits, long weak, bool observed, bool estimated)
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
        /// Saturating conversion from long to uint: -5 becomes 0 and 5,000,000,000 becomes
        /// 4,294,967,295.
        /// </summary>
        private static uint Clamp(long value)
        {
            if (value <= 0L)
                return 0U;
            return value >= uint.MaxValue ? uint.MaxValue : (uint)value;
        }
        /// <summary>
        /// NaN, infinities, zero and negative values all become 0; any other value is returned
        /// unchanged.
        /// </summary>
        private static float PositiveFinite(float value)
        {
            return float.IsFinite(value) && value > 0f ? value : 0f;
        }
    }
}
