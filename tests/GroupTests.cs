using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using TriMesh.BridgeStandIn;
using TriMesh.Core;
using Xunit;

namespace TriMesh.Tests
{
    /// <summary>Jobs 10 to 12 against the bridge stand-in, then the rules that find the groups.</summary>
    public class GroupTests
    {
        /// <summary>
        /// Ids come from ShadeIds, so the tests name the same child entities the driver creates; a
        /// group key is the radio and the group name joined by a colon.
        /// </summary>
        private static readonly string Living = ShadeIds.ForGroup("zigbee:LIVING");
        private static readonly string LeftShade = ShadeIds.ForUid("zigbee-101");
        private static readonly string RightShade = ShadeIds.ForUid("zigbee-102");

        [Fact]
        public void Groups_ShadeGroupsAreListedAndAMixedOneIsLeftOut()
        {
            JsonObject devices = Devices.Sample();
            // A third zigbee shade joins HALL, and zigbee-201, which is not a shade, is put in
            // HALL too, so the whole group must be left out.
            devices["zigbee-103"] = Devices.Shade("zigbee-103", "zigbee", 0, "@258:HALL");
            devices["zigbee-201"]["display"]["groups"] = new JsonArray("@258:HALL");
            using (BridgeServer bridge = DriverHost.StartBridge(devices.ToJsonString()))
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                // The device list arrives asynchronously, so the test waits for the group's entity
                // before reading anything.
                DriverHost.WaitFor(() => host.Child(Living) != null, "the living room group");
                // managedDevices lists each child with its category, name, manufacturer and model,
                // and the group key serves as the serial number.
                Assert.Contains(Living + ": (UxCategory=Shade, Name=LIVING, Manufacturer=DradeTra, Model=TriMesh shade group, SerialNumber=zigbee:LIVING)",
                    host.Text("platform:managedDevices"));
                DriverHost.WaitFor(() => host.Log.Has("The bridge group \"HALL\" is not shown: besides shades it holds Hall Light."), "the left-out group");
                // A left-out group is logged with the devices that block it and gets no child
                // entity at all.
                Assert.Null(host.Child(ShadeIds.ForGroup("zigbee:HALL")));
            }
        }

