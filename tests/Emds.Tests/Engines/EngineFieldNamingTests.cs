/*
 * Checks EngineFieldNaming, which turns topic and logical names into output column names of at
 * most 64 characters. It adds an 8-digit hex hash suffix when a name collides with another topic
 * or a reserved or used name, or is too long. The results must not depend on the order in which
 * topics arrive.
 */
using System.Text.RegularExpressions;
using Emds.Engines.Schema;

namespace Emds.Tests.Engines;

public sealed class EngineFieldNamingTests
{
    [Fact]
    public void NetWeaverTopicFields_separate_colliding_topics_and_reserved_input_columns()
    {
        // The test expects the blank topic and 'soil loss' to yield no field of their own.
        // X_SUITABLE is reserved and matched without case, so Suitable cannot use the plain
        // x_suitable and is given a hash suffix.
        var fields = EngineFieldNaming.NetWeaverTopicFieldsFor(
            new[] { "soil_loss", "Soil Loss", "soil loss", " ", "Suitable" }, "x_", new[] { "X_SUITABLE" });

        Assert.Equal(new[] { "soil_loss", "Soil Loss", "Suitable" }, fields.Select(f => f.Topic));
        // "Soil Loss" sorts first, so it keeps the plain name and "soil_loss" gets a hash suffix.
        Assert.Equal("x_soil_loss", fields[1].ScoreColumn);
        Assert.Matches("^x_soil_loss_[0-9a-f]{8}$", fields[0].ScoreColumn);
        Assert.Matches("^x_suitable_[0-9a-f]{8}$", fields[2].ScoreColumn);
        Assert.Equal(fields[2].ScoreColumn + "__dd", fields[2].DissatisfactionColumn);
        // Names do not depend on the order the topics come in.
        var reordered = EngineFieldNaming.NetWeaverTopicFieldsFor(new[] { "Suitable", "Soil Loss", "soil_loss" }, "x_", new[] { "X_SUITABLE" });
        Assert.Equal(fields.OrderBy(f => f.Topic, StringComparer.Ordinal), reordered.OrderBy(f => f.Topic, StringComparer.Ordinal));
    }

    [Theory]
    [InlineData(60, false)]
    [InlineData(61, true)]
    public void DataDissatisfactionField_stays_within_the_field_limit(int scoreLength, bool hashed)
    {
        var field = EngineFieldNaming.DataDissatisfactionField(new string('s', scoreLength));

        // 60 + 4 = 64 characters fits the limit. 61 + 4 = 65 does not, so the name is cut and
        // hashed back to exactly 64 characters.
        Assert.Equal(hashed ? 64 : scoreLength + 4, field.Length);
        Assert.EndsWith("__dd", field);
        Assert.Equal(hashed, Regex.IsMatch(field, "_[0-9a-f]{8}__dd$"));
    }

    [Fact]
    public void Long_and_repeated_names_are_cut_to_64_characters_with_a_stable_hash()
    {
        var topic = new string('t', 80);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "p_priority_scores" };

        // An 80-character topic is cut so that both of its columns end at 64 characters, and the
        // same input hashes the same way on every call.
        var fields = EngineFieldNaming.NetWeaverTopicFieldsFor(new[] { topic }, "p_");
        // The plain name is already in used, matched without case, so a hashed name is returned
        // and added to the set.
        var score = EngineFieldNaming.CdpPriorityScoreField("p_", used);

        Assert.Equal((64, 64), (fields[0].ScoreColumn.Length, fields[0].DissatisfactionColumn.Length));
        Assert.Equal(fields[0].ScoreColumn, EngineFieldNaming.NetWeaverTopicFieldsFor(new[] { topic }, "p_")[0].ScoreColumn);
        Assert.Matches("^p_priority_scores_[0-9a-f]{8}$", score);
        Assert.Contains(score, used);
        // '  Soil Loss % ' normalizes to 'soil_loss_', and '%%', which has no letters or digits,
        // falls back to 'field'.
        Assert.Equal(("soil_loss_", "field"), (EngineFieldNaming.NormalizeLogicalName("  Soil Loss % "), EngineFieldNaming.NormalizeLogicalName("%%")));
    }
}
