/*
 * Feeds device JSON from the bridge through DeviceSnapshot.From and checks what the driver derives
 * from it: which way round a position is counted, the position as percent open, availability,
 * label, room, groups and whether the device counts as a shade. The later tests turn ShadeState
 * and GroupState values into tile status, icons and names through ShadeLook, and choose a model
 * text for a device. Each case is one JSON literal with the expected result beside it.
 */
using System.Collections.Generic;
using TriMesh.Core;
using Xunit;

namespace TriMesh.Tests
{
    /// <summary>How a device the bridge reports is read, and how a shade or group is shown.</summary>
    public class DeviceRulesTests
    {
        private static DeviceSnapshot Device(string json)
        {
            // Parse and then AsObject: one device entry is read through the same path that
            // GroupTests.Find uses for a whole list.
            return DeviceSnapshot.From(Json.AsObject(Json.Parse(json)));
        }

        [Fact]
        public void Scale_TheRadiosOwnReadingDecidesElseTheRadio()
        {
            // Synergy's own reading equal to the bridge's means the bridge counts 0 as open too.
            DeviceSnapshot same = Device("{\"protocol\":\"synergy\",\"properties\":{\"motor.position\":30,\"_raw\":{\"position\":{\"value\":30,\"status\":\"stopped\"}}}}");
            // The raw reading 30 equals motor.position 30, so the scale is PercentClosed and
            // Position turns to 100 − 30 = 70 percent open.
            Assert.Equal(PositionScale.PercentClosed, same.ReportedScale);
            Assert.Equal(70d, same.Position);
            // Here the raw reading 70 is the mirror of 30, so the bridge has already turned the
            // value round: the scale is PercentOpen and Position stays 30.
            DeviceSnapshot turned = Device("{\"protocol\":\"synergy\",\"properties\":{\"motor.position\":30,\"_raw\":{\"position\":{\"value\":70}}}}");
            Assert.Equal(PositionScale.PercentOpen, turned.ReportedScale);
            Assert.Equal(30d, turned.Position);

            // A motor still travelling is no evidence, so its radio decides.
            Assert.Null(DeviceSnapshot.ScaleEvidence(Json.AsObject(Json.Parse(
                "{\"protocol\":\"sdn\",\"properties\":{\"motor.position\":30,\"motor.movingTo\":10,\"_raw\":{\"MOTOR_POSITION\":{\"Position_percentage\":70}}}}"))));
            // At 50 the two readings agree whichever way round they are counted, so this case is
            // no evidence either.
            Assert.Null(DeviceSnapshot.ScaleEvidence(Json.AsObject(Json.Parse(
                "{\"protocol\":\"synergy\",\"properties\":{\"motor.position\":50,\"_raw\":{\"position\":{\"value\":50}}}}"))));
            // With no readings the radio decides: sdn counts PercentClosed and zigbee PercentOpen.
            Assert.Equal(PositionScale.PercentClosed, Device("{\"protocol\":\"sdn\"}").ReportedScale);
            Assert.Equal(PositionScale.PercentOpen, Device("{\"protocol\":\"zigbee\"}").ReportedScale);

            // Out of range is no position at all, and a given scale wins over the evidence.
            Assert.Null(Device("{\"protocol\":\"zigbee\",\"properties\":{\"motor.position\":120}}").Position);
            // The given PercentClosed scale turns 25 into 75, and FromPercentOpen maps 75 back to
            // 25 under the same scale.
            Assert.Equal(75d, DeviceSnapshot.From(Json.AsObject(Json.Parse("{\"protocol\":\"zigbee\",\"properties\":{\"motor.position\":25}}")),
                PositionScale.PercentClosed).Position);
            Assert.Equal(25d, DeviceSnapshot.FromPercentOpen(75, PositionScale.PercentClosed));
        }

        [Fact]
        public void Availability_TheRadioIsAskedFirstThenTheDeviceThenItsLink()
        {
            // A radio that is offline wins even when the device reports itself online.
            Assert.Equal(Availability.Offline, Device("{\"availability\":{\"protocolOnline\":false,\"deviceOnline\":true}}").Availability);
            // With radio and device both online, a dropped tcp link does not make the device
            // offline.
            Assert.Equal(Availability.Online, Device("{\"availability\":{\"protocolOnline\":true,\"deviceOnline\":true,\"tcpConnected\":false}}").Availability);
            // With nothing else to go on, the tcp link decides.
            Assert.Equal(Availability.Offline, Device("{\"availability\":{\"tcpConnected\":false}}").Availability);
            Assert.Equal(Availability.Unknown, Device("{\"availability\":{}}").Availability);
            // An empty availability object, or a value that is not an object, gives Unknown rather
            // than an error.
            Assert.Equal(Availability.Unknown, Device("{\"availability\":true}").Availability);
        }

