using System;
using System.IO;
using System.Text.Json.Nodes;

namespace TriMesh.Tests
{
    /// <summary>Devices files for the bridge stand-in: its sample, and changes a test makes to it.</summary>
    internal static class Devices
    {
        public static JsonObject Sample()
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json"))).AsObject();
        }

        public static string Without(string uid)
        {
            JsonObject all = Sample();
            all.Remove(uid);
            return all.ToJsonString();
        }

        /// <summary>The sample and a shade the bridge lists under one uid while it answers to another,
        /// so it refuses every command the driver sends that shade.</summary>
        public static string WithGhost()
        {
            JsonObject all = Sample();
            JsonObject ghost = all["zigbee-101"].DeepClone().AsObject();
            ghost["uid"] = "zigbee-109";
            ghost["display"]["label"] = "Ghost";
            ghost["display"]["groups"] = new JsonArray();
            all["zigbee-ghost"] = ghost;
            return all.ToJsonString();
        }

        /// <summary>A shade on a radio, in the bridge's form.</summary>
        public static JsonObject Shade(string uid, string protocol, double position, params string[] groups)
        {
            var ids = new JsonArray();
            foreach (string group in groups) ids.Add(group);
            return new JsonObject
            {
                ["uid"] = uid, ["protocol"] = protocol,
                ["display"] = new JsonObject { ["type"] = "motor", ["label"] = uid, ["groups"] = ids },
                ["capabilities"] = new JsonObject { ["motor"] = new JsonObject { ["move"] = true, ["position"] = true } },
                ["properties"] = new JsonObject { ["motor.position"] = position },
                ["availability"] = new JsonObject { ["deviceOnline"] = true }
            };
        }
    }
}
