/*
 * Switches the static Strings.Culture to Vietnamese and checks that formatted text changes while
 * the arguments are still filled in. The collection setting keeps this test from running at the
 * same time as tests that expect English.
 */
using Jaltedex.Services;
using System.Globalization;

namespace Jaltedex.Tests.Services;

/// <summary>Strings.Culture is static, so tests that change it must not run alongside English assertions.</summary>
[CollectionDefinition("Strings culture", DisableParallelization = true)]
public sealed class StringsCultureCollection;

[Collection("Strings culture")]
public sealed class StringsCultureTests
{
    [Fact]
    public void VietnameseCultureUsesTheSatelliteWithArgumentsFilled()
    {
        try
        {
            Strings.Culture = new CultureInfo("vi");

            Assert.NotEqual("Presets", Strings.Get("inspector.presets"));
            string count = Strings.Format("layers.count", 3, 50);
            Assert.NotEqual("3 / 50 layers", count);
            Assert.Contains("3", count);
            Assert.Contains("50", count);
            // No brace remains, so every placeholder in the translated pattern was replaced.
            Assert.DoesNotContain("{", count);
        }
        finally
        {
            // Setting the culture back to null restores the default, so tests run later see the
            // default text again.
            Strings.Culture = null;
        }
    }
}
