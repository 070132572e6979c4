/*
 * Tests the HUD alone, on a bare UIDocument with no server: calls such as ShowLogin, AllowLogin,
 * SetOnline, ShowTop and SetWallet stand in for server answers, and the SignIn and Buy events are
 * caught to see what the HUD would send. Buttons are pressed by their captions, and Scene.Shows
 * and Scene.Button check what is on screen.
 */
using Sah.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Unity")]
public class HudTests
{
    [Fact]
    public void NewAccountAsksForTheRepeatedPasswordAndSendsTrimmedFields()
    {
        using var scene = new Scene();
        var root = scene.Root.AddComponent<UIDocument>().rootVisualElement;
        var hud = new Hud(scene.Root.GetComponent<UIDocument>());
        (bool, string, string) sent = default;
        hud.SignIn += (created, name, password) => sent = (created, name, password);
        hud.ShowLogin();
        Assert.True(hud.SigningIn);
        // An empty message is given when login is allowed.
        hud.AllowLogin("");
        Assert.False(Scene.Shows(root, "Repetă parola"));
        hud.Submit("Cont nou");
        Assert.True(Scene.Shows(root, "Repetă parola"));
        hud.FillLogin(" ana ", "password1");
        // The last text field is the repeated password, set here to differ from the first.
        root.Query<TextField>().Last().value = "password2";
        hud.Submit("CREEAZĂ CONTUL");
        Assert.True(Scene.Shows(root, "Parolele nu sunt la fel."));
        // The line protocol separates fields with tabs; the password is sent with the tab taken
        // out and the name trimmed.
        hud.FillLogin(" ana ", "pass\tword1");
        hud.Submit("CREEAZĂ CONTUL");
        Assert.Equal((true, "ana", "password1"), sent);
        // After sending, the create button stays disabled until an answer comes.
        Assert.False(Scene.Button(root, "CREEAZĂ CONTUL").enabledSelf);
    }

    [Fact]
    public void StakesAboveTheBalanceAreDisabled()
    {
        using var scene = new Scene();
        var root = scene.Root.AddComponent<UIDocument>().rootVisualElement;
        var hud = new Hud(scene.Root.GetComponent<UIDocument>());
        // With 120 tokens the stake of 100 can be chosen but 250 cannot, and searching is allowed.
        hud.SetOnline(true, 120);
        Assert.True(Scene.Button(root, "100 tokenuri").enabledSelf);
        Assert.False(Scene.Button(root, "250 tokenuri").enabledSelf);
        Assert.True(Scene.Button(root, "CAUTĂ ADVERSAR").enabledSelf);
        hud.SetOnline(true, 60);
        // At 60 tokens even the smallest stake is too much, so searching is disabled and the
        // reason shown.
        Assert.False(Scene.Button(root, "CAUTĂ ADVERSAR").enabledSelf);
        Assert.True(Scene.Shows(root, "Nu sunt destule tokenuri pentru miza aceasta."));
        hud.Submit("Calculator");
        // Against the computer there is no stake, and JOACĂ replaces the search button.
        Assert.True(Scene.Shows(root, "JOACĂ"));
        Assert.False(Scene.Shows(root, "CAUTĂ ADVERSAR"));
    }

    [Fact]
    public void RankingAndShopShowTheGivenData()
    {
        using var scene = new Scene();
        var root = scene.Root.AddComponent<UIDocument>().rootVisualElement;
        var hud = new Hud(scene.Root.GetComponent<UIDocument>());
        // ShowTop gets the tag TOP, the player's own place and then pairs of name and points.
        hud.ShowTop(new[] { "TOP", "2", "bob", "1002100", "ana", "20" });
        Assert.True(Scene.Shows(root, "Locul tău: 2"));
        Assert.True(Scene.Shows(root, "Diamant  ·  100"));
        // A score of 20 is shown as Bronz V with 20 of 100.
        Assert.True(Scene.Shows(root, "Bronz V  ·  20/100"));
        hud.Submit("Închide");
        hud.SetOnline(true, 1000);
        hud.SetWallet(new Wallet { Coins = 700, Owned = 8 });
        int bought = -1;
        hud.Buy += board => bought = board;
        hud.Submit("Magazin");
        Assert.True(Scene.Shows(root, "Ai 700 Coins"));
        // With 700 coins the board priced at 1000 cannot be chosen.
        Assert.False(Scene.Button(root, "1000 Coins").enabledSelf);
        hud.Submit("600 Coins");
        hud.Submit("Cumpără");
        // Buying the board priced at 600 reports board 2 through the Buy event.
        Assert.Equal(2, bought);
        hud.Submit("Folosește");
        Assert.Equal(3, hud.Board);
        Assert.True(Scene.Shows(root, "Folosită"));
    }

    [Fact]
    public void LanguageChangeTranslatesTheButtonsButNoNameAndIsRemembered()
    {
        using var scene = new Scene();
        var root = scene.Root.AddComponent<UIDocument>().rootVisualElement;
        var hud = new Hud(scene.Root.GetComponent<UIDocument>());
        hud.Submit("Setări");
        hud.Submit("English");
        Assert.NotNull(Scene.Button(root, "FIND OPPONENT"));
        Assert.NotNull(Scene.Button(root, "Shop"));
        // A name is shown as it is, even one that is also a word the game translates.
        hud.ShowTop(new[] { "TOP", "1", "Greu", "20" });
        Assert.True(Scene.Shows(root, "Greu"));
        // Loading the saved choice again gives language 1, the English chosen above.
        L.Load();
        Assert.Equal(1, L.Current);
    }
}
