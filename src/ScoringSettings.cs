/*
 * Holds the scoring configuration as mutable defaults, reads it from JSON, writes it back and
 * passes its text to CombatStrings. Parse starts from a fresh instance and lets Read overwrite one
 * field per top-level key, then runs Validate for ranges and for rules that compare two keys, so
 * keys may come in any order and an omitted key keeps its default. ToJson writes every field in a
 * fixed order under the key names Read accepts. ApplyTitles and ApplyReasons are the only methods
 * that act outside the instance. Each clears CombatStrings' overrides, then registers only entries
 * that differ from the published text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SelroTra.GTFOCombatPanel;

/// <summary>
/// The content of scoring.json: thirteen weights, enabled metrics, health thresholds, rescue floor,
/// accuracy confidence, role bonuses, kill and sleeping-kill weights, the support rules and every
/// settlement sentence. A new instance holds this release's defaults. Parse reads a file strictly:
/// a key it does not know, a value of the wrong type or a value out of range throws, and a key the
/// file leaves out keeps its default.
/// </summary>
public sealed class ScoringSettings
{
    /// <summary>
    /// Both bonuses default to the .cfg defaults of SupportRoleFirepowerBonus and
    /// SupportRoleUtilityBonus.
    /// </summary>
    private const double DefaultFirepowerBonus = 1.15;
    private const double DefaultUtilityBonus = 1.0;

    // The Chinese sentences the published file carries, with the tokens CombatStrings substitutes.
    // An entry equal to its published text is not an override, so it keeps following Language.
    private static readonly Dictionary<ImpactRating, string> PublishedReasons = new Dictionary<ImpactRating, string>
    {
        { ImpactRating.TeamPillar, "伤害 {damage}，击杀 {count} 只" },
        { ImpactRating.Damage, "伤害 {damage}，占全队 {share}" },
        { ImpactRating.Stagger, "打断敌人攻击 {count} 次" },
        { ImpactRating.MinorKills, "击杀小怪 {count} 只" },
        { ImpactRating.EliteKills, "击杀精英 {count} 只" },
        { ImpactRating.BossKills, "击杀 BOSS {count} 只" },
        { ImpactRating.Revives, "救起队友 {count} 次" },
        { ImpactRating.Weakspot, "弱点命中 {weakspots}/{hits} 发" },
        { ImpactRating.Accuracy, "命中 {hits}/{shots} 发" },
        { ImpactRating.Supply, "补给 {uses} 次，有效 {efficiency}" },
        { ImpactRating.Scan, "扫描 {uses} 次，首次标记 {firstMarks} 只" },
        { ImpactRating.LoneSurvivor, "独自存活 {count} 次" },
        { ImpactRating.Downs, "阵亡 {count} 次" },
        { ImpactRating.FriendlyFire, "友伤 {damage}，致倒 {deaths} 次" },
        { ImpactRating.MeleeKills, "近战击杀 {kills} 次，伤害 {damage}" },
        { ImpactRating.ScoutKills, "触手击杀 {kills} 只" },
        { ImpactRating.ZeroScore, "本局没有任何计分贡献" },
        { ImpactRating.Unavailable, CombatStrings.Placeholder },
        { ImpactRating.AllRound, "综合分居首，未获单项称号" },
    };

    /// <summary>
    /// Every rating, in enum value order. The constructor, ApplyTitles, ToJson and Rating all walk
    /// this one array, so every ImpactRating member gets a title, description and reason slot here.
    /// A member with no PublishedReasons sentence gets a null reason.
    /// </summary>
    private static readonly ImpactRating[] Ratings = (ImpactRating[])Enum.GetValues(typeof(ImpactRating));

    /// <summary>
    /// A copy, so a file's weights never write into the shared ImpactScoring.DefaultWeights array.
    /// It is indexed by position in ImpactScoring.Order, as EffectiveWeights and ToJson read it.
    /// </summary>
    private readonly double[] _weights = (double[])ImpactScoring.DefaultWeights.Clone();
    /// <summary>
    /// A new bool array starts all false, and the constructor turns every metric on, so a file that
    /// omits EnabledMetrics leaves all of them enabled.
    /// </summary>
    private readonly bool[] _enabled = new bool[ImpactScoring.Order.Length];
    /// <summary>
    /// Holds the array SupportTools.Parse makes from the default comma text. IsSupport joins it
    /// back with commas on each call, which is why List rejects a name that contains a comma.
    /// </summary>
    private string[] _supportNames = SupportTools.Parse(SupportTools.DefaultNames);
    private string[] _supportExcluded = SupportTools.Parse(SupportTools.DefaultExcluded);
    private bool _supportOtherTools = true;
    /// <summary>
    /// From the constructor on, these three dictionaries hold a key for every rating, and Read only
    /// replaces values. A null value means the file gives no text of its own for that rating.
    /// </summary>
    private readonly Dictionary<ImpactRating, string> _titles = new Dictionary<ImpactRating, string>();
    private readonly Dictionary<ImpactRating, string> _descriptions = new Dictionary<ImpactRating, string>();
    private readonly Dictionary<ImpactRating, string> _reasons = new Dictionary<ImpactRating, string>();

    /// <summary>
    /// Seeds titles and descriptions with what CombatStrings.DefaultTitle and
    /// DefaultTitleDescription return, and reasons with the published sentences. A new instance
    /// therefore writes a complete file from ToJson. While those defaults stay the same,
    /// ApplyTitles and ApplyReasons on it register no overrides.
    /// </summary>
    public ScoringSettings()
    {
        for (int i = 0; i < _enabled.Length; i++)
        {
            _enabled[i] = true;
        }
        foreach (ImpactRating rating in Ratings)
        {
            _titles[rating] = CombatStrings.DefaultTitle(rating);
            _descriptions[rating] = CombatStrings.DefaultTitleDescription(rating);
            // A rating without a published sentence gets null, which ApplyReasons skips and ToJson
            // writes as JSON null.
            _reasons[rating] = PublishedReasons.TryGetValue(rating, out string reason) ? reason : null;
        }
    }

    /// <summary>
    /// Defaults come from ImpactScoring and KillClassifier constants. The setters are private, so
    /// only Read changes these values, and only Parse checks them, through Validate.
    /// </summary>
    public int RescueFloor { get; private set; } = ImpactScoring.MinimumRescuesForScoring;
    public int AccuracyConfidencePellets { get; private set; } = ImpactScoring.AccuracyConfidencePellets;
    public double FriendlyFireGrace { get; private set; } = ImpactScoring.DefaultFriendlyFireGrace;
    public double MinorKillWeight { get; private set; } = ImpactScoring.DefaultMinorKillWeight;
    public double EliteKillWeight { get; private set; } = ImpactScoring.DefaultEliteKillWeight;
    public double BossKillWeight { get; private set; } = ImpactScoring.DefaultBossKillWeight;
    public double SleepingKillMultiplier { get; private set; } = ImpactScoring.DefaultSleepingKillMultiplier;
    /// <summary>
    /// The melee and scout multipliers start from the same default as SleepingKillMultiplier, but
    /// they are read, validated and written as separate keys.
    /// </summary>
    public double SleepingMeleeKillMultiplier { get; private set; } = ImpactScoring.DefaultSleepingKillMultiplier;
    public double SleepingScoutKillMultiplier { get; private set; } = ImpactScoring.DefaultSleepingKillMultiplier;
    public double KillMinorMaxHealth { get; private set; } = KillClassifier.DefaultMinorMaxHealth;
    public double KillEliteMaxHealth { get; private set; } = KillClassifier.DefaultEliteMaxHealth;
    public double SupportRoleFirepowerBonus { get; private set; } = DefaultFirepowerBonus;
    public double SupportRoleUtilityBonus { get; private set; } = DefaultUtilityBonus;

    /// <summary>
    /// The thirteen weights in board order, with a disabled metric's weight at 0 so it drops out of
    /// both the score and its divisor. A new array on every call.
    /// </summary>
    public double[] EffectiveWeights()
    {
        double[] weights = new double[_weights.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            // Example: stored weights {2, 1, ...} with the second metric disabled give {2, 0,
            // ...}. The stored weight itself is kept, so enabling the metric again restores it,
            // and ToJson still writes it.
            weights[i] = _enabled[i] ? _weights[i] : 0.0;
        }
        return weights;
    }

    /// <summary>
    /// Replaces every title override with this file's. A title or description left exactly as
    /// published is not passed on, so it keeps following the Language setting.
    /// </summary>
    public void ApplyTitles()
    {
        // Clears first, so an override from an earlier file is gone once this file leaves that
        // rating at its default.
        CombatStrings.ResetTitleOverrides();
        foreach (ImpactRating rating in Ratings)
        {
            _titles.TryGetValue(rating, out string title);
            _descriptions.TryGetValue(rating, out string description);
            // Compared trimmed and ordinal, so a title that differs from the default only by
            // surrounding spaces counts as unchanged and is dropped.
            if (title != null && string.Equals(title.Trim(), CombatStrings.DefaultTitle(rating), StringComparison.Ordinal))
            {
                title = null;
            }
            // A description that IsPreviousDefaultDescription accepts is also treated as not
            // overridden, the same as one equal to the current default.
            if (description != null
                && (string.Equals(description.Trim(), CombatStrings.DefaultTitleDescription(rating), StringComparison.Ordinal)
                    || CombatStrings.IsPreviousDefaultDescription(rating, description)))
            {
                description = null;
            }
            // When only one of the two parts differs, the other is passed as null.
            if (title != null || description != null)
            {
                CombatStrings.SetTitleOverride(rating, title, description);
            }
        }
    }

    /// <summary>
    /// Replaces every reason override with this file's. A null entry or one left as published keeps
    /// the built-in sentence; an empty one hides the sentence.
    /// </summary>
    public void ApplyReasons()
    {
        // Clears every override before adding any back, so a sentence removed from the file stops
        // applying.
        CombatStrings.ClearReasonOverrides();
        foreach (KeyValuePair<ImpactRating, string> entry in _reasons)
        {
            // Example: the Downs sentence with a trailing space trims to its published text and is
            // skipped, while any other wording, an empty string included, is registered.
            if (entry.Value == null || IsPublishedReason(entry.Key, entry.Value))
            {
                continue;
            }
            CombatStrings.SetReasonOverride(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// The file's own support rules, matched as in the .cfg: the exclusion list wins, then the
    /// names, then SupportOtherTools for any other non-empty tool.
    /// </summary>
    public bool IsSupport(string tool)
    {
        // Wraps the one tool in an array and joins both lists back into comma text, the form the
        // .cfg strings take, so this file's rules go through the same SupportTools.IsSupport
        // matching.
        return SupportTools.IsSupport(
            new string[] { tool },
            string.Join(",", _supportNames),
            string.Join(",", _supportExcluded),
            _supportOtherTools);
    }

    private static bool IsPublishedReason(ImpactRating rating, string text)
    {
        // Trims once and tests the trimmed text against both the published sentence and
        // IsPreviousDefaultReason, so text equal to either after trimming is not an override.
        string trimmed = text.Trim();
        return (PublishedReasons.TryGetValue(rating, out string published)
                && string.Equals(trimmed, published, StringComparison.Ordinal))
            || CombatStrings.IsPreviousDefaultReason(rating, trimmed);
    }

    public string ToJson()
    {
        using MemoryStream stream = new MemoryStream();
        JsonWriterOptions options = new JsonWriterOptions
        {
            Indented = true,
            // The sentences stay readable in the file rather than turning into \u escapes.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("Weights");
            // Weights and EnabledMetrics are written by position in ImpactScoring.Order, under
            // each metric's enum name, which is the name Metric matches when the file is read
            // back.
            for (int i = 0; i < ImpactScoring.Order.Length; i++)
            {
                writer.WriteNumber(ImpactScoring.Order[i].ToString(), _weights[i]);
            }
            writer.WriteEndObject();
            writer.WriteStartObject("EnabledMetrics");
            for (int i = 0; i < ImpactScoring.Order.Length; i++)
            {
                writer.WriteBoolean(ImpactScoring.Order[i].ToString(), _enabled[i]);
            }
            writer.WriteEndObject();
            // These keys must match the Read switch cases exactly. A key renamed in one place but
            // not the other makes the written file fail to parse with "this key is not part of the
            // scoring file".
            writer.WriteNumber("KillMinorMaxHealth", KillMinorMaxHealth);
            writer.WriteNumber("KillEliteMaxHealth", KillEliteMaxHealth);
            writer.WriteNumber("RescueFloor", RescueFloor);
            writer.WriteNumber("AccuracyConfidencePellets", AccuracyConfidencePellets);
            writer.WriteNumber("FriendlyFireGrace", FriendlyFireGrace);
            writer.WriteNumber("SupportRoleFirepowerBonus", SupportRoleFirepowerBonus);
            writer.WriteNumber("SupportRoleUtilityBonus", SupportRoleUtilityBonus);
            writer.WriteNumber("MinorKillWeight", MinorKillWeight);
            writer.WriteNumber("EliteKillWeight", EliteKillWeight);
            writer.WriteNumber("BossKillWeight", BossKillWeight);
            writer.WriteNumber("SleepingKillMultiplier", SleepingKillMultiplier);
            writer.WriteNumber("SleepingMeleeKillMultiplier", SleepingMeleeKillMultiplier);
            writer.WriteNumber("SleepingScoutKillMultiplier", SleepingScoutKillMultiplier);
            WriteList(writer, "SupportToolNames", _supportNames);
            WriteList(writer, "SupportExcludedTools", _supportExcluded);
            writer.WriteBoolean("SupportOtherTools", _supportOtherTools);
            // Every rating gets a Title/Description object, null parts included, so the file shows
            // every slot that can be edited.
            writer.WriteStartObject("Titles");
            foreach (ImpactRating rating in Ratings)
            {
                writer.WriteStartObject(rating.ToString());
                WriteText(writer, "Title", _titles.TryGetValue(rating, out string title) ? title : null);
                WriteText(writer, "Description", _descriptions.TryGetValue(rating, out string description) ? description : null);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteStartObject("Reasons");
            foreach (ImpactRating rating in Ratings)
            {
                // Reasons is a flat object mapping each rating name to a sentence or null, unlike
                // the nested Titles.
                WriteText(writer, rating.ToString(), _reasons.TryGetValue(rating, out string reason) ? reason : null);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The writer's using block has already ended, and disposing the writer flushes its
        // buffered bytes into the stream before ToArray copies them. The text gets a trailing
        // newline.
        return Encoding.UTF8.GetString(stream.ToArray()) + Environment.NewLine;
    }

    private static void WriteList(Utf8JsonWriter writer, string name, string[] values)
    {
        writer.WriteStartArray(name);
        foreach (string value in values)
        {
            writer.WriteStringValue(value);
        }
        writer.WriteEndArray();
    }

    private static void WriteText(Utf8JsonWriter writer, string name, string value)
    {
        // Null is written as JSON null rather than left out, so the key stays visible in the file
        // and Text reads it back as null.
        if (value == null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }

    /// <summary>
    /// Reads a scoring file. Comments and trailing commas are allowed; anything else that is not
    /// a valid file throws with the key at fault in the message.
    /// </summary>
    public static ScoringSettings Parse(string json)
    {
        // Blank or whitespace-only text fails here with FormatException. Malformed JSON fails
        // inside JsonDocument.Parse with JsonException instead.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new FormatException("the scoring file is empty");
        }
        JsonDocumentOptions options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };
        // The fresh instance supplies the default that every omitted key keeps.
        ScoringSettings settings = new ScoringSettings();
        using (JsonDocument document = JsonDocument.Parse(json, options))
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("the scoring file must hold one JSON object");
            }
            // Keys are applied in file order. JsonDocument keeps a repeated key, so a later
            // occurrence overwrites an earlier one.
            foreach (JsonProperty property in root.EnumerateObject())
            {
                settings.Read(property);
            }
        }
        // Validate runs only after every key is read, because some checks compare two keys, such
        // as KillEliteMaxHealth against KillMinorMaxHealth, and those keys may appear in either
        // order.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Sets only the field for one key, checking its JSON type and per-entry rules; ranges and
    /// rules between keys wait for Validate.
    /// </summary>
    private void Read(JsonProperty property)
    {
        // Key names match case-sensitively, so "weights" falls through to default and throws.
        switch (property.Name)
        {
            case "Weights":
                foreach (JsonProperty entry in Entries(property))
                {
                    // A weight of 0 is allowed. The error names the metric entry, not the Weights
                    // section.
                    double weight = Number(entry);
                    if (weight < 0.0)
                    {
                        throw Invalid(entry.Name, "a weight must not be negative");
                    }
                    _weights[(int)Metric(entry.Name)] = weight;
                }
                break;
            case "EnabledMetrics":
                foreach (JsonProperty entry in Entries(property))
                {
                    // The flag leaves the stored weight alone; EffectiveWeights is where it takes
                    // effect.
                    _enabled[(int)Metric(entry.Name)] = Boolean(entry);
                }
                break;
            case "KillMinorMaxHealth": KillMinorMaxHealth = Number(property); break;
            case "KillEliteMaxHealth": KillEliteMaxHealth = Number(property); break;
            // Integer rejects fractions and values outside the int range. Whether the value is in
            // range is checked later, in Validate.
            case "RescueFloor": RescueFloor = Integer(property); break;
            case "AccuracyConfidencePellets": AccuracyConfidencePellets = Integer(property); break;
            case "FriendlyFireGrace": FriendlyFireGrace = Number(property); break;
            case "SupportRoleFirepowerBonus": SupportRoleFirepowerBonus = Number(property); break;
            case "SupportRoleUtilityBonus": SupportRoleUtilityBonus = Number(property); break;
            case "MinorKillWeight": MinorKillWeight = Number(property); break;
            case "EliteKillWeight": EliteKillWeight = Number(property); break;
            case "BossKillWeight": BossKillWeight = Number(property); break;
            case "SleepingKillMultiplier": SleepingKillMultiplier = Number(property); break;
            case "SleepingMeleeKillMultiplier": SleepingMeleeKillMultiplier = Number(property); break;
            case "SleepingScoutKillMultiplier": SleepingScoutKillMultiplier = Number(property); break;
            // A list replaces the default names entirely, so an empty list leaves none.
            case "SupportToolNames": _supportNames = List(property); break;
            case "SupportExcludedTools": _supportExcluded = List(property); break;
            case "SupportOtherTools": _supportOtherTools = Boolean(property); break;
            case "Titles":
                foreach (JsonProperty entry in Entries(property))
                {
                    ImpactRating rating = Rating(entry.Name);
                    // Only an object is accepted, so null or a string for a rating throws rather
                    // than clearing it. Inside the object, Title or Description may be omitted and
                    // then keeps its default.
                    if (entry.Value.ValueKind != JsonValueKind.Object)
                    {
                        throw Invalid(entry.Name, "a title entry must be an object with Title and Description");
                    }
                    foreach (JsonProperty part in entry.Value.EnumerateObject())
                    {
                        if (part.Name == "Title")
                        {
                            _titles[rating] = Text(part);
                        }
                        else if (part.Name == "Description")
                        {
                            _descriptions[rating] = Text(part);
                        }
                        else
                        {
                            // The key is reported as rating and part joined by a dot, for example
                            // "Downs.Name".
                            throw Invalid(entry.Name + "." + part.Name, "a title entry holds only Title and Description");
                        }
                    }
                }
                break;
            case "Reasons":
                foreach (JsonProperty entry in Entries(property))
                {
                    // A null reason is stored as null, which ApplyReasons treats as keeping the
                    // built-in sentence.
                    _reasons[Rating(entry.Name)] = Text(entry);
                }
                break;
            default:
                throw Invalid(property.Name, "this key is not part of the scoring file");
        }
    }

    /// <summary>
    /// The checks across keys, and the ranges the scoring code would otherwise quietly change.
    /// </summary>
    private void Validate()
    {
        if (KillMinorMaxHealth <= 0.0)
        {
            throw Invalid("KillMinorMaxHealth", "must be above 0");
        }
        // Equal values fail as well: minor 100 with elite 100 throws, because elite must be
        // strictly above minor.
        if (KillEliteMaxHealth <= KillMinorMaxHealth)
        {
            throw Invalid("KillEliteMaxHealth", "must be above KillMinorMaxHealth");
        }
        if (RescueFloor < 0)
        {
            throw Invalid("RescueFloor", "must not be negative");
        }
        if (AccuracyConfidencePellets < 1)
        {
            throw Invalid("AccuracyConfidencePellets", "must be at least 1");
        }
        // Both ends of the range are inclusive.
        if (FriendlyFireGrace < 0.0 || FriendlyFireGrace > ImpactScoring.MaxFriendlyFireGrace)
        {
            throw Invalid("FriendlyFireGrace", "must be between 0 and " + ImpactScoring.MaxFriendlyFireGrace.ToString(CultureInfo.InvariantCulture));
        }
        if (SupportRoleFirepowerBonus < 1.0 || SupportRoleUtilityBonus < 1.0)
        {
            // When both bonuses are below 1, the message names only SupportRoleFirepowerBonus.
            throw Invalid(SupportRoleFirepowerBonus < 1.0 ? "SupportRoleFirepowerBonus" : "SupportRoleUtilityBonus", "a role bonus must be at least 1");
        }
        if (MinorKillWeight < 0.0)
        {
            throw Invalid("MinorKillWeight", "must not be negative");
        }
        if (EliteKillWeight < MinorKillWeight || BossKillWeight < EliteKillWeight)
        {
            // Equal weights pass. Example: minor 1, elite 3, boss 2 names BossKillWeight, while
            // minor 1, elite 0.5 names EliteKillWeight whatever the boss weight is.
            throw Invalid(EliteKillWeight < MinorKillWeight ? "EliteKillWeight" : "BossKillWeight", "the kill weights must not decrease from minor to elite to boss");
        }
        CheckMultiplier("SleepingKillMultiplier", SleepingKillMultiplier);
        CheckMultiplier("SleepingMeleeKillMultiplier", SleepingMeleeKillMultiplier);
        CheckMultiplier("SleepingScoutKillMultiplier", SleepingScoutKillMultiplier);
    }

    private static void CheckMultiplier(string name, double value)
    {
        // Both bounds are inclusive, so exactly 1 and exactly MaxSleepingKillMultiplier pass.
        if (value < 1.0 || value > ImpactScoring.MaxSleepingKillMultiplier)
        {
            throw Invalid(name, "must be between 1 and " + ImpactScoring.MaxSleepingKillMultiplier.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static JsonElement.ObjectEnumerator Entries(JsonProperty property)
    {
        // An empty object is accepted and changes nothing. Any other kind of value throws with the
        // section name.
        if (property.Value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid(property.Name, "must be an object");
        }
        return property.Value.EnumerateObject();
    }

    private static ImpactMetric Metric(string name)
    {
        // Ordinal, case-sensitive match against the names of the metrics in ImpactScoring.Order,
        // so only metrics listed in Order are accepted.
        foreach (ImpactMetric metric in ImpactScoring.Order)
        {
            if (string.Equals(metric.ToString(), name, StringComparison.Ordinal))
            {
                return metric;
            }
        }
        throw Invalid(name, "is not one of the thirteen metrics");
    }

    private static ImpactRating Rating(string name)
    {
        // Accepts any ImpactRating member name, including one without a published reason.
        foreach (ImpactRating rating in Ratings)
        {
            if (string.Equals(rating.ToString(), name, StringComparison.Ordinal))
            {
                return rating;
            }
        }
        throw Invalid(name, "is not a settlement sentence");
    }

    private static double Number(JsonProperty property)
    {
        // A quoted number such as "1.5" is a string and throws, and so does any value that is not
        // finite.
        if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out double value) || !double.IsFinite(value))
        {
            throw Invalid(property.Name, "must be a finite number");
        }
        return value;
    }

    private static int Integer(JsonProperty property)
    {
        if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out int value))
        {
            throw Invalid(property.Name, "must be a whole number");
        }
        return value;
    }

    private static bool Boolean(JsonProperty property)
    {
        // Only JSON true and false count. Values such as 1, 0 or "true" throw.
        if (property.Value.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (property.Value.ValueKind == JsonValueKind.False)
        {
            return false;
        }
        throw Invalid(property.Name, "must be true or false");
    }

    private static string Text(JsonProperty property)
    {
        // JSON null becomes null, which is kept separate from an empty string; an empty string
        // stays empty.
        if (property.Value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (property.Value.ValueKind != JsonValueKind.String)
        {
            throw Invalid(property.Name, "must be a string or null");
        }
        return property.Value.GetString();
    }

    private static string[] List(JsonProperty property)
    {
        if (property.Value.ValueKind != JsonValueKind.Array)
        {
            throw Invalid(property.Name, "must be a list of names");
        }
        List<string> names = new List<string>();
        foreach (JsonElement item in property.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw Invalid(property.Name, "must hold only strings");
            }
            // Trimmed before the comma and blank tests, so " " is dropped and " Bio " is stored as
            // "Bio".
            string name = item.GetString().Trim();
            // A comma would split one name into two when the list is matched.
            if (name.IndexOf(',') >= 0)
            {
                throw Invalid(property.Name, "a name must not contain a comma");
            }
            if (name.Length > 0)
            {
                names.Add(name);
            }
        }
        return names.ToArray();
    }

    private static FormatException Invalid(string key, string problem)
    {
        // Validate uses this too, so every parse error is a FormatException whose message starts
        // with the file name and key, for example "scoring.json RescueFloor: must not be
        // negative".
        return new FormatException("scoring.json " + key + ": " + problem);
    }
}
