/*
 * Stand-in for MenuLib, another author's mod that no registry serves: a small working replacement
 * for the two calls the plugin makes. Escape-menu builders run when a pause page starts, after the
 * other mods' Start postfixes; CreateREPOButton makes a clickable button under a parent.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(Info.Metadata.GUID).PatchAll(Assembly.GetExecutingAssembly());
        }
    }

    public static class MenuAPI
    {
        internal static readonly List<Action<Transform>> EscapeMenuBuilders = new List<Action<Transform>>();

        public static void AddElementToEscapeMenu(Action<Transform> builder)
        {
            EscapeMenuBuilders.Add(builder);
        }

        // Kept out of line so the Harmony patches on it hold.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            GameObject gameObject = new GameObject("Button - " + text, typeof(RectTransform), typeof(MenuButton));
            gameObject.transform.SetParent(parent);
            gameObject.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            REPOButton button = gameObject.AddComponent<REPOButton>();
            button.onClick = onClick;
            return button;
        }
    }

    public class REPOButton : MonoBehaviour
    {
        public Action onClick;

        public void Click()
        {
            onClick?.Invoke();
        }
    }

    // Runs last, so every other postfix on the page's Start has run before the builders.
    [HarmonyPatch(typeof(MenuPageEsc), "Start")]
    internal static class EscapeMenuPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MenuPageEsc __instance)
        {
            foreach (Action<Transform> builder in MenuAPI.EscapeMenuBuilders)
                builder(__instance.mainMenuRectTransform.parent);
        }
    }
}
