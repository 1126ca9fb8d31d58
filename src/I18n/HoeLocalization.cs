/*
 * Translates English UI text into the player's language using static lookup tables.
 * GetActiveLanguage first settles on a language. An explicit setting in ConfiguredLanguage wins;
 * otherwise the game's own selected language is used, and English is the last resort. Either
 * source is folded by NormalizeLanguage into one canonical name, and the answer is cached for two
 * seconds of game time or until the setting string changes. Localize uses that name to pick a
 * per-language table, then looks up the exact English text, and returns the text unchanged when
 * nothing matches. The two-argument overload replaces any unchanged result with a caller-supplied
 * fallback. All state is static, so every caller shares one setting and one cache.
 */
using System;
using System.Collections.Generic;

namespace SmarterHoe.I18n
{
    /// <summary>
    /// Localized UI strings for all 8 game-supported languages.
    /// Note: We use English keys as the dictionary keys (self-documenting and safe).
    /// </summary>
    public static class HoeLocalization
    {
        /// <summary>
        /// Raw language setting that GetActiveLanguage resolves. "Auto" (in any casing), null and
        /// "" defer to the game's own selection, and anything else goes through NormalizeLanguage.
        /// The field is public and can be assigned from anywhere. GetActiveLanguage compares it
        /// with its last seen copy on every call, so a new value takes effect on the very next call
        /// instead of waiting out the two-second cache window.
        /// </summary>
        public static string ConfiguredLanguage = "Auto";
        /// <summary>
        /// Alias for the same field: the getter returns ConfiguredLanguage verbatim and the setter
        /// overwrites it, with no normalization either way. It therefore reports "Auto" or whatever
        /// raw text was stored, not the resolved language. Code that needs the language actually
        /// used for lookups must call GetActiveLanguage.
        /// </summary>
        public static string CurrentLanguage { get { return ConfiguredLanguage; } set { ConfiguredLanguage = value; } }

        /// <summary>
        /// Folds free-form language text into one canonical name: English, German, French, Spanish,
        /// Russian, Chinese, Portuguese, Polish or Swedish. The input can be a code such as
        /// "de-DE", an English name or a native name. The tests run in a fixed order and the first
        /// match wins, so a value fitting several rules lands on the earliest. Anything
        /// unrecognized becomes "English". The method never returns null, and every result is
        /// either a key of Translations or the "English" value that Localize treats as a
        /// passthrough.
        /// </summary>
        public static string NormalizeLanguage(string lang)
        {
            // Null and "" return the default at once. A whitespace-only string passes this guard
            // but trims to "", which matches no prefix or substring below, so it also ends at
            // "English".
            if (string.IsNullOrEmpty(lang)) return "English";
            // Trimming and lower-casing once lets every test below use lower-case literals, and
            // ToLowerInvariant makes the result independent of the current culture. Example: "
            // DE-de " becomes "de-de", which then matches the German prefix test.
            string lower = lang.Trim().ToLowerInvariant();
            // Prefix tests catch code-style values such as "de" or "de-AT". Substring tests catch
            // names anywhere in a longer label, so "Language: German" also resolves here.
            if (lower.StartsWith("de") || lower.Contains("german") || lower.Contains("deutsch")) return "German";
            // Both spellings are listed because lower-casing keeps any accent the input had. A
            // label written with or without the cedilla matches either way.
            if (lower.StartsWith("fr") || lower.Contains("french") || lower.Contains("francais") || lower.Contains("français")) return "French";
            // This runs before the later rules that also test two-letter prefixes, so any value
            // beginning with "es" is settled here. Example: "es-MX" lowers to "es-mx" and returns
            // Spanish.
            if (lower.StartsWith("es") || lower.Contains("spanish") || lower.Contains("espanol") || lower.Contains("español")) return "Spanish";
            // Besides the "ru" code and the English name, a Cyrillic fragment is matched anywhere
            // in the text, so a label written in Russian script that contains it resolves here as
            // well.
            if (lower.StartsWith("ru") || lower.Contains("russian") || lower.Contains("рус")) return "Russian";
            // Besides the "zh" code and names, the short fragments "sim" and "chn" are matched
            // anywhere in the text. A label such as "Simplified Chinese" or "CHN" therefore
            // resolves here. This test runs before the Portuguese, Polish and Swedish rules, so
            // any text containing "sim" or "chn" is claimed as Chinese before those rules are
            // reached.
            if (lower.StartsWith("zh") || lower.Contains("chinese") || lower.Contains("中文") || lower.Contains("sim") || lower.Contains("chn")) return "Chinese";
            // "brazil" lets a label such as "Brazil" or "brazilian" match even though it neither
            // starts with "pt" nor contains "portuguese". None of the earlier rules claim it,
            // because it contains none of their codes, names or fragments.
            if (lower.StartsWith("pt") || lower.Contains("portuguese") || lower.Contains("brazil") || lower.Contains("português")) return "Portuguese";
            // Only text that failed every earlier rule reaches this test. Example: "pl-PL" lowers
            // to "pl-pl", which starts with none of de, fr, es, ru, zh or pt and contains none of
            // the earlier names or fragments, so it returns Polish here.
            if (lower.StartsWith("pl") || lower.Contains("polish") || lower.Contains("polski")) return "Polish";
            // Both "sv" and "se" prefixes map to Swedish, but not "serbian".
            if (lower.StartsWith("sv") || (lower.StartsWith("se") && !lower.StartsWith("serb")) || lower.Contains("swedish") || lower.Contains("svenska")) return "Swedish";
            // Default for every unmatched value, including "en", "English" and labels such as
            // "Italian" or "Japanese" that have no rule. Localize treats the result "English" as
            // "return the source text unchanged".
            return "English";
        }

        /// <summary>
        /// Last resolved language, returned while the cache is fresh. It starts as "English" and is
        /// overwritten on every recomputation, including the failure path, so it always holds
        /// either a NormalizeLanguage result or "English".
        /// </summary>
        static string _cachedActiveLanguage = "English";
        /// <summary>
        /// Game time of the last recomputation. Starting at -999 makes the elapsed time on the
        /// first call at least 999 seconds (Time.time is not negative). That is far above the
        /// two-second window, so the first call always recomputes.
        /// </summary>
        static float _lastLangCheckTime = -999f;
        /// <summary>
        /// Copy of ConfiguredLanguage taken at the last recomputation; a mismatch with the live
        /// field forces an immediate refresh. It starts as "" while ConfiguredLanguage defaults to
        /// "Auto", which is a second reason the first call recomputes.
        /// </summary>
        static string _lastConfiguredLanguage = "";