        [Fact]
        public void GroupTile_FollowsItsShades()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                // The sample's living-room shades stand at different levels, so the group reads
                // Mixed, and the low-battery icon shows that a shade's battery state is carried up
                // to the group.
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "Mixed", "the mixed group");
                Assert.Equal("Mixed: the shades are not all at one level.", host.Text("detail", Living));
                Assert.Equal(ShadeLook.IconLowBattery, host.Text("batteryIcon", Living));
                Assert.Equal("true", host.Text("onlineIndicator:isOnline", Living));

                // Moving one shade to 40 brings both to one level, so the group reads 40% open and
                // its openPercent follows.
                host.Run(LeftShade, "setOpenPercent", "value", 40L);
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "40% open", "the group at its shades' level");
                Assert.Equal("40", host.Text("openPercent", Living));
            }
        }

        [Fact]
        public void GroupCommands_ReachTheBridgeAndTheShadesFollow()
        {
            var heard = new Lines();
            using (BridgeServer bridge = DriverHost.StartBridge(log: heard))
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "Mixed", "the group");

                host.Run(Living, "open");
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "Open", "the group to open");
                Assert.Equal("Open", host.Text("tileStatus", RightShade));
                Assert.True(heard.Has("\"type\":\"groupCommand\",\"payload\":{\"id\":"));

                // Setting openPercent on the group through the extension command moves both member
                // shades, and the group then follows them to 30.
                host.Run(Living, "extension:setPropertyValue", "property", "openPercent", "value", 30L);
                DriverHost.WaitFor(() => host.Text("tileStatus", LeftShade) == "30% open" && host.Text("tileStatus", RightShade) == "30% open", "the shades at 30%");
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "30% open", "the group at 30%");

                // Close and then an immediate stop leave the group reading Stopping.
                host.Run(Living, "close");
                host.Run(Living, "stop");
                DriverHost.WaitFor(() => host.Text("tileStatus", Living) == "Stopping", "the group to stop");
                // The stop goes out with the bridge's own group id, numeric prefix included, while
                // the driver's key keeps only the radio and the name.
                DriverHost.WaitFor(() => heard.Has("\"groupId\":\"@257:LIVING\",\"command\":\"motor.move\",\"args\":{\"direction\":\"stop\"}"), "the stop at the bridge");
            }
        }

        [Fact]
        public void GroupCommands_ARefusalShowsOnTheGroupAndItsShades()
        {
            // One synergy shade shows it counts 100 as open, the other counts the radio's way, so
            // the group cannot be sent one position.
            JsonObject evidence = Devices.Shade("synergy-1", "synergy", 30, "5");
            evidence["properties"]["_raw"] = new JsonObject { ["position"] = new JsonObject { ["value"] = 70, ["status"] = "stopped" } };
            var devices = new JsonObject { ["synergy-1"] = evidence, ["synergy-2"] = Devices.Shade("synergy-2", "synergy", 70, "5") };
            using (BridgeServer bridge = DriverHost.StartBridge(devices.ToJsonString()))
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                string group = ShadeIds.ForGroup("synergy:5");
                DriverHost.WaitFor(() => host.Text("tileStatus", group) == "30% open", "the group");

                // With the members counting different ways round no single position fits both, so
                // the command is refused and the refusal shows on the group and on each shade.
                host.Run(group, "setOpenPercent", "value", 50L);
                DriverHost.WaitFor(() => host.Text("tileStatus", group) == "Command failed", "the refusal");
                Assert.Contains("count their position different ways round", host.Text("detail", group));
                DriverHost.WaitFor(() => host.Text("tileStatus", ShadeIds.ForUid("synergy-2")) == "Command failed", "the refusal on a shade");
            }
        }

        private static IList<GroupInfo> Find(string devicesJson, List<LeftOutGroup> leftOut = null)
        {
            var devices = new List<DeviceSnapshot>();
            // Each value in the top-level object is one device; leftOut, when given, collects the
            // groups that are not shown.
            foreach (KeyValuePair<string, object> entry in Json.AsObject(Json.Parse(devicesJson)))
                devices.Add(DeviceSnapshot.From(Json.AsObject(entry.Value)));
            return BridgeGroups.Find(devices, leftOut);
        }

        private static string Motor(string uid, string protocol, string groups, bool move = true)
        {
            // groups is pasted in as raw JSON array text, so callers pass quoted ids separated by
            // commas; move sets the motor's move capability.
            return "\"" + uid + "\":{\"uid\":\"" + uid + "\",\"protocol\":\"" + protocol + "\",\"display\":{\"type\":\"motor\",\"label\":\"" + uid
                + "\",\"groups\":[" + groups + "]},\"capabilities\":{\"motor\":{\"move\":" + (move ? "true" : "false") + "}}}";
        }

        [Fact]
        public void Find_WiredAddressesMeetAcrossRadiosAndEmptyOrEveryMotorSlotsAreNoGroup()
        {
            // The all-zero and all-f addresses are not made into groups, while abcdef from siip,
            // ABCDEF from synergy and the bare ABCDEF from sdn meet as one wired group in upper
            // case.
            IList<GroupInfo> groups = Find("{" + Motor("siip-1", "siip", "\".forWB.1.abcdef\",\".forWB.2.000000\"") + ","
                + Motor("synergy-1", "synergy", "\".forWB.ABCDEF\",\".forWB.ffffff\"") + "," + Motor("sdn-1", "sdn", "\"ABCDEF\"") + "}");

            GroupInfo only = Assert.Single(groups);
            Assert.Equal("wired:ABCDEF", only.Key);
            Assert.Equal("Group ABCDEF", only.Name);
            // Members are sorted by uid, whichever order the devices came in; here there is one
            // target per member.
            Assert.Equal(new[] { "sdn-1", "siip-1", "synergy-1" }, only.Members);
            Assert.Equal(3, only.Targets.Count);
        }

        [Fact]
        public void Find_ZigbeeGroupsGoByNameAndTwinsAreNamedByRadio()
        {
            // The numbers before the colon differ but both zigbee ids name Hall, so they make one
            // group; %20 in a name reads as a space.
            IList<GroupInfo> groups = Find("{" + Motor("zigbee-1", "zigbee", "\"@257:Hall\"") + "," + Motor("zigbee-2", "zigbee", "\"@300:Hall\"") + ","
                + Motor("sdn-1", "sdn", "\"Hall\"") + "," + Motor("zigbee-3", "zigbee", "\"@301:Den%20East\"") + "}");

            // Groups come back sorted by name, and when two radios share a name each group gets
            // its radio added in brackets.
            Assert.Equal(new[] { "Den East", "Hall (SDN)", "Hall (Zigbee)" }, new[] { groups[0].Name, groups[1].Name, groups[2].Name });
            Assert.Equal("zigbee:Hall", groups[2].Key);
            Assert.Equal(new[] { "zigbee-1", "zigbee-2" }, groups[2].Members);
            Assert.Equal(2, groups[2].Targets.Count);
        }

        [Fact]
        public void Find_BlankIdsAreNoGroupAndOnlyHardwareThatIsNoMotorLeavesAGroupOut()
        {
            var leftOut = new List<LeftOutGroup>();
            // Empty, NULL with spaces around it and undefined ids are not groups; the motor that
            // cannot move does not join A and does not keep A from being shown.
            IList<GroupInfo> groups = Find("{" + Motor("zigbee-1", "zigbee", "\"\",\" NULL \",\"undefined\",\"@1:A\",\"@2:B\"") + ","
                + Motor("zigbee-2", "zigbee", "\"@1:A\"", move: false) + ","
                + "\"zigbee-3\":{\"uid\":\"zigbee-3\",\"protocol\":\"zigbee\",\"display\":{\"type\":\"switch\",\"label\":\"Lamp\",\"groups\":[\"@2:B\"]}}}", leftOut);

            GroupInfo a = Assert.Single(groups);
            Assert.Equal("zigbee:A", a.Key);
            Assert.Equal(new[] { "zigbee-1" }, a.Members);
            // Only the switch, which is no motor, leaves B out, and Others lists it by its label.
            LeftOutGroup b = Assert.Single(leftOut);
            Assert.Equal("zigbee:B", b.Key);
            Assert.Equal(new[] { "Lamp" }, b.Others);
        }
    }
}
