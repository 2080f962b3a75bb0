/*
 * Checks the presence bindings end to end: setting presence and reading it back, reading each
 * field of one user's record, fetching many users with device, title, online and broadcasting
 * filters and a detail level, fetching a social group, and refusing calls for a user who is not
 * signed in. Each fetch goes through Get, which gives the call a callback that stores the wrapped
 * result and then reads that result as soon as the call returns. These tests therefore hold only
 * when the completion arrives during the call. The filter tests ask about the four users in
 * Everyone as user 1, and they compare results as lists of user ids.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityAOT;
using UnityPlugin;
using Xunit;

namespace TextSystems.Tests
{
    public class PresenceServiceTests
    {
        // The stand-in service's users: the signed-in local user in this title, a broadcasting favourite
        // on Xbox One, one away on PC, one offline.
        internal const string Local = "2533274800000001", Broadcaster = "2533274800000002", AwayOnPC = "2533274800000003", Offline = "2533274800000004";
        /// <summary>
        /// GetEx asks for the users in this order, so each filtered result is expected as a
        /// subsequence of it; for example, the XboxOne filter gives Local and then Broadcaster.
        /// </summary>
        static readonly string[] Everyone = { Local, Broadcaster, AwayOnPC, Offline };

        /// <summary>
        /// Uses the helper in TextJobsTests, which asserts that the call returned an op and gives
        /// back whatever the callback stored, or default(T) if the callback had not run yet.
        /// </summary>
        static T Get<T>(Func<GetObjectAsyncOp<T>.GetObjectAsyncCallback, GetObjectAsyncOp<T>> call) where T : IWrappedObject, new()
        {
            return TextJobsTests.Get(call);
        }

        /// <summary>
        /// Indexes from 0 to Length - 1, so the ids come out in the list's own order and can be
        /// compared with the order that was asked for.
        /// </summary>
        static string[] Xuids(PresenceRecordList list)
        {
            return Enumerable.Range(0, (int)list.Length).Select(i => list[i].XboxUserId).ToArray();
        }

        /// <summary>
        /// The device filter goes to native code as a pointer plus a count, so the enum values are
        /// copied into an int array and pinned, which keeps its address fixed while the call reads
        /// it. The handle is freed in finally after Get has returned, when the completion has
        /// already been read. An empty devices array passes a count of 0, which these tests use as
        /// no device filter; null titleIds is likewise used as no title filter.
        /// </summary>
        static PresenceRecordList GetEx(PresenceDeviceType[] devices, uint[] titleIds, PresenceDetailLevel detail, bool onlineOnly, bool broadcastingOnly)
        {
            GCHandle pinned = GCHandle.Alloc(devices.Select(d => (int)d).ToArray(), GCHandleType.Pinned);
            try
            {
                return Get<PresenceRecordList>(cb => PresenceService.GetPresenceForMultipleUsersAsyncEx(1, Everyone, pinned.AddrOfPinnedObject(),
                    (uint)devices.Length, titleIds, detail, onlineOnly, broadcastingOnly, cb));
            }
            finally
            {
                pinned.Free();
            }
        }

        [Fact]
        public void SetPresenceStoresThePresenceIdAndTokensWithTheActiveFlag()
        {
            // Without a presence id and tokens no data is expected; with them, the presence id and
            // the configuration id are read back as given.
            Assert.Null(PresenceService.CreatePresenceData("scid-1", null, null));
            PresenceData data = PresenceService.CreatePresenceData("scid-1", "Playing", new[] { "Level 3", "Hard" });
            Assert.Equal(("Playing", "scid-1"), (data.PresenceId, data.ServiceConfigurationId));
            // Starts at 1, so the later check for 0 also shows that the callback ran before
            // SetPresenceAsync returned, because the value is read without waiting.
            uint result = 1;
            Assert.NotNull(PresenceService.SetPresenceAsync(1, false, data, (op, code) => result = code));
            data.Dispose();
            Assert.Equal(0u, result);
            // The stored text is expected to be the presence id followed by each token, joined
            // with single spaces, and the active flag is expected to be the false passed above.
            PresenceTitleRecord title = Get<PresenceRecord>(cb => PresenceService.GetPresenceAsync(1, Local, cb)).PresenceTitleRecords[0];
            Assert.Equal(("Playing Level 3 Hard", false, 123456789u), (title.Presence, title.IsTitleActive, title.TitleId));
        }

        [Fact]
        public void GetPresenceReadsEveryFieldOfAUser()
        {
            // Broadcaster has every field filled, with one title record that carries a broadcast
            // record, so this record lets each getter be checked once, including the two UTC
            // times.
            PresenceRecord record = Get<PresenceRecord>(cb => PresenceService.GetPresenceAsync(1, Broadcaster, cb));
            Assert.Equal((Broadcaster, UserPresenceState.Online, 1u), (record.XboxUserId, record.UserState, record.PresenceTitleRecords.Length));
            PresenceTitleRecord title = record.PresenceTitleRecords[0];
            Assert.Equal((987654321u, "Racing Game", "Lap 2 of 3", true), (title.TitleId, title.TitleName, title.Presence, title.IsTitleActive));
            Assert.Equal((PresenceDeviceType.XboxOne, PresenceTitleViewState.FullScreen), (title.DeviceType, title.TitleViewState));
            Assert.Equal(new DateTime(2026, 12, 10, 21, 0, 0, DateTimeKind.Utc), title.LastModifiedDate);
            PresenceBroadcastRecord broadcast = title.BroadcastRecord;
            Assert.Equal(("bc-4711", "Twitch", "session-42", 128u), (broadcast.BroadcastId, broadcast.Provider, broadcast.Session, broadcast.ViewerCount));
            Assert.Equal(new DateTime(2026, 12, 10, 20, 15, 0, DateTimeKind.Utc), broadcast.StartTime);
            record.Dispose();

            // A title record with no broadcast gives null rather than an empty broadcast record.
            record = Get<PresenceRecord>(cb => PresenceService.GetPresenceAsync(1, AwayOnPC, cb));
            Assert.Null(record.PresenceTitleRecords[0].BroadcastRecord);
        }

        [Fact]
        public void GetPresenceForMultipleUsersKeepsTheOrderAskedAndAnUnknownXuidIsOffline()
        {
            // "999" matches none of the known users, yet the list still has an entry for it at the
            // position it was asked for, reported as offline with no title records.
            PresenceRecordList list = Get<PresenceRecordList>(cb => PresenceService.GetPresenceForMultipleUsersAsync(1, new[] { AwayOnPC, "999", Local }, cb));
            Assert.Equal(new[] { AwayOnPC, "999", Local }, Xuids(list));
            Assert.Equal((UserPresenceState.Offline, 0u), (list[1].UserState, list[1].PresenceTitleRecords.Length));
            Assert.Equal(UserPresenceState.Away, list[0].UserState);
            PresenceTitleRecordList titles = list[2].PresenceTitleRecords;
            // Disposes the element, then the list, then a title list taken from the list, the last
            // after its parent list; the test fails if any of these disposals throws.
            list[0].Dispose();
            list.Dispose();
            titles.Dispose();
        }

        [Fact]
        public void EachFilterKeepsOnlyTheUsersThatPassIt()
        {
            // Each line applies one filter and leaves the others open: XboxOne as the only device
            // is expected to keep Local and Broadcaster, the one title id to keep AwayOnPC,
            // online-only to drop Offline, and broadcasting-only to keep Broadcaster alone.
            Assert.Equal(new[] { Local, Broadcaster }, Xuids(GetEx(new[] { PresenceDeviceType.XboxOne }, null, PresenceDetailLevel.All, false, false)));
            Assert.Equal(new[] { AwayOnPC }, Xuids(GetEx(new PresenceDeviceType[0], new[] { 555555555u }, PresenceDetailLevel.All, false, false)));
            Assert.Equal(new[] { Local, Broadcaster, AwayOnPC }, Xuids(GetEx(new PresenceDeviceType[0], null, PresenceDetailLevel.All, true, false)));
            Assert.Equal(new[] { Broadcaster }, Xuids(GetEx(new PresenceDeviceType[0], null, PresenceDetailLevel.All, false, true)));
        }

        [Fact]
        public void TheDetailLevelDecidesTitleAndBroadcastRecords()
        {
            // Broadcasting-only narrows each result to Broadcaster, so index 0 is that user. User
            // detail is expected to give no title records, Title detail gives titles without
            // broadcasts, and All gives both.
            PresenceDeviceType[] any = new PresenceDeviceType[0];
            Assert.Equal(0u, GetEx(any, null, PresenceDetailLevel.User, false, true)[0].PresenceTitleRecords.Length);
            Assert.Null(GetEx(any, null, PresenceDetailLevel.Title, false, true)[0].PresenceTitleRecords[0].BroadcastRecord);
            Assert.Equal("bc-4711", GetEx(any, null, PresenceDetailLevel.All, false, true)[0].PresenceTitleRecords[0].BroadcastRecord.BroadcastId);
        }

        [Fact]
        public void GetPresenceForSocialGroupGivesTheOwnersPeopleOrFavorites()
        {
            // The first two groups belong to user 1. The Ex overload names Broadcaster's group
            // instead, with no device filter (a null pointer and a count of 0), no title filter
            // and online-only set.
            Assert.Equal(new[] { Broadcaster, AwayOnPC, Offline }, Xuids(Get<PresenceRecordList>(cb => PresenceService.GetPresenceForSocialGroupAsync(1, SocialGroupType.People, cb))));
            Assert.Equal(new[] { Broadcaster }, Xuids(Get<PresenceRecordList>(cb => PresenceService.GetPresenceForSocialGroupAsync(1, SocialGroupType.Favorites, cb))));
            Assert.Equal(new[] { Local, AwayOnPC }, Xuids(Get<PresenceRecordList>(cb => PresenceService.GetPresenceForSocialGroupAsyncEx(1, SocialGroupType.People, Broadcaster,
                IntPtr.Zero, 0, null, PresenceDetailLevel.All, true, false, cb))));
        }

        [Fact]
        public void ACallForAUserNotSignedInDoesNotStart()
        {
            // User 2 is expected not to be signed in, so each call returns null rather than an op.
            // The Assert.Fail callbacks make the test fail if a completion still arrives.
            Assert.Null(PresenceService.GetPresenceAsync(2, Local, (result, op, code) => Assert.Fail("completed")));
            Assert.Null(PresenceService.SetPresenceAsync(2, true, null, (op, code) => Assert.Fail("completed")));
            Assert.Null(PresenceService.GetPresenceForMultipleUsersAsync(2, Everyone, (result, op, code) => Assert.Fail("completed")));
            Assert.Null(PresenceService.GetPresenceForSocialGroupAsync(2, SocialGroupType.People, (result, op, code) => Assert.Fail("completed")));
        }
    }
}
