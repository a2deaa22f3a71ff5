/*
 * WinForms tests that drive MainForm through its named controls. The constructor saves an index of
 * three files, opens the window on it and pumps messages until the title ends with the index file
 * name. The tests then type a phrase, press buttons with PerformClick and read the results list,
 * the history combo box and the text view. Dispose closes the window before deleting the folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Indexer.Engine;
using Indexer.Gui;
using Xunit;

namespace Indexer.Tests
{
    public class MainFormTests : IDisposable
    {
        private readonly Files _files = new Files();
        private readonly MainForm _form;

        public MainFormTests()
        {
            _files.Write("a.cs", "class Alpha\n{\n    int counter;\n}\n");
            _files.Write("b.txt", "alpha beta gamma\n");
            _files.Write("c.cs", "// Gamma delta\n");
            string fileName = Path.Combine(_files.Folder, "test.idx");
            using (Index index = IndexTests.NewIndex())
            {
                index.Add(_files.Folder);
                index.SaveAs(fileName);
            }

            _form = new MainForm(fileName);
            _form.Show();
            // The window is counted as loaded once its title ends with the index file name.
            Pump(() => _form.Text.EndsWith(fileName));
        }

        public void Dispose()
        {
            _form.Close();
            _files.Dispose();
        }

        /// <summary>
        /// Application.DoEvents runs the window's pending messages on this thread until the
        /// condition holds. The test fails after 20 seconds.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "the window did not get there");
                Application.DoEvents();
            }
        }

        private T Get<T>(string name) where T : Control
        {
            return Get<T>(_form, name);
        }

        private static T Get<T>(Form form, string name) where T : Control
        {
            // Searches child controls too and takes the first control with that name. It throws if
            // no control has the name.
            return (T)form.Controls.Find(name, true)[0];
        }

        private ListView Results
        {
            get { return Get<ListView>("results"); }
        }

        /// <summary>
        /// The button names used are "search", "and", "andNot" and "or".
        /// </summary>
        private void Find(string button, string phrase)
        {
            Get<TextBox>("phrase").Text = phrase;
            Get<Button>(button).PerformClick();
        }

        [Fact]
        public void AStartFileThatIsNoIndexShowsItsErrorAndTheWindowGoesOnWithANewIndex()
        {
            // notes.txt is text, not an index, so opening it brings up an error box.
            MainForm form = new MainForm(_files.Write("notes.txt", "alpha notes"));
            bool answered = false;
            using (Timer closer = new Timer { Interval = 50 })
                try
                {
                    // Each error box is answered as a user would.
                    closer.Tick += delegate
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList())
                        {
                            box.Close();
                            answered = true;
                        }
                    };
                    closer.Start();
                    form.Show();
                    // Waits until at least one error box has been closed.
                    Pump(() => answered);

                    Get<TextBox>(form, "phrase").Text = "alpha";
                    Get<Button>(form, "search").PerformClick();
                    // The window still works, and its search finds nothing in the new empty index.
                    Assert.Equal("Search for \"alpha\" returned no results", Get<ComboBox>(form, "history").Text);
                }
                finally
                {
                    form.Close();
                }
        }

        [Fact]
        public void SearchesCombineWithTheCurrentOneAndShowTheSelectedDocumentsHits()
        {
            // With no current search, And adds nothing to the history and shows no results.
            Find("and", "alpha");
            Assert.Empty(Get<ComboBox>("history").Items);
            Assert.Empty(Results.Items);

            Find("search", "alpha");
            Assert.Equal(new[] { "a.cs", "b.txt" }, new[] { Results.Items[0].Text, Results.Items[1].Text });
            // SubItems 1 and 2 hold the folder and the state of the document.
            Assert.Equal(_files.Folder, Results.Items[0].SubItems[1].Text);
            Assert.Equal("Indexed", Results.Items[0].SubItems[2].Text);

            Find("and", "gamma");
            // alpha {a.cs, b.txt} And gamma {b.txt, c.cs} leaves b.txt.
            Assert.Equal("b.txt", Assert.Single(Results.Items.Cast<ListViewItem>()).Text);
            Find("andNot", "beta");
            // Removing beta's b.txt leaves nothing.
            Assert.Empty(Results.Items);
            Find("or", "delta");
            Assert.Equal("c.cs", Assert.Single(Results.Items.Cast<ListViewItem>()).Text);
            // The history entry lists the And and Or phrases, without the AndNot phrase "beta".
            Assert.Equal("Search for \"alpha\",\"gamma\",\"delta\" returned 1 result", Get<ComboBox>("history").Text);

            // Selecting a row loads that document into the view and colors its hits.
            Results.Items[0].Selected = true;
            RichTextBox view = Get<RichTextBox>("view");
            Assert.Equal("// Gamma delta\n", view.Text);
            // Characters 3 to 7 are "Gamma", the hit of the gamma phrase, so they are red, while
            // the leading "//" is not.
            view.Select(3, 5);
            Assert.Equal(Color.Red, view.SelectionColor);
            view.Select(0, 2);
            Assert.NotEqual(Color.Red, view.SelectionColor);
        }

        [Fact]
        public void HistoryBringsBackEarlierResultsAndTheirSelectedRows()
        {
            Find("search", "alpha");
            Results.Items[1].Selected = true;
            Find("search", "delta");
            Assert.Equal(2, Get<ComboBox>("history").Items.Count);

            // Back restores the alpha results together with their selected row 1, b.txt, and its
            // text.
            Get<Button>("back").PerformClick();
            Assert.Equal(2, Results.Items.Count);
            Assert.Equal(new[] { 1 }, Results.SelectedIndices.Cast<int>());
            Assert.Equal("alpha beta gamma\n", Get<RichTextBox>("view").Text);

            // A new search goes in right after the current one.
            Find("search", "beta");
            // The history now holds alpha, beta and delta, so beta went in after alpha, the
            // current entry, and before delta.
            Assert.Equal(new[] { "Search for \"alpha\" returned 2 results", "Search for \"beta\" returned 1 result", "Search for \"delta\" returned 1 result" },
                Get<ComboBox>("history").Items.Cast<string>());

            Get<Button>("forward").PerformClick();
            Assert.Equal("c.cs", Assert.Single(Results.Items.Cast<ListViewItem>()).Text);
            // Forward from the last entry stays on it.
            Get<Button>("forward").PerformClick();
            Assert.Equal("c.cs", Results.Items[0].Text);
        }
    }
}
