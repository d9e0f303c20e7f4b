using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>The Mission Log: one list of entries, each with a type, the handful of fields that type
    /// needs, and the strings stored with it. Mission names, the entry texts and the page's buttons come
    /// from the string bank, so a remapped bank renames the log too. The log is persisted with the
    /// session through Serialize/Deserialize.</summary>
    public static class MissionLog
    {
        public const int Capacity = 500;
        public const int TrimAt = 499;   // the oldest TrimCount entries are dropped once the log reaches this
        public const int TrimCount = 100;

        // Entry types.
        public const int Text = 1;
        public const int StringEntry = 2;
        public const int CityChange = 3;
        public const int MissionStarted = 5;
        public const int MissionEnded = 6;
        public const int MissionCanceled = 7;
        public const int MissionPoints = 8;
        public const int MissionBucks = 9;
        public const int Advancement = 11;

        private const int FallbackEntryString = 533; // "Log Item: %ld %ld"
        private const int EnteredString = 534;       // "Entered City: %s, %s"
        private const int ExitedString = 535;        // "Exited City: %s"
        private const int StartedString = 536;       // "%s: Started %s%s", name, directly/delayed
        private const int EndedString = 537;         // "%s: Ended, Award: %ld Points, %ld Bucks"
        private const int CanceledString = 538;      // "%s: Canceled"
        private const int AdvancementString = 539;   // "Career Advancement, Award: %ld Bucks"
        private const int BucksString = 540;         // "%s: %s %ld Bucks", name, Awarded/Penalized
        private const int PointsString = 541;        // "%s: %s %ld Points"
        private const int DirectlyString = 548;      // "Directly "
        private const int DelayedString = 549;       // "Delayed"
        private const int MissionNameBase = 570;     // mission name: string 570+type
        private const int WeekdayBase = 500;         // weekday names, Monday=0..Sunday=6
        private const int MonthBase = 510;           // 12 month names, January=0..December=11

        /// <summary>One log entry. s1/s2 are the entry's stored strings (text, city fields, the mission's
        /// "directly"/"delayed" flags); a, b and c are the numeric fields of each entry kind, read back only
        /// by FormatBody.</summary>
        public sealed class Entry
        {
            public int type;
            public int sequence; // entries are logged one at a time, so this is the log's "date" order
            public int weekday, month, day, minutes;
            public int a, b, c;
            public string s1 = "", s2 = "";
            public int eventId = -1; // the mission event's id for the mission entries, -1 for the rest
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static int nextSequence;

        /// <summary>Every logged entry, oldest first.</summary>
        public static IReadOnlyList<Entry> Entries => entries;

        // A plain static list exists before any scene loads, so register the reset like the other mod
        // singletons do instead of trusting the first Clear() to come from a scene that already exists.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => Clear();

        /// <summary>Deletes every log entry and restarts the sequence count.</summary>
        public static void Clear()
        {
            entries.Clear();
            nextSequence = 0;
        }

        /// <summary>Drops the 100 oldest entries when full, stamps the date, appends.</summary>
        public static void Add(Entry entry)
        {
            // Trimming happens before appending, so the log never holds more than TrimAt entries
            // after an add: at 499 entries the 100 oldest go, leaving 399, and the new entry makes
            // 400. Capacity is never reached by Add.
            if (entries.Count >= TrimAt) entries.RemoveRange(0, Math.Min(TrimCount, entries.Count));
            StampNow(entry);
            // The sequence is assigned after StampNow and only here, so it rises by one per add
            // and keeps rising across trims; sorting by it restores insertion order even when two
            // entries share a date and minute.
            entry.sequence = nextSequence++;
            entries.Add(entry);
        }

        /// <summary>Logs a plain text entry.</summary>
        public static void AddText(string text) => Add(new Entry { type = Text, s1 = text });

        /// <summary>Logs an entry showing one string of the bank.</summary>
        public static void AddStringId(int stringId) => Add(new Entry { type = StringEntry, b = stringId });

        /// <summary>Logs entering or leaving a city.</summary>
        public static void AddCity(bool entered, string city, string level) =>
            Add(new Entry { type = CityChange, a = entered ? 0 : 1, s1 = city ?? "", s2 = level ?? "" });

        /// <summary>Logs a career advancement award.</summary>
        public static void AddAdvancement(int bucks) => Add(new Entry { type = Advancement, b = bucks });

        /// <summary>Logs a mission start, end, cancellation or award and returns the entry logged.</summary>
        public static Entry AddMission(int kind, int missionTextId, int eventId, int a, int b)
        {
            // The mission name id is stored as an offset from MissionNameBase, so MissionName adds
            // the base back; a text id of 573 is stored as 3 and shown as string 573.
            var entry = new Entry { type = kind, a = missionTextId - MissionNameBase, eventId = eventId };
            switch (kind)
            {
                case MissionStarted: // a/b = directlyOrDelayed {1,0}/{0,1} -> the "%s%s" filler words
                    // Start flags are kept as letters in s2: "D" when b is set (delayed), "d" when
                    // a is set (directly). FormatBody tests for each letter, so both words can
                    // appear, or neither.
                    entry.s2 = (b != 0 ? "D" : "") + (a != 0 ? "d" : "");
                    break;
                case MissionEnded: // a/b = points/bucks
                    // Points go to b and bucks to c, matching the order FormatBody passes them to
                    // the ended text.
                    entry.b = a; entry.c = b;
                    break;
                case MissionPoints: // a = string id ("Awarded"/"Penalized"), b = amount
                    // The Awarded/Penalized word is resolved now and stored in s1, so the saved
                    // entry keeps that text even if the bank changes later.
                    entry.s1 = GameStrings.Get(a, ""); entry.b = b;
                    break;
                case MissionBucks:
                    entry.s1 = GameStrings.Get(a, ""); entry.c = b;
                    break;
            }
            Add(entry);
            return entry;
        }

        /// <summary>Stamps the entry with today's date and the in-game time of day, or the clock's time of
        /// day when there is no TimeOfDay.</summary>
        private static void StampNow(Entry entry)
        {
            var now = DateTime.Now;
            // DayOfWeek counts Sunday as 0; adding 6 and taking mod 7 shifts it so Monday is 0 and
            // Sunday is 6, e.g. Sunday (0) becomes 6 and Monday (1) becomes 0.
            entry.weekday = ((int)now.DayOfWeek + 6) % 7; // Monday=0..Sunday=6, like the game's weekDay
            entry.month = now.Month - 1;
            entry.day = now.Day;
            var time = TimeOfDay.Instance;
            // Both sources are a fraction of a day, so multiplying by 1440 gives the minute of the
            // day: 0.5 becomes minute 720, which is 12:00.
            float tod = time != null ? time.time : (float)now.TimeOfDay.TotalDays;
            // The clamp keeps a time of exactly 1.0 or beyond inside the day, at 1439 (11:59 pm)
            // at most.
            entry.minutes = Mathf.Clamp(Mathf.FloorToInt(tod * 24f * 60f), 0, 1439);
        }

        /// <summary>"Weekday Month day, h:mm am/pm".</summary>
        public static string FormatDate(Entry e)
        {
            int hours = e.minutes / 60, mins = e.minutes % 60;
            string part = hours < 12 ? "am" : "pm";
            // Converts to a 12-hour clock: hour 0 shows as 12 am, hour 12 stays 12 pm, and hour 13
            // shows as 1 pm.
            int h = hours == 0 ? 12 : hours > 12 ? hours - 12 : hours;
            // The fallback name reverses the Monday-first shift: weekday 0 (Monday) becomes
            // DayOfWeek 1, and Sunday (6) wraps to 0.
            return GameStrings.Get(WeekdayBase + e.weekday, ((DayOfWeek)((e.weekday + 1) % 7)).ToString()) + " " +
                   GameStrings.Get(MonthBase + e.month, CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(e.month + 1)) + " " +
                   string.Format("{0}, {1}:{2:00} {3}", e.day, h, mins, part);
        }

        private static string MissionName(int missionType) => GameStrings.Get(MissionNameBase + missionType, "Unknown");
        /// <summary>
        /// The event id is appended only when one was given, so two runs of the same mission type
        /// show as separate labelled lines.
        /// </summary>
        private static string MissionLabel(Entry e) => MissionName(e.a) + (e.eventId != -1 ? " " + e.eventId : "");

        /// <summary>Date followed by the entry's text; the mission entries are "name number: text". Text is
        /// Sprintf-shaped: only %s and %ld placeholders occur, filled with already formatted values.</summary>
        public static string Format(Entry e) => FormatDate(e) + " " + FormatBody(e);

        /// <summary>The entry's text, one arm per entry type.</summary>
        public static string FormatBody(Entry e)
        {
            switch (e.type)
            {
                case Text:
                    return e.s1;
                case StringEntry:
                    return GameStrings.Get(e.b, "");
                case CityChange:
                    // A nonzero a marks an exit, as AddCity stores 1 for leaving; exits show only
                    // the city, without the level.
                    return e.a != 0 ? Sprintf(GameStrings.Get(ExitedString, "Exited City: %s"), e.s1)
                                    : Sprintf(GameStrings.Get(EnteredString, "Entered City: %s, %s"), e.s1, e.s2);
                case MissionStarted:
                    return Sprintf(GameStrings.Get(StartedString, "%s: Started %s%s"), MissionLabel(e),
                        e.s2.Contains("d") ? GameStrings.Get(DirectlyString, "Directly ") : "",
                        e.s2.Contains("D") ? GameStrings.Get(DelayedString, "Delayed") : "");
                case MissionEnded:
                    return Sprintf(GameStrings.Get(EndedString, "%s: Ended, Award: %ld Points, %ld Bucks"), MissionLabel(e), e.b.ToString(), e.c.ToString());
                case MissionCanceled:
                    return Sprintf(GameStrings.Get(CanceledString, "%s: Canceled"), MissionLabel(e));
                case MissionPoints:
                    return Sprintf(GameStrings.Get(PointsString, "%s: %s %ld Points"), MissionLabel(e), e.s1, e.b.ToString());
                case MissionBucks:
                    return Sprintf(GameStrings.Get(BucksString, "%s: %s %ld Bucks"), MissionLabel(e), e.s1, e.c.ToString());
                case Advancement:
                    return Sprintf(GameStrings.Get(AdvancementString, "Career Advancement, Award: %ld Bucks"), e.b.ToString());
                default:
                    return Sprintf(GameStrings.Get(FallbackEntryString, "Log Item: %ld %ld"), e.a.ToString(), e.b.ToString());
            }
        }

        private static string Sprintf(string format, params string[] args)
        {
            var sb = new StringBuilder();
            int next = 0;
            for (int i = 0; i < format.Length; i++)
            {
                // A '%' as the final character is copied as it is, since the check needs a
                // following character.
                if (format[i] == '%' && i + 1 < format.Length)
                {
                    // Placeholders take the arguments in order; any placeholder beyond the
                    // supplied arguments becomes empty text rather than throwing, and other '%'
                    // sequences are copied literally.
                    if (format[i + 1] == 's') { sb.Append(next < args.Length ? args[next++] : ""); i++; continue; }
                    if (format[i + 1] == 'l' && i + 2 < format.Length && format[i + 2] == 'd') // %ld
                    { sb.Append(next < args.Length ? args[next++] : ""); i += 2; continue; }
                }
                sb.Append(format[i]);
            }
            return sb.ToString();
        }

        /// <summary>The entries in log order.</summary>
        public static List<Entry> ByTime()
        {
            var sorted = new List<Entry>(entries);
            sorted.Sort((x, y) => x.sequence.CompareTo(y.sequence));
            return sorted;
        }

        /// <summary>The entries grouped by event id, in log order within a group. A null between id groups
        /// separates them.</summary>
        public static List<Entry> ByType()
        {
            var sorted = new List<Entry>(entries);
            // Ties on the event id fall back to the sequence, so each group stays in log order;
            // entries with no event (-1) sort ahead of all mission groups.
            sorted.Sort((x, y) => { int c = x.eventId.CompareTo(y.eventId); return c != 0 ? c : x.sequence.CompareTo(y.sequence); });
            var result = new List<Entry>(sorted.Count + 8);
            for (int i = 0; i < sorted.Count; i++)
            {
                // A null marker goes in wherever the event id changes, so the result can hold up
                // to one more item per group than the log; readers must skip nulls.
                if (i > 0 && sorted[i].eventId != sorted[i - 1].eventId) result.Add(null);
                result.Add(sorted[i]);
            }
            return result;
        }

        // Save layout version: first field (previous releases wrote the count), so an old save still loads
        // while new saves carry the event id.
        private const int SaveVersion = -2;

        public static byte[] Serialize()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // The version marker is written where older saves put the count; a real count is
                // never negative, so Deserialize can tell the two layouts apart.
                w.Write(SaveVersion);
                w.Write(entries.Count);
                foreach (var e in entries)
                {
                    w.Write(e.type); w.Write(e.sequence);
                    w.Write(e.weekday); w.Write(e.month); w.Write(e.day); w.Write(e.minutes);
                    w.Write(e.a); w.Write(e.b); w.Write(e.c);
                    w.Write(e.s1); w.Write(e.s2);
                    // The event id is written last in each record, matching the order Deserialize
                    // reads it in.
                    w.Write(e.eventId);
                }
                return ms.ToArray();
            }
        }

        public static void Deserialize(byte[] data)
        {
            // Clearing first means a failed or partial read never mixes saved entries with ones
            // from the current session.
            Clear();
            try
            {
                using (var br = new BinaryReader(new MemoryStream(data)))
                {
                    int count = br.ReadInt32();
                    // An old save starts directly with the count and has no event id per entry, so
                    // those entries keep the default of -1.
                    bool v2 = count == SaveVersion;
                    if (v2) count = br.ReadInt32();
                    // At most Capacity entries are loaded; any further records in the data are
                    // never read.
                    for (int i = 0; i < count && i < Capacity; i++)
                    {
                        entries.Add(new Entry
                        {
                            type = br.ReadInt32(), sequence = br.ReadInt32(),
                            weekday = br.ReadInt32(), month = br.ReadInt32(), day = br.ReadInt32(), minutes = br.ReadInt32(),
                            a = br.ReadInt32(), b = br.ReadInt32(), c = br.ReadInt32(),
                            s1 = br.ReadString(), s2 = br.ReadString()
                        });
                        if (v2) entries[i].eventId = br.ReadInt32();
                        // The next sequence continues past the highest saved one, so entries
                        // logged after a load sort after the loaded ones.
                        nextSequence = Math.Max(nextSequence, entries[i].sequence + 1);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("MissionLog: could not read the saved log: " + e.Message);
                // Any read error drops the whole log rather than keeping a partly read one.
                Clear();
            }
        }
    }

    /// <summary>Logs each city the player enters or leaves during a session. Installed after each scene
    /// load outside the menus.</summary>
    public static class MissionLogHooks
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Install runs after every scene load; the handler is removed before being added so
            // repeated loads never subscribe it twice.
            if (Menus.GameFlow.InMenu) return;
            GameEvents.OnCityLoaded -= OnCityLoaded;
            GameEvents.OnCityLoaded += OnCityLoaded;
        }

        private static void OnCityLoaded()
        {
            if (!Menus.Session.Active) return;
            MissionLog.AddCity(true, CityName(), LevelName());
        }

        /// <summary>Logs leaving the current city, with no level field.</summary>
        public static void LogExit()
        {
            if (Menus.Session.Active) MissionLog.AddCity(false, CityName(), "");
        }

        /// <summary>The city name: the current career city's, or the custom city file's name.</summary>
        private static string CityName()
        {
            // Outside a career the city name is taken from the city file's name without its folder
            // or extension.
            if (Menus.Session.Mode != Menus.SessionMode.Career) return Path.GetFileNameWithoutExtension(Menus.Session.CityFile);
            return Menus.Session.CurrentCareerCity.name;
        }

        /// <summary>The current career city's level name, "User Game" outside a career.</summary>
        private static string LevelName()
        {
            if (Menus.Session.Mode != Menus.SessionMode.Career) return "User Game";
            return Menus.Session.CurrentCareerCity.LevelName;
        }
    }

    /// <summary>The flat Mission Log page. Entries are sorted fresh each time the page opens, and each
    /// button sorts and redraws: "By Time" in log order, "By Type" grouped by mission. The page holds 15
    /// lines; Up/Down scroll by one line, PageUp/PageDown by a page, Home/End jump to the ends and the
    /// mouse wheel scrolls by three lines.</summary>
    public sealed class MissionLogPage : HangarPage
    {
        private const int PaperX = 66, PaperY = 80;
        private const int StripWidth = 24, StripCount = 21;
        private const int TextX = 84, TextY = 84, TextWidth = 470, LineHeight = 18;
        private const int VisibleLines = 15;
        private const int ByTimeString = 530, ByTypeString = 531, DoneString = 532;

        private RectTransform thumb;
        private GameObject paper;
        private readonly BitmapText[] lines = new BitmapText[VisibleLines];
        private List<MissionLog.Entry> shown = new List<MissionLog.Entry>();
        private bool byType;
        private int top;

        public MissionLogPage(HangarMenu menu) : base(menu) { }

        protected override void Build()
        {
            HudUi.Page(OriginalArt.Load("mssnlog"), Root);
            paper = HudUi.Node("Paper", Root, 0f, 0f, 640f, 480f).gameObject;
            var strip = OriginalArt.Load("msnlog_b");
            for (int i = 0; i < StripCount; i++) HudUi.Page(strip, paper.transform, PaperX + StripWidth * i, PaperY);
            for (int i = 0; i < lines.Length; i++)
                lines[i] = BitmapText.Create(paper.transform, "sans_m_4", TextX, TextY + i * LineHeight, TextWidth, LineHeight, BitmapFont.Align.Left);
            HudUi.Rect("Track", paper.transform, new Color(0f, 0f, 0f, 0.15f), 560f, 84f, 6f, 270f);
            thumb = HudUi.Rect("Thumb", paper.transform, new Color(0.25f, 0.25f, 0.3f, 0.8f), 560f, 84f, 6f, 20f).rectTransform;

            var tile = OriginalArt.Load("mssn_btn");
            new Menus.MenuButton(Root, tile, 100, 28, 80f, 380f, GameStrings.Get(ByTimeString, "By Time"), () => Sort(false));
            new Menus.MenuButton(Root, tile, 100, 28, 275f, 380f, GameStrings.Get(ByTypeString, "By Type"), () => Sort(true));
            new Menus.MenuButton(Root, tile, 100, 28, 470f, 380f, GameStrings.Get(DoneString, "Done"), menu.ShowHangar);
        }

        public override void OnShown() => Sort(false);

        private void Sort(bool grouped)
        {
            byType = grouped;
            shown = grouped ? MissionLog.ByType() : MissionLog.ByTime();
            top = 0;
            Redraw();
        }

        private void Redraw()
        {
            // With an empty list the whole paper, lines and scrollbar included, is hidden.
            paper.SetActive(shown.Count > 0);
            int range = Mathf.Max(0, shown.Count - VisibleLines);
            // Clamping here also catches the scroll input, which may push top past either end; End
            // sets a very large value and relies on this clamp to land on the last page.
            top = Mathf.Clamp(top, 0, range);
            for (int i = 0; i < lines.Length; i++)
            {
                int index = top + i;
                // Null group separators from ByType and slots past the end both show as blank
                // lines.
                lines[i].Text = index < shown.Count && shown[index] != null ? MissionLog.Format(shown[index]) : "";
            }
            float fraction = range == 0 ? 0f : (float)top / range;
            // The thumb moves over 250 units so that its 20-unit height stays inside the 270-unit
            // track: top at 84, bottom at 334 + 20 = 354.
            float thumbTravel = 250f; // track 84..354; the thumb is 20 of 270
            HudUi.Place(thumb, 560f, 84f + fraction * thumbTravel, 6f, 20f);
            thumb.gameObject.SetActive(range > 0);
        }

        public override void Tick(float dt)
        {
            int start = top;
            var mouse = Mouse.current;
            // Only the wheel's direction counts, so one scroll event moves three lines whatever
            // its size.
            if (mouse != null) { float wheel = mouse.scroll.ReadValue().y; if (wheel != 0f) top -= (int)Mathf.Sign(wheel) * 3; }
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.upArrowKey.wasPressedThisFrame) top--;
                if (keyboard.downArrowKey.wasPressedThisFrame) top++;
                if (keyboard.pageUpKey.wasPressedThisFrame) top -= VisibleLines;
                if (keyboard.pageDownKey.wasPressedThisFrame) top += VisibleLines;
                if (keyboard.homeKey.wasPressedThisFrame) top = 0;
                if (keyboard.endKey.wasPressedThisFrame) top = int.MaxValue / 2;
            }
            // Redraw runs only when the input changed top; it then clamps it, so pressing past an
            // end leaves top unchanged on the next frame.
            if (top != start) Redraw();
        }

        public override void OnEscape() => menu.ShowHangar();
    }
}
