/*
 * Drives the plug-in's file features through Plugin: attachment sizes on a loopback page, error
 * windows and no result on a page off the tender site, and a draft saved, loaded and attached
 * through file dialogs that Plugin.Answer fills in. Each test works in its own temporary
 * directory, and Dispose deletes it with its contents.
 */
using System;
using System.IO;
using Xunit;

namespace Ixsator.Tests
{
    public class OnlineTenderHelperFileTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets a fresh directory.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void UpdateAttachmentInfosSetsSizesOnLoopbackPage()
        {
            var existing = Path.Combine(dir, "a.pdf");
            File.WriteAllBytes(existing, new byte[42]);
            var missing = Path.Combine(dir, "missing.pdf");
            using (var plugin = new Plugin("http://localhost/"))
            {
                var json = plugin.Helper.UpdateAttachmentInfos($"[{{\"Path\":\"{existing}\"}},{{\"Path\":\"{missing}\"}}]");
                // The 42-byte file gets Size 42, and the missing path gets Size -1 rather than an
                // error.
                Assert.Equal($"[{{\"Path\":\"{existing}\",\"Size\":42}},{{\"Path\":\"{missing}\",\"Size\":-1}}]", json);
            }
        }

        [Fact]
        public void PageOffTheTenderSiteGetsErrorBoxesAndNoResults()
        {
            // Both building the plug-in and calling it must show an error window, which Accept
            // dismisses, and the call's result must be null.
            using (var plugin = Plugin.Answer("Error on client component", Plugin.Accept(), () => new Plugin("http://eviltender-portal.example/")))
                Assert.Null(Plugin.Answer("Error on client component", Plugin.Accept(), () => plugin.Helper.UpdateAttachmentInfos("[{\"Path\":\"a.pdf\"}]")));
        }

        [Fact]
        public void DraftSavedThroughDialogLoadsBackAndFileDialogGivesPathAndSize()
        {
            var draft = Path.Combine(dir, "draft.tender");
            const string json = "{\"Comment\":\"שלום\"}";
            using (var plugin = new Plugin("http://127.0.0.1/"))
            {
                // SaveDraft returns the path typed into the save dialog, and LoadProposal must
                // then read back the same JSON, non-ASCII text included, from that file.
                Assert.Equal(draft, Plugin.Answer("Save a Tender Draft", Plugin.Accept(draft), () => plugin.Helper.SaveDraft(json)));
                Assert.Equal(json, Plugin.Answer("Load a Saved Tender Draft", Plugin.Accept(draft), () => plugin.Helper.LoadProposal()));
                var size = new FileInfo(draft).Length;
                Assert.Equal($"{{\"Path\":\"{draft}\",\"Size\":{size}}}",
                    Plugin.Answer("Attach", Plugin.Accept(draft), () => plugin.Helper.OpenFileDialog("Attach", "All Files (*.*)|*.*")));
            }
        }
    }
}