        /// <summary>
        /// Resolves the language used for lookups. An explicit non-"Auto" setting wins outright;
        /// otherwise the game's selected language is used, and English is the last resort. The
        /// answer is reused for up to two seconds of Time.time unless ConfiguredLanguage changes
        /// meanwhile. Because it reads UnityEngine.Time.time, it belongs on Unity's main thread,
        /// like other Unity engine API calls.
        /// </summary>
        public static string GetActiveLanguage()
        {
            // Always consult the live BepInEx-configured language setting so changes take
            // effect instantly.
            // Cached for 2s to keep any busy HUD loop (which may repaint labels each frame) cheap.
            float now = UnityEngine.Time.time;
            // Both conditions must hold for the cached value to be reused. Example: a recompute
            // happens at 10.0. A call at 11.5 with the same setting returns the cached value (1.5
            // < 2). A call at 12.1 recomputes (2.1 is not < 2). If the setting changed from "Auto"
            // to "fr" at 11.0, the ordinal comparison fails and that call recomputes at once. In
            // Auto mode, a change of the game's language is noticed only after the window lapses,
            // since the setting string stays "Auto". Time.time stops while Time.timeScale is zero,
            // so during such a pause only a setting change refreshes the value.
            if (now - _lastLangCheckTime < 2.0f && string.Equals(ConfiguredLanguage, _lastConfiguredLanguage, StringComparison.Ordinal))
                return _cachedActiveLanguage;

            // The timestamp and setting are recorded before resolving, so every outcome below is
            // cached for the next two seconds, including the exception path and the English
            // fallback. A failing game lookup is therefore retried at most once per window, not on
            // every call.
            _lastLangCheckTime = now;
            // The raw field value is stored, possibly null or mixed case, and this is what the
            // cache check compares against. Because that comparison is ordinal, a later assignment
            // that differs only in casing, such as "auto" after "Auto", still counts as a change
            // and triggers one recomputation.
            _lastConfiguredLanguage = ConfiguredLanguage;

            // An explicit choice bypasses the game entirely, while "Auto" in any casing, null and
            // "" all fall through to the game query. An explicit but unrecognized value such as
            // "Klingon" is not treated as Auto: it normalizes to "English" and the game's language
            // is never consulted.
            if (!string.IsNullOrEmpty(ConfiguredLanguage) && !ConfiguredLanguage.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            { 
                // The explicit setting is normalized on every recomputation, so codes, English
                // names and native names all work as setting values. For example, "pt-BR" yields
                // "Portuguese" and "Deutsch" yields "German".
                _cachedActiveLanguage = NormalizeLanguage(ConfiguredLanguage); 
                // Returning here skips the game query, so the game's own language can never
                // override an explicit choice.
                return _cachedActiveLanguage; 
            }
            // The try covers reading the game's Localization singleton and calling
            // GetSelectedLanguage. Any exception is swallowed and resolution falls back to
            // English, so the exception never reaches the UI code that asked for a string.
            try
            {
                // When the singleton is null the lookup is skipped and "English" is cached. The
                // next recomputation, after the window lapses or the setting changes, tries again.
                if (Localization.instance != null) 
                { 
                    // The game's selection is read afresh on each recomputation, so in Auto mode a
                    // change of the game's language shows up at the next refresh.
                    var sel = Localization.instance.GetSelectedLanguage(); 
                    // A null or empty selection is handled like a missing instance and ends at the
                    // English default.
                    if (!string.IsNullOrEmpty(sel)) 
                    { 
                        // The game's selection passes through the same normalization as the
                        // setting. A translation is selected only if the reported label contains
                        // one of the codes, names or fragments NormalizeLanguage checks for.
                        _cachedActiveLanguage = NormalizeLanguage(sel); 
                        // The normalized game language stays cached until the window lapses or the
                        // setting changes.
                        return _cachedActiveLanguage; 
                    } 
                }
            }
            catch {}
            // Reached when the instance is null, the selection is empty, or an exception occurred.
            // The English result is cached like any other outcome.
            _cachedActiveLanguage = "English";
            return _cachedActiveLanguage;
        }

        /// <summary>
        /// Per-language tables mapping English source text to translated text. The outer dictionary
        /// uses OrdinalIgnoreCase, so "german" and "German" find the same table. Each inner
        /// dictionary uses the default comparer and needs an exact, case-sensitive match of the
        /// full English text, including punctuation, dashes, symbols such as ✓ or °, and trailing
        /// periods. Outer keys must equal NormalizeLanguage results; there is no English table
        /// because Localize skips English. Indexer initializers mean a repeated key silently
        /// overwrites the earlier value instead of throwing.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["German"] = new Dictionary<string, string>
            {
                ["Area"] = "Bereich", ["Height"] = "Höhe", ["Adjusting"] = "Anpassen", ["Adjusting: Area"] = "Anpassen: Bereich", ["Adjusting: Height"] = "Anpassen: Höhe",
                ["Planar — area only"] = "Planar — nur Bereich", ["Reach"] = "Reichweite", ["Undo"] = "Rückgängig", ["Redo"] = "Wiederholen",
                ["Locked"] = "GESPERRT", ["Unlocked"] = "FREI", ["Balanced Survival"] = "Ausgeglichenes Überleben", ["Freebuild"] = "Freies Bauen",
                ["Circle"] = "Kreis", ["Square"] = "Quadrat", ["Instant Plateau"] = "Sofort-Plateau", ["Altitude Lock"] = "Höhensperre",
                ["Level (Locked Altitude)"] = "Einebnen (Höhensperre)", ["Smooth Ramp"] = "Sanfte Rampe", ["Soften Terrain"] = "Gelände glätten", ["Restore Terrain"] = "Gelände wiederherstellen",
                ["Clear Debris"] = "Trümmer beseitigen", ["Quench Lava"] = "Lava löschen", ["Level"] = "Einebnen", ["Raise"] = "Boden erhöhen", ["Pave"] = "Pflasterweg", ["Cultivate"] = "Pflügen",
                ["Square Rotation"] = "Quadrat-Drehung", ["Square Rotation Reset: 0°"] = "Quadrat-Drehung zurückgesetzt: 0°", ["Angle"] = "Winkel", ["Rotate Left"] = "Nach links drehen", ["Rotate Right"] = "Nach rechts drehen", ["Reset Rotation"] = "Drehung zurücksetzen",
                ["Cart Friendly (✓)"] = "KARRENFREUNDLICH (✓)", ["Steep for Carts (!)"] = "STEIL FÜR KARREN (!)", ["Too Steep for Carts (✗)"] = "ZU STEIL FÜR KARREN (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Stellt das Gelände in seinen ursprünglichen Zustand zurück. Entfernt alle Grabungen, Begradigungen und Pfade.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Erstellt perfekt gleichmäßige Rampen: Klicke Punkt A, klicke Punkt B und klicke erneut (oder drücke [H]) zum automatischen Erstellen!",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Ebnet den Boden auf die gesperrte Höhe ein. Nutze Bild-Auf/Bild-Ab zur Anpassung.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Glättet und rundet sanft scharfe Klippenkanten und unebene Übergänge ab.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Entfernt Steine, Felsen, Bäume, Baumstümpfe, Büsche und natürlichen Schutt im Radius. Beschädigt niemals Spielerbauten.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Erstellt perfekt gleichmäßige Rampen zwischen Wegpunkten mit automatischer Geländeanpassung.",
                ["Levels ground flat to a locked target altitude."] = "Ebnet den Boden eben auf die gesperrte Zielhöhe ein.",
                ["SmarterHoe Controls"] = "SmarterHoe Steuerung", ["Controls"] = "Steuerung", ["Left Click"] = "Linksklick", ["Right Click"] = "Rechtsklick", ["Middle Click"] = "Mittelklick",
                ["Left Arrow"] = "Pfeil Links", ["Right Arrow"] = "Pfeil Rechts", ["Up Arrow"] = "Pfeil Hoch", ["Down Arrow"] = "Pfeil Runter", ["Instant Flatten"] = "Sofort-Einebnen",
                ["Hold to Sweep"] = "Halten zum Streichen", ["Level Ground"] = "Boden einebnen", ["Raise/Lower Elevation"] = "Höhe anheben/absenken", ["Snap to Target"] = "An Ziel einrasten",
                ["Adjust Active Mode"] = "Aktiven Modus anpassen", ["Cost Mode"] = "Kostenmodus", ["Place Waypoint"] = "Wegpunkt setzen", ["Auto-Carve Road"] = "Straße automatisch anlegen",
                ["Force Cobblestone"] = "Pflasterstein erzwingen", ["Ramp Width"] = "Rampenbreite", ["Surface Paint"] = "Oberflächenbelag", ["Undo Waypoint"] = "Wegpunkt rückgängig", ["Undo Carve"] = "Anlegen rückgängig",
                ["Smooth Creases"] = "Kanten glätten", ["Restore Nature"] = "Natur wiederherstellen", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Schnell-Wiederherstellen unter Cursor",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Steine, Bäume, Stümpfe & Schutt beseitigen", ["Safe"] = "Sicher", ["Never harms player structures, carts, or ships"] = "Beschädigt niemals Bauten, Karren oder Schiffe",
                ["Pave Cobblestone"] = "Pflasterweg anlegen", ["Cultivate Farmland"] = "Ackerland pflügen", ["Replant Grass"] = "Gras nachpflanzen", ["Area Harvest"] = "Bereichsernte", ["Batch Plant Valid Grid Spots"] = "Gültige Rasterpunkte pflanzen", ["Toggle Grid"] = "Raster umschalten", ["Grid Radius"] = "Rasterradius",
                ["Row Snapping"] = "Reiheneinrasten", ["Auto-Aligns (Hold Shift for Free)"] = "Automatisch ausrichten (Shift für frei)", ["Undo Batch (Refunds Seeds)"] = "Pflanzen rückgängig (Samen erstatten)",
                ["Match Tool"] = "Wie Werkzeug", ["Cobblestone"] = "Pflasterstein", ["Dirt"] = "Erde", ["Original Grass"] = "Originalgras", ["Keep Existing"] = "Bestehend beibehalten", ["Single"] = "Einzeln", ["or"] = "oder", ["Shape"] = "Form", ["Lock"] = "Sperre", ["Shift"] = "Shift", ["None"] = "Keine"
            },
            ["French"] = new Dictionary<string, string>
            {
                ["Area"] = "Zone", ["Height"] = "Hauteur", ["Adjusting"] = "Ajustement", ["Adjusting: Area"] = "Ajustement : Zone", ["Adjusting: Height"] = "Ajustement : Hauteur",
                ["Planar — area only"] = "Plan — zone seulement", ["Reach"] = "Portée", ["Undo"] = "Annuler", ["Redo"] = "Rétablir",
                ["Locked"] = "VERROUILLÉ", ["Unlocked"] = "DÉVERROUILLÉ", ["Balanced Survival"] = "Survie Équilibrée", ["Freebuild"] = "Construction Libre",
                ["Circle"] = "Cercle", ["Square"] = "Carré", ["Instant Plateau"] = "Plateau Instantané", ["Altitude Lock"] = "Verrou d'Altitude",
                ["Level (Locked Altitude)"] = "Niveler (Altitude Verrouillée)", ["Smooth Ramp"] = "Rampe Douce", ["Soften Terrain"] = "Adoucir le Terrain", ["Restore Terrain"] = "Restaurer le Terrain",
                ["Clear Debris"] = "Déblayer les Débris", ["Quench Lava"] = "Refroidir la Lave", ["Level"] = "Niveler", ["Raise"] = "Élever le Sol", ["Pave"] = "Chemin Pavé", ["Cultivate"] = "Cultiver",
                ["Square Rotation"] = "Rotation du Carré", ["Square Rotation Reset: 0°"] = "Rotation du Carré Réinitialisée : 0°", ["Angle"] = "Angle", ["Rotate Left"] = "Pivoter à Gauche", ["Rotate Right"] = "Pivoter à Droite", ["Reset Rotation"] = "Réinitialiser la Rotation",
                ["Cart Friendly (✓)"] = "ADAPTÉ AUX CHARRETTES (✓)", ["Steep for Carts (!)"] = "RAIDE POUR LES CHARRETTES (!)", ["Too Steep for Carts (✗)"] = "TROP RAIDE POUR LES CHARRETTES (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Restaure le terrain à son état naturel d'origine. Efface tous les creusements, nivellements et chemins.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Crée des rampes ultra-lisses : Cliquez pour le Point A, puis le Point B, et cliquez à nouveau (ou appuyez sur [H]) pour sculpter !",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Nivelle le sol à l'altitude verrouillée. Utilisez Page Préc./Page Suiv. pour ajuster la hauteur.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Arrondit et adoucit en douceur les crêtes et les bords irréguliers sans aplatir.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Nettoie rochers, arbres, souches, buissons et débris naturels dans le rayon. N'endommage jamais les structures des joueurs.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Crée des rampes ultra-lisses reliant des points de passage avec sculpture automatique.",
                ["Levels ground flat to a locked target altitude."] = "Nivelle le sol à une altitude cible verrouillée.",
                ["SmarterHoe Controls"] = "Commandes SmarterHoe", ["Controls"] = "Commandes", ["Left Click"] = "Clic Gauche", ["Right Click"] = "Clic Droit", ["Middle Click"] = "Clic Molette",
                ["Left Arrow"] = "Flèche Gauche", ["Right Arrow"] = "Flèche Droite", ["Up Arrow"] = "Flèche Haut", ["Down Arrow"] = "Flèche Bas", ["Instant Flatten"] = "Aplanissement Instantané",
                ["Hold to Sweep"] = "Maintenir pour Balayer", ["Level Ground"] = "Niveler le Sol", ["Raise/Lower Elevation"] = "Monter/Descendre l'Altitude", ["Snap to Target"] = "Aligner sur la Cible",
                ["Adjust Active Mode"] = "Ajuster le Mode Actif", ["Cost Mode"] = "Mode de Coût", ["Place Waypoint"] = "Placer un Point", ["Auto-Carve Road"] = "Sculpter la Route Auto",
                ["Force Cobblestone"] = "Forcer les Pavés", ["Ramp Width"] = "Largeur de Rampe", ["Surface Paint"] = "Revêtement de Sol", ["Undo Waypoint"] = "Annuler le Point", ["Undo Carve"] = "Annuler la Sculpture",
                ["Smooth Creases"] = "Lisser les Plis", ["Restore Nature"] = "Restaurer la Nature", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Restauration Rapide sous le Viseur",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Déblayer Rochers, Arbres, Souches & Débris", ["Safe"] = "Sécurisé", ["Never harms player structures, carts, or ships"] = "N'endommage jamais structures, charrettes ou navires",
                ["Pave Cobblestone"] = "Paver en Pierre", ["Cultivate Farmland"] = "Labourer la Terre", ["Replant Grass"] = "Replanter l'Herbe", ["Area Harvest"] = "Récolte de zone", ["Batch Plant Valid Grid Spots"] = "Planter les Emplacements de la Grille", ["Toggle Grid"] = "Basculer la Grille", ["Grid Radius"] = "Rayon de Grille",
                ["Row Snapping"] = "Alignement des Rangs", ["Auto-Aligns (Hold Shift for Free)"] = "Alignement auto (Maj pour libre)", ["Undo Batch (Refunds Seeds)"] = "Annuler la Plantation (Rembourse les Graines)",
                ["Match Tool"] = "Selon Outil", ["Cobblestone"] = "Pavés", ["Dirt"] = "Terre", ["Original Grass"] = "Herbe d'Origine", ["Keep Existing"] = "Conserver l'existant", ["Single"] = "Unique", ["or"] = "ou", ["Shape"] = "Forme", ["Lock"] = "Verrou", ["Shift"] = "Maj", ["None"] = "Aucun"
            },
            ["Spanish"] = new Dictionary<string, string>
            {
                ["Area"] = "Área", ["Height"] = "Altura", ["Adjusting"] = "Ajustando", ["Adjusting: Area"] = "Ajustando: Área", ["Adjusting: Height"] = "Ajustando: Altura",
                ["Planar — area only"] = "Aplanar — solo área", ["Reach"] = "Alcance", ["Undo"] = "Deshacer", ["Redo"] = "Rehacer",
                ["Locked"] = "BLOQUEADO", ["Unlocked"] = "DESBLOQUEADO", ["Balanced Survival"] = "Supervivencia Equilibrada", ["Freebuild"] = "Construcción Libre",
                ["Circle"] = "Círculo", ["Square"] = "Cuadrado", ["Instant Plateau"] = "Meseta Instantánea", ["Altitude Lock"] = "Bloqueo de Altitud",
                ["Level (Locked Altitude)"] = "Nivelar (Altitud Bloqueada)", ["Smooth Ramp"] = "Rampa Suave", ["Soften Terrain"] = "Suavizar Terreno", ["Restore Terrain"] = "Restaurar Terreno",
                ["Clear Debris"] = "Limpiar Escombros", ["Quench Lava"] = "Enfriar Lava", ["Level"] = "Nivelar", ["Raise"] = "Elevar Terreno", ["Pave"] = "Camino Pavimentado", ["Cultivate"] = "Cultivar",
                ["Square Rotation"] = "Rotación del Cuadrado", ["Square Rotation Reset: 0°"] = "Rotación del Cuadrado Restablecida: 0°", ["Angle"] = "Ángulo", ["Rotate Left"] = "Girar a la Izquierda", ["Rotate Right"] = "Girar a la Derecha", ["Reset Rotation"] = "Restablecer Rotación",
                ["Cart Friendly (✓)"] = "APTO PARA CARRETAS (✓)", ["Steep for Carts (!)"] = "EMPINADO PARA CARRETAS (!)", ["Too Steep for Carts (✗)"] = "DEMASIADO EMPINADO (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Restaura el terreno a su estado natural original. Borra todas las excavaciones, nivelaciones y caminos.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Crea rampas ultrasuaves: Haz clic para el Punto A, para el Punto B y haz clic de nuevo (o presiona [H]) para tallar.",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Nivela el suelo a la altitud bloqueada. Usa Re Pág/Av Pág para ajustar la altura.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Suaviza y redondea suavemente los bordes afilados y crestas sin aplanar por completo.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Limpia rocas, piedras, árboles, tocones, arbustos y escombros naturales dentro del radio. Nunca daña estructuras de jugadores.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Crea rampas ultrasuaves que conectan puntos con tallado automático del terreno.",
                ["Levels ground flat to a locked target altitude."] = "Nivela el suelo a una altitud fija bloqueada.",
                ["SmarterHoe Controls"] = "Controles de SmarterHoe", ["Controls"] = "Controles", ["Left Click"] = "Clic Izquierdo", ["Right Click"] = "Clic Derecho", ["Middle Click"] = "Clic Central",
                ["Left Arrow"] = "Flecha Izquierda", ["Right Arrow"] = "Flecha Derecha", ["Up Arrow"] = "Flecha Arriba", ["Down Arrow"] = "Flecha Abajo", ["Instant Flatten"] = "Aplanado Instantáneo",
                ["Hold to Sweep"] = "Mantener para Barrer", ["Level Ground"] = "Nivelar Terreno", ["Raise/Lower Elevation"] = "Subir/Bajar Altitud", ["Snap to Target"] = "Ajustar al Objetivo",
                ["Adjust Active Mode"] = "Ajustar Modo Activo", ["Cost Mode"] = "Modo de Costo", ["Place Waypoint"] = "Poner Punto", ["Auto-Carve Road"] = "Tallar Carretera Automática",
                ["Force Cobblestone"] = "Forzar Adoquines", ["Ramp Width"] = "Ancho de Rampa", ["Surface Paint"] = "Textura de Superficie", ["Undo Waypoint"] = "Deshacer Punto", ["Undo Carve"] = "Deshacer Tallado",
                ["Smooth Creases"] = "Suavizar Bordes", ["Restore Nature"] = "Restaurar Naturaleza", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Restauración Rápida bajo la Mira",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Limpiar Rocas, Árboles, Tocones y Escombros", ["Safe"] = "Seguro", ["Never harms player structures, carts, or ships"] = "Nunca daña estructuras, carretas o barcos",
                ["Pave Cobblestone"] = "Pavimentar Adoquines", ["Cultivate Farmland"] = "Cultivar Tierra", ["Replant Grass"] = "Replantar Hierba", ["Area Harvest"] = "Cosecha de área", ["Batch Plant Valid Grid Spots"] = "Plantar Puntos Válidos de la Cuadrícula", ["Toggle Grid"] = "Alternar Cuadrícula", ["Grid Radius"] = "Radio de Cuadrícula",
                ["Row Snapping"] = "Alineación de Hileras", ["Auto-Aligns (Hold Shift for Free)"] = "Autoalineación (Shift para libre)", ["Undo Batch (Refunds Seeds)"] = "Deshacer Siembra (Reembolsa Semillas)",
                ["Match Tool"] = "Según Herramienta", ["Cobblestone"] = "Adoquines", ["Dirt"] = "Tierra", ["Original Grass"] = "Hierba Original", ["Keep Existing"] = "Mantener existente", ["Single"] = "Individual", ["or"] = "o", ["Shape"] = "Forma", ["Lock"] = "Bloqueo", ["Shift"] = "Shift", ["None"] = "Ninguno"
            },
            ["Russian"] = new Dictionary<string, string>
            {
                ["Area"] = "Область", ["Height"] = "Высота", ["Adjusting"] = "Настройка", ["Adjusting: Area"] = "Настройка: Область", ["Adjusting: Height"] = "Настройка: Высота",
                ["Planar — area only"] = "Выравнивание — только область", ["Reach"] = "Дальность", ["Undo"] = "Отменить", ["Redo"] = "Повторить",
                ["Locked"] = "ЗАБЛОКИРОВАНО", ["Unlocked"] = "СВОБОДНО", ["Balanced Survival"] = "Сбалансированное выживание", ["Freebuild"] = "Свободное строительство",
                ["Circle"] = "Круг", ["Square"] = "Квадрат", ["Instant Plateau"] = "Мгновенное плато", ["Altitude Lock"] = "Фиксация высоты",
                ["Level (Locked Altitude)"] = "Выравнивание (Фиксированная высота)", ["Smooth Ramp"] = "Плавный пандус", ["Soften Terrain"] = "Сгладить рельеф", ["Restore Terrain"] = "Восстановить природу",
                ["Clear Debris"] = "Очистить мусор", ["Quench Lava"] = "Остудить лаву", ["Level"] = "Выровнять", ["Raise"] = "Поднять землю", ["Pave"] = "Мощеная дорога", ["Cultivate"] = "Вспахать",
                ["Square Rotation"] = "Вращение квадрата", ["Square Rotation Reset: 0°"] = "Вращение сброшено: 0°", ["Angle"] = "Угол", ["Rotate Left"] = "Повернуть влево", ["Rotate Right"] = "Повернуть вправо", ["Reset Rotation"] = "Сбросить вращение",
                ["Cart Friendly (✓)"] = "УДОБНО ДЛЯ ТЕЛЕГИ (✓)", ["Steep for Carts (!)"] = "КРУТО ДЛЯ ТЕЛЕГИ (!)", ["Too Steep for Carts (✗)"] = "СЛИШКОМ КРУТО (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Восстанавливает исходный первозданный вид ландшафта. Стирает все раскопки, насыпи и дороги.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Создает идеально ровные пандусы: выберите Точку А, Точку Б и кликните снова (или нажмите [H]) для выравнивания!",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Выравнивает землю на зафиксированной высоте. Используйте PgUp/PgDn для регулировки высоты.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Мягко сглаживает острые края скал и обрывов без полного сплющивания.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Очищает камни, валуны, деревья, пни, кусты и мусор в радиусе действия. Не повреждает постройки игроков.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Создает идеально плавные рампы между точками с автоматической прорезкой.",
                ["Levels ground flat to a locked target altitude."] = "Выравнивает землю до зафиксированной целевой высоты.",
                ["SmarterHoe Controls"] = "Управление SmarterHoe", ["Controls"] = "Управление", ["Left Click"] = "ЛКМ", ["Right Click"] = "ПКМ", ["Middle Click"] = "СКМ",
                ["Left Arrow"] = "Стрелка Влево", ["Right Arrow"] = "Стрелка Вправо", ["Up Arrow"] = "Стрелка Вверх", ["Down Arrow"] = "Стрелка Вниз", ["Instant Flatten"] = "Мгновенное выравнивание",
                ["Hold to Sweep"] = "Удерживать для ведения", ["Level Ground"] = "Выровнять землю", ["Raise/Lower Elevation"] = "Поднять/Опустить высоту", ["Snap to Target"] = "Привязать к цели",
                ["Adjust Active Mode"] = "Настроить активный режим", ["Cost Mode"] = "Режим ресурсов", ["Place Waypoint"] = "Поставить точку", ["Auto-Carve Road"] = "Автоматически проложить дорогу",
                ["Force Cobblestone"] = "Принудительно мостить", ["Ramp Width"] = "Ширина рампы", ["Surface Paint"] = "Покрытие поверхности", ["Undo Waypoint"] = "Отменить точку", ["Undo Carve"] = "Отменить прорезку",
                ["Smooth Creases"] = "Сгладить неровности", ["Restore Nature"] = "Восстановить природу", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Быстрое восстановление под прицелом",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Очистить камни, деревья, пни и мусор", ["Safe"] = "Безопасно", ["Never harms player structures, carts, or ships"] = "Не повреждает постройки игроков, телеги и корабли",
                ["Pave Cobblestone"] = "Вымостить камнем", ["Cultivate Farmland"] = "Вспахать землю", ["Replant Grass"] = "Посадить траву", ["Area Harvest"] = "Сбор урожая по площади", ["Batch Plant Valid Grid Spots"] = "Засадить сетку посадки", ["Toggle Grid"] = "Переключить сетку", ["Grid Radius"] = "Радиус сетки",
                ["Row Snapping"] = "Привязка к рядам", ["Auto-Aligns (Hold Shift for Free)"] = "Автопривязка к рядам (Shift для свободного)", ["Undo Batch (Refunds Seeds)"] = "Отменить посадку (возврат семян)",
                ["Match Tool"] = "Как у инструмента", ["Cobblestone"] = "Брусчатка", ["Dirt"] = "Земля", ["Original Grass"] = "Исходная трава", ["Keep Existing"] = "Оставить как есть", ["Single"] = "Одиночно", ["or"] = "или", ["Shape"] = "Форма", ["Lock"] = "Блок", ["Shift"] = "Shift", ["None"] = "Нет"
            },
            ["Chinese"] = new Dictionary<string, string>
            {
                ["Area"] = "范围", ["Height"] = "高度", ["Adjusting"] = "调整中", ["Adjusting: Area"] = "调整中: 范围", ["Adjusting: Height"] = "调整中: 高度",
                ["Planar — area only"] = "平整 — 仅范围", ["Reach"] = "距离", ["Undo"] = "撤销", ["Redo"] = "重做",
                ["Locked"] = "已锁定", ["Unlocked"] = "未锁定", ["Balanced Survival"] = "平衡生存模式", ["Freebuild"] = "自由建造模式",
                ["Circle"] = "圆形", ["Square"] = "方形", ["Instant Plateau"] = "一键平地", ["Altitude Lock"] = "高度锁定",
                ["Level (Locked Altitude)"] = "平整（高度锁定）", ["Smooth Ramp"] = "平滑斜坡", ["Soften Terrain"] = "平滑地形", ["Restore Terrain"] = "还原自然地形",
                ["Clear Debris"] = "清理杂物与植被", ["Quench Lava"] = "冷却岩浆", ["Level"] = "平整地面", ["Raise"] = "抬高地面", ["Pave"] = "铺设石路", ["Cultivate"] = "耕作",
                ["Square Rotation"] = "方形旋转", ["Square Rotation Reset: 0°"] = "方形旋转重置: 0°", ["Angle"] = "角度", ["Rotate Left"] = "向左旋转", ["Rotate Right"] = "向右旋转", ["Reset Rotation"] = "重置旋转",
                ["Cart Friendly (✓)"] = "手推车通行良好 (✓)", ["Steep for Carts (!)"] = "手推车较难通行 (!)", ["Too Steep for Carts (✗)"] = "手推车无法通行 (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "将地形恢复为未被修改的原始自然状态，清除所有挖掘、平整和铺路痕迹。",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "创建极度平滑的斜坡：点击A点，点击B点，再次点击（或按[H]键）即可自动开凿！",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "将地面平整至锁定高度。使用 PageUp / PageDown 微调高度。",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "温和柔化并平滑陡峭的悬崖棱角与锯齿边缘，而不彻底压平。",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "清理并移除范围内的石头、巨石、树木、原木、树桩、灌木和杂物。绝不会破坏玩家建造的建筑。",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "在路径点之间创建激光级平滑坡道并自动雕刻地形。",
                ["Levels ground flat to a locked target altitude."] = "将地面平整至锁定的目标高度。",
                ["SmarterHoe Controls"] = "SmarterHoe 操作指南", ["Controls"] = "操作指南", ["Left Click"] = "鼠标左键", ["Right Click"] = "鼠标右键", ["Middle Click"] = "鼠标中键",
                ["Left Arrow"] = "左方向键", ["Right Arrow"] = "右方向键", ["Up Arrow"] = "上方向键", ["Down Arrow"] = "下方向键", ["Instant Flatten"] = "一键瞬间抚平",
                ["Hold to Sweep"] = "按住拖拽涂刷", ["Level Ground"] = "平整地面", ["Raise/Lower Elevation"] = "升高/降低标高", ["Snap to Target"] = "吸附至目标",
                ["Adjust Active Mode"] = "调整当前模式", ["Cost Mode"] = "消耗模式", ["Place Waypoint"] = "放置路径点", ["Auto-Carve Road"] = "自动铺设道路",
                ["Force Cobblestone"] = "强制铺石", ["Ramp Width"] = "坡道宽度", ["Surface Paint"] = "地表涂层", ["Undo Waypoint"] = "撤销路径点", ["Undo Carve"] = "撤销道路",
                ["Smooth Creases"] = "平滑边缘", ["Restore Nature"] = "恢复原始地形", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "准星下快速复原地形",
                ["Clear Rocks, Trees, Stumps & Debris"] = "清理石头、树木、树桩与杂物", ["Safe"] = "安全", ["Never harms player structures, carts, or ships"] = "绝不破坏玩家建筑、推车或船只",
                ["Pave Cobblestone"] = "铺砌石路", ["Cultivate Farmland"] = "耕种农田", ["Replant Grass"] = "补种青草", ["Area Harvest"] = "范围收获", ["Batch Plant Valid Grid Spots"] = "批量种植网格有效点", ["Toggle Grid"] = "切换农田网格", ["Grid Radius"] = "网格半径",
                ["Row Snapping"] = "作物行对齐吸附", ["Auto-Aligns (Hold Shift for Free)"] = "自动对齐行（按住Shift自由放置）", ["Undo Batch (Refunds Seeds)"] = "撤销批量种植（退还种子）",
                ["Match Tool"] = "匹配工具", ["Cobblestone"] = "铺石", ["Dirt"] = "泥土", ["Original Grass"] = "原始草地", ["Keep Existing"] = "保留现有", ["Single"] = "单株", ["or"] = "或", ["Shape"] = "形状", ["Lock"] = "锁定", ["Shift"] = "Shift", ["None"] = "无"
            },
            ["Portuguese"] = new Dictionary<string, string>
            {
                ["Area"] = "Área", ["Height"] = "Altura", ["Adjusting"] = "Ajustando", ["Adjusting: Area"] = "Ajustando: Área", ["Adjusting: Height"] = "Ajustando: Altura",
                ["Planar — area only"] = "Planar — somente Área", ["Reach"] = "Alcance", ["Undo"] = "Desfazer", ["Redo"] = "Refazer",
                ["Locked"] = "TRAVADO", ["Unlocked"] = "LIVRE", ["Balanced Survival"] = "Sobrevivência Equilibrada", ["Freebuild"] = "Construção Livre",
                ["Circle"] = "Círculo", ["Square"] = "Quadrado", ["Instant Plateau"] = "Platô Instantâneo", ["Altitude Lock"] = "Trava de Altitude",
                ["Level (Locked Altitude)"] = "Nivelar (Altitude Travada)", ["Smooth Ramp"] = "Rampa Suave", ["Soften Terrain"] = "Suavizar Terreno", ["Restore Terrain"] = "Restaurar Terreno",
                ["Clear Debris"] = "Limpar Detritos", ["Quench Lava"] = "Resfriar Lava", ["Level"] = "Nivelar", ["Raise"] = "Elevar Terreno", ["Pave"] = "Pavimentar", ["Cultivate"] = "Cultivar",
                ["Square Rotation"] = "Rotação do Quadrado", ["Square Rotation Reset: 0°"] = "Rotação do Quadrado Redefinida: 0°", ["Angle"] = "Ângulo", ["Rotate Left"] = "Girar para Esquerda", ["Rotate Right"] = "Girar para Direita", ["Reset Rotation"] = "Redefinir Rotação",
                ["Cart Friendly (✓)"] = "APTO PARA CARROÇAS (✓)", ["Steep for Carts (!)"] = "ÍNGREME PARA CARROÇAS (!)", ["Too Steep for Carts (✗)"] = "MUITO ÍNGREME (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Restaura o terreno ao seu estado natural original. Apaga todas as escavações, nivelamentos e pavimentações.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Cria rampas incrivelmente suaves: Clique no Ponto A, depois no Ponto B, e clique novamente (ou pressione [H]) para esculpir!",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Nivela o solo na altitude travada. Use PageUp/PageDown para ajustar a altura.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Suaviza e arredonda gentilmente bordas ásperas e vincos sem achatar completamente.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Limpa e remove pedras, rochas, árvores, troncos, tocos, arbustos e detritos na área. Nunca danifica estruturas dos jogadores.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Cria rampas ultra-suaves ligando pontos com escultura automática do terreno.",
                ["Levels ground flat to a locked target altitude."] = "Nivela o solo na altitude alvo travada.",
                ["SmarterHoe Controls"] = "Controles do SmarterHoe", ["Controls"] = "Controles", ["Left Click"] = "Clique Esquerdo", ["Right Click"] = "Clique Direito", ["Middle Click"] = "Clique do Meio",
                ["Left Arrow"] = "Seta Esquerda", ["Right Arrow"] = "Seta Direita", ["Up Arrow"] = "Seta Cima", ["Down Arrow"] = "Seta Baixo", ["Instant Flatten"] = "Nivelamento Instantâneo",
                ["Hold to Sweep"] = "Segure para Varrer", ["Level Ground"] = "Nivelar Terreno", ["Raise/Lower Elevation"] = "Subir/Descer Altitude", ["Snap to Target"] = "Encaixar no Alvo",
                ["Adjust Active Mode"] = "Ajustar Modo Ativo", ["Cost Mode"] = "Modo de Custo", ["Place Waypoint"] = "Colocar Ponto", ["Auto-Carve Road"] = "Esculpir Estrada Auto",
                ["Force Cobblestone"] = "Forçar Pavimentação", ["Ramp Width"] = "Largura da Rampa", ["Surface Paint"] = "Pintura de Superfície", ["Undo Waypoint"] = "Desfazer Ponto", ["Undo Carve"] = "Desfazer Escultura",
                ["Smooth Creases"] = "Suavizar Bordas", ["Restore Nature"] = "Restaurar Natureza", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Restauração Rápida sob a Mira",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Limpar Rochas, Árvores, Tocos e Detritos", ["Safe"] = "Seguro", ["Never harms player structures, carts, or ships"] = "Nunca danifica construções, carroças ou navios",
                ["Pave Cobblestone"] = "Pavimentar com Pedra", ["Cultivate Farmland"] = "Cultivar Terra", ["Replant Grass"] = "Replantar Grama", ["Area Harvest"] = "Colheita em área", ["Batch Plant Valid Grid Spots"] = "Plantar Pontos Válidos da Grade", ["Toggle Grid"] = "Alternar Grade", ["Grid Radius"] = "Raio da Grade",
                ["Row Snapping"] = "Alinhamento de Fileiras", ["Auto-Aligns (Hold Shift for Free)"] = "Alinhamento auto (Shift para livre)", ["Undo Batch (Refunds Seeds)"] = "Desfazer Plantio (Reembolsa Sementes)",
                ["Match Tool"] = "Igual Ferramenta", ["Cobblestone"] = "Pavimento", ["Dirt"] = "Terra", ["Original Grass"] = "Grama Original", ["Keep Existing"] = "Manter existente", ["Single"] = "Individual", ["or"] = "ou", ["Shape"] = "Forma", ["Lock"] = "Trava", ["Shift"] = "Shift", ["None"] = "Nenhum"
            },
            ["Polish"] = new Dictionary<string, string>
            {
                ["Area"] = "Obszar", ["Height"] = "Wysokość", ["Adjusting"] = "Dostosowywanie", ["Adjusting: Area"] = "Dostosowywanie: Obszar", ["Adjusting: Height"] = "Dostosowywanie: Wysokość",
                ["Planar — area only"] = "Wyrównanie — tylko obszar", ["Reach"] = "Zasięg", ["Undo"] = "Cofnij", ["Redo"] = "Ponów",
                ["Locked"] = "ZABLOKOWANE", ["Unlocked"] = "ODBLOKOWANE", ["Balanced Survival"] = "Zrównoważone Przetrwanie", ["Freebuild"] = "Swobodne Budowanie",
                ["Circle"] = "Koło", ["Square"] = "Kwadrat", ["Instant Plateau"] = "Błyskawiczne Plateau", ["Altitude Lock"] = "Blokada Wysokości",
                ["Level (Locked Altitude)"] = "Wyrównanie (Zablokowana Wysokość)", ["Smooth Ramp"] = "Łagodna Rampa", ["Soften Terrain"] = "Wygładź Teren", ["Restore Terrain"] = "Przywróć Teren",
                ["Clear Debris"] = "Usuń Gruz i Zarośla", ["Quench Lava"] = "Ugaś Lawę", ["Level"] = "Wyrównaj", ["Raise"] = "Podnieś Teren", ["Pave"] = "Brukuj Drogę", ["Cultivate"] = "Uprawiaj",
                ["Square Rotation"] = "Obrót Kwadratu", ["Square Rotation Reset: 0°"] = "Reset Obrotu Kwadratu: 0°", ["Angle"] = "Kąt", ["Rotate Left"] = "Obróć w lewo", ["Rotate Right"] = "Obróć w prawo", ["Reset Rotation"] = "Zresetuj obrót",
                ["Cart Friendly (✓)"] = "PRZEJEZDNA DLA WÓZKA (✓)", ["Steep for Carts (!)"] = "STROMO DLA WÓZKA (!)", ["Too Steep for Carts (✗)"] = "ZA STROMO DLA WÓZKA (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Przywraca teren do pierwotnego, dziewiczego stanu. Usuwa wszelkie wykopy, wyrównania i brukowanie.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Tworzy idealnie gładkie rampy: Kliknij Punkt A, potem Punkt B i kliknij ponownie (lub wciśnij [H]), aby wyrzeźbić!",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Wyrównuje ziemię do zablokowanej wysokości. Użyj PgUp/PgDn, aby dostosować wysokość.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Łagodnie zaokrągla i wygładza ostre krawędzie klifów bez całkowitego spłaszczania.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Usuwa kamienie, głazy, drzewa, kłody, pniaki, krzaki i naturalny gruz w promieniu. Nigdy nie uszkadza struktur gracza.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Tworzy idealnie gładkie rampy łączące punkty z automatycznym rzeźbieniem terenu.",
                ["Levels ground flat to a locked target altitude."] = "Wyrównuje ziemię do zablokowanej wysokości docelowej.",
                ["SmarterHoe Controls"] = "Sterowanie SmarterHoe", ["Controls"] = "Sterowanie", ["Left Click"] = "Lewy Przycisk", ["Right Click"] = "Prawy Przycisk", ["Middle Click"] = "Środkowy Przycisk",
                ["Left Arrow"] = "Strzałka w Lewo", ["Right Arrow"] = "Strzałka w Prawo", ["Up Arrow"] = "Strzałka w Górę", ["Down Arrow"] = "Strzałka w Dół", ["Instant Flatten"] = "Błyskawiczne Wyrównanie",
                ["Hold to Sweep"] = "Przytrzymaj, aby Pociągnąć", ["Level Ground"] = "Wyrównaj Ziemię", ["Raise/Lower Elevation"] = "Podnieś/Obniż Wysokość", ["Snap to Target"] = "Dopasuj do Celu",
                ["Adjust Active Mode"] = "Dostosuj Aktywny Tryb", ["Cost Mode"] = "Tryb Kosztów", ["Place Waypoint"] = "Ustaw Punkt", ["Auto-Carve Road"] = "Automatycznie Wytnij Drogę",
                ["Force Cobblestone"] = "Wymuś Brukowanie", ["Ramp Width"] = "Szerokość Rampy", ["Surface Paint"] = "Nawierzchnia", ["Undo Waypoint"] = "Cofnij Punkt", ["Undo Carve"] = "Cofnij Drogę",
                ["Smooth Creases"] = "Wygładź Krawędzie", ["Restore Nature"] = "Przywróć Naturę", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Szybkie Przywracanie pod Celownikiem",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Usuń Głazy, Drzewa, Pniaki i Gruz", ["Safe"] = "Bezpieczne", ["Never harms player structures, carts, or ships"] = "Nigdy nie uszkadza budowli, wozów ani statków",
                ["Pave Cobblestone"] = "Brukuj Kamieniem", ["Cultivate Farmland"] = "Uprawiaj Glebę", ["Replant Grass"] = "Zasiej Trawę", ["Area Harvest"] = "Zbiory obszarowe", ["Batch Plant Valid Grid Spots"] = "Zasadź Punkty Siatki", ["Toggle Grid"] = "Przełącz Siatkę", ["Grid Radius"] = "Promień Siatki",
                ["Row Snapping"] = "Wyrównanie Rzędów", ["Auto-Aligns (Hold Shift for Free)"] = "Automatyczne dopasowanie (Shift = swobodne)", ["Undo Batch (Refunds Seeds)"] = "Cofnij Sadzenie (Zwrot Nasion)",
                ["Match Tool"] = "Jak Narzędzie", ["Cobblestone"] = "Bruk", ["Dirt"] = "Ziemia", ["Original Grass"] = "Oryginalna Trawa", ["Keep Existing"] = "Zachowaj istniejące", ["Single"] = "Pojedyncza", ["or"] = "lub", ["Shape"] = "Kształt", ["Lock"] = "Blokada", ["Shift"] = "Shift", ["None"] = "Brak"
            },
            ["Swedish"] = new Dictionary<string, string>
            {
                ["Area"] = "Område", ["Height"] = "Höjd", ["Adjusting"] = "Justerar", ["Adjusting: Area"] = "Justerar: Område", ["Adjusting: Height"] = "Justerar: Höjd",
                ["Planar — area only"] = "Plan — endast område", ["Reach"] = "Räckvidd", ["Undo"] = "Ångra", ["Redo"] = "Gör om",
                ["Locked"] = "LÅST", ["Unlocked"] = "OLÅST", ["Balanced Survival"] = "Balanserad Överlevnad", ["Freebuild"] = "Fritt Byggande",
                ["Circle"] = "Cirkel", ["Square"] = "Fyrkant", ["Instant Plateau"] = "Direkt Platå", ["Altitude Lock"] = "Höjdlås",
                ["Level (Locked Altitude)"] = "Jämna ut (Höjdlås)", ["Smooth Ramp"] = "Jämn Ramp", ["Soften Terrain"] = "Mjuka upp Terräng", ["Restore Terrain"] = "Återställ Terräng",
                ["Clear Debris"] = "Rensa Skräp och Bråte", ["Quench Lava"] = "Släck Lava", ["Level"] = "Jämna ut", ["Raise"] = "Höj marken", ["Pave"] = "Stenlagd väg", ["Cultivate"] = "Odla",
                ["Square Rotation"] = "Fyrkantsrotation", ["Square Rotation Reset: 0°"] = "Fyrkantsrotation återställd: 0°", ["Angle"] = "Vinkel", ["Rotate Left"] = "Rotera åt vänster", ["Rotate Right"] = "Rotera åt höger", ["Reset Rotation"] = "Återställ rotation",
                ["Cart Friendly (✓)"] = "VAGNVÄNLIG (✓)", ["Steep for Carts (!)"] = "BRANT FÖR VAGN (!)", ["Too Steep for Carts (✗)"] = "FÖR BRANT FÖR VAGN (✗)",
                ["Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting."] = "Återställer terrängen till dess ursprungliga, orörda tillstånd. Raderar all grävning, utjämning och stenläggning.",
                ["Creates laser-smooth ramps: Click for Point A, click for Point B, and click again (or press [H]) to Auto-Carve!"] = "Skapar lasersläta ramper: Klicka för Punkt A, klicka för Punkt B, och klicka igen (eller tryck [H]) för att forma automatiskt!",
                ["Levels ground flat to the locked altitude. Use PageUp/PageDown to adjust height."] = "Jämnar ut marken till den låsta höjden. Använd PageUp/PageDown för att justera höjden.",
                ["Gently rounds and smooths sharp cliff creases and jagged edges without flattening."] = "Mjukar upp och rundar varsamt av skarpa klippkanter utan att platta till helt.",
                ["Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures."] = "Rensar och tar bort stenar, klippblock, träd, stockar, stubbar, buskar och bråte inom radien. Skadar aldrig spelarbyggnader.",
                ["Creates laser-smooth ramps connecting waypoints with automatic terrain carving."] = "Skapar lasersläta ramper mellan waypoints med automatisk terrängformning.",
                ["Levels ground flat to a locked target altitude."] = "Jämnar ut marken till en låst måladress.",
                ["SmarterHoe Controls"] = "SmarterHoe Kontroller", ["Controls"] = "Kontroller", ["Left Click"] = "Vänsterklick", ["Right Click"] = "Högerklick", ["Middle Click"] = "Mittenklick",
                ["Left Arrow"] = "Vänsterpil", ["Right Arrow"] = "Högerpil", ["Up Arrow"] = "Uppil", ["Down Arrow"] = "Nedpil", ["Instant Flatten"] = "Direktutjämning",
                ["Hold to Sweep"] = "Håll för att Svepa", ["Level Ground"] = "Jämna ut Marken", ["Raise/Lower Elevation"] = "Höj/Sänk Höjd", ["Snap to Target"] = "Fäst mot Mål",
                ["Adjust Active Mode"] = "Justera Aktivt Läge", ["Cost Mode"] = "Kostnadsläge", ["Place Waypoint"] = "Sätt Waypoint", ["Auto-Carve Road"] = "Autoforma Väg",
                ["Force Cobblestone"] = "Tvinga Gatsten", ["Ramp Width"] = "Rampbredd", ["Surface Paint"] = "Ytbeläggning", ["Undo Waypoint"] = "Ångra Waypoint", ["Undo Carve"] = "Ångra Väg",
                ["Smooth Creases"] = "Mjuka upp Kanter", ["Restore Nature"] = "Återställ Naturen", ["Quick-Restore Under Aim (Anytime Hoe Held)"] = "Snabbåterställning vid Sikte",
                ["Clear Rocks, Trees, Stumps & Debris"] = "Rensa Stenar, Träd, Stubbar & Skräp", ["Safe"] = "Säkert", ["Never harms player structures, carts, or ships"] = "Skadar aldrig byggnader, vagnar eller skepp",
                ["Pave Cobblestone"] = "Lägg Gatsten", ["Cultivate Farmland"] = "Odla Mark", ["Replant Grass"] = "Återplantera Gräs", ["Area Harvest"] = "Områdesskörd", ["Batch Plant Valid Grid Spots"] = "Plantera Giltiga Rutnätspunkter", ["Toggle Grid"] = "Växla Rutnät", ["Grid Radius"] = "Rutnätsradie",
                ["Row Snapping"] = "Radfästning", ["Auto-Aligns (Hold Shift for Free)"] = "Autoanpassa rader (Håll Shift för fri)", ["Undo Batch (Refunds Seeds)"] = "Ångra Plantering (Återbetalar Frön)",
                ["Match Tool"] = "Som Verktyg", ["Cobblestone"] = "Gatsten", ["Dirt"] = "Jord", ["Original Grass"] = "Ursprungligt Gräs", ["Keep Existing"] = "Behåll befintlig", ["Single"] = "Enskild", ["or"] = "eller", ["Shape"] = "Form", ["Lock"] = "Lås", ["Shift"] = "Shift", ["None"] = "Ingen"
            }
        };

