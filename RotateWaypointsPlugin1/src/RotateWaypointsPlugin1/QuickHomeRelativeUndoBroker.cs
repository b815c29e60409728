using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using MissionPlanner;                 // MainV2
using MissionPlanner.GCSViews;        // FlightPlanner
using MissionPlanner.WaypointUndo;    // WaypointGenerationUndoBroker, UnitState
using RotateWaypointsPlugin;          // UndoGateway

using MissionPlanner.Utilities;
using QuantumUndo;                    // QuantumUndoEngine<TState>, LambdaOp<TState>, CoalesceKey

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Provides undo/redo support for moving the vehicle's HOME position by writing
    /// the old or new HOME values into FlightPlanner's HOME textboxes.
    /// </summary>
    public static class QuickHomeRelativeUndoBroker
    {
        /// <summary>
        /// Captures the current HOME (lat, lon, alt) from FlightPlanner's textboxes.
        /// Returns false if capture fails.
        /// </summary>
        public static bool TryCaptureCurrentHome(out double lat, out double lon, out double alt)
        {
            // Failure paths leave all three outputs at zero.
            lat = 0.0; lon = 0.0; alt = 0.0;
            try
            {
                var fp = MainV2.instance?.FlightPlanner as FlightPlanner;
                if (fp == null) return false;

                var tb = FindHomeTextBoxes(fp);
                if (tb.Item1 == null || tb.Item2 == null) return false;

                var ci = CultureInfo.InvariantCulture;
                var latStr = NormalizeNumberString(tb.Item1.Text);
                var lngStr = NormalizeNumberString(tb.Item2.Text);
                var altStr = tb.Item3 != null ? NormalizeNumberString(tb.Item3.Text) : "0";

                if (!double.TryParse(latStr, NumberStyles.Any, ci, out lat)) return false;
                if (!double.TryParse(lngStr, NumberStyles.Any, ci, out lon)) return false;
                // Altitude is optional: an unparseable altitude becomes 0 and the capture still
                // succeeds, while lat and lon must parse.
                if (!double.TryParse(altStr, NumberStyles.Any, ci, out alt)) alt = 0.0;

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Registers an undoable/redoable move-HOME step on the SHARED quantum-undo engine.
        /// The engine is obtained from the main UndoGateway broker,
        /// so all undo/redo stays on one timeline.
        /// </summary>
        public static bool RegisterMoveHomeStep(
            double oldLat, double oldLon, double oldAlt,
            double newLat, double newLon, double newAlt)
        {
            try
            {
                var fp = MainV2.instance?.FlightPlanner as FlightPlanner;
                if (fp == null) return false;

                var tb = FindHomeTextBoxes(fp);
                // Lat and lon boxes are required before any step is registered; the alt box may be
                // absent, and writes then skip it.
                if (tb.Item1 == null || tb.Item2 == null) return false;

                var engine = TryGetSharedQuantumEngine();
                if (engine == null) return false;

                // Build a unit-state operation that writes "home" to the FlightPlanner textboxes
                // and names it so HistoryEntry labels are meaningful in the UI.
                var state = new UnitState();
                var key = "QuickHomeRelative:MoveHome";
                var label = "QuickHomeRelative:MoveHome";

                // We provide explicit undo/redo delegates because they're unit-state "home writes"
                LambdaOp<UnitState>.ActionRef<UnitState> onAction = (ref UnitState _) =>
                {
                    // apply: write new HOME
                    WriteHomeText(fp, tb, newLat, newLon, newAlt);
                };

                // Factory for the inverse step: it writes the old HOME values through the same
                // textboxes. The inverse op's own undo factory returns null.
                System.Func<IReversibleOperation<UnitState>> undoAction = () =>
                {
                    // undo: write old HOME
                    return new LambdaOp<UnitState>(
                        label: label + ":undo",
                        key: CoalesceKey.Create(key),
                        doAction: (ref UnitState __) => { WriteHomeText(fp, tb, oldLat, oldLon, oldAlt); },
                        undoActionFactory: () => null,
                        tryCoalesce: (LambdaOp<UnitState> _, IReversibleOperation<UnitState> __, out IReversibleOperation<UnitState> merged) => { merged = null; return false; });
                };

                // Create the op and append via engine.Apply(...) to honor the engine graph.
                var op = new LambdaOp<UnitState>(
                    label: label,
                    key: CoalesceKey.Create(key),
                    doAction: onAction,
                    undoActionFactory: undoAction,
                    tryCoalesce: (LambdaOp<UnitState> _, IReversibleOperation<UnitState> __, out IReversibleOperation<UnitState> merged) =>
                    {
                        // Coalescing is refused even though every move shares one key, so each
                        // HOME move stays a separate undo step.
                        merged = null;
                        return false;
                    });


                // Let the same engine mutate its state so the History/Redo chain stays coherent.
                engine.Apply(op, ref state);
                return true;
            }
            catch { return false; }
        }

        // -------------------------
        // Shared engine access
        // -------------------------

        private static QuantumUndoEngine<UnitState> TryGetSharedQuantumEngine()
        {
            try
            {
                // Attaches the shared broker (without buttons) if none is attached yet.
                var handle = UndoGateway.EnsureAttached(false);
                var broker = handle?.Broker;
                if (broker == null) return null;
                return broker.GetEngineDirect();
            }
            catch { return null; }
        }

        // -------------------------
        // UI finding + writing helpers
        // -------------------------
        /// <summary>
        /// Attempts to locate the FlightPlanner HOME textboxes (lat, lon, alt)
        /// *in a version-agnostic way*:
        ///  1) Prefer strongly-typed fields if present (TXT_homelat/TXT_homelng/TXT_homealt)
        ///  2) Otherwise search the FlightPlanner control tree for TextBoxes whose Name
        ///     matches a list of known name variants.
        /// </summary>
        private static (TextBox, TextBox, TextBox) FindHomeTextBoxes(object fp)
        {
            TextBox latTB = null, lonTB = null, altTB = null;

            // Candidate names per field (ordered by the most common variants first).
            string[] latCandidates = { "TXT_homelat", "txt_homelat", "TXT_HomeLat", "txtHomeLat", "homelat" };
            string[] lonCandidates = { "TXT_homelng", "txt_homelng", "TXT_HomeLng", "txtHomeLng", "homelng" };
            string[] altCandidates = { "TXT_homealt", "txt_homealt", "TXT_HomeAlt", "txtHomeAlt", "homealt" };

            try
            {
                // 1) Prefer exact fields when available (compile-time safe check)
                if (fp is FlightPlanner fpx)
                {
#pragma warning disable CS0618
                    // Typed fields win; the control-tree search below only fills in a box that is
                    // still null.
                    latTB = fpx.TXT_homelat;
                    lonTB = fpx.TXT_homelng;
                    altTB = fpx.TXT_homealt;
#pragma warning restore CS0618
                }

                if (fp is Control root)
                {
                    if (latTB == null) latTB = FindTextboxByNames(root, latCandidates);
                    if (lonTB == null) lonTB = FindTextboxByNames(root, lonCandidates);
                    if (altTB == null) altTB = FindTextboxByNames(root, altCandidates);
                }
            }
            catch { /* ignore and fall through with whatever we found */ }

            return (latTB, lonTB, altTB);
        }

        private static bool NameIn(string name, string[] candidates)
        {
            if (string.IsNullOrEmpty(name) || candidates == null) return false;
            for (int i = 0; i < candidates.Length; i++)
                if (string.Equals(name, candidates[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static TextBox FindTextboxByNames(Control root, string[] names)
        {
            var stack = new Stack<Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                // The search is depth-first and returns the first TextBox whose name matches any
                // candidate, case-insensitively. Tree position, not candidate order, decides
                // between several matches.
                if (c is TextBox tb)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (string.Equals(tb.Name, names[i], StringComparison.OrdinalIgnoreCase))
                            return tb;
                    }
                }
                // Children are pushed in order, so the last child of each control is searched
                // first.
                foreach (Control ch in c.Controls) stack.Push(ch);
            }
            return null;
        }

        private static bool WriteHomeText(object fp, (TextBox, TextBox, TextBox) tb, double lat, double lon, double alt)
        {
            try
            {
                var ci = CultureInfo.InvariantCulture;
                // The "R" round-trip format writes each double so it parses back to the same
                // value, so undo restores exactly the numbers that were passed in.
                if (tb.Item1 != null) tb.Item1.Text = lat.ToString("R", ci);
                if (tb.Item2 != null) tb.Item2.Text = lon.ToString("R", ci);
                if (tb.Item3 != null) tb.Item3.Text = alt.ToString("R", ci);

                // A failed repaint is ignored, so the write still returns true once the text is
                // set.
                try
                {
                    tb.Item1?.Invalidate();
                    tb.Item2?.Invalidate();
                    tb.Item3?.Invalidate();
                }
                catch { }

                return true;
            }
            catch { return false; }
        }

        private static string NormalizeNumberString(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var span = s;
            int n = span.Length;
            var buf = new char[n];
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                char ch = span[i];
                if (ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n') continue;
                // Both the ASCII and the full-width comma become a decimal point, so a value typed
                // as "-35,25" parses as -35.25 under the invariant culture.
                if (ch == ',' || ch == '，') ch = '.';
                // Every other character is dropped, so "12.5 m" becomes "12.5"; letters other than
                // e/E and symbols such as a degree sign never reach the parser.
                if ((ch >= '0' && ch <= '9') || ch == '.' || ch == '-' || ch == '+' || ch == 'e' || ch == 'E') buf[j++] = ch;
            }
            // Text with no usable characters yields an empty string, which fails TryParse, so a
            // blank lat or lon makes the capture return false.
            return j > 0 ? new string(buf, 0, j) : string.Empty;
        }
    }
}
