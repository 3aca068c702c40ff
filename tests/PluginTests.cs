/*
 * Exercises the plugin against the stubbed game, loader and companion mods, one xUnit test per
 * behaviour. Each test builds a pause page with Page or OpenPauseMenu and drives it with
 * Engine.RunFrame. The first frame runs the page's Start, so MenuLib's builders can add the Admin
 * Menu button. A later frame is where the tests expect the column to be re-spaced. Shared static
 * switches on SemiFunc, LateJoinPlus and SharePermissions choose each case, Dispose resets them
 * after every test, and assertions read positions, the private originalButtonPosition field, the
 * config file and the captured console log.
 */
using Plugin = AdminMenuButtonPositionFix.Plugin;
using BepInEx.Bootstrap;
using HarmonyLib;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using MenuLib;
using SharePermissions.Players;
using SharePermissions.UI;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

// One session for all tests, as in the game: the mods load once and the plugin's look-ups and
// Harmony patches stay for the process. Everything the plugin logs lands in Log.
public sealed class Session
{
    /// <summary>
    /// Console.SetOut in the constructor sends every stubbed log line here; tests read only the
    /// part written since they began.
    /// </summary>
    public static readonly StringWriter Log = new StringWriter();

    /// <summary>
    /// xUnit builds this once for PluginTests through IClassFixture, so the plugins load once and
    /// every test shares their patches, their static state and the config file.
    /// </summary>
    public Session()
    {
        Console.SetOut(Log);
        Chainloader.LoadPlugin(typeof(MenuLib.Plugin));
        Chainloader.LoadPlugin(typeof(RepoAdminMenu.Plugin));
        Chainloader.LoadPlugin(typeof(LateJoinPlus.Plugin));
        Chainloader.LoadPlugin(typeof(SharePermissions.Plugin));
        Chainloader.LoadPlugin(typeof(Plugin));
    }
}

public sealed class PluginTests : IClassFixture<Session>, IDisposable
{
    private const string AdminButton = "Button - Admin Menu (BrineNo)";
    private const string OldAdminButton = "Button - Admin Menu";
    /// <summary>
    /// The same path the stubbed BaseUnityPlugin gives the plugin's ConfigFile, so writing it and
    /// calling Reload changes the plugin's live setting.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");
    // The vanilla column at x 126, spaced unevenly so that a re-layout shows.
    private static readonly (string, float)[] Vanilla =
    {
        ("Menu Button - Continue", 205f), ("Menu Button - Settings", 170f),
        ("Menu Button - Main Menu", 125f), ("Menu Button - Quit game", 85f)
    };
    /// <summary>
    /// Reads MenuButton's private originalButtonPosition through Harmony's field accessor, to check
    /// that the plugin stored each moved button's new place there.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuButton, Vector2> OriginalPosition =
        AccessTools.FieldRefAccess<MenuButton, Vector2>("originalButtonPosition");

    /// <summary>
    /// Taken when xUnit constructs the class for a test, so Logged holds only that test's output.
    /// </summary>
    private readonly int _logStart = Session.Log.GetStringBuilder().Length;

    private string Logged => Session.Log.ToString().Substring(_logStart);

    /// <summary>
    /// xUnit calls this after each test. The companion stubs and SemiFunc keep static state across
    /// tests, so each is put back to its default: a host in a level, no permissions, ShowButton on.
    /// </summary>
    public void Dispose()
    {
        SemiFunc.menuLevel = false;
        SemiFunc.masterClientOrSingleplayer = true;
        AdminRelay.MayOpen = false;
        HostCapabilities.AdminMenu = false;
        ModerationActions.LocalCaps = ModeratorCaps.None;
        SetShowButton(true);
    }

    // A pause page as the game builds it; mainMenuRectTransform is the Main Menu button, or else
    // the first one. It starts on the next frame.
    private static Transform Page(params (string name, float y)[] buttons)
    {
        GameObject root = new GameObject("Menu Page Esc", typeof(RectTransform));
        MenuPageEsc page = root.AddComponent<MenuPageEsc>();
        foreach ((string name, float y) in buttons)
        {
            Transform button = AddButton(root.transform, name, 126f, y);
            if (page.mainMenuRectTransform == null || name == "Menu Button - Main Menu")
                page.mainMenuRectTransform = (RectTransform)button;
        }
        return root.transform;
    }

    private static Transform AddButton(Transform parent, string name, float x, float y)
    {
        GameObject button = new GameObject(name, typeof(RectTransform), typeof(MenuButton));
        button.transform.SetParent(parent);
        button.transform.localPosition = new Vector3(x, y, 0f);
        return button.transform;
    }

    /// <summary>
    /// One frame runs the page's Start, whose MenuLib postfix lets the builders add the button; the
    /// column is not yet re-spaced.
    /// </summary>
    private static Transform OpenPauseMenu()
    {
        Transform page = Page(Vanilla);
        Engine.RunFrame();
        return page;
    }

