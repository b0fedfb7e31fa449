using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;
using TriMesh.BridgeStandIn;
using TriMesh.Core;
using TriMesh.CrestronHome;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace TriMesh.Tests
{
    /// <summary>Jobs 1 to 9: the driver as Crestron Home loads it, against the bridge stand-in.</summary>
    public class ShadeJobTests
    {
        private static readonly string Office = ShadeIds.ForUid("sdn-0A1B2C");
        private static readonly string LeftShade = ShadeIds.ForUid("zigbee-101");
        private static readonly string RightShade = ShadeIds.ForUid("zigbee-102");

        /// <summary>
        /// Polls until the online indicator reads "true"; the text names what was being waited for
        /// if the wait runs out.
        /// </summary>
        private static void WaitOnline(DriverHost host)
        {
            DriverHost.WaitFor(() => host.Text("onlineIndicator:isOnline") == "true", "the bridge connection");
        }

        [Fact]
        public void Load_StartsOfflineWithNothingListed()
        {
            using (var host = new DriverHost())
            {
                // With no settings applied yet, the driver logs its start, reports offline and not
                // ready, lists no devices and shows no errors.
                Assert.True(host.Log.Has("TriMesh bridge driver " + BridgeClient.DriverVersion + " started."));
                Assert.Equal("false", host.Text("onlineIndicator:isOnline"));
                Assert.Equal("false", host.Text("readyIndicator:isReady"));
                Assert.Equal("{}", host.Text("platform:managedDevices"));
                Assert.Equal("[]", host.Text("errorIndicator:errorCodes"));
            }
        }

        [Fact]
        public void ConnectionStep_RefusesABadAddressAndKeepsAGoodOne()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                // Settings go in as name and value pairs with the port as a long; an error is
                // returned under the name of the setting it belongs to.
                ConfigurationItemErrors bad = host.Apply(Action.Next, "Connection", "_Host_", "https://bridge.local", "_Port_", 443L);
                Assert.Contains("no https://", bad.ItemErrors["_Host_"]);

                Assert.Null(host.Apply(Action.Next, "Connection", "_Host_", "127.0.0.1", "_Port_", (long)bridge.Port));
                Assert.Null(host.Apply(Action.Next, null, "ApiToken", DriverHost.Token, "CertificateCheck", "Off"));
                WaitOnline(host);
            }
        }

        [Fact]
        public void SettingsSaved_AcceptedAfterOneTryTakingTheTokenUnderAnotherName()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                // Every setting arrives in one closing step, with the token under another name
                // plus one setting the driver knows and one it does not.
                Assert.Null(host.Apply(Action.Next, null, "_Host_", "127.0.0.1", "_Port_", (long)bridge.Port,
                    "BridgePassword", DriverHost.Token, "CertificateCheck", "Off", "ShowTroy", "true", "Mystery", "x"));
                Assert.True(host.Log.Has("The bridge at 127.0.0.1:" + bridge.Port + " accepted the API token."));
                // The log records which setting supplied the token and names only the unknown
                // setting as ignored, so ShowTroy never appears there.
                Assert.True(host.Log.Has("Took the API token from the setting named BridgePassword."));
                Assert.True(host.Log.Has("Ignoring a setting this driver does not know: Mystery."));
                Assert.False(host.Log.Has("ShowTroy."));
                WaitOnline(host);

                // A masked token keeps the stored one, so this changes nothing and is not tried again.
                Assert.Null(host.Apply(Action.Apply, null, "ApiToken", "••••••"));
                // The connection made by the first apply is still up.
                Assert.True(host.Text("onlineIndicator:isOnline") == "true");
            }
        }

        [Fact]
        public void SettingsSaved_RefusalsPointAtTheirSettingAndNoAnswerIsSavedWithAWarning()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                ConfigurationItemErrors token = host.Apply(Action.Next, null, "_Host_", "127.0.0.1", "_Port_", (long)bridge.Port,
                    "ApiToken", "siapi_wrong", "CertificateCheck", "Off");
                Assert.Contains("refused this API Token", token.ItemErrors["ApiToken"]);

                ConfigurationItemErrors certificate = host.Apply(Action.Next, null, "_Host_", "127.0.0.1", "_Port_", (long)bridge.Port,
                    "ApiToken", DriverHost.Token, "CertificateCheck", "SI Certificate");
                Assert.Contains("not issued by DradeTra", certificate.ItemErrors["CertificateCheck"]);
                // After both refusals the driver has not gone online.
                Assert.Equal("false", host.Text("onlineIndicator:isOnline"));

                int nobody = bridge.Port;
                bridge.Dispose();
                // When the bridge does not answer, the settings are still saved and the result is
                // null; the log warns instead, and the connection error shows up later.
                Assert.Null(host.Apply(Action.Next, null, "_Host_", "127.0.0.1", "_Port_", (long)nobody,
                    "ApiToken", DriverHost.Token, "CertificateCheck", "Off"));
                Assert.True(host.Log.Has("Settings saved, but the bridge has not answered yet"));
                DriverHost.WaitFor(() => host.Text("errorIndicator:errorCodes").Contains("BridgeNotConnected"), "the connection error");
            }
        }

        [Fact]
        public void Restore_PutsEveryValueBackAndStartsNothing()
        {
            using (var host = new DriverHost())
            {
                // Address and port are given in the Connection step before Restore puts every
                // setting back.
                Assert.Null(host.Apply(Action.Next, "Connection", "_Host_", "127.0.0.1", "_Port_", 8443L));
                Assert.Null(host.Apply(Action.Restore, null, "_Host_", "127.0.0.1", "_Port_", 8443L, "ApiToken", DriverHost.Token,
                    "CertificateCheck", "Off", "KnownShades", "{}"));
                // Restore logs that the settings were saved but leaves the driver offline.
                Assert.True(host.Log.Has("TriMesh setup: settings saved\n"));

                // The address is gone again, so the closing check asks for it.
                ConfigurationItemErrors closing = host.Apply(Action.Next, null, "ApiToken", DriverHost.Token);
                Assert.Equal("Enter the Bridge Address to get started.", closing.ItemErrors["_Host_"]);
                Assert.Equal("false", host.Text("onlineIndicator:isOnline"));
            }
        }

        [Fact]
        public void Connection_IndicatorsAndErrorFollowTheBridge()
        {
            BridgeServer bridge = DriverHost.StartBridge();
            using (var host = new DriverHost())
            {
                Assert.Null(host.Connect(bridge));
                WaitOnline(host);
                Assert.Equal("true", host.Text("readyIndicator:isReady"));

                int port = bridge.Port;
                bridge.Dispose();
                // Losing the bridge raises BridgeNotConnected and turns both online and ready off.
                DriverHost.WaitFor(() => host.Text("errorIndicator:errorCodes").Contains("Code=BridgeNotConnected, Message=Could not reach the bridge"),
                    "the BridgeNotConnected error");
                Assert.Equal("false", host.Text("onlineIndicator:isOnline"));
                Assert.Equal("false", host.Text("readyIndicator:isReady"));

                using (DriverHost.StartBridge(port: port))
                {
                    WaitOnline(host);
                    Assert.Equal("[]", host.Text("errorIndicator:errorCodes"));
                }
            }
        }

        [Fact]
        public void Shades_EveryShadeIsListedAndNothingElse()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                // Waits for both the office and right shades before reading the list, so their
                // entries are present when it is checked.
                DriverHost.WaitFor(() => host.Child(Office) != null && host.Child(RightShade) != null, "the shades");
                string listed = host.Text("platform:managedDevices");
                Assert.Contains(Office + ": (UxCategory=Shade, Name=Office, Manufacturer=DradeTra, Model=TriMesh SDN shade, SerialNumber=sdn-0A1B2C)", listed);
                Assert.Contains(LeftShade + ": (UxCategory=Shade, Name=Living Room Left, Manufacturer=DradeTra, Model=TriMesh Zigbee shade", listed);
                Assert.DoesNotContain("zigbee-201", listed);
                Assert.Null(host.Child(ShadeIds.ForUid("zigbee-201")));
            }
        }

        [Fact]
        public void ShadeTile_FollowsTheBridgeAndSaysWhenTheShadeIsGone()
        {
            BridgeServer bridge = DriverHost.StartBridge();
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "Open", "the office shade");
                // The sdn shade reports 0, which is open the way it counts.
                Assert.Equal("100", host.Text("openPercent", Office));
                Assert.Equal("Office", host.Text("shadeName", Office));
                Assert.Equal("true", host.Text("canSetPosition", Office));
                Assert.Equal("true", host.Text("onlineIndicator:isOnline", Office));
                // A right shade at 40% with 15% battery shows partly open with the low-battery
                // icon.
                DriverHost.WaitFor(() => host.Text("tileStatus", RightShade) == "40% open", "the right shade");
                Assert.Equal("15%", host.Text("batteryText", RightShade));
                Assert.Equal(ShadeLook.IconLowBattery, host.Text("batteryIcon", RightShade));
                Assert.Equal(ShadeLook.IconPartlyOpen, host.Text("tileIcon", RightShade));

                int port = bridge.Port;
                bridge.Dispose();
                using (DriverHost.StartBridge(Devices.Without("sdn-0A1B2C"), port))
                {
                    DriverHost.WaitFor(() => host.Text("detail", Office) == "This shade is no longer on the bridge.", "the removed shade");
                    Assert.Equal("Offline", host.Text("tileStatus", Office));
                }
            }
        }

        [Fact]
        public void ShadeCommands_ReachTheBridgeAndTheTileFollows()
        {
            var heard = new Lines();
            using (BridgeServer bridge = DriverHost.StartBridge(Devices.WithGhost(), log: heard))
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "Open" && host.Text("tileStatus", LeftShade) == "Open", "the shades");

                // The same shade is driven four ways: a plain command, the extension property
                // setter, the extension command and toggle, each checked on the tile before the
                // next is sent.
                host.Run(Office, "close");
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "Closed", "the office to close");
                host.Run(Office, "extension:setPropertyValue", "property", "openPercent", "value", 25L);
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "25% open", "the office at 25%");
                host.Run(Office, "extension:doCommand", "command", "open");
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "Open", "the office to open");
                host.Run(Office, "toggle");
                // Toggle on an open shade closes it.
                DriverHost.WaitFor(() => host.Text("tileStatus", Office) == "Closed", "the toggle to close it");
                // Stopped on its way, the shade says so until it has come to rest.
                host.Run(LeftShade, "setOpenPercent", "value", 60L);
                host.Run(LeftShade, "stop");
                DriverHost.WaitFor(() => host.Text("tileStatus", LeftShade) == "Stopping", "the stop");
                // The stop must reach the bridge as a motor.move with direction stop for the left
                // shade's uid.
                DriverHost.WaitFor(() => heard.Has("\"deviceUid\":\"zigbee-101\",\"command\":\"motor.move\",\"args\":{\"direction\":\"stop\"}"), "the stop at the bridge");
                // Once at rest, the shade reports the position it stopped at.
                DriverHost.WaitFor(() => host.Text("openPercent", LeftShade) == "60", "the shade where it stopped");

                // WithGhost adds a shade that becomes a child but that the bridge refuses commands
                // for, with no device zigbee-109.
                string ghost = ShadeIds.ForUid("zigbee-109");
                DriverHost.WaitFor(() => host.Child(ghost) != null, "the shade the bridge lists under another uid");
                host.Run(ghost, "open");
                // The refusal turns the tile to "Command failed", and the detail passes on the
                // bridge's own message.
                DriverHost.WaitFor(() => host.Text("tileStatus", ghost) == "Command failed", "the refusal");
                Assert.Equal("That did not reach the shade: no device zigbee-109 on this bridge.", host.Text("detail", ghost));
            }
        }

        [Fact]
        public void ShadePage_CarriesTheUiDefinition()
        {
            using (BridgeServer bridge = DriverHost.StartBridge())
            using (var host = new DriverHost())
            {
                host.Connect(bridge);
                DriverHost.WaitFor(() => host.Child(Office) != null, "the office shade");
                // The page definition must match, character for character, the UiDefinition.xml
                // copied into uidefinitions beside the test binaries.
                string page = host.Text("extension:uiDefinition", Office);
                Assert.Equal(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "uidefinitions", "UiDefinition.xml")), page);
                Assert.Contains("setOpenPercent", page);
            }
        }
    }
}
