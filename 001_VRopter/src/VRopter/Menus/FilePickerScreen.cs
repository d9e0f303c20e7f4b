/*
 * Lets the player pick a city or save file to start or load, in one of two modes. The first is a
 * single list merging the game's default folders. The second is a browse mode with a folder column
 * and a file column that walk drives and directories. Awake builds three fixed ten-row columns
 * once, and ShowColumns switches which rows and hit areas are live. List changes go through
 * Select, which clamps the selection, scrolls the window and calls Refresh to repaint the rows,
 * title, hint and buttons. Open acts on the active column's selected entry: it goes up, enters a
 * folder, or checks and loads a file before calling GameFlow.LoadCity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// A listbox over TMPro text on the menu4.tga board, with Open, Cancel and
    /// a Browse button that walks the folders.
    /// </summary>
    public class FilePickerScreen : MenuScreen
    {
        /// <summary>
        /// Awake copies this into kind, so changing it afterwards does not affect a picker already
        /// built.
        /// </summary>
        public static FilePickerKind pendingKind;

        enum EntryKind { File, Folder, Up }
        sealed class Entry
        {
            public string label;
            /// <summary>
            /// Otherwise the full path of a file or folder, or a drive root in the drive list.
            /// </summary>
            public string path;          // null marks "Up"
            public EntryKind kind;
        }
        /// <summary>
        /// A scrolling window of Rows slots over entries. top is the first entry shown and selected
        /// is an index into entries. The row widgets are reused for whatever entry sits at top +
        /// slot.
        /// </summary>
        sealed class Column
        {
            public readonly List<Entry> entries = new List<Entry>();
            public int selected, top;
            public readonly Image[] backdrops = new Image[Rows];
            public readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[Rows];
            /// <summary>
            /// Null when the column is empty, which makes Open do nothing.
            /// </summary>
            public Entry Selected => selected >= 0 && selected < entries.Count ? entries[selected] : null;
            public void SetVisible(bool visible)
            {
                for (int i = 0; i < Rows; i++)
                {
                    backdrops[i].gameObject.SetActive(visible);
                    labels[i].gameObject.SetActive(visible);
                }
            }
        }

        const int FrameX = 65, FrameY = 22;    // menu4.tga's centred panel, board space
        const int ListX = 62, ListY = 92, RowHeight = 24, Rows = 10, ListWidth = 393;
        /// <summary>
        /// The two halves plus the gap, 194 + 5 + 194 = 393, span the same width as the single
        /// ListWidth column.
        /// </summary>
        const int ColumnGap = 5, HalfWidth = 194;
        /// <summary>
        /// Two left clicks on the same row of the same column closer together than this count as
        /// Open.
        /// </summary>
        const float DoubleClickSeconds = 0.4f;

        static readonly Color RowLit = new Color32(40, 52, 60, 255);
        static readonly Color RowDim = new Color32(40, 52, 60, 90);
        static readonly Color Ink = new Color(0.08f, 0.08f, 0.1f);
        static readonly Color LitInk = new Color(0.86f, 0.95f, 0.6f);

        // Remembered between runs: the folder you last opened a file from.
        const string CityFolderKey = "VRopter.Picker.CityFolder";
        const string SaveFolderKey = "VRopter.Picker.SaveFolder";

        /// <summary>
        /// active is the column that the keyboard, the wheel and Open act on; it is set only to one
        /// of the other three.
        /// </summary>
        Column wide, folders, files, active;
        /// <summary>
        /// Indexed by BuildColumn's index argument: 0 for wide, 1 for folders, 2 for files.
        /// ShowColumns enables them by these indices.
        /// </summary>
        readonly List<PointerArea>[] columnAreas = { new List<PointerArea>(), new List<PointerArea>(), new List<PointerArea>() };
        TextMeshProUGUI title, hint;
        MenuButton openButton, browseButton;
        FilePickerKind kind;
        Column lastClickColumn;
        /// <summary>
        /// -1 means no pending first click, so the next click cannot complete a double-click.
        /// </summary>
        int lastClickRow = -1;
        float lastClickTime;

        // Browse mode: two columns, folders and files, walking the drives.
        bool browsing;
        string folder;    // null = the drive list

        /// <summary>
        /// The filter follows the kind: .sc2 cities for a new user game, .scu for an opened user
        /// game, .scc for anything else.
        /// </summary>
        string Pattern => kind switch { FilePickerKind.NewUser => "*.sc2", FilePickerKind.OpenUser => "*.scu", _ => "*.scc" };
        string FolderKey => kind == FilePickerKind.NewUser ? CityFolderKey : SaveFolderKey;
        string KindTitle => kind switch { FilePickerKind.NewUser => "New User Game", FilePickerKind.OpenUser => "Open User Game", _ => "Open Career Game" };

        void Awake()
        {
            BuildPage(true);
            kind = pendingKind;
            Page.SetAsLastSibling();    // the shell footer is part of the paged board

            RectTransform frame = HudUi.Node("Frame", Page, FrameX, FrameY, 510, 436);

            // The whole menu4.tga board.
            ArtPage look = OriginalArt.Load("menu4");
            // As a raycast target, the board catches pointer events anywhere over the panel.
            HudUi.Page(look, frame, 0, 0).raycastTarget = true;

            title = HudUi.Text("Title", frame, 105, 40, 305, 37, 20, new Color(0.86f, 0.9f, 1f), TextAlignmentOptions.Center);
            title.fontStyle = FontStyles.Bold;

            // One full-width column at rest; browse mode swaps in two halves and back.
            wide = BuildColumn(frame, "Row", ListX - 4, ListWidth, 0);
            // The folder column starts at the same x as the wide column and overlaps it;
            // ShowColumns keeps only one of the two layouts visible.
            folders = BuildColumn(frame, "Folder", ListX - 4, HalfWidth, 1);
            files = BuildColumn(frame, "File", ListX - 4 + HalfWidth + ColumnGap, HalfWidth, 2);

            hint = HudUi.Text("Hint", frame, 70, 300, 250, 28, 11, Ink);

            ArtPage buttons = OriginalArt.Load("button");
            openButton = new MenuButton(frame, buttons, 100, 28, 348, 364, "Open", Open, 14);
            new MenuButton(frame, buttons, 100, 28, 232, 364, "Cancel", Cancel, 14);
            browseButton = new MenuButton(frame, buttons, 100, 28, 116, 364, "Browse", ToggleBrowse, 14);
            // This must come after every column and button exists, since its Refresh writes to all
            // of them.
            ShowDefault();
        }

        Column BuildColumn(RectTransform frame, string name, float x, float width, int index)
        {
            var c = new Column();
            for (int i = 0; i < Rows; i++)
            {
                // Copied so each lambda captures its own row; capturing i would hand every handler
                // the loop's final value.
                int slot = i;
                c.backdrops[i] = HudUi.Rect($"{name} {i}", frame, RowLit,
                    x, ListY + RowHeight * i, width, RowHeight);
                c.labels[i] = HudUi.Text($"{name} label {i}", frame,
                    x + 4, ListY + RowHeight * i, width - 8, RowHeight, 15, Ink);
                c.labels[i].overflowMode = TextOverflowModes.Ellipsis;

                // The slot is the row on screen, so the click lands on top + slot;
                // one click subscription per slot, never cancelled.
                PointerArea area = HudUi.Area($"{name} hit {i}", frame, x, ListY + RowHeight * i, width, RowHeight);
                area.down = (_, button) => { if (button == PointerEventData.InputButton.Left) Click(c, c.top + slot); };
                area.up = (_, __) => { };
                columnAreas[index].Add(area);
            }
            return c;
        }

        void ShowColumns()
        {
            wide.SetVisible(!browsing);
            folders.SetVisible(browsing);
            files.SetVisible(browsing);
            foreach (PointerArea area in columnAreas[0]) area.gameObject.SetActive(!browsing);
            for (int b = 1; b < 3; b++)
                foreach (PointerArea area in columnAreas[b]) area.gameObject.SetActive(browsing);
        }

        void ShowDefault()
        {
            browsing = false;
            folder = null;
            // Rebuilt from disk on every return from browsing.
            wide.entries.Clear();
            // New users list the saved cities first, the others their saves first.
            if (kind == FilePickerKind.NewUser)
            {
                AddFiles(GameFiles.SavedCities); AddFiles(GameFiles.Cities);
            }
            else
            {
                AddFiles(GameFiles.Saves); AddFiles(GameFiles.SavedCities);
            }
            // A name met twice keeps the first.
            active = wide;
            ShowColumns();
            // The scroll is reset first so that selecting entry 0 needs no scrolling.
            wide.top = 0;
            Select(wide, 0);
        }

        void AddFiles(string from)
        {
            // A missing folder adds nothing instead of throwing.
            if (!Directory.Exists(from)) return;
            // The comparison is on the label, ignoring case, so a file from the second folder is
            // dropped whenever its label matches one already listed, even when the paths differ.
            // Each check scans the whole list.
            foreach (string file in Files(from))
                if (!wide.entries.Any(e => string.Equals(e.label, LabelOf(file), StringComparison.OrdinalIgnoreCase)))
                    wide.entries.Add(new Entry { label = LabelOf(file), path = file, kind = EntryKind.File });
        }

        /// <summary>
        /// Names containing a tilde are dropped in both modes. The sort is case-insensitive on the
        /// full path, which within one folder means by name.
        /// </summary>
        IEnumerable<string> Files(string from) =>
            Directory.GetFiles(from, Pattern)
                .Where(f => !Path.GetFileName(f).Contains('~'))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

        // SAVEN01.SC2.SCU lists as SAVEN01: the city's suffix stays out of the list.
        static string LabelOf(string file)
        {
            string label = Path.GetFileNameWithoutExtension(file);
            // label[..^4] cuts the last four characters and keeps the case of the rest.
            return label.ToUpperInvariant().EndsWith(".SC2") ? label[..^4] : label;
        }

        void ToggleBrowse()
        {
            if (browsing) { ShowDefault(); return; }
            string start = null;
            // Any failure reading the preference leaves start null, and the default folders below
            // are used instead.
            try { start = PlayerPrefs.GetString(FolderKey, ""); } catch (Exception) { }
            // A new user game starts in the cities folder. Otherwise it starts in the saves folder
            // if it exists, else in saved cities.
            if (string.IsNullOrEmpty(start) || !Directory.Exists(start))
                start = kind == FilePickerKind.NewUser ? GameFiles.Cities :
                    Directory.Exists(GameFiles.Saves) ? GameFiles.Saves : GameFiles.SavedCities;
            browsing = true;
            ShowColumns();
            if (!Browse(Directory.Exists(start) ? start : null))    // a moved or lost drive starts the column at the drives
                Browse(null);
        }

        // Navigation never disposes an entry's own PointerArea -- only the
        // selection highlight changes -- so no subscription needs cancelling.
        bool Browse(string path)
        {
            // Kept so that the folder just left can be found and selected in the new listing.
            string previous = folder;
            var dirs = new List<Entry>();
            var fs = new List<Entry>();
            try
            {
                // A null path lists the drives, showing only those whose root exists.
                if (path is null)
                {
                    foreach (string drive in GameFolderScreen.LogicalDrives())
                        if (Directory.Exists(drive))
                            dirs.Add(new Entry { label = GameFolderScreen.DriveLabel(drive), path = drive, kind = EntryKind.Folder });
                }
                else
                {
                    // In a folder listing the Up entry comes first, with a null path.
                    dirs.Add(new Entry { label = "..", kind = EntryKind.Up });
                    foreach (DirectoryInfo d in new DirectoryInfo(path).GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                        if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                            dirs.Add(new Entry { label = d.Name + "\\", path = d.FullName, kind = EntryKind.Folder });
                    foreach (string file in Files(path))
                        fs.Add(new Entry { label = Path.GetFileName(file), path = file, kind = EntryKind.File });
                }
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or SecurityException)
            {
                hint.text = $"Can't open {path}: {x.Message}";
                return false;
            }
            folder = path;
            folders.entries.Clear();
            folders.entries.AddRange(dirs);
            files.entries.Clear();
            files.entries.AddRange(fs);
            folders.top = files.top = 0;
            // The file column's selection is reset without Select, because focus goes to the
            // folder column.
            files.selected = 0;
            active = folders;
            // Coming back up lands on the folder you came out of, not the top.
            int back = previous == null ? -1 : folders.entries.FindIndex(
                en => en.path != null && string.Equals(en.path.TrimEnd('\\', '/'), previous.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            Select(folders, back >= 0 ? back : 0);
            return true;
        }

        void Up()
        {
            if (!browsing || folder is null) return;
            string path = folder.TrimEnd('\\', '/');
            // A path of two characters or fewer, such as "C:" (or "/", which trims to ""), goes up
            // to the drive list instead of its parent.
            DirectoryInfo parent = path.Length <= 2 ? null : Directory.GetParent(path);
            // Browse's result is ignored here, so if the parent cannot be read, the view stays put
            // and only the hint changes.
            Browse(parent?.FullName);
        }

        void SwitchTo(Column column)
        {
            // Skipped outside browse mode and for an empty column, so Left, Right and Tab do
            // nothing in the single list, and focus never moves to a column with nothing to open.
            if (!browsing || column.entries.Count == 0) return;
            active = column;
            Refresh();
        }

        void Click(Column column, int index)
        {
            // A click on an empty row past the end does nothing and does not start a double-click.
            if (index < 0 || index >= column.entries.Count) return;
            // Clicking row 3 at 10.0 s and again at 10.3 s opens the entry; a second click at 10.5
            // s only reselects it.
            bool doubled = column == lastClickColumn && index == lastClickRow
                && Time.unscaledTime - lastClickTime < DoubleClickSeconds;
            lastClickColumn = column;
            lastClickRow = index;
            lastClickTime = Time.unscaledTime;
            active = column;
            Select(column, index);
            // Resetting the row means a third quick click starts a new pair instead of opening
            // again.
            if (doubled) { lastClickRow = -1; Open(); }    // double-click = Open
        }

        void Select(Column column, int index)
        {
            // An empty column keeps selected at 0. Otherwise the request is clamped and the window
            // scrolls to show it. With 25 entries, top 0 and selected 5, Page Down asks for 15.
            // That is in range, and top becomes 15 - 10 + 1 = 6, so entry 15 fills the bottom
            // slot.
            column.selected = column.entries.Count == 0 ? 0 : Mathf.Clamp(index, 0, column.entries.Count - 1);
            if (column.selected < column.top) column.top = column.selected;
            if (column.selected >= column.top + Rows) column.top = column.selected - Rows + 1;
            Refresh();
        }

        void Refresh()
        {
            if (browsing)
            {
                RefreshColumn(folders);
                RefreshColumn(files);
                string at = folder ?? "Drives";
                // A long path keeps its last 33 characters behind "...", which makes 36 characters
                // in all.
                title.text = at.Length > 36 ? "..." + at[^33..] : at;
                title.fontSize = 15;
                // Pattern[1..] drops the star, giving ".sc2", ".scu" or ".scc".
                hint.text = (folder != null && files.entries.Count == 0)
                    ? $"No {Pattern[1..]} files here"
                    : "Enter: open   Backspace: up   Left/Right: side";
                browseButton.label.text = "Back";
            }
            else
            {
                RefreshColumn(wide);
                title.text = KindTitle;
                title.fontSize = 20;
                hint.text = wide.entries.Count == 0 ? "No files found"
                    : kind == FilePickerKind.NewUser ? "Enter: start this city" : "Enter: open this game";
                browseButton.label.text = "Browse";
            }
            // Open is disabled whenever the focused column is empty.
            openButton.Enabled = active.entries.Count > 0;
        }

        void RefreshColumn(Column column)
        {
            for (int i = 0; i < Rows; i++)
            {
                int index = column.top + i;
                bool occupied = index < column.entries.Count;
                bool selected = occupied && index == column.selected;
                bool lit = selected && column == active;    // dim while the column is in the background
                // Only the selected row shows a backdrop; RowDim is the backdrop used when its
                // column is not active.
                column.backdrops[i].enabled = selected;
                column.backdrops[i].color = lit ? RowLit : RowDim;
                // Slots past the last entry are blanked, so shorter lists leave no old labels
                // behind.
                column.labels[i].text = occupied ? column.entries[index].label : "";
                column.labels[i].color = lit ? LitInk : Ink;
            }
        }

        void Open()
        {
            Entry entry = active.Selected;
            if (entry is null) return;
            if (entry.kind == EntryKind.Up) { Up(); return; }
            if (entry.kind == EntryKind.Folder) { Browse(entry.path); return; }
            string path = entry.path;
            if (kind == FilePickerKind.NewUser)
            {
                // Only a new user game checks the file's contents here. Saves go through
                // SaveGame.Load, whose non-null result is an error message shown in the hint.
                if (!CityFileCheck.IsCity(path)) { hint.text = SaveGame.Error(356, "File Error: Wrong type."); return; }
                RememberFolder(path);
                // The session gets the city path before the city scene is loaded.
                Session.StartUserCity(path, true); GameFlow.LoadCity();
            }
            else
            {
                string error = SaveGame.Load(path);
                if (error != null) { hint.text = error; return; }
                RememberFolder(path);
                GameFlow.LoadCity();
            }
        }

        // Only a file opened while browsing remembers its folder.
        void RememberFolder(string file)
        {
            if (!browsing) return;
            // Failures saving the preference are ignored; the chosen file opens anyway.
            try { PlayerPrefs.SetString(FolderKey, Path.GetDirectoryName(file)); PlayerPrefs.Save(); }
            catch (Exception) { }
        }

        void Cancel() => MenuScene.Instance.ShowMain();

        void Update()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                // Moves one row for each frame in which the wheel turned, whatever the amount.
                if (scroll > 0) Select(active, active.selected - 1);
                else if (scroll < 0) Select(active, active.selected + 1);
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Only the first matching key in this chain acts each frame. In the single list, Left,
            // Right and Tab reach SwitchTo, which ignores them.
            if (keyboard.upArrowKey.wasPressedThisFrame) Select(active, active.selected - 1);
            else if (keyboard.downArrowKey.wasPressedThisFrame) Select(active, active.selected + 1);
            else if (keyboard.pageUpKey.wasPressedThisFrame) Select(active, active.selected - Rows);
            else if (keyboard.pageDownKey.wasPressedThisFrame) Select(active, active.selected + Rows);
            else if (keyboard.homeKey.wasPressedThisFrame) Select(active, 0);
            else if (keyboard.endKey.wasPressedThisFrame) Select(active, active.entries.Count - 1);
            else if (keyboard.leftArrowKey.wasPressedThisFrame) SwitchTo(folders);
            else if (keyboard.rightArrowKey.wasPressedThisFrame) SwitchTo(files);
            else if (keyboard.tabKey.wasPressedThisFrame) SwitchTo(active == files ? folders : files);
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) Open();
            else if (keyboard.backspaceKey.wasPressedThisFrame) Up();
            else if (keyboard.escapeKey.wasPressedThisFrame) Cancel();
        }
    }
}