    private static float[] ColumnYs(Transform page, params string[] names) =>
        names.Select(n => page.Find(n).localPosition.y).ToArray();

    private static string[] VanillaNames => Vanilla.Select(b => b.Item1).ToArray();

    /// <summary>
    /// Overwrites the whole file with only this key; bool.ToString gives True or False, which the
    /// stubbed Reload converts back to the bound bool.
    /// </summary>
    private static void SetShowButton(bool show)
    {
        File.WriteAllText(ConfigPath, "[Admin Menu Button]\nShowButton = " + show + "\n");
        Chainloader.PluginInfos[Plugin.GUID].Instance.Config.Reload();
    }

    [Fact]
    public void HostGetsAdminButtonBetweenModsAndMainMenuThenTheColumnIsRespacedEvenly()
    {
        Transform page = OpenPauseMenu();
        Transform admin = page.Find(AdminButton);
        // The button first lands on the column's x at y 95, midway between 65 and the Main Menu's
        // 125.
        Assert.Equal((126f, (65f + 125f) / 2f), (admin.localPosition.x, admin.localPosition.y));

        // The second frame re-spaces the five buttons evenly between the top 205 and the bottom
        // 85, a step of (205 - 85) / 4 = 30.
        Engine.RunFrame();
        string[] column = { "Menu Button - Continue", "Menu Button - Settings", "Menu Button - Main Menu", AdminButton, "Menu Button - Quit game" };
        Assert.Equal(new[] { 205f, 175f, 145f, 115f, 85f }, ColumnYs(page, column));
        foreach (string name in column)
        {
            Vector2 original = OriginalPosition(page.Find(name).GetComponent<MenuButton>());
            Assert.Equal((126f, page.Find(name).localPosition.y), (original.x, original.y));
        }
    }

    [Fact]
    public void ClickingTheButtonOpensThenClosesTheAdminMenu()
    {
        REPOButton button = OpenPauseMenu().Find(AdminButton).GetComponent<REPOButton>();
        button.Click();
        button.Click();
        // Each Click toggles the stubbed RepoAdminMenu state; Replace drops carriage returns so
        // the two lines match whatever newline the platform writes.
        Assert.Contains("[Info:RepoAdminMenu] Admin menu opened.\n[Info:RepoAdminMenu] Admin menu closed.", Logged.Replace("\r", ""));
    }

    [Fact]
    public void ClientGetsTheButtonOnlyWhenLateJoinPlusOrTheHostsSharePermissionsAllowIt()
    {
        // As a client, no permission gives no button and LateJoinPlus's relay alone is enough. The
        // host's SharePermissions capability counts only together with the local AdminMenu cap,
        // and the local cap without it gives nothing.
        SemiFunc.masterClientOrSingleplayer = false;
        Assert.Null(OpenPauseMenu().Find(AdminButton));

        AdminRelay.MayOpen = true;
        Assert.NotNull(OpenPauseMenu().Find(AdminButton));

        AdminRelay.MayOpen = false;
        HostCapabilities.AdminMenu = true;
        Assert.Null(OpenPauseMenu().Find(AdminButton));
        ModerationActions.LocalCaps = ModeratorCaps.AdminMenu;
        Assert.NotNull(OpenPauseMenu().Find(AdminButton));
        HostCapabilities.AdminMenu = false;
        Assert.Null(OpenPauseMenu().Find(AdminButton));
    }

    [Fact]
    public void NoButtonInAMenuLevelOrWithShowButtonOffAndTheColumnKeepsItsVanillaSpacing()
    {
        SemiFunc.menuLevel = true;
        Transform page = OpenPauseMenu();
        // A second frame, so any re-spacing would already have shown; every vanilla y must stay as
        // built.
        Engine.RunFrame();
        Assert.Null(page.Find(AdminButton));
        Assert.Equal(Vanilla.Select(b => b.Item2), ColumnYs(page, VanillaNames));

        SemiFunc.menuLevel = false;
        SetShowButton(false);
        Assert.Null(OpenPauseMenu().Find(AdminButton));
    }

    // Loads the plugin in a second session, in its own load context, with MenuLib but without
    // RepoAdminMenu; returns whether a pause menu there got the button.
    public static bool LoadWithoutRepoAdminMenu()
    {
        // Runs inside FreshSession, so Chainloader, MenuAPI and the game types are new copies and
        // only these two plugins are registered.
        Chainloader.LoadPlugin(typeof(MenuLib.Plugin));
        Chainloader.LoadPlugin(typeof(Plugin));
        return OpenPauseMenu().Find(AdminButton) != null;
    }

