// Stand-in for the game's Localization: turns "$tokens" in a text into names (the game is not available here).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization current;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private string language = "English";
    // Token without the '$' → text. One table; every language shows these names.
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public static Localization instance => current ?? (current = new Localization());

    private Localization()
    {
        string[][] defaults =
        {
            new[] { "hud_mapday", "Death" }, new[] { "piece_tombstone_take", "Take items" },
            new[] { "piece_tombstone_recovered", "Items recovered" }, new[] { "piece_chest", "Chest" },
            new[] { "piece_container_open", "Open" }, new[] { "inventory_pvp", "PvP" },
            new[] { "inventory_trophies", "Trophies" }, new[] { "inventory_skills", "Skills" },
            new[] { "item_food_health", "Health" }, new[] { "item_food_stamina", "Stamina" },
            new[] { "item_food_eitr", "Eitr" }, new[] { "item_food_duration", "Duration" },
            new[] { "se_healthregen", "Health regen" }, new[] { "se_staminaregen", "Stamina regen" },
            new[] { "se_eitrregen", "Eitr regen" }
        };
        foreach (string[] w in defaults) words[w[0]] = w[1];
    }

    public string GetSelectedLanguage() { return language; }

    public void SetLanguage(string name) { language = name; }

    public void AddWord(string token, string text) { words[token.TrimStart('$')] = text; }

    // Unknown tokens stay as they are. Key tokens name the bound button.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m =>
        {
            string key = m.Value.Substring(1);
            if (key.StartsWith("KEY_")) return ZInput.KeyText(key.Substring(4)) ?? m.Value;
            return words.TryGetValue(key, out string w) ? w : m.Value;
        });
    }
}