        /// <summary>
        /// Returns englishText translated into the active language. It returns englishText itself
        /// when the language is English, has no table, or has no entry for that exact text, so
        /// callers can always display the result and untranslated strings simply appear in English.
        /// Pass non-null text: in a non-English language Dictionary.TryGetValue throws
        /// ArgumentNullException for a null key, while in English the null is returned as is.
        /// </summary>
        public static string Localize(string englishText)
        {
            // Every call goes through the cached resolver, so UI code that repaints each frame can
            // call Localize freely. The language used changes only when that cache refreshes.
            string lang = GetActiveLanguage();
            // The ordinal "English" comparison matches because NormalizeLanguage and the fallback
            // paths return exactly that string. Example: with German active, Localize("Undo")
            // returns "Rückgängig", but Localize("undo") returns "undo" because the inner lookup
            // is case-sensitive.
            if (lang != "English" && Translations.TryGetValue(lang, out var dict))
                if (dict.TryGetValue(englishText, out string translation)) 
                    return translation;
            // Shared fall-through for English, a language without a table, and text without an
            // entry.
            return englishText;
        }

        /// <summary>Like <see cref="Localize(string)"/> but returns <paramref name="fallbackText"/> whenever the
        /// lookup yields the English source text unchanged.</summary>
        public static string Localize(string englishText, string fallbackText)
        {
            // Delegates to the one-argument overload, so it uses the same cached language and
            // exact-match lookup.
            string translated = Localize(englishText);
            // This uses string value equality, so the fallback also replaces translations that
            // happen to equal the English source. Example: with German active, Localize("Shift",
            // "X") returns "X" because the German entry for "Shift" is "Shift". With French
            // active, Localize("Angle", "X") also returns "X". In English, every call returns
            // fallbackText.
            return translated != englishText ? translated : fallbackText;
        }
    }
}
