/*
 * Builds a UI Toolkit interface under one root with four stacked layers: a login screen, a mode
 * menu, an in-game screen, and one dialog layer that is reused for settings, shop, promotion,
 * search, leaderboard, results and the versus splash. Button presses become public events for
 * outside code to handle. Outside code pushes state back through setters such as SetOnline,
 * SetRecord, SetWallet and SetNotice. Each button made by Choice is kept in one list, and
 * RefreshChoices re-reads those buttons plus the login and menu state, so every state change is
 * followed by a call to it. Labels and buttons keep their source string in userData so SetLanguage
 * can run it through L.T again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sah.Core;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class Hud
{
    static readonly string[] LevelNames = { "Ușor", "Mediu", "Greu", "Expert" };
    static readonly string[] BoardNames = { "Clasic", "Dragon", "Safir", "Cristal", "Leu" };
    /// <summary>
    /// Mode values for the menu; because mode defaults to 0, the menu starts on Online.
    /// </summary>
    const int Online = 0, Computer = 1;

    public int Board;
    /// <summary>
    /// The readonly elements are built once in the constructor. versus and shop are reassigned each
    /// time those dialogs open and are later compared with the dialog's content to tell whether
    /// that dialog is still showing.
    /// </summary>
    readonly VisualElement root, login, menu, game, dialog, stakeBox, computerBox, leagueBox, emblem, bar;
    VisualElement versus, shop;
    TextField loginName, password, repeated;
    Label loginNotice, playerName, balanceOnline, pot, potTitle, notice, status, league, record;
    Button enter, play, find, draw;
    ScrollView moves;
    readonly Card far, near;
    /// <summary>
    /// Each entry pairs a button with closures over its own value: its label, whether it is the
    /// selected one, and whether it may be pressed. RefreshChoices evaluates all three for every
    /// entry.
    /// </summary>
    readonly List<(Button button, Func<string> text, Func<bool> on, Func<bool> enabled)> choices = new();

    public event Action Play, Resign, Draw, Rematch, Menu, Find, StopSearch, Top, BoardChanged, SignOut;
    public event Action<int> Promote, Buy;
    public event Action<bool, string, string> SignIn;
    public string PlayerName { get => playerName.text; set => playerName.text = value; }
    /// <summary>
    /// Show sets display to Flex on exactly one screen, so this is true only while the login screen
    /// is the current one.
    /// </summary>
    public bool SigningIn => login.style.display == DisplayStyle.Flex;
    public int OnlineBalance { get; private set; }
    public bool Searching { get; private set; }
    public Wallet Wallet { get; private set; } = new Wallet { Coins = 0 };
    public int Points { get; private set; }
    public int Series { get; private set; }
    /// <summary>
    /// The sign of Series picks the text: a positive value counts promotion matches, and a negative
    /// value counts losses toward relegation and is negated for display. For example, -2 shows 2
    /// out of DropLosses(Points).
    /// </summary>
    public string SeriesText => Series > 0
        ? L.T("Promovare: meciul {0} din 3", Series)
        : L.T("Retrogradare: {0} din {1} înfrângeri", -Series, League.DropLosses(Points));
    /// <summary>
    /// Level indexes LevelNames, so it must stay within 0..3; the Choice for it only offers those
    /// four values.
    /// </summary>
    public int Stake = 100, Time = 5, Level = 1;
    public bool PlayWhite = true;

    string message = "", loginMessage = "";
    int mode, potTotal, wins, draws, losses;
    /// <summary>
    /// canSignIn starts false, so the enter button stays disabled until AllowLogin is called.
    /// </summary>
    bool connected, newAccount, canSignIn;

    public Hud(UIDocument doc)
    {
        root = doc.rootVisualElement;
        root.styleSheets.Add(Resources.Load<StyleSheet>("Style"));
        // The root ignores the pointer, so clicks on empty areas pass through; Blocks depends on
        // this.
        root.pickingMode = PickingMode.Ignore;

        login = Add(root, "screen");
        var access = Add(login, "menu login", true);
        Text(access, "CHESS ONLINE", "title");
        // Switching between existing and new account also clears any old login message.
        Choice(access, new[] { 0, 1 }, v => L.T(v == 0 ? "Am cont" : "Cont nou"), () => newAccount ? 1 : 0, v => { newAccount = v == 1; loginMessage = ""; }, v => true);
        loginName = Field(access, "Nume", 14);
        password = Field(access, "Parolă", 64);
        repeated = Field(access, "Repetă parola", 64);
        password.isPasswordField = repeated.isPasswordField = true;
        loginNotice = Text(access, "", "notice");
        enter = Btn(access, "INTRĂ", TrySignIn, "primary");
        // TrickleDown makes this handler run before the focused text field sees the key. Enter
        // only submits while the button is enabled, so a sign-in already sent cannot be repeated
        // by Enter.
        access.RegisterCallback<KeyDownEvent>(e =>
        {
             if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && enter.enabledSelf) TrySignIn();
        }, TrickleDown.TrickleDown);
        Btn(login, "Setări", ShowSettings, "corner");

        menu = Add(root, "screen");
        var modes = Add(menu, "menu", true);
        Text(modes, "CHESS ONLINE", "title");
        Choice(modes, new[] { Online, Computer },
            v => L.T(v == Online ? "Online" : "Calculator"), () => mode, v => { mode = v; message = ""; }, v => true);
        var account = Add(Add(modes, "row"), "player", true);
        playerName = Text(account, "", "name");
        balanceOnline = Text(account, "", "balance");
        leagueBox = Add(modes, "league", true);
        emblem = Emblem(leagueBox, 0, 112);
        // This local shadows the record field, which is why the label is stored through
        // this.record.
        var record = Add(leagueBox, "grow");
        league = Text(record, "", "balance");
        bar = Add(Add(record, "bar"), "bar-fill");
        this.record = Text(record, "", "record");
        Btn(leagueBox, "Clasament", () => Top?.Invoke(), "secondary");
        computerBox = Add(modes, "column");
        Text(computerBox, "Nivel", "label");
        Choice(computerBox, new[] { 0, 1, 2, 3 }, v => L.T(LevelNames[v]), () => Level, v => Level = v, v => true);
        Text(computerBox, "Culoarea ta", "label");
        Choice(computerBox, new[] { 1, 0 }, v => L.T(v == 1 ? "ALB" : "NEGRU"), () => PlayWhite ? 1 : 0, v => PlayWhite = v == 1, v => true);
        stakeBox = Add(modes, "column");
        Text(stakeBox, "Miza fiecărui jucător", "label");
        // CanPay disables stakes that the online balance cannot cover.
        Choice(stakeBox, TokenBank.Stakes, v => L.T("{0} tokenuri", v), () => Stake, v => Stake = v, CanPay);
        Text(modes, "Timp de gândire", "label");
        Choice(modes, Match.Minutes, v => L.T("{0} minute", v), () => Time, v => Time = v, v => true);
        find = Btn(modes, "CAUTĂ ADVERSAR", () => { message = ""; Find?.Invoke(); }, "primary");
        play = Btn(modes, "JOACĂ", () => Play?.Invoke(), "primary");
        notice = Text(modes, "", "notice");
        Text(modes, "Tokenuri de test, fără valoare în bani", "small");
        var corner = Add(menu, "corner row");
        Btn(corner, "Magazin", ShowShop, "secondary");
        Btn(corner, "Setări", ShowSettings, "secondary");

        game = Add(root, "screen game");
        var side = Add(game, "side");
        far = NewCard(side);
        var potBox = Add(side, "pot", true);
        potTitle = Text(potBox, "MIZA TOTALĂ", "small");
        pot = Text(potBox, "", "pot-value");
        near = NewCard(side);

        var info = Add(game, "side right");
        var list = Add(info, "moves", true);
        Text(list, "MUTĂRI", "small");
        moves = new ScrollView();
        moves.AddToClassList("list");
        list.Add(moves);
        status = Text(info, "", "status");
        Btn(info, "Setări", ShowSettings, "secondary");
        draw = Btn(info, "Remiză", () => Draw?.Invoke(), "secondary");
        Btn(info, "Abandonează", () => Resign?.Invoke(), "danger");

        // The dialog layer is created last, so it sits above the screens and, being solid, catches
        // the pointer while shown.
        dialog = Add(root, "screen dialog", true);
        // Choice states and the online/computer visibility switches are only applied when
        // RefreshChoices first runs, through a setter, a sign-in step, a language change or a
        // choice press.
        ShowMenu();
    }

    /// <summary>
    /// Splits the space-separated class list. Non-solid containers ignore the pointer, so only
    /// panels marked solid and controls block clicks.
    /// </summary>
    static VisualElement Add(VisualElement parent, string classes, bool solid = false)
    {
        var e = new VisualElement { pickingMode = solid ? PickingMode.Position : PickingMode.Ignore };
        foreach (var c in classes.Split(' ')) e.AddToClassList(c);
        parent.Add(e);
        return e;
    }

    static Label Text(VisualElement parent, string text, string cls)
    {
        // The source string goes into userData for SetLanguage. Labels whose text is assigned
        // directly afterwards keep an empty source and are not retranslated.
        var label = new Label(L.T(text)) { pickingMode = PickingMode.Ignore, userData = text };
        label.AddToClassList(cls);
        parent.Add(label);
        return label;
    }

    static Button Btn(VisualElement parent, string text, Action click, string cls)
    {
        // Buttons take no keyboard focus; Submit drives them by sending a navigation event
        // instead.
        var button = new Button(click) { text = L.T(text), focusable = false, userData = text };
        button.AddToClassList("btn");
        button.AddToClassList(cls);
        parent.Add(button);
        return button;
    }

    static TextField Field(VisualElement parent, string label, int length)
    {
        // The label and field share a column, so Visible(repeated.parent) hides the
        // repeat-password label together with its field.
        var column = Add(parent, "column");
        Text(column, label, "label");
        var field = new TextField { maxLength = length };
        field.AddToClassList("field");
        column.Add(field);
        return field;
    }

    void TrySignIn()
    {
        // The two passwords are compared only when creating an account; on a mismatch AllowLogin
        // shows the message and keeps the button enabled.
        if (newAccount && password.value != repeated.value) { AllowLogin("Parolele nu sunt la fel."); return; }
        loginMessage = "";
        // Disables the enter button until outside code answers with AllowLogin. The name is
        // trimmed and tabs are removed from the password before SignIn is raised.
        canSignIn = false;
        RefreshChoices();
        SignIn?.Invoke(newAccount, loginName.value.Trim(), password.value.Replace("\t", ""));
    }
    /// <summary>
    /// Outside code calls this to re-enable sign-in, for example with an error text after a failed
    /// attempt.
    /// </summary>
    public void AllowLogin(string text) { canSignIn = true; loginMessage = text; RefreshChoices(); }
    /// <summary>
    /// Both password fields are cleared on every return to the login screen.
    /// </summary>
    public void ShowLogin() { password.value = repeated.value = ""; Show(login); }

    void Choice(VisualElement parent, int[] values, Func<int, string> text, Func<int> get, Action<int> set, Func<int, bool> allowed)
    {
        var row = Add(parent, "row");
        foreach (var value in values)
        {
            // value is the loop variable, so each closure captures its own value. A press stores
            // it and then refreshes every choice, which moves the "on" class to the new selection.
            var button = Btn(row, text(value), () => { set(value); RefreshChoices(); }, "choice");
            choices.Add((button, () => text(value), () => get() == value, () => allowed(value)));
        }
    }

    void RefreshChoices()
    {
        foreach (var choice in choices)
        {
            choice.button.text = choice.text();
            choice.button.SetEnabled(choice.enabled());
            choice.button.EnableInClassList("on", choice.on());
        }
        // The repeat-password column is shown only in new-account mode.
        Visible(newAccount, repeated.parent);
        enter.text = L.T(newAccount ? "CREEAZĂ CONTUL" : "INTRĂ");
        enter.SetEnabled(canSignIn);
        loginNotice.text = L.T(loginMessage);

        var enough = CanPay(Stake);
        var onlineMode = mode == Online;
        // Online mode shows matchmaking, league, stake and balance; computer mode shows the play
        // button and the level/colour picks instead.
        Visible(onlineMode, find, leagueBox, stakeBox, balanceOnline);
        Visible(!onlineMode, play, computerBox);
        SetEmblem(emblem, Points);
        league.text = LevelText(Points, Series > 0);
        // During a promotion series the bar is full. Otherwise it shows InLevel*100/PerLevel using
        // integer division, capped at 100; for example InLevel 30 with PerLevel 40 gives 75%.
        bar.style.width = Length.Percent(Series > 0 ? 100f : Math.Min(100, Sah.Core.League.InLevel(Points) * 100 / Sah.Core.League.PerLevel));
        record.text = Series != 0 ? SeriesText : L.T("Victorii {0}  ·  Remize {1}  ·  Înfrângeri {2}", wins, draws, losses);
        // Searching needs both a connection and a balance that covers the chosen stake.
        find.SetEnabled(connected && enough);

        balanceOnline.text = connected ? L.T("{0} tokenuri", OnlineBalance) : "...";
        // Priority order: the connecting text while online and disconnected, then any message set
        // by SetNotice, then a warning when the stake cannot be paid.
        notice.text = L.T(
            onlineMode && !connected ? "Mă conectez la server..." :
            message != "" ? message : enough ? "" : "Nu sunt destule tokenuri pentru miza aceasta.");
    }

    static void Visible(bool visible, params VisualElement[] elements)
    {
        foreach (var element in elements)
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Computer games never check the balance.
    /// </summary>
    bool CanPay(int amount) => mode == Computer || OnlineBalance >= amount;

    public void SetOnline(bool isConnected, int balance)
    {
        connected = isConnected;
        // A disconnect blocks sign-in and shows a connecting message. Reconnecting does not
        // re-enable sign-in, which waits for AllowLogin. The balance is only taken while
        // connected, so the last known value stays otherwise.
        if (!isConnected) { canSignIn = false; loginMessage = "Mă conectez la server..."; }
        if (isConnected) OnlineBalance = balance;
        RefreshChoices();
    }

    public void SetRecord(int points, int won, int drawn, int lost, int series)
    {
        Series = series;
        Points = points;
        wins = won;
        draws = drawn;
        losses = lost;
        RefreshChoices();
    }

    public static string LeagueName(int points) =>
        (L.T(League.Names[League.Index(points)]) + " " + League.Division(points)).Trim();

    public static string LevelText(int points, bool full = false) =>
        LeagueName(points) + "  ·  " + (full ? League.PerLevel : League.InLevel(points)) +
        (League.IsTop(points) ? "" : "/" + League.PerLevel);

    static VisualElement Emblem(VisualElement parent, int points, int size)
    {
        var box = Add(parent, "emblem");
        box.style.width = box.style.height = size;
        SetEmblem(box, points);
        return box;
    }

    static void SetEmblem(VisualElement box, int points)
    {
        // Negative points hide the emblem; cards use -1 when the player has no rank. The texture
        // name is the league name with 'ă' replaced by 'a'.
        Visible(points >= 0, box);
        if (points >= 0) box.style.backgroundImage =
            Resources.Load<Texture2D>("Leagues/" + League.Names[League.Index(points)].Replace('ă', 'a'));
    }

    public void SetNotice(string text) { message = text; RefreshChoices(); }
    public void SetStatus(string text) => status.text = L.T(text);

    static Card NewCard(VisualElement parent)
    {
        // A new card starts with Points -1, so its emblem stays hidden until ShowGame sets real
        // points.
        var card = new Card { Box = Add(parent, "card", true) };
        card.Side = Text(card.Box, "", "small");
        card.Name = Text(card.Box, "", "name");
        card.Clock = Text(card.Box, "", "clock");
        card.Emblem = Emblem(card.Box, -1, 112);
        card.Emblem.AddToClassList("card-emblem");
        return card;
    }

    /// <summary>
    /// Switching screens also closes any dialog, ends the Searching flag and clears the status
    /// line.
    /// </summary>
    void Show(VisualElement screen)
    {
        login.style.display = screen == login ? DisplayStyle.Flex : DisplayStyle.None;
        menu.style.display = screen == menu ? DisplayStyle.Flex : DisplayStyle.None;
        game.style.display = screen == game ? DisplayStyle.Flex : DisplayStyle.None;
        dialog.style.display = DisplayStyle.None;
        Searching = false;
        status.text = "";
    }

    public void ShowMenu() => Show(menu);

    void RefreshPot()
    {
        // With no stake, the pot box shows the chosen computer level instead of a token total.
        potTitle.text = L.T(potTotal > 0 ? "MIZA TOTALĂ" : "Nivel");
        pot.text = potTotal > 0 ? L.T("{0} tokenuri", potTotal) : L.T(LevelNames[Level]);
    }

    public void ShowGame(int total, int nearPoints, int farPoints)
    {
        SetEmblem(near.Emblem, near.Points = nearPoints);
        SetEmblem(far.Emblem, far.Points = farPoints);
        potTotal = total;
        RefreshPot();
        // The draw button is only offered when tokens are at stake.
        Visible(total > 0, draw);
        moves.Clear();
        Show(game);
    }

    public void AddMove(int ply, string text)
    {
        // An even ply starts a new numbered line and an odd ply is appended to the last line. For
        // example, ply 0 gives "1.  e4", ply 1 appends to it, and ply 2 starts "2.". An odd ply
        // therefore needs the line from the ply before it.
        if (ply % 2 == 0) Text(moves, (ply / 2 + 1) + ".  " + text, "move");
        else
        {
            var last = (Label)moves[moves.childCount - 1];
            last.text += "    " + text;
        }
        // The scroll is delayed by 30 ms so layout includes the new line; float.MaxValue scrolls
        // to the bottom.
        moves.schedule.Execute(() => moves.scrollOffset = new Vector2(0, float.MaxValue)).StartingIn(30);
    }

    public void UpdateCards(Match match, string white, string black, bool whiteNear)
    {
        // The near card shows white when whiteNear is true and black otherwise; the far card gets
        // the other side.
        Fill(near, whiteNear, match, whiteNear ? white : black);
        Fill(far, !whiteNear, match, whiteNear ? black : white);
    }

    static void Fill(Card c, bool isWhite, Match match, string name)
    {
        double seconds = isWhite ? match.WhiteSeconds : match.BlackSeconds;
        // Rounding up keeps a clock at 0.2 s showing 0:01. For example, 75.3 s becomes 76 and
        // shows "1:16".
        int s = (int)Math.Ceiling(seconds);
        c.Name.text = name;
        c.Side.text = L.T(isWhite ? "ALB" : "NEGRU") + (c.Points < 0 ? "" : "  ·  " + LeagueName(c.Points));
        c.Clock.text = $"{s / 60}:{s % 60:00}";
        // A card is highlighted while the match is running and its side is to move.
        c.Box.EnableInClassList("active", !match.IsOver && match.Board.WhiteToMove == isWhite);
        c.Clock.EnableInClassList("low", seconds < 20);
    }

    VisualElement OpenDialog(string title, string text)
    {
        // Clearing the layer discards whatever dialog was open, so only one dialog exists at a
        // time.
        dialog.Clear();
        dialog.style.display = DisplayStyle.Flex;
        var box = Add(dialog, "box", true);
        Text(box, title, "dialog-title");
        Text(box, text, "dialog-text");
        return box;
    }

    public void AskPromotion()
    {
        var row = Add(OpenDialog("Transformă pionul", "Alege piesa nouă"), "row");
        // The number paired with each piece is what Promote passes to its handlers.
        foreach (var (type, name) in new[] { (5, "Damă"), (4, "Turn"), (3, "Nebun"), (2, "Cal") })
            Btn(row, name, () => { dialog.style.display = DisplayStyle.None; Promote?.Invoke(type); }, "secondary");
    }

    public void Confirm(string title, string text, string yes, Action action)
    {
        var row = Add(OpenDialog(title, text), "row");
        Btn(row, "Înapoi", () => dialog.style.display = DisplayStyle.None, "secondary");
        Btn(row, yes, () => { dialog.style.display = DisplayStyle.None; action(); }, "danger");
    }

    /// <summary>
    /// Rebuilds the whole settings dialog on each call. Language buttons go three per row. Boards
    /// are hidden on the login screen, and only owned boards plus the current one are listed.
    /// </summary>
    void ShowSettings()
    {
        var box = OpenDialog("Setări", "");
        Text(box, "Limbă", "label");
        VisualElement row = null;
        for (var i = 0; i < L.Languages.Length; i++)
        {
            var language = i;
            // Row is created at i == 0 before the first button, so the null start value is never
            // used.
            if (i % 3 == 0) row = Add(box, "row wide");
            Btn(row, L.Languages[i], () => SetLanguage(language), "choice").EnableInClassList("on", i == L.Current);
        }
        if (!SigningIn)
        {
            Text(box, "Tablă", "label");
            row = Add(box, "row wide");
        }
        for (var i = 0; !SigningIn && i < BoardNames.Length; i++)
        {
            var board = i;
            if (i != Board && !Wallet.Owns(i)) continue;
            // Picking a board reopens settings so the "on" highlight moves to the new board.
            Btn(row, BoardNames[i], () => { Board = board; BoardChanged?.Invoke(); ShowSettings(); }, "choice").EnableInClassList("on", i == Board);
        }
        Slider sound = new(L.T("Volum"), 0f, 1f);
        sound.value = AudioListener.volume;
        sound.AddToClassList("setting");
        // Volume applies at once and is saved under the PlayerPrefs key "volume".
        sound.RegisterValueChangedCallback(e => { AudioListener.volume = e.newValue; PlayerPrefs.SetFloat("volume", e.newValue); });
        // A sound plays when the slider releases the pointer, as feedback for the new volume.
        sound.RegisterCallback<PointerCaptureOutEvent>(_ => Sfx.Move(), TrickleDown.NoTrickleDown);
        box.Add(sound);
        Toggle full = new(L.T("Ecran complet"));
        full.value = Screen.fullScreen;
        full.AddToClassList("setting");
        full.RegisterValueChangedCallback(e =>
        {
            // Full screen uses the display's native size; leaving it always returns to a 1600x900
            // window.
            if (e.newValue) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
            else Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
        });
        box.Add(full);
        row = Add(box, "row");
        Btn(row, "Ieși din joc", Application.Quit, "danger");
        // Sign-out is only offered while connected and on the menu screen.
        if (connected && menu.style.display == DisplayStyle.Flex)
            Btn(row, "Ieși din cont", () => SignOut?.Invoke(), "secondary");
        Btn(row, "Închide", () => dialog.style.display = DisplayStyle.None, "primary");
    }

    public void SetWallet(Wallet wallet)
    {
        Wallet = wallet;
        // An unowned current board falls back to board 0. BoardChanged is raised either way.
        if (!wallet.Owns(Board)) Board = 0;
        BoardChanged?.Invoke();
        // The shop is rebuilt only if it is still the open dialog, since OpenDialog clears the
        // layer for any other dialog.
        if (shop != null && dialog.Contains(shop) && dialog.resolvedStyle.display == DisplayStyle.Flex) ShowShop();
    }

    void ShowShop()
    {
        var box = shop = OpenDialog("Magazin", L.T("Ai {0} Coins", Wallet.Coins));
        var row = Add(box, "row");
        // Board 0 is not sold; the rest are listed from the highest price to the lowest.
        foreach (var board in Enumerable.Range(1, BoardNames.Length - 1).OrderByDescending(b => Wallet.Prices[b]))
        {
            var card = Add(row, "item");
            Add(card, "item-picture").style.backgroundImage = BoardView.Icon(board);
            Text(card, BoardNames[board], "balance");
            var price = Wallet.Prices[board];
            if (Wallet.Owns(board))
                Btn(card, board == Board ? "Folosită" : "Folosește", () => { Board = board; BoardChanged?.Invoke(); ShowShop(); }, "secondary").SetEnabled(board != Board);
            else
                Btn(card, price + " Coins", () => AskBuy(board), "price").SetEnabled(connected && Wallet.Coins >= price);
        }
        Text(box, "Coins de test, fără valoare în bani", "record");
        Btn(box, "Închide", () => dialog.style.display = DisplayStyle.None, "primary");
    }

    void AskBuy(int board)
    {
        var box = OpenDialog(BoardNames[board], L.T("Cumperi tabla cu {0} Coins?", Wallet.Prices[board]));
        Add(box, "item-picture").style.backgroundImage = BoardView.Icon(board);
        var row = Add(box, "row");
        Btn(row, "Înapoi", ShowShop, "secondary");
        // The shop reopens at once. SetWallet rebuilds it again once a new wallet arrives, if it
        // is still open.
        Btn(row, "Cumpără", () => { Buy?.Invoke(board); ShowShop(); }, "primary");
    }

    void SetLanguage(int language)
    {
        L.Set(language);
        root.Query<TextElement>().ForEach(e =>
            {
                // Only elements whose userData is a key in L.All get new text; names and numbers
                // set directly stay as they are.
                if (e.userData is string text && L.All.ContainsKey(text)) e.text = L.T(text);
            });
        RefreshPot();
        RefreshChoices();
        ShowSettings();
    }

    public bool Versus => versus != null && dialog.Contains(versus) &&
        dialog.resolvedStyle.display == DisplayStyle.Flex;

    /// <summary>
    /// The splash fills the dialog layer. After 60 ms the entry classes are removed, the Capture
    /// sound plays at 550 ms, and at 4200 ms the layer is hidden. The layer is hidden only if this
    /// splash is still its content, so a dialog opened later is not closed.
    /// </summary>
    public void ShowVersus(string name, int points, int board, string name2, int points2, int board2, int best)
    {
        const long hold = 4200, fling = 550;
        dialog.Clear();
        dialog.style.display = DisplayStyle.Flex;
        var screen = versus = Add(dialog, "screen versus", true);

        var row = Add(screen, "row");
        var left = VersusSide(row, name, points, board, best, "from-left");
        var vs = Text(row, "VS", "vs");
        vs.AddToClassList("from-far");
        var right = VersusSide(row, name2, points2, board2, best, "from-right");

        Text(screen, L.T("Tabla meciului: {0}", L.T(BoardNames[best])), "versus-board");
        screen.schedule.Execute(() =>
        {
            left.RemoveFromClassList("from-left");
            right.RemoveFromClassList("from-right");
            vs.RemoveFromClassList("from-far");
        }).StartingIn(60);
        screen.schedule.Execute(Sfx.Capture).StartingIn(fling);
        screen.schedule.Execute(() =>
        {
            if (ReferenceEquals(versus, screen) && dialog.Contains(screen))
                dialog.style.display = DisplayStyle.None;
        }).StartingIn(hold);
    }

    static VisualElement VersusSide(VisualElement parent, string name, int points, int board, int best, string cls)
    {
        var side = Add(parent, "versus-side " + cls);
        var picture = Add(side, "versus-picture");
        picture.style.backgroundImage = BoardView.Icon(board);
        // The picture of the board chosen for the match is marked.
        picture.EnableInClassList("versus-best", board == best);
        var who = Add(side, "row versus-name");
        Emblem(who, points, 110);
        var names = Add(who, "column");
        Text(names, "", "dialog-title").text = name;
        Text(names, LevelText(points), "top-points");
        return side;
    }

    public void ShowSearch()
    {
        // Searching stays true until Show resets it; pressing cancel only raises StopSearch.
        Searching = true;
        var box = OpenDialog("Caut adversar...", L.T("Miză {0} tokenuri, {1} minute.\nMeciul începe când se conectează alt jucător.", Stake, Time));
        var row = Add(box, "row");
        Btn(row, "Anulează", () => StopSearch?.Invoke(), "secondary");
    }

    public void ShowTop(string[] f)
    {
        // f[1] is the player's place, and name/points pairs follow from index 2. Length 2 means
        // there are no entries, and a place of "0" means the player is unranked.
        var box = OpenDialog("Clasament", f.Length == 2 ? "Încă nu a jucat nimeni." :
            f[1] == "0" ? "Joacă un meci online ca să intri în clasament." :
            L.T("Locul tău: {0}", f[1]));
        // The place is i/2; for example a six-item array gives places 1 and 2, from f[2..3] and
        // f[4..5].
        for (var i = 2; i + 1 < f.Length; i += 2)
        {
            var row = Add(box, "top-row");
            Text(row, i / 2 + ".", "place");
            int points = int.Parse(f[i + 1]);
            Emblem(row, points, 50);
            Text(row, "", "grow").text = f[i];
            Text(row, LevelText(points), "top-points");
        }
        Btn(box, "Închide", () => dialog.style.display = DisplayStyle.None, "primary");
    }

    public void ShowResult(string title, string text, bool canRematch, int points)
    {
        var box = OpenDialog(title, text);
        // SendToBack moves the emblem ahead of the title and text in the box.
        if (points >= 0) Emblem(box, points, 220).SendToBack();
        var row = Add(box, "row");
        Btn(row, "Meniu", () => Menu?.Invoke(), "secondary");
        if (canRematch) Btn(row, "Revanșă", () => Rematch?.Invoke(), "primary");
    }

    public void FillLogin(string name, string secret)
    {
        loginName.value = name;
        password.value = repeated.value = secret;
    }

    public Vector2 ButtonPoint(string text)
    {
        var p = FindButton(text).worldBound.center;
        // Converts panel coordinates to screen pixels and flips y to a bottom origin. For example,
        // a 540-unit-tall panel on a 1080-pixel screen gives a scale of 2.
        float scale = Screen.height / root.panel.visualTree.worldBound.height;
        return new Vector2(p.x * scale, Screen.height - p.y * scale);
    }

    Button FindButton(string text) =>
        root.Query<Button>().Where(b => b.text == L.T(text) && Shown(b)).Last();

    public void Submit(string text)
    {
        var button = FindButton(text);
        // A navigation submit event makes the button act as if it were pressed.
        using var submit = NavigationSubmitEvent.GetPooled();
        submit.target = button;
        button.SendEvent(submit);
    }

    static bool Shown(VisualElement e)
    {
        for (; e != null; e = e.parent)
            if (e.resolvedStyle.display == DisplayStyle.None) return false;
        return true;
    }

    public bool Blocks(Vector2 screen) =>
        root.panel.Pick(RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(screen.x, Screen.height - screen.y))) != null;

    /// <summary>
    /// Points of -1 hides the card's emblem and leaves out its league text.
    /// </summary>
    sealed class Card { public VisualElement Box, Emblem; public Label Name, Side, Clock; public int Points = -1; }
}
