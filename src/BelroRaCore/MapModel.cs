using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Oxide.Plugins.BelroRaCore
{
    // Runtime snapshot type.
    public sealed class MapWorld
    {
        public long worldSize;
        public long seed;
    }

    // Runtime monument type.
    public sealed class MapMonument
    {
        public string name;
        public double x;
        public double z;
    }

    // World-space player sample.
    public sealed class MapPlayer
    {
        public string steamId;
        public string name;
        public string state;
        public double x;
        public double z;
        public double heading;
        public double health;
        public ulong teamId;
        public ulong netId;
    }

    // Rendered map image.
    public sealed class MapRenderResult
    {
        public byte[] bytes;
        public int width;
        public int height;
        public int oceanMargin;
        public string mime;
    }

    // Column letters A-Z/AA-ZZ and 0-based row number, e.g. D12.
    // Cell size is exactly 4096 / 28, independent of image size.
    public static class MapGrid
    {
        public const double CellM = 4096.0 / 28.0;

        public static int Size(double worldSize)
        {
            // The small epsilon stops float error from adding a row: 4096 / CellM is exactly 28,
            // not 29.
            return Math.Max(1, (int)Math.Ceiling(worldSize / CellM - 1e-9));
        }

        public static string ColumnLetters(int col)
        {
            // Converts to 1-based n; e.g. col 26 gives n=27, hi=1, lo=1, so "AA".
            int n = Math.Max(0, col) + 1;
            int hi = (n - 1) / 26;
            int lo = (n - 1) % 26 + 1;
            // Multiples of 26 map to Z; col 51 gives n=52, hi=1, lo=26, so "AZ".
            // Only one leading letter is produced, so columns past ZZ do not get longer labels.
            return (hi > 0 ? ((char)(64 + hi)).ToString() : string.Empty) + ((char)(64 + lo)).ToString();
        }

        public static void Cell(double x, double z, double worldSize, out int col, out int row)
        {
            int n = Size(worldSize);
            double normalizedX = x + worldSize / 2.0;
            double normalizedZ = z + worldSize / 2.0;
            double colValue = Math.Floor(normalizedX / CellM);
            // Rows count from the north edge, so z grows as the row number shrinks.
            double rowValue = Math.Floor((worldSize - normalizedZ) / CellM);
            // Out-of-world and NaN positions are clamped onto the edge cells rather than rejected.
            col = (colValue < 0.0 || double.IsNaN(colValue)) ? 0 : (colValue > (n - 1) ? n - 1 : (int)colValue);
            row = (rowValue < 0.0 || double.IsNaN(rowValue)) ? 0 : (rowValue > (n - 1) ? n - 1 : (int)rowValue);
        }

        public static string Label(double x, double z, double worldSize)
        {
            int column;
            int row;
            Cell(x, z, worldSize, out column, out row);
            return ColumnLetters(column) + row.ToString(CultureInfo.InvariantCulture);
        }
    }

    // Public DTOs sent to the relay.
    public sealed class MapImageMetaDto
    {
        public string hash;
        public string mime;
        public int width;
        public int height;
        // Ocean padding around the land, in pixels.
        public int oceanMargin;
        public long worldSize;
        public long bytes;
        public int chunks;
        public long renderedAt;
    }

    public sealed class MapGridDto
    {
        public double cell;
        public int cols;
        public int rows;
    }

    public sealed class MapInfoDto
    {
        public long worldSize;
        public long seed;
        public MapGridDto grid;
        public List<MapMonument> monuments;

        /// <summary>
        /// Serialized as null when absent, so the relay always receives the image key.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public MapImageMetaDto image;

        public string render;
        public string renderError;
    }

    public sealed class MapPositionDto
    {
        public string s;
        public string n;
        public double x;
        public double z;
        public double r;
        public string st;
        public double h;
        public ulong t;
        public string g;
        public string e;
    }

    public sealed class MapFileDto
    {
        public int v = 1;
        public string hash;
        public string mime;
        public int width;
        public int height;
        public int oceanMargin;
        public long worldSize;
        public long seed;
        public long renderedAt;
        public string data;
    }

    // In-memory map image.
    public sealed class MapImage
    {
        public const string PngMime = "image/png", JpegMime = "image/jpeg";
        public byte[] Bytes;
        public string Hash;
        public string Mime;
        public int Width;
        public int Height;
        public int OceanMargin;
        public long WorldSize;
        public long Seed;
        public long RenderedAt;
        // Number of 180000-byte chunks the image is split into.
        public int Chunks
        {
            // Ceiling division; e.g. 360001 bytes gives 3 chunks. Throws if Bytes is null.
            get { return (Bytes.Length + EvlatiaMap.ChunkBytes - 1) / EvlatiaMap.ChunkBytes; }
        }
    }
}
