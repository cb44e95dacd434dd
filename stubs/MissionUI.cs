// Stand-in for the game's MissionUI, the mission banner: it shows "<FOCUS prefix> <message>" in its text.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public sealed class MissionUI : MonoBehaviour
{
    public static MissionUI instance;

    public string localizedFocusPrefixText;
    public TMP_Text Text;
    public TMP_Text emojiText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MissionText(string message, Color colorMain, Color colorFlash, float time)
    {
        Text.text = localizedFocusPrefixText + " " + message;
    }
}
