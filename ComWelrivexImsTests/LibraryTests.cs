/*
 * Checks the IMS production client against FakeIms. FakeIms has counters (TokensIssued,
 * ScheduleRequests, SnapshotsTaken, CompleteBatchSizes) that show how many calls reached it, and
 * switches (ExpireSnapshots, RejectTokens, TotalOffset, FailCompleteBatch) that inject faults.
 * Each test opens its own FakeIms in a using block and builds clients from FakeIms.Options(), so
 * the asserts cover both the returned ImsResult and the traffic behind it. The areas covered are
 * configuration checks, token caching and refresh, single-page and whole-snapshot schedule reads,
 * batched completion submission and ScheduleRecord's field checks. The assembly attribute runs
 * every test class one at a time, so the classes that empty the shared imstask table or rewrite
 * the app config never run together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Welrivex.Ims;
using Com.Welrivex.Ims.model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComWelrivexImsTests
{
    public class LibraryTests
    {
        [Fact]
        public void Configure_ReadsAppConfigAndRefusesMissingKeys()
        {
            // FromAppConfig reads the test assembly's app config, so that config's AppId must stay
            // equal to FakeIms.AppId, and 10000 and 300 are the timeout and token refresh lead it
            // must yield.
            ImsProductionClient client = ImsProductionClient.FromAppConfig();
            Assert.Equal(FakeIms.AppId, client.Options.AppId);
            Assert.Equal(10000, client.Options.RequestTimeoutMs);
            Assert.Equal(300, client.Options.TokenRefreshAheadSeconds);

            ImsClientOptions options = FakeIms.Options();
            // Two keys are broken here, a whitespace-only secret and a null ScheduleUrl, yet
            // Validate names only ImsAppSecret: blank counts as missing, and it returns the first
            // failing key in its own order rather than a list.
            options.AppSecret = " ";
            options.ScheduleUrl = null;
            // The expected text reads "missing config item ImsAppSecret (application secret)".
            Assert.Equal("缺少配置项 ImsAppSecret（应用密钥）", options.Validate());
            // The constructor runs the same check and throws ArgumentException naming the key, so
            // bad options fail at construction instead of on the first request.
            ArgumentException error = Assert.Throws<ArgumentException>(() => new ImsProductionClient(options));
            Assert.Contains("ImsAppSecret", error.Message);
        }

        [Fact]
        public void Token_IsCachedUntilRefreshedAndWrongSecretFails()
        {
            using (FakeIms ims = new FakeIms())
            {
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                // The second GetToken returns the cached t1 without another request; RefreshToken
                // forces a new one, so FakeIms counts exactly two tokens issued.
                Assert.Equal("t1", client.GetToken().Data);
                Assert.Equal("t1", client.GetToken().Data);
                Assert.Equal("t2", client.RefreshToken().Data);
                Assert.Equal(2, ims.TokensIssued);

                ImsClientOptions options = FakeIms.Options();
                options.AppSecret = "wrong";
                // A rejected secret does not throw: GetToken returns a failed ImsResult whose
                // ErrorCode is Unauthorized.
                ImsResult<string> refused = new ImsProductionClient(options).GetToken();
                Assert.False(refused.Success);
                Assert.Equal(ImsErrorCode.Unauthorized, refused.ErrorCode);
            }
        }

        [Fact]
        public void SchedulePage_ReadsOnePage()
        {
            using (FakeIms ims = new FakeIms())
            {
                ims.Records.AddRange(Enumerable.Range(1, 3).Select(i => FakeIms.Line("PO1", "L" + i, 5)));
                // Page 1 with no snapshot id opens snapshot s1; with 3 lines and page size 2 it
                // holds L1 and L2, Total is 3, HasNext is true because only 2 of 3 came back, and
                // NextPageNo is 2.
                ImsResult<SchedulePageResult> page = new ImsProductionClient(FakeIms.Options()).QuerySchedulePage(1, null, 2);
                Assert.True(page.Success, page.ToString());
                Assert.Equal(3, page.Data.Total);
                Assert.True(page.Data.HasNext);
                Assert.Equal(2, page.Data.NextPageNo);
                Assert.Equal(new[] { "L1", "L2" }, page.Data.Records.Select(r => r.PlanLineId));
                Assert.Equal("s1", page.Data.SnapshotId);
            }
        }

        [Fact]
        public void SchedulePage_BadArgumentsAreRefusedBeforeAnyRequest()
        {
            using (FakeIms ims = new FakeIms())
            {
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                // Each call breaks one rule: page 0, page 2 without the snapshot id later pages
                // need, page size 0 or 1001, a slash-separated date, and QueryAllSchedule with
                // page size 0.
                ImsResult[] results =
                {
                    client.QuerySchedulePage(0, null, 10),
                    client.QuerySchedulePage(2, null, 10),
                    client.QuerySchedulePage(1, null, 0),
                    client.QuerySchedulePage(1, null, 1001),
                    client.QuerySchedulePage(1, null, 10, "2026/12/01"),
                    client.QueryAllSchedule(0),
                };
                Assert.All(results, r => Assert.Equal(ImsErrorCode.InvalidParameter, r.ErrorCode));
                // HttpStatusCode 0 and no token or schedule request on FakeIms show the arguments
                // are checked before the client even fetches a token.
                Assert.All(results, r => Assert.Equal(0, r.HttpStatusCode));
                Assert.Equal(0, ims.TokensIssued + ims.ScheduleRequests);
            }
        }

        [Fact]
        public void AllSchedule_PagesOneSnapshotToTheEnd()
        {
            using (FakeIms ims = new FakeIms())
            {
                // Five lines at page size 2 are read as pages of 2, 2 and 1, so PageCount is 3;
                // five distinct Keys mean no record was lost or doubled, and all pages came from
                // one snapshot.
                ims.Records.AddRange(Enumerable.Range(1, 5).Select(i => FakeIms.Line("PO1", "L" + i, 5)));
                ImsResult<ScheduleBatch> batch = new ImsProductionClient(FakeIms.Options()).QueryAllSchedule(2);
                Assert.True(batch.Success, batch.ToString());
                Assert.Equal(3, batch.Data.PageCount);
                Assert.Equal(5, batch.Data.Records.Select(r => r.Key).Distinct().Count());
                Assert.Equal(1, ims.SnapshotsTaken);
            }
        }

        [Fact]
        public void AllSchedule_RestartsOnExpiredSnapshotAndGivesUpAfterTwoRestarts()
        {
            using (FakeIms ims = new FakeIms())
            {
                ims.Records.AddRange(Enumerable.Range(1, 3).Select(i => FakeIms.Line("PO1", "L" + i, 5)));
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                // With one expiry the read restarts on a fresh snapshot and still returns all 3
                // lines, taking 2 snapshots in all.
                ims.ExpireSnapshots = 1;
                ImsResult<ScheduleBatch> batch = client.QueryAllSchedule(2);
                Assert.True(batch.Success, batch.ToString());
                Assert.Equal(3, batch.Data.Records.Count);
                Assert.Equal(2, ims.SnapshotsTaken);

                // With three expiries the first read and both restarts fail, so the client gives
                // up with SnapshotExpired, and snapshots taken rise from 2 to 5.
                ims.ExpireSnapshots = 3;
                batch = client.QueryAllSchedule(2);
                Assert.False(batch.Success);
                Assert.Equal(ImsErrorCode.SnapshotExpired, batch.ErrorCode);
                Assert.Equal(5, ims.SnapshotsTaken);
            }
        }

        [Fact]
        public void AllSchedule_RefreshesTokenOnceOn401()
        {
            using (FakeIms ims = new FakeIms())
            {
                ims.Records.Add(FakeIms.Line("PO1", "L1", 5));
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                // One rejected token makes the client refresh once and retry, so the read succeeds
                // with 2 tokens issued.
                ims.RejectTokens = 1;
                Assert.True(client.QueryAllSchedule(10).Success);
                Assert.Equal(2, ims.TokensIssued);

                // With two rejections, the cached token and its single refreshed replacement both
                // get 401; the client does not refresh again and returns Unauthorized with status
                // 401, leaving 3 tokens issued.
                ims.RejectTokens = 2;
                ImsResult<ScheduleBatch> failed = client.QueryAllSchedule(10);
                Assert.False(failed.Success);
                Assert.Equal(401, failed.HttpStatusCode);
                Assert.Equal(ImsErrorCode.Unauthorized, failed.ErrorCode);
                Assert.Equal(3, ims.TokensIssued);
            }
        }

        [Fact]
        public void AllSchedule_FailsWhenTotalDoesNotMatch()
        {
            using (FakeIms ims = new FakeIms())
            {
                ims.Records.AddRange(Enumerable.Range(1, 3).Select(i => FakeIms.Line("PO1", "L" + i, 5)));
                // TotalOffset makes the snapshot declare 4 lines while 3 exist; the client
                // compares the count read with the declared total and fails with "read 3, snapshot
                // declares 4".
                ims.TotalOffset = 1;
                ImsResult<ScheduleBatch> batch = new ImsProductionClient(FakeIms.Options()).QueryAllSchedule(2);
                Assert.False(batch.Success);
                Assert.Contains("读取到 3 条，快照声明 4 条", batch.Message);
            }
        }

        [Fact]
        public void SubmitComplete_SendsItemsFromScheduleAndMergesResults()
        {
            using (FakeIms ims = new FakeIms())
            {
                ScheduleRecord line = FakeIms.Line("PO1", "L1", 10);
                ims.Records.Add(line);
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                // FromSchedule takes DetailVersion from the schedule line and stamps CompletedTime
                // as yyyy-MM-dd HH:mm:ss.
                CompleteItem item = CompleteItem.FromSchedule(line, 4, "首件");
                Assert.Equal("v1", item.DetailVersion);
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", item.CompletedTime);

                ImsResult<CompleteResult> one = client.SubmitComplete(item);
                Assert.True(one.Success, one.ToString());
                // FakeIms updates the ScheduleRecord object it was given, so line shows the
                // server's remaining quantity: 10 − 4 = 6.
                Assert.Equal(6, line.RemainingQty);

                // One item is valid and one targets PO9/L9, which FakeIms does not hold; the call
                // still succeeds with "submitted, 1 succeeded, 1 failed", and the item error sits
                // at index 1, matching input order.
                ImsResult<CompleteResult> mixed = client.SubmitComplete(new List<CompleteItem>
                {
                    CompleteItem.FromSchedule(line, 2, null),
                    CompleteItem.FromSchedule(FakeIms.Line("PO9", "L9", 1), 1, null),
                });
                Assert.True(mixed.Success);
                Assert.Equal("提交完成，成功 1 条，失败 1 条", mixed.Message);
                Assert.Equal(ImsErrorCode.DetailNotFound, mixed.Data.Items[1].ErrorCode);
                // An empty item list is refused with InvalidParameter.
                Assert.Equal(ImsErrorCode.InvalidParameter, client.SubmitComplete(new List<CompleteItem>()).ErrorCode);
            }
        }

        [Fact]
        public void SubmitComplete_SplitsIntoBatchesOf100()
        {
            using (FakeIms ims = new FakeIms())
            {
                ScheduleRecord line = FakeIms.Line("PO1", "L1", 1000);
                ims.Records.Add(line);
                // 250 items of quantity 1 against a line of 1000 go out as batches of 100, 100 and
                // 50; the merged result counts 250 successes and 250 items, and 1000 − 250 = 750
                // remain.
                List<CompleteItem> items = Enumerable.Range(0, 250).Select(i => CompleteItem.FromSchedule(line, 1, null)).ToList();
                ImsProductionClient client = new ImsProductionClient(FakeIms.Options());
                ImsResult<CompleteResult> result = client.SubmitComplete(items);
                Assert.True(result.Success, result.ToString());
                Assert.Equal(new[] { 100, 100, 50 }, ims.CompleteBatchSizes);
                Assert.Equal(250, result.Data.SuccessCount);
                Assert.Equal(250, result.Data.Items.Count);
                Assert.Equal(750, line.RemainingQty);

                // CompleteBatchSizes and FailCompleteBatch count across calls: after the earlier 3
                // batches, these 150 items become batch 4 (100) and batch 5 (50), so the 50 fail
                // with status 500.
                ims.FailCompleteBatch = 5;
                ImsResult<CompleteResult> partial = client.SubmitComplete(items.GetRange(0, 150));
                // The failed call still returns Data holding the first batch's 100 successful
                // items, with Success false.
                Assert.False(partial.Success);
                Assert.Equal(500, partial.HttpStatusCode);
                Assert.Equal(100, partial.Data.SuccessCount);
                Assert.Equal(100, partial.Data.Items.Count);
            }
        }

        [Fact]
        public void ScheduleRecord_ReportsMissingFieldsAndKey()
        {
            // The false argument leaves thickness and steelCoilB unset; missing fields are listed
            // as label plus JSON name, in a fixed order.
            ScheduleRecord record = FakeIms.Line("PO1", "L1", 5, false);
            Assert.Equal(new[] { "成品厚度(thickness)", "下面板材质(steelCoilB)" }, record.MissingProductionFields);
            // An empty SteelCoilA counts as missing, while NoGlassMagnesium set to false does not.
            record.SteelCoilA = string.Empty;
            record.NoGlassMagnesium = false;
            Assert.Contains("上面板材质(steelCoilA)", record.MissingProductionFields);
            Assert.DoesNotContain("是否无玻镁(noGlassMagnesium)", record.MissingProductionFields);
            Assert.Empty(FakeIms.Line("PO1", "L1", 5).MissingProductionFields);
            // Key joins ProductionOrderId and PlanLineId with $, and unset parts become empty, so
            // a blank record gives "$".
            Assert.Equal("PO1$L1", record.Key);
            Assert.Equal("$", new ScheduleRecord().Key);
        }
    }
}
