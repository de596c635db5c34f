// Stands in for the game's other windows and texts: the command Console, the centre and corner
// messages MessageHud, the translator Localization, and the popups and viewers whose open state
// the plug-in checks (UnifiedPopup, Feedback, TextViewer, the barber PlayerCustomizaton).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

// Messages shown on screen, kept in the order they came; the host prints them.
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text, int amount)> m_messages = new List<(MessageType, string, int)>();
    void Awake() => instance = this;
}

// Texts with $tokens: each known token is replaced by its word, and $1, $2 ... by the arguments.
public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public static event System.Action OnLanguageChange;

    // A new language: its words replace the old ones and listeners are told.
    public void SetLanguage(Dictionary<string, string> words)
    {
        m_translations.Clear();
        foreach (var kv in words) m_translations[kv.Key] = kv.Value;
        OnLanguageChange?.Invoke();
    }

    public string Localize(string text)
        => text == null ? null : Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Feedback : MonoBehaviour
{
    public static Feedback instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton instance;
    public bool m_barberGui;
    void Awake() => instance = this;
    public static bool IsBarberGuiVisible() => instance != null && instance.m_barberGui;
}
