/*
 * Hosts the index in a window where menus and buttons start jobs that open, save, change or search
 * the index, and a list and a text view show what a search found. Jobs go through Run, which hands
 * the work to the Worker and turns a cancellation or an error into a status message or a message
 * box. A job asked for while another runs is dropped. The Worker reports back through the
 * IIndexObserver methods at the end of the class, which fill the status bar and answer progress
 * steps with false once Esc or Cancel has set _cancelRequested. Searches are kept in a history,
 * and the current search decides what the list shows and which hits the text view marks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Explorer.Model;
using Indexer.Engine;
using static Indexer.Engine.Index;

namespace Indexer.Gui
{
    /// <summary>
    /// The main window. Every long job on the index runs through its Worker, which keeps the window
    /// painting and forwards the index's counts and progress to this observer. Searches are kept in
    /// a SearchHistory, and the selected document is shown with its hits marked.
    /// </summary>
    public class MainForm : Form, IIndexObserver
    {
        /// <summary>
        /// This filter is shared by the open and save dialogs for index files.
        /// </summary>
        private const string IndexFileFilter = "Index files (*.idx)|*.idx|All files (*.*)|*.*";
        /// <summary>
        /// Both kinds of slash count as folder separators when a result path is split into a name
        /// and a folder.
        /// </summary>
        private static readonly char[] Separators = { '\\', '/' };

        private Worker _worker;
        private Index _index;
        /// <summary>
        /// Set by the constructor and used once, when the window is first shown.
        /// </summary>
        private string _startFileName;
        /// <summary>
        /// Set by Esc, by Cancel, or by a close attempt during a job. Run clears it before each
        /// job, and ShowProgress and InterruptRequested report it.
        /// </summary>
        private bool _cancelRequested;
        private SearchHistory _history = new SearchHistory();
        /// <summary>
        /// The search shown in the list, or null. A combined search builds on its query, and Back
        /// and Forward move from its place in the history.
        /// </summary>
        private Search _current;
        // The handle of each row of the results list.
        private List<int> _handles = new List<int>();

        private TextBox _phrase = new TextBox { Name = "phrase", Width = 220 };
        private CheckBox _caseSensitive = new CheckBox { Name = "caseSensitive", Text = "Case sensitive", AutoSize = true };
        private CheckBox _wholeWords = new CheckBox { Name = "wholeWords", Text = "Whole words", AutoSize = true };
        private TextBox _masks = new TextBox { Name = "masks", Text = "*", Width = 90 };
        private ComboBox _historyList = new ComboBox { Name = "history", DropDownStyle = ComboBoxStyle.DropDownList, Width = 640 };
        private ListView _results = new ListView { Name = "results", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        private RichTextBox _view = new RichTextBox { Name = "view", Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
        private ToolStripStatusLabel _documentsLabel = new ToolStripStatusLabel();
        private ToolStripStatusLabel _foundLabel = new ToolStripStatusLabel();
        private ToolStripStatusLabel _messageLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Hidden until a job opens progress.
        /// </summary>
        private ToolStripProgressBar _progressBar = new ToolStripProgressBar { Visible = false };

        public MainForm(string fileName)
        {
            _startFileName = fileName;
            // The Worker reports back to this form, which is why the form implements
            // IIndexObserver.
            _worker = new Worker(this);
            ClientSize = new Size(960, 660);
            // KeyPreview lets the form see Esc before the focused control does, so Esc cancels a
            // job wherever the focus is.
            KeyPreview = true;
            BuildWindow();
            UpdateTitle();

            // Opening waits until the window is shown. When there is no start file, or opening it
            // fails, _index is still null and a new empty index is made.
            Shown += delegate
            {
                if (_startFileName != null)
                    OpenIndex(_startFileName);
                if (_index == null)
                    NewIndex();
            };
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                    _cancelRequested = true;
            };
            // While a job runs, closing is refused and the job is asked to stop instead, so the
            // user must close again once it has ended. When no job runs, a modified index is
            // offered for saving first.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (_worker.IsBusy)
                {
                    _cancelRequested = true;
                    e.Cancel = true;
                }
                else if (!ConfirmDrop())
                    e.Cancel = true;
            };
            // ReplaceIndex(null) clears the searches and disposes the index before the Worker that
            // the index was built on is disposed.
            FormClosed += delegate
            {
                ReplaceIndex(null);
                _worker.Dispose();
            };
        }

        private void BuildWindow()
        {
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem("&File", null,
                Item("&New index", Keys.Control | Keys.N, delegate { NewIndex(); }),
                Item("&Open...", Keys.Control | Keys.O, delegate { OpenIndex(); }),
                Item("&Save", Keys.Control | Keys.S, delegate { Save(); }),
                Item("Save &as...", Keys.None, delegate { SaveAs(); }),
                new ToolStripSeparator(),
                Item("&Properties", Keys.None, delegate { ShowProperties(); }),
                new ToolStripSeparator(),
                Item("E&xit", Keys.None, delegate { Close(); })));
            menu.Items.Add(new ToolStripMenuItem("&Index", null,
                Item("Add &folder...", Keys.None, delegate { AddFolder(); }),
                Item("Add f&iles...", Keys.None, delegate { AddFiles(); }),
                Item("&Mount zip...", Keys.None, delegate { MountZip(); }),
                new ToolStripSeparator(),
                Item("&Update", Keys.F5, delegate { ChangeIndex("Update", delegate { _index.Update(); }); }),
                Item("&Rebuild", Keys.None, delegate { ChangeIndex("Rebuild", delegate { _index.Rebuild(); }); })));
            menu.Items.Add(new ToolStripMenuItem("Hi&story", null,
                Item("&Back", Keys.Alt | Keys.Left, delegate { GoTo(_history.IndexOf(_current) - 1); }),
                Item("&Forward", Keys.Alt | Keys.Right, delegate { GoTo(_history.IndexOf(_current) + 1); }),
                Item("&Clear", Keys.None, delegate { ClearHistory(); })));

            FlowLayoutPanel searchPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            Button search = SearchButton("search", "Search", SetCombineMode.None);
            searchPanel.Controls.AddRange(new Control[] {
                new Label { Text = "Find", AutoSize = true, Anchor = AnchorStyles.Left }, _phrase, _caseSensitive, _wholeWords,
                new Label { Text = "in files", AutoSize = true, Anchor = AnchorStyles.Left }, _masks,
                search, SearchButton("and", "And", SetCombineMode.And), SearchButton("or", "Or", SetCombineMode.Or),
                SearchButton("andNot", "And not", SetCombineMode.AndNot), Button("cancel", "Cancel", delegate { _cancelRequested = true; }) });
            // The flow break after Cancel puts the history row on a line of its own.
            searchPanel.SetFlowBreak(searchPanel.Controls[searchPanel.Controls.Count - 1], true);
            searchPanel.Controls.AddRange(new Control[] {
                new Label { Text = "History", AutoSize = true, Anchor = AnchorStyles.Left }, _historyList,
                Button("back", "<", delegate { GoTo(_history.IndexOf(_current) - 1); }),
                Button("forward", ">", delegate { GoTo(_history.IndexOf(_current) + 1); }) });
            // Enter presses Search, which starts a new search instead of combining with the
            // current one.
            AcceptButton = search;
            // SelectionChangeCommitted fires only for the user's own choice, not when ShowSearch
            // sets SelectedIndex, so refilling the list does not call GoTo again.
            _historyList.SelectionChangeCommitted += delegate { GoTo(_historyList.SelectedIndex); };

            _results.Columns.Add("Name", 240);
            _results.Columns.Add("Folder", 480);
            _results.Columns.Add("Kind", 160);
            _results.SelectedIndexChanged += delegate { ShowSelectedDocument(); };

            // A horizontal split puts the results above and the document text below.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };
            split.Panel1.Controls.Add(_results);
            split.Panel2.Controls.Add(_view);

            StatusStrip status = new StatusStrip();
            status.Items.AddRange(new ToolStripItem[] { _documentsLabel, _foundLabel, _messageLabel, _progressBar });

            // Docking lays out the last added first, so the filling split goes in first.
            Controls.Add(split);
            Controls.Add(searchPanel);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;
        }

        /// <summary>
        /// A command runs once its menu has closed, so a job started from a menu leaves the mouse
        /// and the keys free for Cancel and Esc.
        /// </summary>
        private ToolStripMenuItem Item(string text, Keys keys, EventHandler click)
        {
            // The handler gets the form, not the menu item, as its sender.
            return new ToolStripMenuItem(text, null, delegate { BeginInvoke(click, this, EventArgs.Empty); }) { ShortcutKeys = keys };
        }

        private static Button Button(string name, string text, EventHandler click)
        {
            Button result = new Button { Name = name, Text = text, AutoSize = true };
            result.Click += click;
            return result;
        }

        private Button SearchButton(string name, string text, SetCombineMode mode)
        {
            return Button(name, text, delegate { Find(mode); });
        }

        /// <summary>
        /// Wraps a delegate as a WorkItem, so Run can hand any block of code to the Worker.
        /// </summary>
        private class Job : WorkItem
        {
            private MethodInvoker _work;

            public Job(MethodInvoker work)
            {
                _work = work;
            }

            public override void DoWork()
            {
                _work();
            }
        }

        /// <summary>
        /// Runs a job on the Worker. Jobs don't nest: one asked for while another runs is ignored.
        /// An error shows in a message box and a cancelled job says so; true when the job ran to
        /// its end.
        /// </summary>
        private bool Run(string title, MethodInvoker work)
        {
            // The Worker keeps the window painting during a job, so clicks can reach this point
            // while a job runs; such a request is dropped.
            if (_worker.IsBusy)
                return false;

            // Cleared first, so an Esc pressed before this job does not stop it at its first
            // progress step.
            _cancelRequested = false;
            try
            {
                _worker.Execute(new Job(work));
                // A finished job clears the status text that its progress left behind.
                _messageLabel.Text = null;
                return true;
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException comes from a progress step that answered false, for
                // example after Esc; a cancelled job leaves only a status message.
                _messageLabel.Text = title + " cancelled";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The result is false for a cancelled job and for a failed one.
            return false;
        }

        private void UpdateTitle()
        {
            string name = _index == null || _index.FileName == null ? "new index" : _index.FileName;
            Text = "Indexer - " + name;
        }

        /// <summary>
        /// Drops the current index, with its searches, for another one.
        /// </summary>
        private void ReplaceIndex(Index index)
        {
            // The history goes first, because its result lists hold handles into the index being
            // dropped.
            ClearHistory();
            if (_index != null)
                _index.Dispose();
            _index = index;
            UpdateTitle();
            // A null index, as when the window closes, leaves the documents label unchanged.
            if (_index != null)
                DocumentCountChanged(_index.DocumentsCount);
        }

        /// <summary>
        /// A modified index is offered for saving; false when the user keeps it.
        /// </summary>
        private bool ConfirmDrop()
        {
            if (_index == null || !_index.Modified)
                return true;

            // The user is asked only when the index has changes.
            switch (MessageBox.Show(this, "Save the changes to the index?", Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes:
                    // Yes saves the index. If that save is cancelled or fails, the index is kept
                    // and the caller's action stops.
                    return Save();
                case DialogResult.No:
                    return true;
                default:
                    // Cancel, or closing the box, keeps the index.
                    return false;
            }
        }

        private void NewIndex()
        {
            // The new index is built inside the job and replaces the current one only when the job
            // completes, so a cancelled or failed creation keeps the old index.
            Index index = null;
            if (ConfirmDrop() && Run("New index", delegate
                {
                    index = new Index(_worker);
                    index.Initialized(true);
                    index.Prepare();
                }))
                ReplaceIndex(index);
        }

        private void OpenIndex()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = IndexFileFilter })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenIndex(dialog.FileName);
        }

        private void OpenIndex(string fileName)
        {
            Index index = null;
            if (ConfirmDrop() && Run("Open", delegate
                {
                    // As in NewIndex, the current index stays in place until this job succeeds.
                    index = new Index(_worker, fileName);
                    index.Initialized(true);
                    index.Prepare();
                }))
                ReplaceIndex(index);
        }

        private bool Save()
        {
            // An index that has never been saved has no file name, so saving falls back to asking
            // for one.
            if (_index.FileName == null)
                return SaveAs();

            // This returns true only when the job completes, and ConfirmDrop relies on that to
            // decide whether the index can be dropped.
            return Run("Save", delegate { _index.Save(); });
        }

        private bool SaveAs()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = IndexFileFilter })
            {
                // The job runs only after the dialog returns OK. The title is refreshed only after
                // a successful save, so it shows the index's file name.
                if (dialog.ShowDialog(this) != DialogResult.OK
                    || !Run("Save", delegate { _index.SaveAs(dialog.FileName); }))
                    return false;
            }
            UpdateTitle();
            return true;
        }

        private void AddFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ChangeIndex("Add folder", delegate { _index.Add(dialog.SelectedPath); });
        }

        private void AddFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ChangeIndex("Add files", delegate { _index.Add(dialog.FileNames); });
        }

        private void MountZip()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Filter = "Zip files (*.zip)|*.zip" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ChangeIndex("Mount zip", delegate { _index.Mount(dialog.FileNames); });
        }

        /// <summary>
        /// Document handles change with the index, so the searches made before are dropped.
        /// </summary>
        private void ChangeIndex(string title, MethodInvoker work)
        {
            // Checked before ClearHistory, so a request made during a job neither runs nor drops
            // the history.
            if (_worker.IsBusy)
                return;

            // The history is cleared before the job starts, so it stays cleared whatever the job's
            // outcome.
            ClearHistory();
            int count = 0;
            // The count is read inside the job and shown only when the job completes.
            if (Run(title, delegate { work(); count = _index.DocumentsCount; }))
                DocumentCountChanged(count);
        }

        private void ShowProperties()
        {
            string text = null;
            // The figures are gathered inside a job, and the box appears only after that job
            // completes.
            if (Run("Properties", delegate
                {
                    // The format #,##0 groups thousands, so 1234567 shows as 1,234,567 with the
                    // current culture's separator.
                    text = string.Format("File: {0}\nSeeds: {1}\nMounts: {2}\nDocuments: {3:#,##0}\nWords: {4:#,##0} ({5:#,##0} letters)\n" +
                        "Documents size: {6:#,##0} bytes\nIndex size: {7:#,##0} bytes\nLast written: {8}",
                        _index.FileName ?? "(not saved)", string.Join("; ", _index.Seeds), string.Join("; ", _index.Mounts),
                        _index.DocumentsCount, _index.WordCount, _index.WordLetters, _index.DocumentsSize, _index.Size, _index.LastWriteTime);
                }))
                MessageBox.Show(this, text, "Properties");
        }

        /// <summary>
        /// Search starts a new search; And, Or and And not combine one with the current search. It
        /// goes into the history right after the current one and becomes the current one.
        /// </summary>
        private void Find(SetCombineMode mode)
        {
            string phrase = _phrase.Text;
            string masks = _masks.Text;
            bool caseSensitive = _caseSensitive.Checked;
            bool wholeWords = _wholeWords.Checked;
            Query query = Query.New(_current == null ? null : _current.Query, mode, phrase, caseSensitive, wholeWords, new StringFilter(masks));
            // A null query means there was no current search to combine with, as the message below
            // says.
            if (query == null)
            {
                _messageLabel.Text = "There is no search to combine with";
                return;
            }

            DocumentCollection results = null;
            // A search that is cancelled or fails adds nothing to the history.
            if (!Run("Search", delegate { results = _index.Execute(query); }))
                return;

            Search search = new Search(query, masks, results) { CaseSensitive = caseSensitive, WholeWords = wholeWords, Phrase = phrase };
            // The list's selection is stored in the search being left, so going back to that
            // search restores it.
            if (_current != null)
                _current.SetSelectionFromListView(_results);
            _history.InsertAfter(search, _current);
            ShowSearch(search);
        }

        private void GoTo(int index)
        {
            // An index out of range, such as Back at the first search, Forward at the last or a
            // selection of -1, does nothing; during a job the list also stays as it is.
            if (index < 0 || index >= _history.Count || _worker.IsBusy)
                return;

            if (_current != null)
                _current.SetSelectionFromListView(_results);
            ShowSearch(_history[index]);
        }

        private void ClearHistory()
        {
            _history.Clear();
            ShowSearch(null);
        }

        /// <summary>
        /// Lists a search's documents with their name, folder and kind, and its selected rows.
        /// </summary>
        private void ShowSearch(Search search)
        {
            // _current is set before the list is refilled, and _handles is rebuilt alongside the
            // rows, so the handle of row i is _handles[i].
            _current = search;
            _results.BeginUpdate();
            _results.Items.Clear();
            _handles.Clear();
            _view.Clear();
            if (search != null)
            {
                DocumentCollection results = search.Results;
                int index = 0;
                // The enumeration yields handles, while the indexer gives the path at a position,
                // so index counts up alongside the loop.
                foreach (int handle in results)
                {
                    string path = results[index];
                    // For C:\docs\a.txt the split falls at the last backslash, giving the name
                    // a.txt and the folder C:\docs. A path with no separator gives -1, so the
                    // whole path becomes the name and the folder is empty.
                    int split = path.LastIndexOfAny(Separators);
                    ListViewItem item = new ListViewItem(path.Substring(split + 1));
                    item.SubItems.Add(split < 0 ? "" : path.Substring(0, split));
                    item.SubItems.Add(results.GetItemKind(index).ToString());
                    _results.Items.Add(item);
                    _handles.Add(handle);
                    index++;
                }
                FoundDocumentCountChanged(results.Count);
            }
            else
                _foundLabel.Text = null;
            // The selection is restored after EndUpdate, once the rows exist.
            _results.EndUpdate();
            if (search != null)
                search.SetSelectionToListView(_results);

            // The history list is rebuilt on every change and then points at the search being
            // shown.
            _historyList.Items.Clear();
            for (int i = 0; i < _history.Count; i++)
                _historyList.Items.Add(_history[i].DisplayLabel);
            _historyList.SelectedIndex = _history.IndexOf(search);
        }

        /// <summary>
        /// Shows the indexed text of the one selected document, with every hit of the search marked.
        /// </summary>
        private void ShowSelectedDocument()
        {
            _view.Clear();
            // Text is shown only for a single selection, and not during a job, because reading it
            // goes through the index.
            if (_results.SelectedIndices.Count != 1 || _worker.IsBusy)
                return;

            string text;
            try
            {
                // _handles maps the selected row back to its document handle; a null reader means
                // the index holds no text for that document.
                using (TextReader reader = _index.CreateTextReader(_handles[_results.SelectedIndices[0]]))
                {
                    if (reader == null)
                    {
                        _messageLabel.Text = "This document's text is not indexed";
                        return;
                    }
                    text = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                // A read error goes to the status bar and leaves the view empty.
                _messageLabel.Text = ex.Message;
                return;
            }

            // Rows are lines as the search reads them, shown one to a line.
            List<int> lineStarts = new List<int>();
            StringBuilder shown = new StringBuilder();
            using (StringReader lines = new StringReader(text))
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    // lineStarts maps a row to its offset in the shown text. For ab\r\ncd the rows
                    // start at 0 and 3, because each line is followed by a single \n, which the
                    // RichTextBox counts as one character.
                    lineStarts.Add(shown.Length);
                    shown.Append(line).Append('\n');
                }
            }
            _view.Text = shown.ToString();

            // The hits are found again in the text just read, using the current search's query;
            // each hit gives a row, a column and a length.
            SearchResult[] hits = _index.Execute(_current.Query, text);
            if (hits == null)
                return;

            foreach (SearchResult hit in hits)
            {
                // Row and column become a text offset through lineStarts. For example, a hit at
                // row 1, column 1 in ab\ncd\n starts at 3 + 1 = 4.
                _view.Select(lineStarts[hit.Row] + hit.Column, hit.Length);
                _view.SelectionBackColor = Color.Yellow;
                _view.SelectionColor = Color.Red;
                _view.SelectionFont = new Font(_view.Font, FontStyle.Bold);
            }
            // The caret goes back to the first hit with an empty selection, and scrolling brings
            // that hit into view.
            _view.Select(lineStarts[hits[0].Row] + hits[0].Column, 0);
            _view.ScrollToCaret();
        }

        #region IIndexObserver Members

        public void DocumentCountChanged(int documentCount)
        {
            _documentsLabel.Text = string.Format("{0:#,##0} documents", documentCount);
        }

        public void FoundDocumentCountChanged(int documentCount)
        {
            _foundLabel.Text = string.Format("{0:#,##0} found", documentCount);
        }

        public void OpenProgress(string message, int count)
        {
            // Maximum is kept at 1 or more, so a count of 0 shows an empty bar of 0 out of 1.
            _progressBar.Maximum = Math.Max(count, 1);
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _messageLabel.Text = message;
        }

        public bool ShowProgress(int index)
        {
            // The value is clamped to 0..Maximum, because a ProgressBar throws on a value outside
            // its range; for example, 150 with a Maximum of 100 shows 100. The answer turns false
            // once a stop has been asked for.
            _progressBar.Value = Math.Max(0, Math.Min(index, _progressBar.Maximum));
            return !_cancelRequested;
        }

        public void ShowMessage(string message)
        {
            _messageLabel.Text = message;
        }

        public void CloseProgress()
        {
            _progressBar.Visible = false;
        }

        public bool InterruptRequested()
        {
            // This is the same flag that ShowProgress answers with, for callers that check it
            // without stepping.
            return _cancelRequested;
        }

        #endregion
    }
}
