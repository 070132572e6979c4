/*
 * Keeps the interface language as an index and turns Romanian source texts into the chosen
 * language. Load sets the index from a stored preference or, failing that, from the system
 * language; Set changes it later and may write it back. T uses the current index to pick a column
 * from the translation table, then fills in any arguments. Current and Save are static state
 * shared by every caller. Until Load or Set runs, Current stays 0, so T returns every text in
 * Romanian unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

// Game UI language.
//
// Every text on screen is written in Romanian, so that stays the source
// language and anything missing from a translation falls back to it.
public static class L
{
    /// <summary>
    /// The position in this array is the language number used everywhere else. Index 0 is Romanian,
    /// which has no row in All because the key itself is the text. Indices 1 to 5 read column index
    /// minus one from each row in All. This order must match the column order of every row in All
    /// and the numbers in Load's switch. Its length is also the upper bound of the clamp in Load.
    /// Adding a language needs a new name here and a new column in every row, because T indexes
    /// rows without checking their length.
    /// </summary>
    public static readonly string[] Languages =
        { "Română", "English", "Español", "Français", "Deutsch", "Italiano" };

    /// <summary>
    /// Index into Languages. The value 0 makes T skip the lookup entirely. Only Load and Set can
    /// change it. Load clamps the value into range, but Set stores whatever it is given.
    /// </summary>
    public static int Current { get; private set; }

    // When off, a chosen language is not written to the player's preferences.
    public static bool Save = true;

    // Translations for languages 1 to 5; Romanian is the key itself.
    public static readonly Dictionary<string, string[]> All = new()
    {
        // English  Español  Français  Deutsch  Italiano

        // mode
        ["Online"]                 = new[] { "Online", "Online", "En ligne", "Online", "Online" },
        ["Calculator"]             = new[] { "Computer", "Ordenador", "Ordinateur", "Computer", "Computer" },
        ["Nivel"]                  = new[] { "Level", "Nivel", "Niveau", "Stufe", "Livello" },
        ["Ușor"]                   = new[] { "Easy", "Fácil", "Facile", "Leicht", "Facile" },
        ["Mediu"]                  = new[] { "Medium", "Medio", "Moyen", "Mittel", "Medio" },
        ["Greu"]                   = new[] { "Hard", "Difícil", "Difficile", "Schwer", "Difficile" },
        ["Expert"]                 = new[] { "Expert", "Experto", "Expert", "Experte", "Esperto" },
        ["Culoarea ta"]            = new[] { "Your colour", "Tu color", "Ta couleur", "Deine Farbe", "Il tuo colore" },

        // rank
        ["Bronz"]                  = new[] { "Bronze", "Bronce", "Bronze", "Bronze", "Bronzo" },
        ["Argint"]                 = new[] { "Silver", "Plata", "Argent", "Silber", "Argento" },
        ["Aur"]                    = new[] { "Gold", "Oro", "Or", "Gold", "Oro" },
        ["Platină"]                = new[] { "Platinum", "Platino", "Platine", "Platin", "Platino" },
        ["Diamant"]                = new[] { "Diamond", "Diamante", "Diamant", "Diamant", "Diamante" },
        ["{0} puncte"]             = new[] { "{0} points", "{0} puntos", "{0} points", "{0} Punkte", "{0} punti" },
        ["Victorii {0}  ·  Remize {1}  ·  Înfrângeri {2}"]
            = new[] { "Wins {0}  ·  Draws {1}  ·  Losses {2}", "Victorias {0}  ·  Tablas {1}  ·  Derrotas {2}",
                      "Victoires {0}  ·  Nulles {1}  ·  Défaites {2}", "Siege {0}  ·  Remis {1}  ·  Verluste {2}",
                      "Vittorie {0}  ·  Patte {1}  ·  Sconfitte {2}" },
        ["Ai urcat în {0}!"]       = new[] { "Promoted to {0}!", "¡Has subido a {0}!", "Tu montes en {0} !", "Aufstieg: {0}!", "Promozione: {0}!" },
        ["Ai coborât în {0}."]     = new[] { "Dropped to {0}.", "Has bajado a {0}.", "Tu descends en {0}.", "Abstieg: {0}.", "Retrocessione: {0}." },
        ["Promovare: meciul {0} din 3"]
            = new[] { "Promotion: match {0} of 3", "Promoción: partida {0} de 3", "Promotion : partie {0} sur 3", "Aufstieg: Partie {0} von 3", "Promozione: partita {0} di 3" },
        ["Câștigă un meci din următoarele 3 ca să urci în {0}!"]
            = new[] { "Win one of the next 3 matches to reach {0}!", "¡Gana una de las próximas 3 partidas para subir a {0}!",
                      "Gagne une des 3 prochaines parties pour monter en {0} !", "Gewinne eine der nächsten 3 Partien, um {0} zu erreichen!",
                      "Vinci una delle prossime 3 partite per salire in {0}!" },
        ["Retrogradare: {0} din {1} înfrângeri"]
            = new[] { "Demotion: {0} of {1} losses", "Descenso: {0} de {1} derrotas", "Relégation : {0} défaites sur {1}",
                      "Abstieg: {0} von {1} Niederlagen", "Retrocessione: {0} sconfitte su {1}" },

        // ranking
        ["Clasament"]              = new[] { "Ranking", "Ranking", "Classement", "Rangliste", "Classifica" },
        ["Locul tău: {0}"]         = new[] { "Your place: {0}", "Tu puesto: {0}", "Ta place : {0}", "Dein Platz: {0}", "Il tuo posto: {0}" },
        ["Încă nu a jucat nimeni."]
            = new[] { "Nobody has played yet.", "Todavía no ha jugado nadie.", "Personne n'a encore joué.", "Noch hat niemand gespielt.", "Nessuno ha ancora giocato." },
        ["Joacă un meci online ca să intri în clasament."]
            = new[] { "Play an online match to enter the ranking.", "Juega una partida online para entrar en el ranking.",
                      "Joue une partie en ligne pour entrer au classement.", "Spiele eine Online-Partie, um in die Rangliste zu kommen.",
                      "Gioca una partita online per entrare in classifica." },

        // account
        ["Am cont"]                = new[] { "Sign in", "Ya tengo cuenta", "J'ai un compte", "Anmelden", "Ho un account" },
        ["Cont nou"]               = new[] { "New account", "Cuenta nueva", "Nouveau compte", "Neues Konto", "Nuovo account" },
        ["Nume"]                   = new[] { "Name", "Nombre", "Nom", "Name", "Nome" },
        ["Parolă"]                 = new[] { "Password", "Contraseña", "Mot de passe", "Passwort", "Password" },
        ["Repetă parola"]          = new[] { "Repeat the password", "Repite la contraseña", "Répète le mot de passe", "Passwort wiederholen", "Ripeti la password" },
        ["INTRĂ"]                  = new[] { "SIGN IN", "ENTRAR", "CONNEXION", "ANMELDEN", "ACCEDI" },
        ["CREEAZĂ CONTUL"]         = new[] { "CREATE ACCOUNT", "CREAR CUENTA", "CRÉER LE COMPTE", "KONTO ERSTELLEN", "CREA ACCOUNT" },
        ["Ieși din cont"]          = new[] { "Sign out", "Cerrar sesión", "Se déconnecter", "Abmelden", "Esci dall'account" },
        ["Parolele nu sunt la fel."]
            = new[] { "The passwords do not match.", "Las contraseñas no coinciden.", "Les mots de passe sont différents.", "Die Passwörter stimmen nicht überein.", "Le password non coincidono." },
        ["Contul a fost deschis pe alt dispozitiv."]
            = new[] { "Your account was opened on another device.", "Tu cuenta se ha abierto en otro dispositivo.", "Ton compte a été ouvert sur un autre appareil.",
                      "Dein Konto wurde auf einem anderen Gerät geöffnet.", "Il tuo account è stato aperto su un altro dispositivo." },
        ["Numele trebuie să aibă 3-14 litere, cifre sau _."]
            = new[] { "The name needs 3-14 letters, digits or _.", "El nombre debe tener 3-14 letras, cifras o _.",
                      "Le nom doit avoir 3 à 14 lettres, chiffres ou _.", "Der Name braucht 3-14 Buchstaben, Ziffern oder _.",
                      "Il nome deve avere 3-14 lettere, cifre o _." },
        ["Parola trebuie să aibă cel puțin 8 caractere."]
            = new[] { "The password needs at least 8 characters.", "La contraseña debe tener al menos 8 caracteres.",
                      "Le mot de passe doit avoir au moins 8 caractères.", "Das Passwort braucht mindestens 8 Zeichen.",
                      "La password deve avere almeno 8 caratteri." },
        ["Numele este deja luat."]
            = new[] { "This name is already taken.", "Este nombre ya está en uso.", "Ce nom est déjà pris.", "Dieser Name ist schon vergeben.", "Questo nome è già in uso." },
        ["Numele sau parola nu este corectă."]
            = new[] { "Wrong name or password.", "Nombre o contraseña incorrectos.", "Nom ou mot de passe incorrect.", "Name oder Passwort ist falsch.", "Nome o password errati." },
        ["Prea multe încercări. Așteaptă 15 minute."]
            = new[] { "Too many attempts. Wait 15 minutes.", "Demasiados intentos. Espera 15 minutos.", "Trop de tentatives. Attends 15 minutes.",
                      "Zu viele Versuche. Warte 15 Minuten.", "Troppi tentativi. Aspetta 15 minuti." },

        // lobby
        ["ALB"]                    = new[] { "WHITE", "BLANCAS", "BLANCS", "WEISS", "BIANCO" },
        ["NEGRU"]                  = new[] { "BLACK", "NEGRAS", "NOIRS", "SCHWARZ", "NERO" },
        ["Miza fiecărui jucător"]  = new[] { "Each player's stake", "Apuesta de cada jugador", "Mise de chaque joueur", "Einsatz pro Spieler", "Puntata di ogni giocatore" },
        ["{0} tokenuri"]           = new[] { "{0} tokens", "{0} tokens", "{0} jetons", "{0} Token", "{0} token" },
        ["Timp de gândire"]        = new[] { "Thinking time", "Tiempo por jugador", "Temps de réflexion", "Bedenkzeit", "Tempo di gioco" },
        ["{0} minute"]             = new[] { "{0} minutes", "{0} minutos", "{0} minutes", "{0} Minuten", "{0} minuti" },
        ["CAUTĂ ADVERSAR"]         = new[] { "FIND OPPONENT", "BUSCAR RIVAL", "TROUVER UN ADVERSAIRE", "GEGNER SUCHEN", "CERCA AVVERSARIO" },
        ["JOACĂ"]                  = new[] { "PLAY", "JUGAR", "JOUER", "SPIELEN", "GIOCA" },
        ["Tokenuri de test, fără valoare în bani"]
            = new[] { "Test tokens with no cash value", "Tokens de prueba sin valor monetario", "Jetons de test sans valeur monétaire",
                      "Test-Token ohne Geldwert", "Token di prova senza valore in denaro" },

        // game
        ["MIZA TOTALĂ"]            = new[] { "TOTAL STAKE", "APUESTA TOTAL", "MISE TOTALE", "GESAMTEINSATZ", "PUNTATA TOTALE" },
        ["MUTĂRI"]                 = new[] { "MOVES", "JUGADAS", "COUPS", "ZÜGE", "MOSSE" },
        ["Remiză"]                 = new[] { "Draw", "Tablas", "Nulle", "Remis", "Patta" },
        ["Abandonează"]            = new[] { "Resign", "Rendirse", "Abandonner", "Aufgeben", "Abbandona" },
        ["Mă conectez la server..."] = new[] { "Connecting to the server...", "Conectando con el servidor...", "Connexion au serveur...",
                                               "Verbindung zum Server...", "Connessione al server..." },
        ["Nu sunt destule tokenuri pentru miza aceasta."]
            = new[] { "Not enough tokens for this stake.", "No hay suficientes tokens para esta apuesta.", "Pas assez de jetons pour cette mise.",
                      "Nicht genug Token für diesen Einsatz.", "Token insufficienti per questa puntata." },
        ["Transformă pionul"]      = new[] { "Promote the pawn", "Corona el peón", "Promotion du pion", "Bauer umwandeln", "Promuovi il pedone" },
        ["Alege piesa nouă"]       = new[] { "Choose the new piece", "Elige la pieza nueva", "Choisis la nouvelle pièce", "Wähle die neue Figur", "Scegli il nuovo pezzo" },
        ["Damă"]                   = new[] { "Queen", "Dama", "Dame", "Dame", "Donna" },
        ["Turn"]                   = new[] { "Rook", "Torre", "Tour", "Turm", "Torre" },
        ["Nebun"]                  = new[] { "Bishop", "Alfil", "Fou", "Läufer", "Alfiere" },
        ["Cal"]                    = new[] { "Knight", "Caballo", "Cavalier", "Springer", "Cavallo" },
        // The piece letters: knight, bishop, rook, queen, king.
        ["CNTDR"]                  = new[] { "NBRQK", "CATDR", "CFTDR", "SLTDK", "CATDR" },

        // buttons
        ["Înapoi"]                 = new[] { "Back", "Volver", "Retour", "Zurück", "Indietro" },
        ["Anulează"]               = new[] { "Cancel", "Cancelar", "Annuler", "Abbrechen", "Annulla" },
        ["Meniu"]                  = new[] { "Menu", "Menú", "Menu", "Menü", "Menu" },
        ["Revanșă"]                = new[] { "Rematch", "Revancha", "Revanche", "Revanche", "Rivincita" },
        ["Accept"]                 = new[] { "Accept", "Aceptar", "Accepter", "Annehmen", "Accetta" },

        // match
        ["Caut adversar..."]       = new[] { "Finding an opponent...", "Buscando rival...", "Recherche d'un adversaire...", "Gegner wird gesucht...", "Cerco un avversario..." },
        ["Miză {0} tokenuri, {1} minute.\nMeciul începe când se conectează alt jucător."]
            = new[] { "Stake {0} tokens, {1} minutes.\nThe match starts when another player connects.",
                      "Apuesta: {0} tokens, {1} minutos.\nLa partida empieza cuando se conecte otro jugador.",
                      "Mise : {0} jetons, {1} minutes.\nLa partie commence quand un autre joueur se connecte.",
                      "Einsatz: {0} Token, {1} Minuten.\nDie Partie beginnt, sobald ein anderer Spieler da ist.",
                      "Puntata: {0} token, {1} minuti.\nLa partita inizia quando si collega un altro giocatore." },
        ["Aștept răspunsul adversarului..."]
            = new[] { "Waiting for your opponent...", "Esperando al rival...", "En attente de l'adversaire...", "Warte auf den Gegner...", "In attesa dell'avversario..." },
        ["Abandonezi?"]            = new[] { "Resign?", "¿Rendirse?", "Abandonner ?", "Aufgeben?", "Abbandonare?" },
        ["{0} pierde miza."]       = new[] { "{0} loses the stake.", "{0} pierde la apuesta.", "{0} perd la mise.", "{0} verliert den Einsatz.", "{0} perde la puntata." },
        ["Ai propus remiză."]
            = new[] { "You offered a draw.", "Has ofrecido tablas.", "Tu as proposé la nulle.", "Du hast Remis angeboten.", "Hai proposto la patta." },
        ["Remiză?"]                = new[] { "Draw?", "¿Tablas?", "Nulle ?", "Remis?", "Patta?" },
        ["Adversarul propune remiză. Fiecare își primește miza înapoi."]
            = new[] { "Your opponent offers a draw. Each player gets the stake back.", "Tu rival ofrece tablas. Cada uno recupera su apuesta.",
                      "Ton adversaire propose la nulle. Chacun récupère sa mise.", "Dein Gegner bietet Remis an. Jeder erhält seinen Einsatz zurück.",
                      "L'avversario propone la patta. Ognuno riprende la sua puntata." },
        ["Conexiune pierdută. Reconectez..."]
            = new[] { "Connection lost. Reconnecting...", "Conexión perdida. Reconectando...", "Connexion perdue. Reconnexion...", "Verbindung verloren. Neuer Versuch...", "Connessione persa. Riconnessione..." },
        ["Meciul s-a încheiat cât ai fost deconectat."]
            = new[] { "The match ended while you were offline.", "La partida terminó mientras estabas desconectado.", "La partie s'est terminée pendant ta déconnexion.",
                      "Die Partie endete, während du offline warst.", "La partita è finita mentre eri offline." },
        ["Adversarul s-a deconectat."]
            = new[] { "Your opponent disconnected.", "Tu rival se ha desconectado.", "Ton adversaire s'est déconnecté.", "Dein Gegner hat die Verbindung verloren.", "L'avversario si è disconnesso." },
        ["Adversarul vrea revanșa!"]
            = new[] { "Your opponent wants a rematch!", "¡Tu rival quiere la revancha!", "Ton adversaire veut une revanche !", "Dein Gegner will eine Revanche!", "L'avversario vuole la rivincita!" },
        ["Adversarul a plecat."]   = new[] { "Your opponent left.", "Tu rival se ha ido.", "Ton adversaire est parti.", "Dein Gegner ist gegangen.", "L'avversario è uscito." },
        ["{0} câștigă!"]           = new[] { "{0} wins!", "¡{0} gana!", "{0} gagne !", "{0} gewinnt!", "{0} vince!" },
        ["Fiecare își primește înapoi {0} tokenuri."]
            = new[] { "Each player gets {0} tokens back.", "Cada uno recupera {0} tokens.", "Chacun récupère {0} jetons.", "Jeder erhält {0} Token zurück.", "Ognuno riprende {0} token." },
        ["Primește {0} tokenuri."] = new[] { "Receives {0} tokens.", "Recibe {0} tokens.", "Reçoit {0} jetons.", "Erhält {0} Token.", "Riceve {0} token." },

        // endings
        ["Șah mat"]                = new[] { "Checkmate", "Jaque mate", "Échec et mat", "Schachmatt", "Scacco matto" },
        ["Pat: jucătorul la mutare nu mai are mutări"]
            = new[] { "Stalemate: no legal moves left", "Ahogado: no quedan jugadas legales", "Pat : plus aucun coup possible", "Patt: kein Zug mehr möglich", "Stallo: nessuna mossa possibile" },
        ["50 de mutări fără captură sau mutare de pion"]
            = new[] { "50 moves without a capture or pawn move", "50 jugadas sin captura ni movimiento de peón", "50 coups sans prise ni coup de pion",
                      "50 Züge ohne Schlagen oder Bauernzug", "50 mosse senza catture né mosse di pedone" },
        ["Aceeași poziție de trei ori"]
            = new[] { "Same position three times", "La misma posición tres veces", "Même position trois fois", "Dreimal dieselbe Stellung", "Stessa posizione tre volte" },
        ["Nu mai sunt destule piese pentru mat"]
            = new[] { "Not enough pieces to checkmate", "No hay piezas suficientes para dar mate", "Pas assez de pièces pour mater", "Zu wenig Figuren für ein Matt", "Pezzi insufficienti per il matto" },
        ["Timpul a expirat"]       = new[] { "Time ran out", "Se acabó el tiempo", "Temps écoulé", "Zeit abgelaufen", "Tempo scaduto" },
        ["Prin abandon"]           = new[] { "By resignation", "Por abandono", "Par abandon", "Durch Aufgabe", "Per abbandono" },
        ["De comun acord"]         = new[] { "By agreement", "De mutuo acuerdo", "D'un commun accord", "Im Einvernehmen", "Di comune accordo" },

        // settings
        ["Setări"]                 = new[] { "Settings", "Ajustes", "Réglages", "Einstellungen", "Impostazioni" },
        ["Limbă"]                  = new[] { "Language", "Idioma", "Langue", "Sprache", "Lingua" },
        ["Tablă"]                  = new[] { "Board", "Tablero", "Échiquier", "Brett", "Scacchiera" },
        ["Tabla meciului: {0}"]    = new[] { "Match board: {0}", "Tablero de la partida: {0}", "Échiquier du match : {0}",
                                              "Brett der Partie: {0}", "Scacchiera della partita: {0}" },
        ["Clasic"]                 = new[] { "Classic", "Clásico", "Classique", "Klassisch", "Classica" },
        ["Dragon"]                 = new[] { "Dragon", "Dragón", "Dragon", "Drache", "Drago" },
        ["Safir"]                  = new[] { "Sapphire", "Zafiro", "Saphir", "Saphir", "Zaffiro" },
        ["Leu"]                    = new[] { "Lion", "León", "Lion", "Löwe", "Leone" },
        ["Cristal"]                = new[] { "Crystal", "Cristal", "Cristal", "Kristall", "Cristallo" },
        ["Magazin"]                = new[] { "Shop", "Tienda", "Boutique", "Shop", "Negozio" },
        ["Ai {0} Coins"]           = new[] { "You have {0} Coins", "Tienes {0} Coins", "Tu as {0} Coins", "Du hast {0} Coins", "Hai {0} Coins" },
        ["Folosește"]              = new[] { "Use", "Usar", "Utiliser", "Verwenden", "Usa" },
        ["Folosită"]               = new[] { "In use", "En uso", "Utilisé", "In Gebrauch", "In uso" },
        ["Cumpără"]                = new[] { "Buy", "Comprar", "Acheter", "Kaufen", "Compra" },
        ["Cumperi tabla cu {0} Coins?"]
            = new[] { "Buy this board for {0} Coins?", "¿Comprar este tablero por {0} Coins?", "Acheter cet échiquier pour {0} Coins ?", "Dieses Brett für {0} Coins kaufen?", "Comprare questa scacchiera per {0} Coins?" },
        ["Coins de test, fără valoare în bani"]
            = new[] { "Test Coins with no cash value", "Coins de prueba sin valor monetario", "Coins de test sans valeur monétaire", "Test-Coins ohne Geldwert",
                      "Coins di prova senza valore in denaro" },
        ["Volum"]                  = new[] { "Volume", "Volumen", "Volume", "Lautstärke", "Volume" },
        ["Ecran complet"]          = new[] { "Full screen", "Pantalla completa", "Plein écran", "Vollbild", "Schermo intero" },
        ["Ieși din joc"]           = new[] { "Quit game", "Salir del juego", "Quitter le jeu", "Spiel beenden", "Esci dal gioco" },
        ["Închide"]                = new[] { "Close", "Cerrar", "Fermer", "Schließen", "Chiudi" },
    };

    // Picks the system language on the first start; a remembered choice
    // survives restarts.
    public static void Load()
    {
        // This value is used only when no "language" key has been stored yet. Each number is a
        // position in Languages. For example, a French system gives 3, which T turns into column
        // row[2]. Any system language not listed here gets 1, the English column.
        var fallback = Application.systemLanguage switch
        {
            SystemLanguage.Romanian => 0,
            SystemLanguage.Spanish => 2,
            SystemLanguage.French => 3,
            SystemLanguage.German => 4,
            SystemLanguage.Italian => 5,
            _ => 1                        // anything else gets English
        };

        // PlayerPrefs.GetInt returns fallback when the key is absent, so a stored choice always
        // wins over the system language. The clamp keeps a stored value inside the array's range:
        // a stored 9 becomes 5, and a stored -1 becomes 0. Load writes nothing back, so until Set
        // is called the system language is worked out again on every start.
        Current = Mathf.Clamp(PlayerPrefs.GetInt("language", fallback), 0, Languages.Length - 1);
    }

    /// <summary>
    /// Takes a position in Languages and must get a value from 0 to Languages.Length - 1. Unlike
    /// Load, it does not clamp. A negative value behaves like Romanian in T, because of its Current
    /// &gt; 0 test. A value above 5 makes T index past the end of a row whenever the text is found
    /// in All.
    /// </summary>
    public static void Set(int language)
    {
        // Only texts produced by T after this point use the new language. Strings that were
        // already built keep whatever language they were built in.
        Current = language;
        // When Save is off, the change lasts only for this run. The next Load reads back the last
        // stored value, or the system language if nothing was ever stored.
        if (Save) PlayerPrefs.SetInt("language", language);
    }

    /// <summary>
    /// The Romanian text is both the default result and the lookup key. A call must match a key in
    /// All exactly, including punctuation, diacritics, line breaks and the double spaces around the
    /// dots. Otherwise the Romanian text is returned even when another language is selected. The
    /// args are composite-format arguments that fill the {0}, {1} and later placeholders.
    /// </summary>
    public static string T(string text, params object[] args)
    {
        // For example, with Current = 3, T("{0} puncte", 7) finds the row, takes row[2] = "{0}
        // points" and later formats it to "7 points". When Current is 0, the dictionary is not
        // searched. An unknown key leaves the text as it was passed in.
        if (Current > 0 && All.TryGetValue(text, out var row))
            text = row[Current - 1];

        // Formatting happens after translation, so every translation in a row must use the same
        // placeholder numbers as its Romanian key. For example, the wins, draws and losses line
        // with (4, 1, 2) needs {0}, {1} and {2} in every column. string.Format throws
        // FormatException for a placeholder beyond the supplied arguments, or for stray braces.
        // Without arguments the text is returned as is, so braces in it are never parsed.
        return args.Length == 0 ? text : string.Format(text, args);
    }
}
