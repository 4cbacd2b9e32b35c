// Stand-in for Valheim's world and start-up classes: FejdStartup (main menu), Localization and
// ZoneSystem (game stand-in; see README).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>The main menu. Its Awake sets up a menu ObjectDB from the game's.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    /// <summary>The game's ObjectDB prefab (set by the host before the menu object activates).</summary>
    public GameObject m_objectDBPrefab;

    private void Awake()
    {
        instance = this;
        SetupObjectDB();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void SetupObjectDB()
    {
        ObjectDB menuDB = gameObject.AddComponent<ObjectDB>();
        ObjectDB gameDB = m_objectDBPrefab != null ? m_objectDBPrefab.GetComponent<ObjectDB>() : null;
        if (gameDB != null)
        {
            menuDB.CopyOtherDB(gameDB);
        }
    }
}

/// <summary>The game's words by key; Localize replaces "$key" tokens.</summary>
public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language;

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    /// <summary>Loads the language's words; words added before are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        if (language == "English")
        {
            foreach (KeyValuePair<string, string> word in VanillaCatalog.EnglishWords)
            {
                m_translations[word.Key] = word.Value;
            }
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>Replaces each "$word" by its text; unknown words stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }

        StringBuilder result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int end = i + 1;
            if (text[i] == '$')
            {
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                {
                    end++;
                }
            }

            if (end - i > 1 && m_translations.TryGetValue(text.Substring(i + 1, end - i - 1), out string word))
            {
                result.Append(word);
            }
            else
            {
                result.Append(text, i, end - i);
            }

            i = end;
        }

        return result.ToString();
    }
}

/// <summary>The world's terrain: flat ground at height 0.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        return 0f;
    }
}
