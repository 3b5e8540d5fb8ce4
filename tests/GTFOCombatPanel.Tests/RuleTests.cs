/*
 * Checks the rules the jobs rest on by calling the plug-in's public pieces directly, with no
 * engine frames. Covered are impact scoring and its thresholds, scoring.json parsing, the merge of
 * remote snapshots, the squad packet format, spawn counting, kill and stagger rules, and the
 * result-page placement and zoom. The Player and Snapshot helpers at the bottom build small inputs
 * whose observed and estimated flags follow the values given. Several scoring and string settings
 * are static, so tests that change them put them back in finally blocks.
 */
using System;
using System.Linq;
using System.Text;
using Player;
using SelroTra.GTFOCombatPanel;
using Xunit;

namespace GTFOCombatPanel.Tests;

/// <summary>The rules the jobs rest on, through the plug-in's own public entry points.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Player lookups. Local is passed as the own player to the merge calls, and Peer stands for a
    /// remote squad member.
    /// </summary>
    private const ulong Local = 11, Peer = 22;

    // ---- scoring ----

    [Fact]
    public void Scoring_WeightsDecideTheScoreAndWhoLeads()
    {
        ImpactInput gunner = Player("Gunner", damage: 100), blocker = Player("Blocker", stagger: 5);
        // Each player leads in one metric only. A score is 100 times the weight earned plus the
        // unused penalty weights, divided by the sum of all weights.
        ImpactReport report = ImpactScoring.Evaluate(new[] { gunner, blocker }, ImpactScoring.DefaultWeights);
        double sum = ImpactScoring.DefaultWeights.Sum();
        // No one went down or hit a teammate, so both keep the whole weight of the two penalties.
        double clean = ImpactScoring.DefaultWeights[(int)ImpactMetric.Downs] + ImpactScoring.DefaultWeights[(int)ImpactMetric.FriendlyFire];
        Assert.Equal("Blocker", report.Entries[0].Name);
        Assert.Equal(100.0 * (1.4 + clean) / sum, report.Entries[0].Score, 6);
        Assert.Equal(100.0 * (0.95 + clean) / sum, report.Entries[1].Score, 6);

        double[] weights = (double[])ImpactScoring.DefaultWeights.Clone();
        // Raising the damage weight to 3.0 must put the gunner in front, so the weights alone
        // decide who leads.
        weights[(int)ImpactMetric.TotalDamage] = 3.0;
        Assert.Equal("Gunner", ImpactScoring.Evaluate(new[] { gunner, blocker }, weights).Entries[0].Name);
    }

    [Fact]
    public void Scoring_DisabledMetricLeavesTheScoreAndItsDivisor()
    {
        // Turns off every metric except TotalDamage. The effective weights keep the first default
        // and are zero everywhere else.
        string disabled = string.Join(",", ImpactScoring.Order.Where(m => m != ImpactMetric.TotalDamage).Select(m => $"\"{m}\": false"));
        ScoringSettings settings = ScoringSettings.Parse("{ \"EnabledMetrics\": { " + disabled + " } }");
        Assert.Equal(ImpactScoring.DefaultWeights[0], settings.EffectiveWeights()[0]);
        Assert.Equal(ImpactScoring.DefaultWeights.Length - 1, settings.EffectiveWeights().Count(w => w == 0.0));

        ImpactReport report = ImpactScoring.Evaluate(new[] { Player("A", damage: 100, stagger: 9), Player("B", damage: 50) }, settings.EffectiveWeights());
        // Disabled metrics also leave the divisor, so the best damage scores 100 and half of it
        // scores 50. A's 9 stagger adds nothing.
        Assert.Equal(new[] { 100.0, 50.0 }, report.Entries.Select(e => Math.Round(e.Score, 6)));
    }

    [Fact]
    public void Scoring_RescueFloorAndAccuracyConfidence()
    {
        ImpactInput medic = Player("Medic", revives: 1);
        try
        {
            // With the default rescue floor of 2, a single revive is worth 0 and counts as no
            // value. With a floor of 1 it counts as 1.
            Assert.Equal(0.0, ImpactScoring.RawValue(medic, ImpactMetric.Revives));
            Assert.False(ImpactScoring.HasValue(medic, ImpactMetric.Revives));
            ImpactScoring.RescueFloor = 1;
            Assert.Equal(1.0, ImpactScoring.RawValue(medic, ImpactMetric.Revives));
            Assert.True(ImpactScoring.HasValue(medic, ImpactMetric.Revives));

            // The figures fit the hit rate scaled by shots over the confidence count, with a cap
            // of one. With the default of 20, 8 of 10 gives 0.8 × 10/20 = 0.4, while 32 of 40
            // stays 0.8. With a confidence of 5, the 10 shots already give the full 0.8.
            Assert.Equal(0.4, ImpactScoring.AccuracyValue(Player("Few", shots: 10, hits: 8)), 9);
            Assert.Equal(0.8, ImpactScoring.AccuracyValue(Player("Many", shots: 40, hits: 32)), 9);
            ImpactScoring.AccuracyConfidence = 5;
            Assert.Equal(0.8, ImpactScoring.AccuracyValue(Player("Few", shots: 10, hits: 8)), 9);
        }
        finally
        {
            // Puts the static floor and confidence back, so other tests see the defaults.
            ImpactScoring.ResetThresholds();
        }
    }

    [Fact]
    public void Scoring_TiesShareARankAndNoLeaderTitle()
    {
        ImpactReport report = ImpactScoring.Evaluate(
            new[] { Player("Bo", damage: 50), Player("Cy", damage: 10), Player("Al", damage: 50) }, ImpactScoring.DefaultWeights);
        // Bo and Al are tied. They are listed by name, share rank 1, and Cy takes rank 3, not 2.
        Assert.Equal(new[] { "Al", "Bo", "Cy" }, report.Entries.Select(e => e.Name));
        Assert.Equal(new[] { 1, 1, 3 }, report.Entries.Select(e => e.Rank));
        // A tie at the top gives no damage leader, so both get AllRound.
        Assert.Equal(new[] { ImpactRating.AllRound, ImpactRating.AllRound, ImpactRating.TeamPillar }, report.Entries.Select(e => e.Rating));

        report = ImpactScoring.Evaluate(new[] { Player("Al", damage: 50), Player("Cy", damage: 10, downs: 2) }, ImpactScoring.DefaultWeights);
        // Without a tie Al gets the Damage title, and Cy, who went down twice, gets Downs.
        Assert.Equal(new[] { ImpactRating.Damage, ImpactRating.Downs }, report.Entries.Select(e => e.Rating));
    }

    [Fact]
    public void Scoring_KillWeightsSleepingBonusAndFriendlyFireGrace()
    {
        // Minor, elite and boss kills count 0.5, 1.0 and 1.5: 4·0.5 + 2·1 + 1·1.5 = 5.5.
        Assert.Equal(4 * 0.5 + 2 * 1.0 + 1 * 1.5, ImpactScoring.WeightedKills(4, 2, 1), 9);
        // Each sleeping kill adds (multiplier − 1): 10 + 4 = 14. Sleeping kills are limited to the
        // kills, so 3 kills with 9 sleeping give 6. A multiplier of 50 acts as 10, and 0.5 gives
        // 2.0, the same as 2.0.
        Assert.Equal(10 + 4, ImpactScoring.SleepingWeighted(10, 4, 2.0), 9);
        Assert.Equal(3 + 3, ImpactScoring.SleepingWeighted(3, 9, 2.0), 9);
        Assert.Equal(10.0, ImpactScoring.SleepingWeighted(1, 1, 50.0), 9);
        Assert.Equal(2.0, ImpactScoring.SleepingWeighted(1, 1, 0.5), 9);

        ImpactInput careful = Player("Careful", friendlyFire: 9.5), careless = Player("Careless", friendlyFire: 10.5);
        // Friendly fire under the grace of 10 counts as nothing. Above it, the whole 10.5 counts,
        // not just the 0.5 over the grace.
        Assert.Equal(0.0, ImpactScoring.CountedFriendlyFireDamage(careful));
        Assert.Equal(10.5, ImpactScoring.CountedFriendlyFireDamage(careless));
        ImpactReport report = ImpactScoring.Evaluate(new[] { careful, careless }, ImpactScoring.DefaultWeights);
        Assert.Equal(ImpactRating.FriendlyFire, report.Entries.Single(e => e.Name == "Careless").Rating);
    }

    // ---- scoring.json ----

    [Fact]
    public void Settings_DefaultsRoundTripAndCommentsAreAllowed()
    {
        string json = new ScoringSettings().ToJson();
        ScoringSettings parsed = ScoringSettings.Parse(json);
        // The defaults written out and parsed again give the same text, weights and thresholds.
        // Line comments and trailing commas are accepted.
        Assert.Equal(json, parsed.ToJson());
        Assert.Equal(ImpactScoring.DefaultWeights, parsed.EffectiveWeights());
        Assert.Equal((2, 20, 10.0), (parsed.RescueFloor, parsed.AccuracyConfidencePellets, parsed.FriendlyFireGrace));
        Assert.Equal(3, ScoringSettings.Parse("// edited\n{ \"RescueFloor\": 3, }").RescueFloor);
    }

    [Theory]
    [InlineData("")]
    [InlineData("[1, 2]")]
    [InlineData("{ \"Weight\": {} }")]
    [InlineData("{ \"Weights\": { \"Kills\": -1 } }")]
    [InlineData("{ \"Weights\": { \"Luck\": 1 } }")]
    [InlineData("{ \"RescueFloor\": 1.5 }")]
    [InlineData("{ \"EnabledMetrics\": { \"Kills\": 1 } }")]
    [InlineData("{ \"KillEliteMaxHealth\": 50 }")]
    [InlineData("{ \"EliteKillWeight\": 0.1 }")]
    [InlineData("{ \"SleepingKillMultiplier\": 11 }")]
    [InlineData("{ \"SupportToolNames\": [\"Glue,Gun\"] }")]
    [InlineData("{ \"Titles\": { \"Damage\": { \"Subtitle\": \"x\" } } }")]
    public void Settings_InvalidFileThrows(string json)
    {
        // Each entry breaks a rule of the parser: no object at all, a misspelled key, a negative
        // or unknown weight, a fractional floor, a number where true or false is expected, a comma
        // inside a tool name, an unknown title field, or values outside their allowed range.
        Assert.ThrowsAny<Exception>(() => ScoringSettings.Parse(json));
    }

    [Fact]
    public void Settings_TitlesAndReasonsOverrideOnlyWhenEdited()
    {
        string published = new ScoringSettings().ToJson();
        ScoringSettings settings = ScoringSettings.Parse(
            "{ \"Titles\": { \"Damage\": { \"Title\": \"Gunner\", \"Description\": null }, \"Stagger\": { \"Title\": \""
            + CombatStrings.DefaultTitle(ImpactRating.Stagger) + "\" } }, \"Reasons\": { \"Stagger\": \"stopped {count}\" } }");
        try
        {
            // Damage gets the custom title. Stagger's title equals its built-in default, so it
            // does not count as an override. The {count} placeholder in a reason is filled in.
            settings.ApplyTitles();
            settings.ApplyReasons();
            Assert.Equal("Gunner", CombatStrings.Title(ImpactRating.Damage));
            Assert.False(CombatStrings.HasTitleOverride(ImpactRating.Stagger));
            Assert.Equal("stopped 3", CombatStrings.ReasonStagger(3));
            // Applying the published default reasons removes the custom reason again.
            ScoringSettings.Parse(published).ApplyReasons();
            Assert.NotEqual("stopped 3", CombatStrings.ReasonStagger(3));
        }
        finally
        {
            // Overrides are static, so they are cleared here to keep other tests on the built-in
            // strings.
            CombatStrings.ResetTitleOverrides();
            CombatStrings.ClearReasonOverrides();
        }
    }

    [Fact]
    public void Settings_SupportToolsExclusionWinsThenNamesThenOthers()
    {
        // The exclusion is checked first: Sentry Gun is excluded even when other tools count as
        // support, and "mine" excludes "Scanner Mine" even though the case differs. An unlisted
        // tool is support only when the last argument is true.
        Assert.True(SupportTools.IsSupport(new[] { "Enemy Scanner" }, SupportTools.DefaultNames, SupportTools.DefaultExcluded, false));
        Assert.False(SupportTools.IsSupport(new[] { "Sentry Gun" }, SupportTools.DefaultNames, SupportTools.DefaultExcluded, true));
        Assert.False(SupportTools.IsSupport(new[] { "Scanner Mine" }, "Scanner", "mine", true));
        Assert.False(SupportTools.IsSupport(new[] { "Odd Tool" }, SupportTools.DefaultNames, SupportTools.DefaultExcluded, false));
        Assert.True(SupportTools.IsSupport(new[] { "Odd Tool" }, SupportTools.DefaultNames, SupportTools.DefaultExcluded, true));
        // The default settings count other tools as support. An empty exclusion list makes Sentry
        // Gun support.
        Assert.True(new ScoringSettings().IsSupport("Odd Tool"));
        Assert.False(ScoringSettings.Parse("{ \"SupportOtherTools\": false }").IsSupport("Odd Tool"));
        Assert.True(ScoringSettings.Parse("{ \"SupportExcludedTools\": [] }").IsSupport("Sentry Gun"));
    }

    [Fact]
    public void Settings_WeightListsLanguageAndDensityNames()
    {
        // A list of ten values replaces the first ten weights and keeps the defaults for the rest.
        // Nine or fourteen values, a value that is not a number, or a negative value give the full
        // defaults instead.
        double[] shorter = ImpactScoring.ParseWeights("1,2,3,4,5,6,7,8,9,10");
        Assert.Equal(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, shorter.Take(10));
        Assert.Equal(ImpactScoring.DefaultWeights.Skip(10), shorter.Skip(10));
        Assert.Equal(ImpactScoring.DefaultWeights, ImpactScoring.ParseWeights("1,2,3,4,5,6,7,8,x,10"));
        Assert.Equal(ImpactScoring.DefaultWeights, ImpactScoring.ParseWeights("1,2,3,4,5,6,7,8,-9,10"));
        Assert.Equal(ImpactScoring.DefaultWeights, ImpactScoring.ParseWeights("1,2,3,4,5,6,7,8,9"));
        Assert.Equal(ImpactScoring.DefaultWeights, ImpactScoring.ParseWeights(string.Join(",", Enumerable.Repeat("1", 14))));
        // Leading spaces are ignored when the legacy default text is recognised. The current
        // default text is not legacy.
        Assert.True(ImpactScoring.IsLegacyDefaultWeights(" " + ImpactScoring.LegacyDefaultWeightsText));
        Assert.False(ImpactScoring.IsLegacyDefaultWeights(ImpactScoring.DefaultWeightsText));

        // Anything not recognised as English, null included, becomes zh. Density maps "large" to
        // spacious, and anything unknown or empty to compact.
        Assert.Equal(new[] { "en", "en", "zh", "zh" }, new[] { " EN-us", "english", "fr", null }.Select(CombatStrings.Normalize));
        Assert.Equal(new[] { "normal", "spacious", "compact", "compact" }, new[] { "Normal", " large", "x", "" }.Select(PanelDensity.Normalize));
    }

    // ---- merge ----

    [Fact]
    public void Merge_DamageOnlyMovesUpInExactness()
    {
        var row = new CombatPlayer(Peer);
        // The stored value starts as an estimate. An exact 90 replaces it. A later estimate of
        // 120, and even an exact 150, leave 90, because only a move to a more exact kind replaces
        // damage.
        row.Total.RestoreEnemyDamage(50, observed: true, estimated: true);
        CombatMerge.ApplyRemote(row, Snapshot(Peer, damage: 90, estimated: false), (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal((90.0, false), (row.Total.EnemyDamage, row.Total.EnemyDamageEstimated));
        CombatMerge.ApplyRemote(row, Snapshot(Peer, damage: 120, estimated: true), (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal(90.0, row.Total.EnemyDamage);
        CombatMerge.ApplyRemote(row, Snapshot(Peer, damage: 150, estimated: false), (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal(90.0, row.Total.EnemyDamage);
    }

    [Fact]
    public void Merge_OwnRowKeepsItsAccuracyGlueAndSupply()
    {
        SyncSnapshot snap = Snapshot(Local, damage: 0, estimated: false);
        snap.Shots = 40; snap.Hits = 30; snap.Set(SyncFlags.AccuracyObserved);
        snap.GlueShots = 9; snap.GlueHits = 9; snap.SupplyUses = 4; snap.SupplyEfficiencySum = 4f;
        var own = new CombatPlayer(Local);
        own.Total.RestoreAccuracy(10, 5, 1, observed: true, estimated: false);
        own.Impact.GlueShots = 2;
        // When the snapshot owner is Local, the merge leaves the own row's shots, hits, glue and
        // supply as they are.
        CombatMerge.ApplyRemote(own, snap, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal((10L, 5L, 2L, 0L), (own.Total.ShotsFired, own.Total.Hits, own.Impact.GlueShots, own.Impact.SupplyUses));

        snap.Owner = Peer;
        var peer = new CombatPlayer(Peer);
        peer.Total.RestoreAccuracy(10, 5, 1, observed: true, estimated: true);
        // The same snapshot for a peer overwrites these counters with the received values.
        CombatMerge.ApplyRemote(peer, snap, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal((40L, 30L, 9L, 4L), (peer.Total.ShotsFired, peer.Total.Hits, peer.Impact.GlueShots, peer.Impact.SupplyUses));
    }

    [Fact]
    public void Merge_ZeroCountsKeepLocalButAReportedKillGroupIsWhole()
    {
        var row = new CombatPlayer(Peer);
        row.Impact.Stagger = 3; row.Impact.MinorKills = 4; row.Impact.EliteKills = 1;
        SyncSnapshot snap = Snapshot(Peer, damage: 0, estimated: false);
        // A snapshot with all zero counts leaves the local counters as they are.
        CombatMerge.ApplyRemote(row, snap, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal((3L, 4L, 1L), (row.Impact.Stagger, row.Impact.MinorKills, row.Impact.EliteKills));
        snap.Stagger = 5; snap.KillElite = 2;
        // Once the snapshot reports kills, the whole kill group is taken from it, so minor kills
        // drop from 4 to the reported 0.
        CombatMerge.ApplyRemote(row, snap, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, Local);
        Assert.Equal((5L, 0L, 2L), (row.Impact.Stagger, row.Impact.MinorKills, row.Impact.EliteKills));
    }

    [Fact]
    public void Merge_HostAndPeerCopiesKeepShotsWithTheirHitsAndThePeersClassName()
    {
        SyncSnapshot host = Snapshot(Peer, damage: 0, estimated: false), peer = host;
        host.Set(SyncFlags.PrimaryPresent); host.Set(SyncFlags.PrimaryAccuracyObserved);
        host.PrimaryShots = 20; host.PrimaryHits = 15; host.PrimaryWeakHits = 4;
        peer.Set(SyncFlags.PrimaryPresent); peer.Set(SyncFlags.PrimaryAccuracyObserved); peer.Set(SyncFlags.PrimaryAccuracyEstimated);
        peer.PrimaryShots = 30; peer.PrimaryHits = 5; peer.PrimaryWeakHits = 1;
        peer.Set(SyncFlags.ClassPresent); peer.SetClassName("Bio Tracker"); peer.ClassArchetypeId = 7;
        // The host's exact primary counts are kept together with their hits. The peer's estimated
        // 30 shots are not mixed with the host's 15 hits. The class name and id come from the peer
        // copy.
        SyncSnapshot merged = SyncProtocol.Combine(host, true, peer, false);
        Assert.Equal((20u, 15u, 4u), (merged.PrimaryShots, merged.PrimaryHits, merged.PrimaryWeakHits));
        Assert.Equal(("Bio Tracker", 7u), (merged.GetClassName(), merged.ClassArchetypeId));
    }

    // ---- protocol ----

    [Fact]
    public void Protocol_CaptureEncodeParseApplyRoundTrip()
    {
        var source = new CombatPlayer(Peer) { StatisticsAvailable = true, SupportRole = true };
        // A long Cyrillic name checks the UTF-8 cut to the name capacity. The class tool has no
        // shots.
        WeaponCombatStats rifle = source.Weapon((int)InventorySlot.GearStandard, 101, "Пулемёт Калашникова Модернизированный", 11);
        source.RecordAccuracy(rifle, 20, 12, 3);
        source.RecordDamage(rifle, 240.5, friendly: false);
        source.Weapon((int)InventorySlot.GearClass, 4, "Enemy Scanner");
        source.Impact.MinorKills = 6; source.Impact.BossKills = 1; source.Impact.Revives = 2; source.Impact.Downs = 1;
        source.Impact.SentryShots = 7; source.Impact.MineDamage = 60; source.Impact.AddHealthLost(35);

        // The squad damage of 1000 given to Capture must survive encoding and parsing.
        SyncSnapshot captured = SyncProtocol.Capture(source, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee, 1000, squadDamageKnown: true);
        byte[] packet = SquadPackets.Snapshot(captured, 5, SyncProtocol.Version);
        Assert.Equal(SquadPackets.SnapshotBytes, packet.Length);
        // The framed length ignores the nine trailing bytes and gives only the packet itself.
        Assert.Equal(packet.Length, SquadPackets.FramedLength(packet.Concat(new byte[9]).ToArray(), packet.Length + 9));
        SquadPacket parsed = SquadPackets.Parse(packet, packet.Length);
        Assert.Equal((SquadPacketKind.Snapshot, 5u, 1000f), (parsed.Kind, parsed.Generation, parsed.Snapshot.SquadEnemyDamage));

        var target = new CombatPlayer(Peer);
        SyncProtocol.Apply(target, parsed.Snapshot, (int)InventorySlot.GearStandard, (int)InventorySlot.GearSpecial, (int)InventorySlot.GearClass, (int)InventorySlot.GearMelee);
        Assert.Equal((20L, 12L, 3L, 240.5), (target.Total.ShotsFired, target.Total.Hits, target.Total.WeakspotHits, target.Total.EnemyDamage));
        Assert.True(target.StatisticsAvailable && target.SupportRole);
        Assert.Equal((6L, 1L, 2L, 1, 7L, 60.0, 35.0), (target.Impact.MinorKills, target.Impact.BossKills, target.Impact.Revives,
            target.Impact.Downs, target.Impact.SentryShots, target.Impact.MineDamage, target.Impact.HealthLost));
        WeaponCombatStats copy = target.FindWeapon((int)InventorySlot.GearStandard, 101);
        Assert.Equal((12L, 240.5, 11u), (copy.Counters.Hits, copy.Counters.EnemyDamage, copy.GearCategoryId));
        // The received name is no longer than the byte capacity and is a leading part of the
        // original.
        Assert.True(Encoding.UTF8.GetByteCount(copy.Name) <= SyncSnapshot.NameCapacity);
        Assert.StartsWith(copy.Name, rifle.Name);
        Assert.Equal("Enemy Scanner", target.FindWeapon((int)InventorySlot.GearClass, 4).Name);
    }

    [Fact]
    public void Protocol_ForeignMalformedAndOtherVersionPacketsAreTold()
    {
        byte[] hello = SquadPackets.Hello(Peer, 3, SyncProtocol.Version);
        SquadPacket parsed = SquadPackets.Parse(hello, hello.Length);
        Assert.Equal((SquadPacketKind.Hello, Peer, 3u), (parsed.Kind, parsed.Sender, parsed.Generation));

        // Eight arbitrary bytes and an oversized buffer are not squad packets at all, so the
        // result is Nothing. A hello cut short is Malformed.
        Assert.Equal(SquadPacketKind.Nothing, SquadPackets.Parse(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8).Kind);
        Assert.Equal(SquadPacketKind.Nothing, SquadPackets.Parse(new byte[SquadPackets.MaxPacketBytes + 1], SquadPackets.MaxPacketBytes + 1).Kind);
        Assert.Equal(SquadPacketKind.Malformed, SquadPackets.Parse(hello, 10).Kind);
        Assert.Equal(SquadPacketKind.Malformed, SquadPackets.Parse(hello, hello.Length - 1).Kind);
        // A hello with another protocol version is reported as VersionMismatch. Setting the byte
        // at index 6 to 9 gives UnknownSquadPacket.
        Assert.Equal(SquadPacketKind.VersionMismatch, SquadPackets.Parse(SquadPackets.Hello(Peer, 3, 7), hello.Length).Kind);
        byte[] unknown = (byte[])hello.Clone();
        unknown[6] = 9;
        Assert.Equal(SquadPacketKind.UnknownSquadPacket, SquadPackets.Parse(unknown, unknown.Length).Kind);
        byte[] snapshot = SquadPackets.Snapshot(Snapshot(Peer, 1, false), 1, SyncProtocol.Version);
        // Extra bytes after a snapshot, or a decode one byte short, are rejected too.
        Assert.Equal(SquadPacketKind.Malformed, SquadPackets.Parse(snapshot.Concat(new byte[4]).ToArray(), snapshot.Length + 4).Kind);
        Assert.False(SyncProtocol.Decode(SyncProtocol.Encode(Snapshot(Peer, 1, false)), 0, SyncProtocol.SnapshotSize - 1, out _));

        // In 32-bit unsigned arithmetic the two halves would wrap to 0, and the sum would equal
        // Total 5. The packet is still expected to be Malformed. The next case, 2 + 1 + 2 = 5, is
        // accepted.
        var kinds = new SyncProtocol.SupplyKinds { Owner = Peer, Total = 5, Ammo = 0x80000000, Tool = 0x80000000, Medical = 5 };
        byte[] split = SquadPackets.SupplyKinds(kinds, 1, SyncProtocol.Version);
        Assert.Equal(SquadPacketKind.Malformed, SquadPackets.Parse(split, split.Length).Kind);
        kinds = new SyncProtocol.SupplyKinds { Owner = Peer, Total = 5, Ammo = 2, Tool = 1, Medical = 2 };
        split = SquadPackets.SupplyKinds(kinds, 1, SyncProtocol.Version);
        Assert.Equal(SquadPacketKind.SupplyKinds, SquadPackets.Parse(split, split.Length).Kind);
    }

    [Fact]
    public void Protocol_OwnerRunCounterAndSupplySplitChecks()
    {
        // Snapshots that claim the local player or owner 0 are refused.
        Assert.False(SyncProtocol.Accepts(Local, Snapshot(Local, 1, false)));
        Assert.False(SyncProtocol.Accepts(Local, Snapshot(0, 1, false)));
        Assert.True(SyncProtocol.Accepts(Local, Snapshot(Peer, 1, false)));
        // Counters wrap around: 3 comes five steps after 0xFFFFFFFE, so it counts as newer. 5
        // comes before 10, so it does not.
        Assert.True(SyncProtocol.IsNewerOrSame(3, 0xFFFFFFFE));
        Assert.False(SyncProtocol.IsNewerOrSame(5, 10));

        var counters = new ImpactCounters { SelfSupplyUses = 5, SelfAmmoUses = 2 };
        var kinds = new SyncProtocol.SupplyKinds { Owner = Peer, Total = 5, Ammo = 2, Tool = 1, Medical = 2 };
        // The own row never takes a split from the squad. A peer row takes it only when Total and
        // the known ammo count match (5 and 2).
        Assert.False(SyncProtocol.ApplySupplyKinds(counters, kinds, own: true));
        Assert.True(SyncProtocol.ApplySupplyKinds(counters, kinds, own: false));
        Assert.Equal((1L, 2L, true), (counters.SelfToolUses, counters.SelfMedicalUses, counters.SelfSupplyKindsKnown));
        // After the local ammo count becomes 3 it no longer matches the split's 2, so the split is
        // refused.
        counters.SelfAmmoUses = 3;
        Assert.False(SyncProtocol.ApplySupplyKinds(counters, kinds, own: false));
    }

    // ---- spawns ----

    [Fact]
    public void SpawnLedger_SquadTotalOnlyForTheHostThatArmedFromGenerating()
    {
        var ledger = new SquadSpawnLedger();
        // Before Begin nothing is counted and the scope is Unknown.
        Assert.False(ledger.Observe(true, 5));
        Assert.Equal(SpawnScope.Unknown, ledger.Total(true).Scope);

        ledger.Begin(isMaster: true, fromGenerating: true);
        // The id 5 counts once, 0 is ignored, and 6 counts, which gives 2 with squad scope.
        Assert.True(ledger.Observe(true, 5));
        Assert.False(ledger.Observe(true, 5));
        Assert.False(ledger.Observe(true, 0));
        Assert.True(ledger.Observe(true, 6));
        Assert.Equal((2L, SpawnScope.Squad), (ledger.Total(true).Created, ledger.Total(true).Scope));
        // Total(false) gives Local. After that Total(true) also reports Local, so squad scope does
        // not come back within the run.
        Assert.Equal(SpawnScope.Local, ledger.Total(false).Scope);
        Assert.Equal(SpawnScope.Local, ledger.Total(true).Scope);

        // If the run did not start from generating, the scope stays Unknown until an observation,
        // which then counts as Local.
        ledger.Begin(isMaster: true, fromGenerating: false);
        Assert.Equal(SpawnScope.Unknown, ledger.Total(true).Scope);
        ledger.Observe(true, 7);
        Assert.Equal((1L, SpawnScope.Local), (ledger.Total(true).Created, ledger.Total(true).Scope));
    }

    [Fact]
    public void SettlementSpawns_LineOncePerRunAndNeverAZeroForUnknown()
    {
        ImpactReport report = ImpactScoring.Evaluate(new[] { Player("A", damage: 1) }, ImpactScoring.DefaultWeights);
        report.Spawns = new SpawnTotal(12, SpawnScope.Squad);
        try
        {
            // The line is given once per run number. A repeated call for run 1 gives an empty
            // string, and run 2 gives it again.
            SettlementSpawns.Reset();
            Assert.Contains("created=12; scope=squad", SettlementSpawns.Line(report, 1));
            Assert.Equal(string.Empty, SettlementSpawns.Line(report, 1));
            Assert.Contains("created=12; scope=squad", SettlementSpawns.Line(report, 2));
            report.Spawns = new SpawnTotal(12, SpawnScope.Local);
            Assert.Contains("scope=local", SettlementSpawns.Line(report, 2));
        }
        finally
        {
            SettlementSpawns.Reset();
        }
        // An unknown scope shows the placeholder instead of a count. A negative created count is
        // stored as 0.
        Assert.Equal(CombatStrings.Placeholder, SettlementSpawns.CountText(new SpawnTotal(4, SpawnScope.Unknown)));
        Assert.Equal("4", SettlementSpawns.CountText(new SpawnTotal(4, SpawnScope.Local)));
        Assert.Equal(0L, new SpawnTotal(-3, SpawnScope.Squad).Created);
    }

    // ---- kills and staggers ----

    [Theory]
    [InlineData(double.NaN, KillTier.Minor)]
    [InlineData(119.0, KillTier.Minor)]
    [InlineData(120.0, KillTier.Elite)]
    [InlineData(1000.0, KillTier.Boss)]
    public void KillClassifier_TiersFromMaximumHealth(double healthMax, KillTier tier)
    {
        // NaN counts as Minor. 120 is the first elite value and 1000 a boss.
        Assert.Equal(tier, KillClassifier.Classify(healthMax));
    }

    [Fact]
    public void KillCounters_CreditOneTierAndStatesNeverExceedTheKills()
    {
        var counters = new ImpactCounters();
        // A 500 max-health kill is one elite kill. The second sleeping credit and the unknown
        // credit find no kill left to mark, so they add nothing.
        counters.CreditKill(KillClassifier.Classify(500));
        counters.CreditKillState(KillTier.Elite, true);
        counters.CreditKillState(KillTier.Elite, true);
        counters.CreditKillState(KillTier.Elite, null);
        Assert.Equal((0L, 1L, 0L, 1L, 0L), (counters.MinorKills, counters.EliteKills, counters.BossKills, counters.SleepingEliteKills, counters.UnknownStateEliteKills));
        counters.CreditKill(KillTier.Elite);
        counters.CreditKillState(KillTier.Elite, null);
        // A second kill lets the unknown state count. The awake count is 2 kills − 1 sleeping − 1
        // unknown = 0.
        Assert.Equal((1L, 0L), (counters.UnknownStateEliteKills, counters.AwakeKillCount(KillTier.Elite)));
    }

    [Theory]
    [InlineData(StaggerKind.Light, 10f, 100f, true, true, false, true)]
    [InlineData(StaggerKind.Heavy, 10f, 100f, false, false, false, true)]
    [InlineData(StaggerKind.Light, 10f, 100f, false, true, false, false)]
    [InlineData(StaggerKind.Light, 100f, 100f, true, true, false, false)]
    [InlineData(StaggerKind.None, 10f, 100f, true, true, false, false)]
    [InlineData(StaggerKind.Light, 0f, 100f, true, true, false, false)]
    [InlineData(StaggerKind.Light, 0f, 100f, true, true, true, true)]
    [InlineData(StaggerKind.Light, 0f, 100f, false, false, true, false)]
    public void StaggerRule_OnlyALiveFlinchDuringAnAttack(StaggerKind react, float damage, float health, bool attacking, bool needsAttack, bool push, bool interrupt)
    {
        // The rows show: a heavy reaction counts even without an attack; a light one needs the
        // attack when needsAttack is set; damage that takes all health, or no reaction, never
        // counts; with zero damage only a push during an attack counts.
        Assert.Equal(interrupt, StaggerRule.IsInterrupt(react, damage, health, attacking, needsAttack, push));
    }

    // ---- result page placement and wheel ----

    [Fact]
    public void Placement_StrictWinsElseWaitsForTheMissBudgetOrF8()
    {
        // A strict place is used at once. Otherwise the fallback waits until the miss budget is
        // used up, or until the last argument is true.
        Assert.Equal(ResultPlacementOutcome.PlacedStrict, ResultPlacementPolicy.Decide(true, 0, true));
        Assert.Equal(ResultPlacementOutcome.Deferred, ResultPlacementPolicy.Decide(false, ResultFallbackPolicy.MissBudget - 1, false));
        Assert.Equal(ResultPlacementOutcome.PlacedFallback, ResultPlacementPolicy.Decide(false, ResultFallbackPolicy.MissBudget, false));
        Assert.Equal(ResultPlacementOutcome.PlacedFallback, ResultPlacementPolicy.Decide(false, 0, true));
        // Spend adds one miss and stops at int.MaxValue.
        Assert.Equal(int.MaxValue, ResultPlacementPolicy.Spend(int.MaxValue));
        Assert.Equal(1, ResultPlacementPolicy.Spend(0));
    }

    [Fact]
    public void Placement_BandBelowTheControlsStopsAboveTheFooter()
    {
        // The fallback band starts at 300 and ends ControlClearance above 900, with the reason
        // BelowControls.
        Assert.True(ResultFallbackLayout.TryResolve(1080f, 200f, 900f, 300f, 1070f, 100f, out ResultFallbackPlan plan));
        Assert.Equal((300f, 900f - ResultFallbackLayout.ControlClearance, ResultFallbackReason.BelowControls), (plan.Top, plan.Bottom, plan.Reason));
    }

    [Fact]
    public void ResultsZoom_WheelStepsSnapAndClamp()
    {
        // Wheel up shrinks the scale by 0.1 and wheel down grows it. 2 is the maximum, so 7 is
        // first clamped to 2 and then stepped to 1.9. 1.04 snaps to 1, and NaN gives 1.
        Assert.Equal(0.9f, ResultsZoom.Next(1f, 1f), 3);
        Assert.Equal(1.1f, ResultsZoom.Next(1f, -1f), 3);
        Assert.Equal(2f, ResultsZoom.Next(2f, -1f), 3);
        Assert.Equal(1.9f, ResultsZoom.Next(7f, 1f), 3);
        Assert.Equal(1f, ResultsZoom.Next(1.04f, 0f), 3);
        Assert.Equal(1f, ResultsZoom.Clamp(float.NaN));
    }

    private static ImpactInput Player(string name, double damage = 0, long stagger = 0, long revives = 0, long shots = 0, long hits = 0, int downs = 0, double friendlyFire = 0)
    {
        // The observed flags are true only for positive values, so a zero counts as not observed,
        // not as an observed zero.
        var input = new ImpactInput
        {
            Name = name,
            EnemyDamage = damage,
            EnemyDamageObserved = damage > 0,
            ShotsFired = shots,
            Hits = hits,
            FriendlyFireDamage = friendlyFire,
            FriendlyFireObserved = friendlyFire > 0,
        };
        input.Counters.Stagger = stagger;
        input.Counters.Revives = revives;
        input.Counters.Downs = downs;
        return input;
    }

    private static SyncSnapshot Snapshot(ulong owner, float damage, bool estimated)
    {
        var snap = new SyncSnapshot { Owner = owner, EnemyDamage = damage };
        // The estimated flag is set only along with positive damage, so a zero snapshot carries
        // neither flag.
        snap.Set(SyncFlags.EnemyDamageObserved, damage > 0);
        snap.Set(SyncFlags.EnemyDamageEstimated, estimated && damage > 0);
        return snap;
    }
}
