using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Oxide.Plugins.BelroRaCore;
using RustServer;
using UnityEngine;
using Xunit;

namespace BelroRa.Tests
{
    // Painted signs (sim.sign through the patched RPC_SetSign) and the world map, through the console commands.
    [Collection("server")]
    public class SignsAndMapTests
    {
        readonly ServerFixture server;
        public SignsAndMapTests(ServerFixture server) { this.server = server; }

        static byte[] FromB64Url(string s)
        {
            // Back from the URL-safe alphabet, then padding is restored: length 10 gets (4 - 2) %
            // 4 = 2 '=', length 12 gets none.
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        // A PNG of random pixels, big enough to need two 180000-byte chunks.
        static byte[] NoisePng()
        {
            // Fixed seed, so every run encodes the same image.
            var r = new System.Random(12);
            return Png.Encode(300, 300, (x, y) => (uint)r.Next(0x1000000));
        }

        // Paints a sign through sim.sign; returns its entity id.
        string Paint(string line) => server.Run(line).Split(' ')[1];

        /// <summary>
        /// First throws if the sign is not among the 200 listed.
        /// </summary>
        JObject Record(string entityId) =>
            JObject.Parse(server.Run("evlatia.signs images 200"))["signs"].Cast<JObject>().First(s => (string)s["entityId"] == entityId);

        // Reads every chunk of a sign image; the reply of the first chunk past the end is returned too.
        byte[] SignImage(int id, out string past)
        {
            var bytes = new List<byte>();
            JObject first = JObject.Parse(server.Run("evlatia.signs image " + id + " 0"));
            int chunks = (int)first["chunks"];
            bytes.AddRange(FromB64Url((string)first["data"]));
            for (int i = 1; i < chunks; i++) bytes.AddRange(FromB64Url((string)JObject.Parse(server.Run("evlatia.signs image " + id + " " + i))["data"]));
            // Index chunks is one past the last valid index, 0 to chunks - 1.
            past = server.Run("evlatia.signs image " + id + " " + chunks);
            return bytes.ToArray();
        }

        [Fact]
        public void PaintedSignIsListedAndItsImageComesBackInChunks()
        {
            string file = Path.Combine(server.Root, "painted-sign.png");
            File.WriteAllBytes(file, NoisePng());
            server.Run("sim.connect 76561198000012101 Ada12");
            string entity = Paint("sim.sign 76561198000012101 sign " + file + " 10 20");
            // The image is shown only after background work, so the test waits before reading the
            // record.
            server.Until(() => (string)Record(entity)["image"] == "shown");
            JObject sign = Record(entity);
            Assert.Equal("active", (string)sign["state"]);
            // x and z are the 10 and 20 given to sim.sign.
            Assert.Equal(new[] { 10.0, 5.0, 20.0 }, sign["pos"].ToObject<double[]>());
            Assert.Equal("K10", (string)sign["grid"]);
            Assert.Equal("Ada12", (string)sign["painterName"]);
            Assert.Equal("76561198000012101", (string)sign["painterId"]);
            Assert.Equal("76561198000012101", (string)sign["ownerId"]);
            Assert.Equal(File.ReadAllBytes(file), SignImage((int)sign["id"], out string past));
            // The 300 by 300 noise image spans exactly two chunks.
            Assert.Contains("beyond the image's chunk count of 2", past);
        }

        // Image bytes are not in the index: the reload reads them back from the mod's own files.
        [Fact]
        public void SignImagesSurviveAReload()
        {
            server.Run("sim.connect 76561198000012111 Bea12");
            string entity = Paint("sim.sign 76561198000012111 frame png 30 40");
            server.Until(() => (string)Record(entity)["image"] == "shown");
            int id = (int)Record(entity)["id"];
            byte[] before = SignImage(id, out _);

            // Quit and Load reload the mod, which must read the image back from its data folder.
            ServerHost.Quit();
            server.Load();
            // The read-back is not done at load, so the test waits until the chunk has data.
            server.Until(() => server.Run("evlatia.signs image " + id).Contains("\"data\""));
            Assert.Equal(before, SignImage(id, out _));
            Assert.Equal("shown", (string)Record(entity)["image"]);
        }

        // A player and a sign on the same spot get one label, on the grid map.world publishes (columns past Z too).
        [Fact]
        public void PlayerAndSignOnOneSpotShareTheGridLabel()
        {
            // World.Size is global to the shared server, so the finally block restores it for the
            // other tests.
            uint size = World.Size;
            try
            {
                World.Size = 8000;
                server.Run("sim.connect 76561198000012121 Cid12");
                // Moved before painting: sim.sign given no coordinates, as here, is expected to
                // place the sign on the player's spot.
                BasePlayer.FindByID(76561198000012121).transform.position = new Vector3(3600f, 5f, -3900f);
                string entity = Paint("sim.sign 76561198000012121 pumpkin png");
                JObject player = JObject.Parse(server.Run("evlatia.map.players"))["ps"].Cast<JObject>().Single(p => (string)p["s"] == "76561198000012121");
                // At size 8000 the columns run past Z into two letters.
                Assert.Equal("AZ54", (string)player["g"]);
                Assert.Equal("AZ54", (string)Record(entity)["grid"]);
            }
            finally { World.Size = size; }
        }

        [Fact]
        public void MapImageComesBackInChunksAsTheGameRenderedIt()
        {
            server.Run("evlatia.map.status");
            // map.world is polled until it reports the render ready.
            server.Until(() => (string)JObject.Parse(server.Run("evlatia.map.world"))["render"] == "ready");
            JObject image = (JObject)JObject.Parse(server.Run("evlatia.map.world"))["image"];
            string hash = (string)image["hash"];
            int total = (int)image["chunks"];
            var bytes = new List<byte>();
            for (int i = 0; i < total; i++)
            {
                JObject chunk = JObject.Parse(server.Run("evlatia.map.chunk " + hash + " " + i));
                Assert.Equal(total, (int)chunk["total"]);
                bytes.AddRange(FromB64Url((string)chunk["data"]));
            }
            // Expected bytes come from a render with the same scale and margin as the mod's, so
            // the chunks must match byte for byte.
            byte[] rendered = MapImageRenderer.Render(out int w, out int h, out Color ocean, EvlatiaMap.Scale(World.Size), true, false, EvlatiaMap.OceanMargin);
            Assert.Equal(rendered, bytes.ToArray());
            Assert.Equal(w, (int)image["width"]);
            // Index total is one past the last chunk.
            Assert.Equal("out_of_range", (string)JObject.Parse(server.Run("evlatia.map.chunk " + hash + " " + total))["error"]);
        }

        // The render is served only once its cache file is written; a failed write is a render error.
        [Fact]
        public void MapCacheWriteFailureIsARenderError()
        {
            string cache = Path.Combine(server.DataDir, EvlatiaMap.FileName);
            // A running render is awaited first, so it cannot write the cache after it is
            // replaced.
            server.Until(() => (string)JObject.Parse(server.Run("evlatia.map.world"))["render"] != "rendering");
            File.Delete(cache);
            // A directory at the cache path makes the file write fail.
            Directory.CreateDirectory(cache);
            try
            {
                server.Run("evlatia.map.status");
                server.Until(() => (string)JObject.Parse(server.Run("evlatia.map.world"))["render"] == "error");
            }
            finally { Directory.Delete(cache); }
            // Re-rendered with the path free again, so the shared server ends with a ready map and
            // its cache file for later tests.
            server.Run("evlatia.map.status");
            server.Until(() => (string)JObject.Parse(server.Run("evlatia.map.world"))["render"] == "ready" && File.Exists(cache));
        }
    }
}
