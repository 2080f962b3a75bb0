/*
 * Exercises the TextSystemsManager and string-service bindings: comment censoring and sanitizing,
 * string verification, setting presence through the manager, the virtual keyboard run in a child
 * process, the logging of exceptions thrown by game handlers, and calls that are refused. Filter
 * and Get read the result right after the call returns, so they rely on the event or callback
 * firing during the call. Exceptions from handlers are checked by pointing native descriptor 2 at
 * a temporary file with dup and dup2 and then searching that file's text for the message.
 * PresenceServiceTests also uses Get.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TextSystems;
using UnityAOT;
using Xunit;

// The manager's events and the native stand-in's state are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TextSystems.Tests
{
    public class TextJobsTests
    {
        /// <summary>
        /// Subscribes only for the one call and unsubscribes in finally, so a failed assert leaves
        /// no handler on the static event to fire in later tests; got stays (false, null) if the
        /// event never fires.
        /// </summary>
        static (bool, string) Filter(Func<string, bool> call, string comment)
        {
            (bool, string) got = (false, null);
            TextSystemsManager.OnWordFilterCompleteDelegate handler = (changed, result) => got = (changed, result);
            TextSystemsManager.OnWordFilterComplete += handler;
            try
            {
                Assert.True(call(comment));
            }
            finally
            {
                TextSystemsManager.OnWordFilterComplete -= handler;
            }
            return got;
        }

        internal static T Get<T>(Func<GetObjectAsyncOp<T>.GetObjectAsyncCallback, GetObjectAsyncOp<T>> call) where T : IWrappedObject, new()
        {
            T got = default(T);
            // The op must be non-null, which means the call started. The callback keeps its result
            // and ignores the op and the result code.
            Assert.NotNull(call((result, op, resultCode) => got = result));
            return got;
        }

        [DllImport("libc.so.6")]
        static extern int dup(int fd);

        [DllImport("libc.so.6")]
        static extern int dup2(int fd, int to);

        // Runs action with the native descriptor fd pointing at file.
        static void WithDescriptor(int fd, FileStream file, Action action)
        {
            // dup keeps a copy of what fd currently points to, dup2 points fd at the file, and the
            // finally points fd back, so reads and writes on fd reach the file only while action
            // runs, even if action throws. On Linux a FileStream's handle is the OS descriptor,
            // which is why it can be given to dup2 directly.
            int saved = dup(fd);
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), fd);
            try
            {
                action();
            }
            finally
            {
                dup2(saved, fd);
            }
        }

        // What the native stand-in writes to standard error while action runs.
        static string NativeStandardError(Action action)
        {
            // The using block closes the stream before the file is read, and the temporary file is
            // deleted afterwards, so each call starts from an empty file.
            string path = Path.GetTempFileName();
            using (FileStream file = File.OpenWrite(path))
            {
                WithDescriptor(2, file, action);
            }
            string written = File.ReadAllText(path);
            File.Delete(path);
            return written;
        }

        [Fact]
        public void CensorMasksEachOffensiveWholeWordInAnyCase()
        {
            // Whole words match in any case: JERK becomes four asterisks and Idiot five, one per
            // letter, while jerky, which only contains a listed word, stays as it is.
            Assert.Equal((true, "You ****, jerky *****!"), Filter(TextSystemsManager.CensorComment, "You JERK, jerky Idiot!"));
        }

        [Fact]
        public void SanitizeTakesOffensiveWordsOutAndLeavesACleanCommentAsItWas()
        {
            // Sanitizing drops the word together with one space beside it: "a jerk," becomes "a,",
            // and Crap at the start takes the space after it with it. A comment with nothing to
            // remove comes back unchanged, double space included, with changed false.
            Assert.Equal((true, "You are a, friend"), Filter(TextSystemsManager.SanitizeComment, "You are a jerk, friend"));
            Assert.Equal((true, "happens"), Filter(TextSystemsManager.SanitizeComment, "Crap happens"));
            Assert.Equal((false, "A clean  comment."), Filter(TextSystemsManager.SanitizeComment, "A clean  comment."));
        }

        [Fact]
        public void VerifyStringGivesSuccessOffensiveOrTooLong()
        {
            // Expects three outcomes: Success, Offensive with the first offending word as written
            // in the string (Crap comes before damn), and TooLong for a string of 300 characters.
            Assert.Equal(VerifyStringResultCode.Success, Get<VerifyStringResult>(cb => StringService.VerifyStringAsync(1, "Good game", cb)).ResultCode);
            VerifyStringResult offensive = Get<VerifyStringResult>(cb => StringService.VerifyStringAsync(1, "Oh Crap, damn", cb));
            Assert.Equal(VerifyStringResultCode.Offensive, offensive.ResultCode);
            Assert.Equal("Crap", offensive.FirstOffendingSubstring);
            offensive.Dispose();
            Assert.Equal(VerifyStringResultCode.TooLong, Get<VerifyStringResult>(cb => StringService.VerifyStringAsync(1, new string('a', 300), cb)).ResultCode);
        }

        [Fact]
        public void VerifyStringsGivesOneResultAStringInOrder()
        {
            // Expects one result per string, in the order given; the first is offensive and names
            // stupid.
            VerifyStringResultList list = Get<VerifyStringResultList>(cb => StringService.VerifyStringsAsync(1, new[] { "you stupid", "fine" }, cb));
            Assert.Equal(2u, list.Length);
            Assert.Equal("stupid", list[0].FirstOffendingSubstring);
            Assert.Equal(VerifyStringResultCode.Success, list[1].ResultCode);
            list.Dispose();
        }

        [Fact]
        public void SetPresenceTextIsReadBackFromThePresenceService()
        {
            (bool, int) got = (false, -1);
            // The handler is removed right after SetPresence returns, so (true, 0) shows the event
            // fired during the call, and IsSettingPresence being false shows the manager had
            // already finished the request by then.
            OnPresenceSetCallback handler = (ok, code) => got = (ok, code);
            TextSystemsManager.OnPresenceSet += handler;
            Assert.True(TextSystemsManager.SetPresence(1, "Exploring the caves"));
            TextSystemsManager.OnPresenceSet -= handler;
            Assert.Equal((true, 0), got);
            Assert.False(TextSystemsManager.IsSettingPresence);
            PresenceRecord record = Get<PresenceRecord>(cb => PresenceService.GetPresenceAsync(1, PresenceServiceTests.Local, cb));
            Assert.Equal("Exploring the caves", record.PresenceTitleRecords[0].Presence);
        }

        [Fact]
        public void VirtualKeyboardGivesTheTypedLineTheDefaultOnAnEmptyLineAndCancelsAtEndOfInput()
        {
            // Runs Example.dll in its own process with three keyboard commands, each with default
            // Player and title Name; only the first has a description. Standard input supplies a
            // typed line, then an empty line, then end of input once it is closed, and each
            // command reads one of these.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "keyboard", "Player", "Name", "Who are you?", "keyboard", "Player", "Name", "", "keyboard", "Player", "Name", "" })
            {
                start.ArgumentList.Add(arg);
            }
            using Process example = Process.Start(start);
            // Closing input is what gives the third command its end of input; without it the child
            // would wait for more.
            example.StandardInput.Write("Zoë\n\n");
            example.StandardInput.Close();
            // Standard output is read to the end before WaitForExit, so the child does not block
            // on a full output pipe while the test waits for it to exit. The prompt on standard
            // error carries the title, the description and the default in brackets.
            string output = example.StandardOutput.ReadToEnd();
            Assert.Contains("[virtual keyboard] Name: Who are you? [Player]", example.StandardError.ReadToEnd());
            example.WaitForExit();
            Assert.Equal(0, example.ExitCode);
            // Expected: the typed line as given, the default Player for the empty line, and
            // Canceled with empty text at end of input; each of the three reports code 0.
            Assert.Equal("keyboard: Completed code=0 text=Zoë\nkeyboard: Completed code=0 text=Player\nkeyboard: Canceled code=0 text=\n", output);
        }

        [Fact]
        public void AnExceptionInAGameHandlerIsLoggedAndTheNextCallStillWorks()
        {
            // Each part makes a handler or callback throw and expects its message in what was
            // written to native standard error; where it applies, a later call is then checked for
            // a normal result.
            TextSystemsManager.OnWordFilterCompleteDelegate thrower = (changed, result) => throw new InvalidOperationException("handler broke");
            TextSystemsManager.OnWordFilterComplete += thrower;
            string log = NativeStandardError(() => Assert.True(TextSystemsManager.CensorComment("jerk")));
            TextSystemsManager.OnWordFilterComplete -= thrower;
            Assert.Contains("handler broke", log);
            // After the throwing handler is removed, the same call works again, so the throw left
            // no state that blocks the next filter.
            Assert.Equal((true, "****"), Filter(TextSystemsManager.CensorComment, "jerk"));

            // A throwing completion callback still leaves the start call returning an op. The
            // verify call after it shows that the string service still answers.
            log = NativeStandardError(() => Assert.NotNull(StringService.VerifyStringAsync(1, "fine", (result, op, code) => throw new InvalidOperationException("verify broke"))));
            Assert.Contains("verify broke", log);
            log = NativeStandardError(() => Assert.NotNull(PresenceService.SetPresenceAsync(1, true, null, (op, result) => throw new InvalidOperationException("set broke"))));
            Assert.Contains("set broke", log);
            Assert.Equal(VerifyStringResultCode.Success, Get<VerifyStringResult>(cb => StringService.VerifyStringAsync(1, "fine", cb)).ResultCode);

            TextSystemsManager.VirtualKeyboardInputStringDelegate keyboardThrower = (status, code, text) => throw new InvalidOperationException("keyboard broke");
            TextSystemsManager.OnVirtualKeyboardInput += keyboardThrower;
            // Standard input is pointed at /dev/null, so the keyboard prompt meets end of input at
            // once and completes without waiting while standard error is captured; the outer
            // WithDescriptor restores input afterwards.
            using (FileStream noInput = File.OpenRead("/dev/null"))
            {
                WithDescriptor(0, noInput, () => log = NativeStandardError(() => Assert.True(TextSystemsManager.VirtualKeyboardGetTextAsync("", "Name", "", (int)VirtualKeyboardInputScope.Default))));
            }
            TextSystemsManager.OnVirtualKeyboardInput -= keyboardThrower;
            Assert.Contains("keyboard broke", log);
        }

        [Fact]
        public void ACallForAUserNotSignedInOrANullStringGivesNoResult()
        {
            // Every callback and handler below shares called, so a false at the end shows that
            // none of the refused calls completed.
            bool called = false;
            OnPresenceSetCallback handler = (ok, code) => called = true;
            TextSystemsManager.OnPresenceSet += handler;
            // User 2 is expected not to be signed in. A null presence text, a null entry in the
            // list to verify and a null comment are each expected to be refused at the start,
            // giving false or a null op.
            Assert.False(TextSystemsManager.SetPresence(2, "Away"));
            Assert.False(TextSystemsManager.SetPresence(1, null));
            TextSystemsManager.OnPresenceSet -= handler;
            Assert.Null(StringService.VerifyStringAsync(2, "fine", (result, op, code) => called = true));
            Assert.Null(StringService.VerifyStringsAsync(1, new[] { "fine", null }, (result, op, code) => called = true));
            Assert.False(TextSystemsManager.CensorComment(null));
            Assert.False(called);
        }
    }
}
