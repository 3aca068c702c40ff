/*
 * Stand-in for the game's own types, which can't run here. SemiFunc answers from state that the
 * example or a test sets: by default in a level, as the host.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    public static bool menuLevel;
    public static bool masterClientOrSingleplayer = true;

    public static bool MenuLevel() => menuLevel;

    public static bool IsMasterClientOrSingleplayer() => masterClientOrSingleplayer;
}

// The pause page. Its buttons sit under mainMenuRectTransform's parent.
public class MenuPageEsc : MonoBehaviour
{
    public RectTransform mainMenuRectTransform;

    // Kept out of line so the Harmony patches on it hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class MenuButton : MonoBehaviour
{
    // Only written by the plugin (through reflection) and read back by the tests.
#pragma warning disable CS0169
    private Vector2 originalButtonPosition;
#pragma warning restore CS0169
}
