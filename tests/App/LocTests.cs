using System.Text.Json;
using Torrolix.App;

namespace Tests.App;

/// <summary>The shipped Arabic file through the app's own Loc (WPF itself doesn't run here).</summary>
public sealed class LocTests
{
    [Fact]
    public void Arabic_translates_fixed_text_and_sentences_that_carry_a_value()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "localization", "ar.json");
        var ar = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        try
        {
            Loc.Load(path, "ar");
            Assert.Equal(ar["Pause all phones"], Loc.Tr("Pause all phones"));
            // "Remove {0}?": the phone's name stays as it is inside the Arabic sentence.
            Assert.Equal(ar["Remove {0}?"].Replace("{0}", "Galaxy A52s"), Loc.Tr("Remove Galaxy A52s?"));
            Assert.Equal("Wi‑Fi", Loc.Tr("Wi‑Fi"));

            Loc.Load(path, "en");
            Assert.Equal("Pause all phones", Loc.Tr("Pause all phones"));
        }
        finally { Loc.Load(path, "en"); }
    }
}
