// Stand-in for the host SDK's CNN OCR classifier (HOperatorSet.*OcrClassCnn), whose trained model
// and fonts can't be had: a plain nearest-template classifier. A font file holds glyph templates
// in a plain text form (see stubs/ocr/); a character is the largest dark mark in its region,
// scaled onto the template grid, and its class is that of the nearest template.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CnVisXDotNet
{
    public static class HOperatorSet
    {
        class Font
        {
            public int Width, Height;
            public List<string> Classes = new List<string>();
            public List<double[]> Grids = new List<double[]>();
        }

        static readonly Dictionary<long, Font> Fonts = new Dictionary<long, Font>();
        static long _next;

        /// <summary>
        /// Reads a font file: a line "width height", then per class a line with its name and
        /// height rows of width ink levels 0-9. Lines starting with # are comments.
        /// </summary>
        public static void ReadOcrClassCnn(HTuple fileName, out HTuple ocrHandle)
        {
            string path = fileName.S;
            if (!File.Exists(path))
            {
                throw new HOperatorException("字符识别文件不存在: " + path, 2);
            }
            string[] lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToArray();
            int[] size = lines[0].Split(' ').Select(int.Parse).ToArray();
            var font = new Font { Width = size[0], Height = size[1] };
            for (int i = 1; i + font.Height < lines.Length; i += font.Height + 1)
            {
                font.Classes.Add(lines[i].Trim());
                font.Grids.Add(lines.Skip(i + 1).Take(font.Height).SelectMany(l => l.Trim().Select(ch => (ch - '0') / 9.0)).ToArray());
            }
            lock (Fonts)
            {
                ocrHandle = ++_next;
                Fonts[_next] = font;
            }
        }

        internal static bool IsOcrHandle(HTuple handle)
        {
            lock (Fonts)
            {
                return handle.Length == 1 && handle.Type != HTupleType.STRING && Fonts.ContainsKey(handle.L);
            }
        }

        static Font Get(HTuple handle)
        {
            if (!IsOcrHandle(handle))
            {
                throw new HOperatorException("字符识别句柄无效", 3);
            }
            lock (Fonts)
            {
                return Fonts[handle.L];
            }
        }

        public static void ClearOcrClassCnn(HTuple ocrHandle)
        {
            Get(ocrHandle);
            lock (Fonts)
            {
                Fonts.Remove(ocrHandle.L);
            }
        }

        /// <summary>
        /// The num best classes of the dark mark in the character region, with confidences
        /// 1 - mean |template - mark| over the grid.
        /// </summary>
        public static void DoOcrSingleClassCnn(HObject character, HObject image, HTuple ocrHandle, HTuple num, out HTuple @class, out HTuple confidence)
        {
            Font font = Get(ocrHandle);
            var img = (HImage)image;
            long[] pixels = HObject.Union(character.Regions).Where(k => img.Inside(k) && img.Domain.Contains(k)).ToArray();
            var mark = new HashSet<long>();
            if (pixels.Length > 0)
            {
                int lo = pixels.Min(k => img.Get(0, k)), hi = pixels.Max(k => img.Get(0, k));
                if (hi - lo >= 32)
                {
                    var dark = new HashSet<long>(pixels.Where(k => img.Get(0, k) < (lo + hi) / 2.0));
                    mark = new HRegion(new[] { dark }).Connection().Regions.OrderByDescending(r => r.Count).First();
                }
            }
            double[] grid = Grid(mark, font.Width, font.Height);
            @class = new HTuple();
            confidence = new HTuple();
            foreach (var best in font.Grids.Select((t, i) => new { i, d = t.Zip(grid, (a, b) => Math.Abs(a - b)).Average() }).OrderBy(x => x.d).Take(num.I))
            {
                @class.Append(font.Classes[best.i]);
                confidence.Append(1 - best.d);
            }
        }

        /// <summary>
        /// The mark's bounding box scaled, aspect kept, into the middle of a width x height grid;
        /// each cell holds the share of its 3 x 3 samples that fall on the mark.
        /// </summary>
        static double[] Grid(HashSet<long> mark, int width, int height)
        {
            var grid = new double[width * height];
            if (mark.Count == 0)
            {
                return grid;
            }
            int[] b = HObject.Box(mark);
            double h = b[2] - b[0] + 1, w = b[3] - b[1] + 1, s = Math.Min(height / h, width / w);
            double offRow = (height - h * s) / 2, offColumn = (width - w * s) / 2;
            for (int y = 0; y < height * 3; y++)
            {
                for (int x = 0; x < width * 3; x++)
                {
                    int r = (int)Math.Floor(b[0] + ((y + 0.5) / 3 - offRow) / s), c = (int)Math.Floor(b[1] + ((x + 0.5) / 3 - offColumn) / s);
                    if (mark.Contains(HObject.K(r, c)))
                    {
                        grid[y / 3 * width + x / 3] += 1 / 9.0;
                    }
                }
            }
            return grid;
        }
    }
}
