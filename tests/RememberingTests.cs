/*
 * Covers the list of known shades that the driver saves through the host. A first driver connects
 * and waits until the list, levels included, reaches Stored; the bridge is then stopped, and a
 * second driver given that list in its settings rebuilds shades and groups from it alone. Other
 * tests check that stopping saves at once and hangs up, that a shade directory stopped early takes
 * no shades, and, on KnownShades directly, loading bad documents, the size caps and when Changed
 * is raised.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using TriMesh.BridgeStandIn;
using TriMesh.Core;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace TriMesh.Tests
{
    /// <summary>Jobs 13 and 14, with the test as the host that stores and hands back the settings,
    /// then the rules of the saved list.</summary>
    public class RememberingTests
    {
        private static readonly string RightShade = ShadeIds.ForUid("zigbee-102");
        private static readonly string Living = ShadeIds.ForGroup("zigbee:LIVING");

        private static string StoredList(DriverHost host)
        {
            // Stored is written on driver threads, so it is read under the same lock; null means
            // nothing has been saved yet.
            lock (host.Stored)
            {
                DriverEntityValue? list;
                return host.Stored.TryGetValue("KnownShades", out list) ? list.Value.GetValue<string>() : null;
            }
        }

        [Fact]
        public void Remembering_TheListIsStoredAndComesBackBeforeTheBridgeListsIt()
        {
            BridgeServer bridge = DriverHost.StartBridge();
            int port = bridge.Port;
            string stored;
            using (var first = new DriverHost())
            {
                first.Connect(bridge);
                DriverHost.WaitFor(() => first.Child(Living) != null, "the group");
                // The save comes some time after a change, so the test waits until the saved list
                // holds a level of 40, within WaitFor's default 20 seconds.
                DriverHost.WaitFor(() => StoredList(first) != null && StoredList(first).Contains("\"level\":40"), "the list, 10 s after it changed");
                stored = StoredList(first);
            }
            // The bridge is stopped before the second driver starts, so whatever that driver shows
            // can only come from the stored list.
            bridge.Dispose();
            // A saved shade keeps uid, label, room and its last level, and a saved group keeps its
            // key and name.
            Assert.Contains("{\"uid\":\"zigbee-102\",\"label\":\"Living Room Right\",\"room\":\"Living Room\",\"level\":40}", stored);
            Assert.Contains("\"groups\":[{\"key\":\"zigbee:LIVING\",\"name\":\"LIVING\"}]", stored);

            using (var second = new DriverHost())
            {
                // Apply passes the stored list back as a setting, and null means no configuration
                // item had an error.
                Assert.Null(second.Apply(Action.Apply, null, "_Host_", "127.0.0.1", "_Port_", (long)port, "ApiToken", DriverHost.Token,
                    "CertificateCheck", "Off", "KnownShades", stored));
                DriverHost.WaitFor(() => second.Child(RightShade) != null && second.Child(Living) != null, "the shades and groups from before");
                // The four shades and one group come from the stored list before any bridge
                // answers.
                Assert.True(second.Log.Has("Bringing back 4 shades and 1 group from before the restart."));
                Assert.Equal("Living Room Right", second.Text("shadeName", RightShade));
                Assert.Equal("40", second.Text("openPercent", RightShade));
                Assert.Equal("LIVING", second.Text("shadeName", Living));
            }
        }

        [Fact]
        public void Stop_SavesWhatIsPendingAndDisconnects()
        {
            var heard = new Lines();
            using (BridgeServer bridge = DriverHost.StartBridge(log: heard))
            {
                var host = new DriverHost();
                host.Connect(bridge);
                DriverHost.WaitFor(() => host.Child(Living) != null, "the group");
                // Nothing is stored yet, since the delayed save has not fired.
                Assert.Null(StoredList(host));

                // Dispose logs the stop, saves the pending list at once rather than after the
                // delay, and hangs up on the bridge.
                host.Dispose();
                Assert.True(host.Log.Has("TriMesh bridge driver stopping."));
                Assert.Contains("\"uid\":\"sdn-0A1B2C\"", StoredList(host));
                DriverHost.WaitFor(() => heard.Has("disconnected"), "the driver to hang up");

                // A shade directory stopped while its client runs on takes no more shades from it.
                var queue = new SerialQueue(null);
                var listed = new ManualResetEventSlim();
                using (var client = new BridgeClient(null))
                {
                    var directory = new ShadeDirectory(client, null, queue, null, null);
                    // Disposed before its client even starts, so any device list the client brings
                    // later must be ignored.
                    directory.Dispose();
                    client.DeviceListReplaced += list => listed.Set();
                    client.Configure(new BridgeSettings { Address = "127.0.0.1:" + bridge.Port, Token = DriverHost.Token, CertificateCheck = CertificateCheck.Off });
                    client.Start();
                    Assert.True(listed.Wait(TimeSpan.FromSeconds(20)), "the device list");
                    var drained = new ManualResetEventSlim();
                    // The test relies on the queue running posted work in order: once drained is
                    // set, any work the device list queued ahead of it has run.
                    queue.Post(drained.Set);
                    drained.Wait();
                    Assert.Empty(directory.Shades);
                }
            }
        }

        private static KnownShades Restored(string saved, Lines log = null)
        {
            // The optional Lines log is wrapped in SayLog so load messages can be checked.
            return KnownShades.Load(saved, log == null ? null : new SayLog(log));
        }

        [Fact]
        public void Restore_ABadDocumentStartsEmptyAndBadEntriesAreDropped()
        {
            var log = new Lines();
            // A cut-off document, an unknown v and a document with no shades array each give an
            // empty list, and the first two say why in the log.
            Assert.Equal(0, Restored("{\"v\":1,\"shades\":[", log).Count);
            Assert.True(log.Has("could not be read"));
            Assert.Equal(0, Restored("{\"v\":2,\"shades\":[{\"uid\":\"a\"}]}", log).Count);
            Assert.True(log.Has("in a form this driver does not know"));
            Assert.Equal(0, Restored("{\"v\":1}").Count);

            // The first b entry wins and the repeat is dropped, so does the entry with no uid; its
            // empty label falls back to the uid, a missing room reads as empty text and 49.5
            // rounds to 50.
            KnownShades list = Restored("{\"v\":1,\"shades\":[{\"uid\":\"b\",\"label\":\"\",\"level\":49.5},{\"uid\":\"b\",\"label\":\"Again\"},"
                + "{\"label\":\"No uid\"},{\"uid\":\"c\",\"label\":\"C\",\"room\":\"Den\",\"level\":101}],\"groups\":[{\"key\":\"g\"},{\"name\":\"No key\"}]}");
            Assert.Equal(2, list.Count);
            Assert.Equal(("b", "", 50), (list.Find("b").Label, list.Find("b").Room, list.Find("b").Level));
            // A level of 101 is out of range, so c keeps no level at all.
            Assert.Equal(("C", "Den", (int?)null), (list.Find("c").Label, list.Find("c").Room, list.Find("c").Level));
            // A group with no name takes its key as name, and one with no key is dropped.
            Assert.Equal("g", Assert.Single(list.Groups).Name);
        }

        [Fact]
        public void Caps_TheListHoldsAtMostItsShareOfShadesAndGroups()
        {
            var text = new StringBuilder("{\"v\":1,\"shades\":[");
            // Each loop runs to its cap inclusive, so the document holds one shade and one group
            // more than allowed, and the extra one is dropped on load.
            for (int i = 0; i <= KnownShades.MaxShades; i++) text.Append(i == 0 ? "" : ",").Append("{\"uid\":\"s" + i + "\"}");
            text.Append("],\"groups\":[");
            for (int i = 0; i <= KnownShades.MaxGroups; i++) text.Append(i == 0 ? "" : ",").Append("{\"key\":\"g" + i + "\"}");
            var log = new Lines();
            KnownShades list = Restored(text.Append("]}").ToString(), log);
            Assert.Equal((KnownShades.MaxShades, KnownShades.MaxGroups), (list.Count, list.GroupCount));

            // On a full list, Note and NoteGroup add nothing and log the refusal.
            list.Note("one-more", "One more", "");
            list.NoteGroup("one-more", "One more");
            Assert.Null(list.Find("one-more"));
            Assert.Null(list.FindGroup("one-more"));
            Assert.True(log.Has("Not remembering shade one-more"));
            Assert.True(log.Has("Not remembering group One more"));
        }

        [Fact]
        public void Levels_OnlyARealChangeIsRaisedAndARenameKeepsTheLevel()
        {
            var list = new KnownShades(null);
            var changes = new List<KnownShadesChange>();
            list.Changed += changes.Add;

            // The first Remember for an unknown uid adds an entry and raises List, the repeat of
            // 40 raises nothing, 101 is out of range and ignored, and 60 raises Level.
            list.Remember("z", 40);          // not yet seen: a new entry is a list change
            list.Remember("z", 40);
            list.Remember("z", 101);
            list.Remember("z", 60);
            // A new label or room raises List, and the identical Note after it raises nothing,
            // which makes three events in all.
            list.Note("z", "Zed", "Den");
            list.Note("z", "Zed", "Den");
            Assert.Equal(new[] { KnownShadesChange.List, KnownShadesChange.Level, KnownShadesChange.List }, changes);
            Assert.Equal(60, list.Recall("z"));

            // An empty label falls back to the uid and a null room is saved as empty text; Save
            // sorts entries by uid and leaves level out when there is none.
            list.Note("a", "", null);
            Assert.Equal("{\"v\":1,\"shades\":[{\"uid\":\"a\",\"label\":\"a\",\"room\":\"\"},{\"uid\":\"z\",\"label\":\"Zed\",\"room\":\"Den\",\"level\":60}]}",
                list.Save());
        }

        /// <summary>
        /// Passes Say lines to Lines and drops Debug, so only the messages meant for the installer
        /// can be checked.
        /// </summary>
        private sealed class SayLog : ILog
        {
            private readonly Lines lines;
            public SayLog(Lines lines) { this.lines = lines; }
            public void Say(string text) { lines.WriteLine(text); }
            public void Debug(string text) { }
        }
    }
}
