/*
 * Plays the loader's and the game's part: loads MenuLib, RepoAdminMenu and the plugin, opens a
 * pause menu as the game builds it, prints the column and clicks the Admin Menu button.
 */
using BepInEx.Bootstrap;
using MenuLib;
using System;
using System.Linq;
using UnityEngine;

Chainloader.LoadPlugin(typeof(MenuLib.Plugin));
Chainloader.LoadPlugin(typeof(RepoAdminMenu.Plugin));
Chainloader.LoadPlugin(typeof(AdminMenuButtonPositionFix.Plugin));

// The vanilla pause column, 40 apart at x 126.
GameObject page = new GameObject("Menu Page Esc", typeof(RectTransform));
MenuPageEsc menu = page.AddComponent<MenuPageEsc>();
string[] vanilla = { "Continue", "Settings", "Main Menu", "Quit game" };
for (int i = 0; i < vanilla.Length; i++)
{
    GameObject button = new GameObject("Menu Button - " + vanilla[i], typeof(RectTransform), typeof(MenuButton));
    button.transform.SetParent(page.transform);
    button.transform.localPosition = new Vector3(126f, 205f - 40f * i, 0f);
    if (vanilla[i] == "Main Menu") menu.mainMenuRectTransform = (RectTransform)button.transform;
}

// The page starts on the first frame; the plugin re-spaces the column on the next.
Engine.RunFrame();
Engine.RunFrame();
Console.WriteLine("Pause menu, top to bottom:");
foreach (Transform child in Enumerable.Range(0, page.transform.childCount).Select(page.transform.GetChild)
    .OrderByDescending(t => t.localPosition.y))
{
    Console.WriteLine($"  {child.name} at ({child.localPosition.x:0.##}, {child.localPosition.y:0.##})");
}
Console.WriteLine("Clicking Admin Menu:");
page.transform.Find("Button - Admin Menu (BrineNo)").GetComponent<REPOButton>().Click();
