using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Torrolix.App;

/// <summary>
/// Translates the English text of the interface into Arabic.
/// English is the base language: the reference file maps each English
/// string the app uses to its translation.
/// </summary>
public static class Loc
{
 /// <summary>When on, every string passed to <see cref="Tr"/> is recorded in <see cref="Seen"/>.</summary>
 public static bool Collect { get; set; }
 /// <summary>
 /// Ordinal comparison keeps the keys sorted by code point, so the saved reference file lists them
 /// the same way on every machine.
 /// </summary>
 public static readonly SortedSet<string> Seen = new(StringComparer.Ordinal);
 /// <summary>Strings that would have shown as English because they are not in the file yet.</summary>
 public static readonly SortedSet<string> Missing = new(StringComparer.Ordinal);

 /// <summary>
 /// Keys are English sentences and values their Arabic translations. This stays empty unless Arabic
 /// is on and the file exists.
 /// </summary>
 private static Dictionary<string, string> _ar = new();
 /// <summary>
 /// Sentences that need a value inside them. They can not be looked up
 /// word for word. "Battery is {0}%" is one sentence in Arabic, but
 /// three pieces in English, because the number sits in need of its
 /// own place. A template keeps it as one sentence and fills the gap.
 /// </summary>
 private static List<(Regex pattern, string value)> _templates = new();
 public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");
 public static bool Arabic { get; private set; }

 public static void Load(string path, string language)
 {
 Arabic = language == "ar"
 || (language == "" && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar");
// The culture is always set, even when the file is missing, so numbers and dates still follow the
// chosen language.
Culture = Arabic ? CultureInfo.GetCultureInfo("ar-EG") : CultureInfo.GetCultureInfo("en-GB");

// Both tables are replaced before the early return, so loading again into English drops any
// earlier Arabic.
_ar = new();
_templates = new();
if (!Arabic || !File.Exists(path)) return;

_ar = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();

foreach (var (en, value) in _ar)
{
 // Only "{0}" marks a template. A sentence with "{1}" but no "{0}" is looked up word for word
 // only.
 if (!en.Contains("{0}")) continue;

 // Escape the whole English sentence, then put the groups back.
 // Only what the application wrote around a placeholder keeps its
 // meaning. A value from the phone can contain anything at all.
 var pattern = "^" + Regex.Replace(
 Regex.Escape(en),
 @"\\\{(\d)\}",
 m => "(?<a" + m.Groups[1].Value + ">.+?)") + "$";

 // Singleline lets a value match across line breaks. Each group is lazy, but the end anchor still
 // makes the whole sentence match.
 _templates.Add((new Regex(pattern, RegexOptions.Singleline), value));
}

// Longest first, so the specific sentence wins where two could match.
_templates.Sort((a, b) => b.pattern.ToString().Length.CompareTo(a.pattern.ToString().Length));
 }

 /// <summary>Values from the phone and the system are shown as they are.</summary>
 private static readonly Regex Keep = new(
 @"^(Torrolix|Torrolix for Windows|Galaxy A52s|Galaxy Tab A7 Lite|Samsung SM-[A-Z0-9]+|[A-Z]:\\.*|\d[\d .:%/]*|\d+(\.\d+)*%?|[\w.-]+\.(com|org|net|app)\b.*|—|Pro|العربية|Wi‑Fi|USB|Wi‑Fi \+ Bluetooth)$");

 public static string Tr(string s)
 {
 // Blank text, single characters and names that stay the same are returned untouched and never
 // reach Seen or Missing.
 if (string.IsNullOrWhiteSpace(s) || s.Length <= 1 || Keep.IsMatch(s)) return s;
 if (Collect) Seen.Add(s);
 if (!Arabic) return s;

 if (_ar.TryGetValue(s, out var exact)) return exact;

 foreach (var (rx, template) in _templates)
 {
 var m = rx.Match(s);
 if (!m.Success) continue;

 var result = template;
 // The pattern names its groups a0 to a3. The number must match
 // the value or a translator can put the wrong part in place.
 for (var i = 0; i < 4; i++)
 {
 var g = m.Groups["a" + i];
 // Each captured value goes through Tr again, so a known English word inside the sentence is
 // translated too.
 if (g.Success) result = result.Replace("{" + i + "}", Tr(g.Value));
 }
 return result;
 }

 // Text that already holds Arabic letters is not counted as missing.
 if (!ArabicText.IsMatch(s)) Missing.Add(s);
 return s;
 }

 private static readonly Regex ArabicText = new(@"[\u0600-ۿ]");

 /// <summary>
 /// Writes the reference file: every key once, with an empty translation.
 /// </summary>
 public static void Save(string path, IEnumerable<string> keys)
 => File.WriteAllText(path, JsonSerializer.Serialize(
 keys.Distinct().ToDictionary(k => k, _ => ""),
 new JsonSerializerOptions { WriteIndented = true,
 Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
}
