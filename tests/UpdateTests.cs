/*
 * Tests MainForm's update check and download by reaching its private members through reflection.
 * Release fills the directory named by CALTANO_TEST_RELEASES with versioned zip files. Open starts
 * a form whose start-up check reads that directory. Call and Await invoke private methods directly
 * and wait on the returned Task while pumping messages. The first test deletes the user's
 * Downloads folder, which relies on the assembly-wide setting that turns off parallel tests.
 */
using System.Reflection;
using static CaltaNo.Universal.Bindings.Tests.Ui;

namespace CaltaNo.Universal.Bindings.Tests
{
    public class UpdateTests
    {
        private static readonly string Releases = Environment.GetEnvironmentVariable("CALTANO_TEST_RELEASES")!;
        private static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// Finds a non-public instance or static MainForm method by name; pass a null target for
        /// static ones.
        /// </summary>
        private static object? Call(object? target, string method, params object?[] args) =>
            typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args);

        /// <summary>
        /// The method must return a Task; WaitFor pumps messages so UI-thread continuations can
        /// run. A faulted task also counts as completed, so failures surface only through later
        /// asserts.
        /// </summary>
        private static void Await(MainForm f, string method)
        {
            var task = (Task)Call(f, method)!;
            WaitFor(() => task.IsCompleted, method + " did not finish", 20000);
        }

        /// <summary>
        /// Empties the directory first, so each call states the whole set of offered versions. Each
        /// zip holds "release v", which the download assertions compare.
        /// </summary>
        private static void Release(params string[] versions)
        {
            foreach (var old in Directory.GetFiles(Releases)) File.Delete(old);
            foreach (var v in versions) File.WriteAllText(Path.Combine(Releases, $"CaltaNo.Universal.Bindings.{v}.zip"), "release " + v);
        }

        [Fact]
        public void NewerReleaseShowsTheLinkAndDownloadsIntoDownloads()
        {
            // Starting from no Downloads folder makes the " (1)" name and the file count below
            // depend only on this test.
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            Release("1.8.0", "1.9.0");
            var f = Open();
            try
            {
                // The check the form runs at start shows the link; a click downloads.
                var link = Get<LinkLabel>(f, "lnkUpdateAvailable");
                WaitFor(() => link.Visible, "no update link");
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                var first = Path.Combine(Downloads, "CaltaNo.Universal.Bindings.1.9.0.zip");
                WaitFor(() => File.Exists(first) && link.Enabled, "no download", 20000);

                // Opening the Downloads folder afterwards fails under Debian's Mono 6.8 (its
                // shell execute never reaches xdg-open), so the files are what is checked.
                Assert.Equal("release 1.9.0", File.ReadAllText(first));
                // Downloading 1.9.0 again finds the first file already there, so the new copy is
                // named with " (1)".
                Await(f, "DownloadPendingUpdateAsync");
                Assert.Equal("release 1.9.0", File.ReadAllText(Path.Combine(Downloads, "CaltaNo.Universal.Bindings.1.9.0 (1).zip")));

                // A server name is cut to its file name and gets ".zip"; a missing file fails.
                var pending = Get<object>(f, "pendingUpdate");
                pending.GetType().GetProperty("FileName")!.SetValue(pending, "../CaltaNo.Universal.Bindings.2.0");
                Await(f, "DownloadPendingUpdateAsync");
                Assert.True(File.Exists(Path.Combine(Downloads, "CaltaNo.Universal.Bindings.2.0.zip")));
                pending.GetType().GetProperty("DownloadUrl")!.SetValue(pending, "http://127.0.0.1:18765/releases/missing.zip");
                Await(f, "DownloadPendingUpdateAsync");
                Assert.StartsWith("Update download failed: ", Last(f).Text);
                // The three files are 1.9.0, 1.9.0 (1) and 2.0; the failed download added none.
                Assert.Equal(3, Directory.GetFiles(Downloads).Length);

                // Neither a set holding only older versions nor a non-numeric name should leave
                // the link shown after a fresh check.
                foreach (var versions in new[] { new[] { "1.8.0", "1.7.9" }, new[] { "beta" } })
                {
                    Release(versions);
                    Await(f, "CheckForBindingUpdateAsync");
                    Assert.False(link.Visible);
                }
            }
            finally
            {
                Release();
                Close(f);
            }
        }

        [Fact]
        public void VersionRule()
        {
            // The current version is fixed at "1.8.0". A lowercase "v" prefix and a fourth part
            // both count as newer, while "1.8", "V1.8.0", "1.7.12" and "next" do not.
            bool Newer(string server) => (bool)Call(null, "IsServerVersionNewer", server, "1.8.0")!;
            Assert.True(Newer("v1.9"));
            Assert.True(Newer("1.8.0.1"));
            Assert.False(Newer("1.8"));
            Assert.False(Newer("V1.8.0"));
            Assert.False(Newer("1.7.12"));
            Assert.False(Newer("next"));
        }
    }
}
