/*
 * Db gives every test class one shared ImsTaskRepo over the imstask table, a Clear that empties
 * it, and a Task factory that builds entities with a new YitIdHelper ID, order PO1 and version v1.
 * RepoTests checks the repository's duplicate skip, its lock on submitted quantities and its
 * cleanup rule directly.
 */
using System;
using Com.Welrivex.Ims.MainForm;
using Xunit;
using Yitter.IdGenerator;

namespace ComWelrivexImsTests
{
    /// <summary>测试库 ims_test 中的 imstask 表。</summary>
    internal static class Db
    {
        public static readonly ImsTaskRepo Repo = new ImsTaskRepo();

        public static void Clear()
        {
            // Empties the table with raw SQL; the test constructors call it so each test starts
            // from zero rows.
            SqlDb.Create().ExecuteNonQuery("delete from imstask");
        }

        public static ImsTaskEntity Task(string lineId, int submitState = ImsTaskRepo.SubmitNone, string createTime = null)
        {
            // A null createTime stays null; L4 in the cleanup test has none.
            return new ImsTaskEntity
            {
                Id = YitIdHelper.NextId(), ProductionOrderId = "PO1", PlanLineId = lineId, DetailVersion = "v1",
                CustomerName = "华东冷链物流有限公司", SubmitState = submitState, CreateTime = createTime,
            };
        }
    }

    public class RepoTests
    {
        public RepoTests()
        {
            Db.Clear();
        }

        [Fact]
        public void AddRange_SkipsPlanLineAlreadyStored()
        {
            // AddRange returns how many rows it inserted; L1 is skipped the second time because
            // key PO1$L1 is already stored, so only L3 is added.
            Assert.Equal(2, Db.Repo.AddRange(new[] { Db.Task("L1"), Db.Task("L2") }));
            Assert.Equal(1, Db.Repo.AddRange(new[] { Db.Task("L1"), Db.Task("L3") }));
            Assert.Equal(3, Db.Repo.GetAll().Count);
            Assert.Contains("PO1$L1", Db.Repo.GetKeys());
            Assert.Equal("华东冷链物流有限公司", Db.Repo.GetAll()[0].CustomerName);
        }

        [Fact]
        public void UpdateCompletedQty_RefusesSubmittedTask()
        {
            ImsTaskEntity open = Db.Task("L1");
            ImsTaskEntity submitted = Db.Task("L2", ImsTaskRepo.SubmitDone);
            Db.Repo.AddRange(new[] { open, submitted });
            Assert.True(Db.Repo.UpdateCompletedQty(open.Id, 8));
            // A submitted task returns false and keeps its quantity of 0.
            Assert.False(Db.Repo.UpdateCompletedQty(submitted.Id, 8));
            Assert.Equal(8, Db.Repo.GetById(open.Id).CompletedQty);
            Assert.Equal(0, Db.Repo.GetById(submitted.Id).CompletedQty);
        }

        [Fact]
        public void DeleteSubmittedBefore_KeepsUnsubmittedAndRecentTasks()
        {
            ImsTaskEntity old = Db.Task("L1", ImsTaskRepo.SubmitDone, DateTime.Now.AddDays(-16).ToString());
            Db.Repo.AddRange(new[]
            {
                old,
                Db.Task("L2", ImsTaskRepo.SubmitDone, DateTime.Now.AddDays(-15).ToString()),
                Db.Task("L3", ImsTaskRepo.SubmitNone, DateTime.Now.AddDays(-30).ToString()),
                Db.Task("L4", ImsTaskRepo.SubmitDone),
            });
            // L1, submitted and 16 days old, is deleted; L2 at 15 days, L3 unsubmitted at 30 days
            // and L4 with no create time all stay.
            Assert.Equal(1, Db.Repo.DeleteSubmittedBefore(15));
            Assert.Null(Db.Repo.GetById(old.Id));
            Assert.Equal(3, Db.Repo.GetAll().Count);
        }
    }
}
