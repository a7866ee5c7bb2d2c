/*
 * Keeps one keyboard key per GameCommand in arrays indexed by the command's integer value, and
 * answers every label, name and input query from them. Load fills the live table lazily: it clones
 * the defaults, overlays values saved in PlayerPrefs under "controls.<command>", then moves
 * clashing keys for a fixed list of unsaved commands. Binding, Label, Pressed, Held and SetBinding
 * all reach Load before reading keys, so the first such call builds the table. SetBinding and
 * ResetBindings write PlayerPrefs and raise Changed. FormatHint and FormatPrompt rewrite prompt
 * text so it shows the current keys.
 */
using System;
using System.Text.RegularExpressions;
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    ///     One source of truth for gameplay actions. Menu, prompts, robot-panel
    ///     onboarding, and machine configs all ask this class for labels/states.
    /// </summary>
    public static class GameControls
    {
        /// <summary>
        /// Raised after SetBinding saves a key and after ResetBindings. ResetSession clears all
        /// subscribers.
        /// </summary>
        public static event System.Action Changed;
        /// <summary>
        /// Entry i is read as the default key for (GameCommand)i, so this order must follow the
        /// enum. The repeated E, F, Space and R are pairs that SeparateContexts allows, or involve
        /// the unavailable Repair command.
        /// </summary>
        static readonly Key[] defaults =
        {
            Key.W, Key.S, Key.A, Key.D, Key.E, Key.G, Key.F, Key.F6,
            Key.LeftArrow, Key.RightArrow, Key.UpArrow, Key.DownArrow, Key.H,
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Escape, Key.C, Key.Space, Key.R,
            Key.LeftCtrl, Key.Space, Key.LeftShift, Key.R, Key.Q, Key.E, Key.F,
            Key.Tab
        };
        /// <summary>
        /// English labels in the same enum order, translated through Loc.T by Name.
        /// </summary>
        static readonly string[] names =
        {
            "Move forward", "Move backward", "Move left", "Move right",
            "Interact / take", "Throw object", "Repair robot", "Retro / ASCII",
            "Previous station", "Next station", "Radio on", "Radio off",
            "Robot tuner", "Satellite 1", "Satellite 2", "Satellite 3",
            "Open settings", "Reset robot camera", "Robot handbrake",
            "Right overturned robot", "Crouch (hold)", "Jump (operator)",
            "Sprint (hold)", "Reload pistol", "Lean left (pistol)",
            "Lean right (pistol)", "Flashlight (operator)", "Toolbox (hold)"
        };
        /// <summary>
        /// Null until Load runs. After that it holds the live bindings that every query reads.
        /// </summary>
        static Key[] keys;

        /// <summary>
        /// Repair and the three satellite commands report unavailable. Pressed and Held return
        /// false for them, SetBinding refuses them, and clash checks ignore their keys.
        /// </summary>
        public static bool IsAvailable(GameCommand command)
        {
            return command != GameCommand.Repair && command != GameCommand.SatelliteOne &&
                   command != GameCommand.SatelliteTwo && command != GameCommand.SatelliteThree;
        }

        static void Load()
        {
            // The body runs only while keys is null. ResetBindings assigns keys directly, so the
            // resolver below does not run again after a reset.
            if (keys != null) { return; }
            keys = (Key[])defaults.Clone();
            for (var i = 0; i < keys.Length; i++)
            {
                // The preference key uses the enum name, for example "controls.Interact". If
                // nothing is saved, the default is returned.
                var raw = PlayerPrefs.GetInt("controls." + (GameCommand)i, (int)defaults[i]);
                // A saved int that is not a defined Key, or is Key.None, is ignored and the
                // default stays.
                if (Enum.IsDefined(typeof(Key), raw) && raw != (int)Key.None) { keys[i] = (Key)raw; }
            }

            // A clashing key is resolved inside this one source; menu, settings
            // and prompts never advertise stale keys. Saved user choices win and
            // are never overwritten by the resolver.
            var controlOwners = new[]
            {
                GameCommand.RobotCameraReset, GameCommand.RobotHandbrake, GameCommand.RobotRecover,
                GameCommand.Crouch, GameCommand.Jump, GameCommand.Sprint, GameCommand.Reload,
                GameCommand.LeanLeft, GameCommand.LeanRight, GameCommand.Flashlight, GameCommand.Toolbox
            };
            foreach (var owner in controlOwners)
            {
                // Commands the player has saved are left alone, as are commands whose key clashes
                // with nothing.
                if (PlayerPrefs.HasKey("controls." + owner) || !Occupied(keys[(int)owner], owner)) { continue; }
                // Scans Key values in enum order and takes the first one that no other command
                // uses. If every candidate is occupied, the clashing key stays.
                foreach (Key candidate in Enum.GetValues(typeof(Key)))
                {
                    if (candidate == Key.None || candidate == Key.Escape || Occupied(candidate, owner)) { continue; }
                    keys[(int)owner] = candidate;
                    break;
                }
            }
        }
        /// <summary>
        /// True when some other available command, not except, has this key and the two commands
        /// are not a SeparateContexts pair.
        /// </summary>
        static bool Occupied(Key key, GameCommand except)
        {
            for (var i = 0; i < keys.Length; i++)
            {
                if (!IsAvailable((GameCommand)i)) { continue; }
                if (i != (int)except && keys[i] == key && !SeparateContexts((GameCommand)i, except)) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Symmetric list of pairs that may share one key: Interact with either lean, Reload with
        /// RobotRecover, and Jump with RobotHandbrake. These are the E, R and Space pairs in the
        /// defaults.
        /// </summary>
        static bool SeparateContexts(GameCommand a, GameCommand b)
        {
            return a == GameCommand.Interact && (b == GameCommand.LeanLeft || b == GameCommand.LeanRight) ||
                   b == GameCommand.Interact && (a == GameCommand.LeanLeft || a == GameCommand.LeanRight) ||
                   a == GameCommand.Reload && b == GameCommand.RobotRecover ||
                   b == GameCommand.Reload && a == GameCommand.RobotRecover ||
                   a == GameCommand.Jump && b == GameCommand.RobotHandbrake ||
                   b == GameCommand.Jump && a == GameCommand.RobotHandbrake;
        }

        // Tracks the live crouch mode at NAME level so menu / settings /
        // prompts refresh without a restart when it's toggled.
        public static string Name(GameCommand command)
        {
            // Toolbox text is fixed per language here rather than taken from names.
            if (command == GameCommand.Toolbox) { return Loc.Russian ? "Тулбокс (удерживать)" : "Toolbox (hold)"; }
            if (command == GameCommand.Crouch && ComfortSettings.ToggleCrouch)
            {
                return Loc.Russian ? "Присед (нажатие)" : "Crouch (toggle)";
            }
            return Loc.T(names[(int)command]);
        }

        public static Key Binding(GameCommand command)
        {
            Load();
            return keys[(int)command];
        }

        /// Human label; maps a key's enum name to its on-keyboard legend.
        public static string Label(GameCommand command)
        {
            // Binding triggers Load, so Label is valid before any other call.
            var key = Binding(command);
            var text = key.ToString();
            string label;
            // Digit keys drop the prefix, so Digit1 becomes "1". Numpad keys get "NUM ", so
            // Numpad5 becomes "NUM 5".
            if (text.StartsWith("Digit", StringComparison.Ordinal)) { label = text.Substring(5); }
            else if (text.StartsWith("Numpad", StringComparison.Ordinal)) { label = "NUM " + text.Substring(6).ToUpperInvariant(); }
            else
            {
                switch (key)
                {
                    case Key.Escape: label = "ESC"; break;
                    case Key.LeftArrow: label = "LEFT"; break;
                    case Key.RightArrow: label = "RIGHT"; break;
                    case Key.UpArrow: label = "UP"; break;
                    case Key.DownArrow: label = "DOWN"; break;
                    case Key.LeftShift: label = "L SHIFT"; break;
                    case Key.RightShift: label = "R SHIFT"; break;
                    case Key.LeftCtrl: label = "L CTRL"; break;
                    case Key.RightCtrl: label = "R CTRL"; break;
                    // Any other key is its enum name uppercased, so Key.Tab shows as "TAB".
                    default: label = text.ToUpperInvariant(); break;
                }
            }
            // With lean controls active, Interact on a lean key shows "ALT+" before the key. For
            // example, the default E shared with LeanRight reads "ALT+E". This matches the
            // modifier check in Pressed.
            if (command == GameCommand.Interact && PlayerPistol.LeanControlsActive && SharedLeanKey(key)) { return "ALT+" + label; }
            return label;
        }

        static bool SharedLeanKey(Key key) { return key == Binding(GameCommand.LeanLeft) || key == Binding(GameCommand.LeanRight); }

        public static bool Pressed(GameCommand command)
        {
            if (!IsAvailable(command) || DeveloperConsole.BlockGameplayInput || Keyboard.current == null) { return false; }
            var key = Binding(command);
            // In the same shared-key case, Interact fires only while the interaction modifier is
            // held, so the key press goes to leaning instead.
            if (command == GameCommand.Interact && PlayerPistol.LeanControlsActive && !PlayerPistol.InteractionModifierHeld && SharedLeanKey(key)) { return false; }
            return Keyboard.current[key].wasPressedThisFrame;
        }

        public static bool Held(GameCommand command)
        {
            // Uses the same gates as Pressed, without the lean modifier rule.
            return IsAvailable(command) && !DeveloperConsole.BlockGameplayInput && Keyboard.current != null && Keyboard.current[Binding(command)].isPressed;
        }

        /// <summary>
        /// Each axis is -1, 0 or 1, and opposite keys cancel to 0. A diagonal such as (1,1) is
        /// clamped to length 1, which gives about (0.707,0.707).
        /// </summary>
        public static Vector2 Movement => Vector2.ClampMagnitude(new Vector2(
            (Held(GameCommand.Right) ? 1 : 0) - (Held(GameCommand.Left) ? 1 : 0),
            (Held(GameCommand.Forward) ? 1 : 0) - (Held(GameCommand.Backward) ? 1 : 0)), 1f);

        public static bool SetBinding(GameCommand command, Key key, out string message)
        {
            Load();
            // Checks run in order: availability, then a reserved key, then clashes. The first
            // failure sets message and leaves keys and PlayerPrefs untouched.
            if (!IsAvailable(command))
            {
                message = Loc.Russian ? "Действие недоступно." : "This action is unavailable.";
                return false;
            }
            if (key == Key.None || key == Key.Escape)
            {
                message = Loc.T("ESC is reserved for back / cancel.");
                return false;
            }
            for (var i = 0; i < keys.Length; i++)
            {
                // This is the same clash rule as Occupied. The message names the first conflicting
                // command in enum order.
                if (IsAvailable((GameCommand)i) && i != (int)command && keys[i] == key && !SeparateContexts((GameCommand)i, command))
                {
                    message = Loc.F("Already assigned: {0}.", Name((GameCommand)i));
                    return false;
                }
            }
            keys[(int)command] = key;
            // Once saved, this command's key is skipped by Load's resolver in later sessions.
            PlayerPrefs.SetInt("controls." + command, (int)key);
            PlayerPrefs.Save();
            Changed?.Invoke();
            message = Loc.F("Saved: {0}  [{1}]", Name(command), Label(command));
            return true;
        }

        public static void ResetBindings()
        {
            keys = (Key[])defaults.Clone();
            // Deletes the saved entry for every enum value, including unavailable commands.
            foreach (GameCommand command in Enum.GetValues(typeof(GameCommand))) { PlayerPrefs.DeleteKey("controls." + command); }
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// Make shorthand [E]/[G] prompts keyboard-independent while preserving
        /// the existing short labels.
        public static string FormatHint(string prompt)
        {
            if (string.IsNullOrEmpty(prompt)) { return prompt; }
            // Matches a token that is not inside brackets and not part of a word, followed by an
            // em or en dash. For example, "E — take" becomes "[E] take", where E is replaced with
            // the live Interact label.
            prompt = Regex.Replace(prompt,
                @"(?<![\w\[])(E|G|LMB|RMB|MMB|ЛКМ|ПКМ|СКМ|Scroll up|Колесо вверх|Hold mouse wheel|Зажать колёсико)\s*[—–]\s*",
                match =>
            {
                var key = match.Groups[1].Value;
                key = key == "E" ? Label(GameCommand.Interact) : key == "G" ? Label(GameCommand.Throw) :
                    key == "Hold mouse wheel" ? Label(GameCommand.Toolbox) + " HOLD" :
                    key == "Зажать колёсико" ? "УДЕРЖ. " + Label(GameCommand.Toolbox) :
                    key.ToUpperInvariant();
                return "[" + key + "] ";
            });
            // Turns dashes left over after the bracketed replacements into commas or spaces.
            return prompt.Replace(" — ", ", ").Replace(" – ", ", ").Replace("—", " ").Replace("–", " ");
        }

        /// Keep remote/beacon copy honest even when it keeps richer physical-action
        /// language rather than the shorter E/G prompt button format.
        public static string FormatPrompt(string prompt)
        {
            // Swaps bracketed keys and fixed English phrases for live labels before FormatHint
            // runs. With the defaults, "WASD - DRIVE" becomes "W/A/S/D - DRIVE".
            return FormatHint(prompt.Replace("[E]", "[" + Label(GameCommand.Interact) + "]")
                .Replace("[H]", "[" + Label(GameCommand.RobotPanel) + "]")
                .Replace("WASD - DRIVE", Label(GameCommand.Forward) + "/" + Label(GameCommand.Left) + "/" + Label(GameCommand.Backward) + "/" + Label(GameCommand.Right) + " - DRIVE")
                .Replace("1/2/3 - SATELLITE", Label(GameCommand.SatelliteOne) + "/" + Label(GameCommand.SatelliteTwo) + "/" + Label(GameCommand.SatelliteThree) + " - SATELLITE")
                .Replace(" H - TUNER", " [" + Label(GameCommand.RobotPanel) + "] - TUNER"));
        }

        /// <summary>
        /// Runs at subsystem registration before scenes load. This also happens in the editor with
        /// domain reload off, so bindings and subscribers from a previous play session are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession()
        {
            keys = null; Changed = null;
        }
    }
}
