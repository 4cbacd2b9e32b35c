// Stand-in for Valheim's on-screen message hud and console (MessageHud, Terminal, Console)
// (game stand-in; see README). Note: the global Console hides System.Console in code that imports System.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Shows messages; here they are kept in m_messages (localized) for the host to print.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;

    public List<string> m_messages = new List<string>();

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

    public void ShowMessage(MessageType type, string text)
    {
        m_messages.Add(Localization.instance.Localize(text));
    }
}

/// <summary>The command console's base: runs typed commands and keeps its output.</summary>
public class Terminal : MonoBehaviour
{
    public List<string> m_output = new List<string>();

    /// <summary>The game knows no commands of its own here; mods add theirs by patching this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        string[] words = (text ?? string.Empty).Trim().Split(' ');
        if (words[0].Length == 0)
        {
            return;
        }

        AddString("Unknown command: " + words[0]);
    }

    public void AddString(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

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
}