    private sealed class FreshSession : AssemblyLoadContext
    {
        /// <summary>
        /// Only these two assemblies get fresh copies. Returning null hands every other one to the
        /// default context, so Console and its redirect to Session.Log stay shared.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => name.Name is "Stubs" or "AdminMenuButtonPositionFix"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Fact]
    public void WithoutRepoAdminMenuThePluginWarnsAndRegistersNothingButStillWritesShowButton()
    {
        // Deleted first, so the ShowButton = True found afterwards must have been written by the
        // fresh plugin's Bind.
        File.Delete(ConfigPath);
        Assembly tests = new FreshSession().LoadFromAssemblyPath(typeof(PluginTests).Assembly.Location);
        // Invoked by reflection because the method lives in the freshly loaded copy of this
        // assembly; its bool comes back boxed.
        object gotButton = tests.GetType(nameof(PluginTests)).GetMethod(nameof(LoadWithoutRepoAdminMenu)).Invoke(null, null);

        Assert.False((bool)gotButton);
        Assert.Contains("[Warning:Admin Menu Button Position Fix] RepoAdminMenu isn't installed, so there's no Admin Menu button.", Logged);
        Assert.Contains("ShowButton = True", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void OldModsAdminButtonIsHiddenAndDestroyedOnlyWhenThisButtonIsThere()
    {
        Transform page = OpenPauseMenu();
        // Made after the page has started, as the other mod's button would be; default places it
        // at (0, 0).
        GameObject old = MenuAPI.CreateREPOButton("Admin Menu", null, page, default).gameObject;
        Engine.RunFrame();
        // One frame later it is hidden and, through the deferred Destroy, detached, so Find no
        // longer sees it.
        Assert.False(old.activeSelf);
        Assert.Null(page.Find(OldAdminButton));
        Assert.NotNull(page.Find(AdminButton));

        // A client without permission gets no new button, so the old one stays active and in
        // place.
        SemiFunc.masterClientOrSingleplayer = false;
        page = OpenPauseMenu();
        old = MenuAPI.CreateREPOButton("Admin Menu", null, page, default).gameObject;
        Engine.RunFrame();
        Assert.True(old.activeSelf);
        Assert.Same(old.transform, page.Find(OldAdminButton));
    }

    [Fact]
    public void ColumnIsNotRespacedWhileLateJoinPlusOwnsIt()
    {
        Transform page = OpenPauseMenu();
        // Added after the page started. The next frame must leave every y where it was, with the
        // new button staying at 95.
        page.gameObject.AddComponent<PauseColumn>().OwnsLayout = true;
        Engine.RunFrame();
        Assert.Equal(Vanilla.Select(b => b.Item2).Append(95f), ColumnYs(page, VanillaNames.Append(AdminButton).ToArray()));
    }

    [Fact]
    public void WithoutAMainMenuButtonTheButtonTakesTheFallbackYAndWarns()
    {
        Transform page = Page(("Menu Button - Continue", 205f), ("Menu Button - Quit game", 85f));
        Engine.RunFrame();
        // With no Main Menu entry, Page makes Continue the mainMenuRectTransform; the test expects
        // y 94 and the warning.
        Assert.Equal(94f, page.Find(AdminButton).localPosition.y);
        Assert.Contains("[Warning:Admin Menu Button Position Fix] Couldn't find Main Menu button to measure against; using fallback position.", Logged);
    }

    [Fact]
    public void FewerThanTwoVanillaButtonsWarnAndLeaveTheLayoutAlone()
    {
        // Only the Main Menu entry has a vanilla name, so the logged count is 1; after two frames
        // the Main Menu and Mods buttons stay where built.
        Transform page = Page(("Menu Button - Main Menu", 125f), ("Button - Mods", 45f));
        Engine.RunFrame();
        Engine.RunFrame();
        Assert.Contains("[Warning:Admin Menu Button Position Fix] Only found 1 vanilla pause menu button(s); leaving the layout alone.", Logged);
        Assert.Equal(new[] { 125f, 95f, 45f }, ColumnYs(page, "Menu Button - Main Menu", AdminButton, "Button - Mods"));
    }

    [Fact]
    public void AButtonMoreThan40OffTheColumnIsNeitherCountedNorMoved()
    {
        Transform page = Page(Vanilla);
        // 41 off the column's x 126, one past the 40 the test name allows. It must change neither
        // the five-button spacing nor its own (167, 150).
        AddButton(page, "Button - Far", 126f + 41f, 150f);
        Engine.RunFrame();
        Engine.RunFrame();
        Assert.Equal(new[] { 205f, 175f, 145f, 115f, 85f },
            ColumnYs(page, "Menu Button - Continue", "Menu Button - Settings", "Menu Button - Main Menu", AdminButton, "Menu Button - Quit game"));
        Assert.Equal((167f, 150f), (page.Find("Button - Far").localPosition.x, page.Find("Button - Far").localPosition.y));
    }
}