        [Fact]
        public void Labels_FallBackToTheIdsAndOnlyAMovingMotorIsAShade()
        {
            Assert.Equal("Den", Device("{\"uid\":\"u\",\"nativeId\":\"n\",\"display\":{\"label\":\"Den\"}}").Label);
            // An empty display label falls back to nativeId, then to uid, and finally to the
            // literal unknown.
            Assert.Equal("n", Device("{\"uid\":\"u\",\"nativeId\":\"n\",\"display\":{\"label\":\"\"}}").Label);
            Assert.Equal("u", Device("{\"uid\":\"u\"}").Label);
            Assert.Equal("unknown", Device("{}").Label);
            // An empty display location falls back to the info.location property.
            Assert.Equal("Hall", Device("{\"display\":{\"location\":\"\"},\"properties\":{\"info.location\":\"Hall\"}}").Room);
            Assert.Equal("zigbee", Device("{\"protocol\":\"zigbee\"}").ProtocolLabel);
            // Empty strings, repeats and non-strings are dropped, and the first occurrences keep
            // their order.
            Assert.Equal(new[] { "a", "b" }, Device("{\"display\":{\"groups\":[\"a\",\"\",\"b\",\"a\",3]}}").Groups);

            string motor = ",\"display\":{\"type\":\"motor\"},\"capabilities\":{\"motor\":{\"move\":true}}}";
            Assert.True(Device("{\"uid\":\"sdn-0A1B2C\"" + motor).IsShade);
            // The same motor body under this uid is not a shade, so the uid takes part in the
            // decision as well as type and capability.
            Assert.False(Device("{\"uid\":\"sdn-000001\"" + motor).IsShade);
            Assert.False(Device("{\"uid\":\"x\",\"display\":{\"type\":\"motor\"},\"capabilities\":{\"motor\":{\"move\":false}}}").IsShade);
        }

        [Fact]
        public void ShadeLook_ShowsWhereAShadeIsHeadingAndWhyItCannotBeDriven()
        {
            var moving = new ShadeState { Uid = "u", Label = "Den", Level = 20, IsMoving = true, Target = 80, IsOnline = true, Battery = 20 };
            ShadeLook look = ShadeLook.For(moving, 0);
            // While moving, OpenPercent and the status show the target 80, not the current level
            // 20; the icon is still the partly-open one.
            Assert.Equal((80, "Moving to 80%", ShadeLook.IconPartlyOpen), (look.OpenPercent, look.TileStatus, look.TileIcon));
            // A battery at 20 gives the low-battery icon and the text 20%.
            Assert.Equal(("20%", ShadeLook.IconLowBattery), (look.BatteryText, look.BatteryIcon));

            ShadeLook unknown = ShadeLook.For(new ShadeState { Uid = "u", IsOnline = true }, 130);
            // With no level the status reads Position unknown, and with no label the name falls
            // back to the Uid.
            Assert.Equal((100, "Position unknown", ShadeLook.IconPartlyOpen, "u"), (unknown.OpenPercent, unknown.TileStatus, unknown.TileIcon, unknown.Name));

            ShadeLook offline = ShadeLook.For(new ShadeState { Level = 0, IsOnline = false, Problem = "x" }, 0);
            // Offline outranks Problem, and the disabled look is the closed icon for level 0 with
            // Disabled appended.
            Assert.Equal(("Offline", ShadeLook.IconClosed + ShadeLook.Disabled), (offline.TileStatus, offline.TileIcon));
            // Online with a Problem reads Command failed, even at level 100.
            Assert.Equal("Command failed", ShadeLook.For(new ShadeState { Level = 100, IsOnline = true, Problem = "x" }, 0).TileStatus);
            // Moving with no Target reads Stopping.
            Assert.Equal("Stopping", ShadeLook.For(new ShadeState { Level = 50, IsMoving = true, IsOnline = true }, 0).TileStatus);

            // A blocked group that is offline shows Unavailable; otherwise Mixed and movement
            // decide, and a Target of 0 reads Closing.
            Assert.Equal("Unavailable", ShadeLook.ForGroup(new GroupState { Blocked = "b", IsOnline = false }, 0).TileStatus);
            Assert.Equal("Mixed", ShadeLook.ForGroup(new GroupState { Mixed = true, IsOnline = true }, 0).TileStatus);
            Assert.Equal("Moving", ShadeLook.ForGroup(new GroupState { IsMoving = true, IsOnline = true }, 0).TileStatus);
            Assert.Equal("Closing", ShadeLook.ForGroup(new GroupState { IsMoving = true, Target = 0, IsOnline = true }, 0).TileStatus);
        }

        [Fact]
        public void ModelFor_TheBridgesModelElseItsRadio()
        {
            // The bridge's own display.model wins; without it the protocol picks a name, a thread
            // device gets its own only when display.protocolLabel is set, and a null device or an
            // unlabelled one gets the generic name.
            Assert.Equal("Sonesse 30", ShadeLook.ModelFor(Device("{\"protocol\":\"sdn\",\"display\":{\"model\":\"Sonesse 30\"}}")));
            Assert.Equal("TriMesh Somfy PoE shade", ShadeLook.ModelFor(Device("{\"protocol\":\"synergy\"}")));
            Assert.Equal("TriMesh Thread shade", ShadeLook.ModelFor(Device("{\"protocol\":\"thread\",\"display\":{\"protocolLabel\":\"Thread\"}}")));
            Assert.Equal("TriMesh shade", ShadeLook.ModelFor(Device("{\"protocol\":\"thread\"}")));
            Assert.Equal("TriMesh shade", ShadeLook.ModelFor(null));
        }
    }
}
