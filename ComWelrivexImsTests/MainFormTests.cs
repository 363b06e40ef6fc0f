/*
 * Drives the main window end to end against the imstask test table and FakeIms. Open replaces the
 * window's ShowMessage and AskYesNo hooks, so every message lands in _messages and every question
 * gets _answer, and no modal dialog can block a test. Buttons are clicked by their text through a
 * recursive control walk. Rows are selected by the PlanLineId of the ImsTaskEntity in each row's
 * Tag, and Stored reads a task back from the database. The tests cover settings, sync, column
 * layout, completed-quantity edits, submission, deletion and the purge at startup.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Com.Welrivex.Ims.MainForm;
using Xunit;
using MainWindow = Com.Welrivex.Ims.MainForm.MainForm;

namespace ComWelrivexImsTests
{
    /// <summary>按 Program 的方式创建主窗体（Xvfb 下显示），对话框由测试代答。</summary>
    public class MainFormTests
    {
        /// <summary>
        /// Holds every message and question text in the order shown; tests check Last() or
        /// Single().
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// The reply to every yes/no question; tests change it before the action it should answer.
        /// </summary>
        private bool _answer = true;

        public MainFormTests()
        {
            // xUnit builds a new instance for each test, so the table is emptied before every
            // test.
            Db.Clear();
        }

        private MainWindow Open()
        {
            MainWindow form = new MainWindow();
            // Both hooks are replaced before Show, so anything the window reports or asks from
            // then on goes to the test instead of a dialog.
            form.ShowMessage = _messages.Add;
            form.AskYesNo = text => { _messages.Add(text); return _answer; };
            // Show makes the controls visible, which Button.PerformClick needs: on a button that
            // cannot be selected it does nothing.
            form.Show();
            return form;
        }

        private static void Click(Control parent, string text)
        {
            // First throws when no button carries that text, so a renamed button fails the test
            // instead of being skipped.
            All(parent).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Yields each control before its children, reaching buttons inside nested containers.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private static void Select(MainWindow form, params string[] lineIds)
        {
            // Called with no ids, this leaves no row selected.
            form._grid.ClearSelection();
            foreach (DataGridViewRow row in form._grid.Rows)
            {
                row.Selected = lineIds.Contains(((ImsTaskEntity)row.Tag).PlanLineId);
            }
        }

        private static ImsTaskEntity Stored(string lineId)
        {
            // Single also fails if a line was stored twice or not at all.
            return Db.Repo.GetAll().Single(t => t.PlanLineId == lineId);
        }

        [Fact]
        public void Load_ClampsNumbersAndFallsBackToDefaults()
        {
            // These are the values Load must give for the test config; AutoSubmit is off unless a
            // test turns it on in form._settings.
            AppSettings settings = AppSettings.Load();
            Assert.Equal(5, settings.PollSeconds);
            Assert.Equal(1000, settings.PageSize);
            Assert.Equal(24, settings.TaskCleanupHours);
            Assert.Equal(300, settings.TokenRefreshAheadSeconds);
            Assert.False(settings.AutoSubmit);
            Assert.Equal("Dev", AppSettings.ConnectionName);
        }

        [Fact]
        public void Settings_AreSavedToConfigAndApplied()
        {
            // SaveSettings rewrites this file, so its text is kept here and written back in
            // finally.
            string path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            string original = File.ReadAllText(path);
            MainWindow form = Open();
            try
            {
                AppSettings settings = AppSettings.Load();
                settings.PollSeconds = 45;
                // A blank AppId is saved anyway: the window applies the new settings, logs the
                // ImsAppId validation message, and a later Sync logs "IMS config invalid, skip
                // sync".
                settings.AppId = " ";
                form.SaveSettings(settings);
                Assert.Equal(45, AppSettings.Load().PollSeconds);
                Assert.Equal(45, form._settings.PollSeconds);
                Assert.Contains("缺少配置项 ImsAppId", form._logBox.Text);
                form.Sync();
                Assert.Contains("IMS 配置无效，跳过同步", form._logBox.Text);
            }
            finally
            {
                form.Close();
                File.WriteAllText(path, original);
                AppSettings.RefreshOnMono();
            }
        }

        [Fact]
        public void Sync_StoresNewPlanLinesAndAsksAboutMissingFields()
        {
            using (FakeIms ims = new FakeIms())
            {
                ims.Records.Add(FakeIms.Line("PO1", "L1", 10));
                ims.Records.Add(FakeIms.Line("PO1", "L2", 10, false));
                MainWindow form = Open();
                // With ConfirmMissingFields on and _answer false, L2 (missing thickness and
                // steelCoilB) is logged and skipped: "read 2, added 1", one grid row.
                form._settings.ConfirmMissingFields = true;
                _answer = false;
                form.Sync();
                Assert.Contains("PO1$L2 缺少生产字段：成品厚度(thickness)、下面板材质(steelCoilB)", form._logBox.Text);
                Assert.Contains("读取 2 条，新增 1 条", form._logBox.Text);
                Assert.Equal(1, form._grid.Rows.Count);
                Assert.Equal(10, Stored("L1").PlanQty);

                // Answering yes on the next sync stores L2; L1 is already stored, so the log again
                // says added 1, and the line now appears twice.
                _answer = true;
                form.Sync();
                Assert.Equal(2, Regex.Matches(form._logBox.Text, "读取 2 条，新增 1 条").Count);
                Assert.Equal(2, form._grid.Rows.Count);
                // The missing thickness is stored as 0.
                Assert.Equal(0, Stored("L2").Thickness);
                Assert.Equal(1, Stored("L2").HasMaleGroove);
                form.Close();
            }
        }

        [Fact]
        public void ColumnConfig_IsAppliedSavedAndReadBack()
        {
            // Deleting the file makes the window start from DefaultColumns; finally deletes it
            // again so later tests also get defaults.
            File.Delete(MainWindow.ColumnConfigPath);
            try
            {
                MainWindow form = Open();
                Assert.Equal(MainWindow.DefaultColumns().Select(c => c.Identifier), form._grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name));
                List<GridColumnConfig> columns = MainWindow.DefaultColumns();
                // CompletedQty moves to the front, gets the header "quantity" and width 150, and
                // PlanLineId is hidden; SaveColumnConfig writes this to ColumnConfigPath.
                GridColumnConfig qty = columns.Single(c => c.Identifier == "CompletedQty");
                columns.Remove(qty);
                columns.Insert(0, qty);
                qty.Name = "数量";
                qty.Width = 150;
                columns.Single(c => c.Identifier == "PlanLineId").Visible = false;
                form.SaveColumnConfig(columns);
                form.Close();

                // A new window rebuilds the grid from the saved file: order, header, width and
                // visibility come back, and CompletedQty stays editable.
                form = Open();
                DataGridViewColumn first = form._grid.Columns[0];
                Assert.Equal(new object[] { "CompletedQty", "数量", 150, false }, new object[] { first.Name, first.HeaderText, first.Width, first.ReadOnly });
                Assert.False(form._grid.Columns["PlanLineId"].Visible);
                form.Close();

                // An unparsable file gives the default column list rather than an exception.
                File.WriteAllText(MainWindow.ColumnConfigPath, "{ broken");
                Assert.Equal(MainWindow.DefaultColumns().Count, MainWindow.LoadColumnConfig().Count);
            }
            finally
            {
                File.Delete(MainWindow.ColumnConfigPath);
            }
        }

        [Fact]
        public void CompletedQty_IsSavedRefusedWhenInvalidAndFrozenAfterSubmit()
        {
            ImsTaskEntity open = Db.Task("L1");
            ImsTaskEntity submitted = Db.Task("L2", ImsTaskRepo.SubmitDone);
            Db.Repo.AddRange(new[] { open, submitted });
            MainWindow form = Open();
            DataGridViewRow row = form._grid.Rows.Cast<DataGridViewRow>().Single(r => ((ImsTaskEntity)r.Tag).Id == open.Id);
            row.Cells["CompletedQty"].Value = "7";
            // SaveCompletedQty parses the cell text and writes 7 to the database.
            form.SaveCompletedQty(row);
            Assert.Equal(7, Db.Repo.GetById(open.Id).CompletedQty);

            row.Cells["CompletedQty"].Value = "-1";
            // −1 is refused with "completed quantity must be an integer 0 or above", and the cell
            // is reset to the stored int 7, not the typed text.
            form.SaveCompletedQty(row);
            Assert.Equal("完成数量必须是 0 或以上的整数。", _messages.Last());
            Assert.Equal(7, row.Cells["CompletedQty"].Value);
            Assert.Equal(7, Db.Repo.GetById(open.Id).CompletedQty);

            _messages.Clear();
            // The same check runs through a real edit: ending the edit with "abc" shows the
            // message exactly once, leaves edit mode, and keeps 7 in both cell and database.
            form._grid.CurrentCell = row.Cells["CompletedQty"];
            form._grid.BeginEdit(false);
            form._grid.EditingControl.Text = "abc";
            form._grid.EndEdit();
            Assert.Equal("完成数量必须是 0 或以上的整数。", _messages.Single());
            Assert.False(form._grid.IsCurrentCellInEditMode);
            Assert.Equal(7, row.Cells["CompletedQty"].Value);
            Assert.Equal(7, Db.Repo.GetById(open.Id).CompletedQty);

            DataGridViewRow frozen = form._grid.Rows.Cast<DataGridViewRow>().Single(r => r != row);
            Assert.True(frozen.Cells["CompletedQty"].ReadOnly);
            // Only the database marks the task submitted, and the row still looks open, yet saving
            // 9 is refused with "task already submitted, quantity cannot change" and the cell
            // reverts to 7.
            Db.Repo.UpdateSubmit(open.Id, ImsTaskRepo.SubmitDone, ImsTaskRepo.SubmitSucceeded, "", "", "");
            row.Cells["CompletedQty"].Value = "9";
            form.SaveCompletedQty(row);
            Assert.Equal("该任务已提交，完成数量不能再修改。", _messages.Last());
            Assert.Equal(7, row.Cells["CompletedQty"].Value);
            form.Close();
        }

        [Fact]
        public void Submit_SendsSelectedTasksAndAutoSubmitsAfterSync()
        {
            using (FakeIms ims = new FakeIms())
            {
                foreach (string line in new[] { "L1", "L2", "L3" })
                {
                    ims.Records.Add(FakeIms.Line("PO1", line, 10));
                }
                MainWindow form = Open();
                form.Sync();
                // L1 gets 4 and L2 gets 20, more than its 10; ReloadGrid makes the rows show the
                // new quantities.
                Db.Repo.UpdateCompletedQty(Stored("L1").Id, 4);
                Db.Repo.UpdateCompletedQty(Stored("L2").Id, 20);
                form.ReloadGrid();

                // With nothing selected, the client gets no items, and its refusal "completion
                // items must not be empty" is shown as is.
                Select(form);
                Click(form, "提交完成");
                Assert.Equal("完成明细 items 不能为空", _messages.Last());

                // L1 and L3 are selected, but L3, with quantity 0, is not sent, giving "all
                // submitted, 1 in total"; FakeIms leaves 10 − 4 = 6.
                Select(form, "L1", "L3");
                Click(form, "提交完成");
                Assert.Equal("全部提交成功，共 1 条", _messages.Last());
                Assert.Equal(6, ims.Records[0].RemainingQty);
                Assert.Equal(ImsTaskRepo.SubmitDone, Stored("L1").SubmitState);

                // With AutoSubmit on, Sync also submits L2; the server rejects 20 against 10
                // remaining, so L2 stays unsubmitted, is marked SubmitFailed, and its
                // SubmitMessage starts with the server's error code.
                form._settings.AutoSubmit = true;
                form.Sync();
                ImsTaskEntity failed = Stored("L2");
                Assert.Equal(new object[] { ImsTaskRepo.SubmitNone, ImsTaskRepo.SubmitFailed }, new object[] { failed.SubmitState, failed.SubmitFailState });
                Assert.StartsWith("EXCEEDSREMAININGQTY", failed.SubmitMessage);
                // The next Sync sends nothing: the batch sizes hold only L1's manual batch and
                // L2's automatic one, so the failed L2 is not resent.
                form.Sync();
                Assert.Equal(new[] { 1, 1 }, ims.CompleteBatchSizes);

                Db.Repo.UpdateCompletedQty(Stored("L3").Id, 1);
                // Two rejected tokens defeat the client's single refresh, so L3's submission
                // fails, and the message shown to the user is also stored as L3's SubmitMessage.
                ims.RejectTokens = 2;
                Select(form, "L3");
                Click(form, "提交完成");
                Assert.Equal(ImsTaskRepo.SubmitFailed, Stored("L3").SubmitFailState);
                Assert.Equal(_messages.Last(), Stored("L3").SubmitMessage);
                form.Close();
            }
        }

        [Fact]
        public void Submit_KeepsResultsOfBatchesSentBeforeAFailure()
        {
            using (FakeIms ims = new FakeIms())
            {
                // 101 tasks of quantity 1 go out as batches of 100 and 1; FailCompleteBatch makes
                // the second one fail.
                List<ImsTaskEntity> tasks = Enumerable.Range(1, 101).Select(i => Db.Task("L" + i)).ToList();
                tasks.ForEach(t => { t.CompletedQty = 1; ims.Records.Add(FakeIms.Line("PO1", t.PlanLineId, 10)); });
                Db.Repo.AddRange(tasks);
                ims.FailCompleteBatch = 2;
                MainWindow form = Open();
                form._grid.SelectAll();
                Click(form, "提交完成");
                Assert.Equal(new[] { 100, 1 }, ims.CompleteBatchSizes);
                List<ImsTaskEntity> stored = Db.Repo.GetAll();
                // The 100 tasks from the first batch are stored as done and succeeded even though
                // the call as a whole failed; only the last task is marked failed.
                Assert.Equal(100, stored.Count(t => t.SubmitState == ImsTaskRepo.SubmitDone && t.SubmitFailState == ImsTaskRepo.SubmitSucceeded));
                Assert.Equal(1, stored.Count(t => t.SubmitState == ImsTaskRepo.SubmitNone && t.SubmitFailState == ImsTaskRepo.SubmitFailed));
                form.Close();
            }
        }

        [Fact]
        public void Delete_RemovesSelectedTaskOnlyAfterConfirmation()
        {
            ImsTaskEntity task = Db.Task("L1");
            Db.Repo.AddRange(new[] { task, Db.Task("L2") });
            MainWindow form = Open();
            // Making a cell of L1's row current picks the task that Delete removes.
            form._grid.CurrentCell = form._grid.Rows.Cast<DataGridViewRow>().Single(r => ((ImsTaskEntity)r.Tag).Id == task.Id).Cells[0];
            _answer = false;
            // Answering no deletes nothing; answering yes removes L1 from both the database and
            // the grid.
            Click(form, "删除");
            Assert.Equal(2, Db.Repo.GetAll().Count);
            _answer = true;
            Click(form, "删除");
            Assert.Null(Db.Repo.GetById(task.Id));
            Assert.Equal(1, form._grid.Rows.Count);
            form.Close();
        }

        [Fact]
        public void Start_PurgesOldSubmittedTasks()
        {
            // Both rows are 20 days old, with CreateTime stored as DateTime.ToString() text in the
            // current culture; opening the window deletes only the submitted L1 and logs "purged
            // submitted tasks: 1 deleted".
            Db.Repo.AddRange(new[]
            {
                Db.Task("L1", ImsTaskRepo.SubmitDone, DateTime.Now.AddDays(-20).ToString()),
                Db.Task("L2", ImsTaskRepo.SubmitNone, DateTime.Now.AddDays(-20).ToString()),
            });
            MainWindow form = Open();
            Assert.Contains("清理已提交任务：删除 1 条", form._logBox.Text);
            Assert.Equal("L2", ((ImsTaskEntity)form._grid.Rows.Cast<DataGridViewRow>().Single().Tag).PlanLineId);
            form.Close();
        }
    }
}
