// Stand-in for the host SDK's images and 2D transforms (CnVisXDotNet.HImage, HHomMat2D), which
// can't be had: a small working replacement on byte images. An image is 1 or 3 channels of bytes
// plus a domain, the region that its operators work on.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CnVisXDotNet
{
    public class HImage : HObject
    {
        internal readonly int Width;
        internal readonly int Height;
        internal readonly byte[][] Channels;

        internal HImage(int width, int height, byte[][] channels, HashSet<long> domain)
        {
            Width = width;
            Height = height;
            Channels = channels;
            Set(new[] { new HashSet<long>(domain.Where(Inside)) });
        }

        internal HashSet<long> Domain => Regions[0];

        internal bool Inside(long k) => Row(k) >= 0 && Row(k) < Height && Col(k) >= 0 && Col(k) < Width;

        internal byte Get(int channel, long k) => Channels[channel][Row(k) * Width + Col(k)];

        /// <summary>
        /// A new image of this size and domain whose every channel is computed pixel by pixel.
        /// </summary>
        HImage Per(Func<byte[], int, byte> f) => new HImage(Width, Height, Channels.Select(ch => Enumerable.Range(0, ch.Length).Select(i => f(ch, i)).ToArray()).ToArray(), Domain);

        public int CountChannels() => Channels.Length;

        public HImage AccessChannel(int channel) => new HImage(Width, Height, new[] { Channels[channel - 1] }, Domain);

        public HImage ReduceDomain(HRegion region) => new HImage(Width, Height, Channels, Union(region.Regions));

        public HRegion Threshold(HTuple minGray, HTuple maxGray) => new HRegion(new[] { new HashSet<long>(Domain.Where(k => Get(0, k) >= minGray.D && Get(0, k) <= maxGray.D)) });

        public HImage CopyImage() => Per((ch, i) => ch[i]);

        public HImage InvertImage() => Per((ch, i) => (byte)(255 - ch[i]));

        /// <summary>
        /// Grey values of a maskWidth x maskHeight window around (r, c), clamped to the image.
        /// </summary>
        IEnumerable<byte> Window(byte[] ch, int r, int c, int maskHeight, int maskWidth)
        {
            for (int dr = -maskHeight / 2; dr < maskHeight - maskHeight / 2; dr++)
            {
                for (int dc = -maskWidth / 2; dc < maskWidth - maskWidth / 2; dc++)
                {
                    yield return ch[Math.Min(Math.Max(r + dr, 0), Height - 1) * Width + Math.Min(Math.Max(c + dc, 0), Width - 1)];
                }
            }
        }

        /// <summary>
        /// Maximum less minimum grey value in the window, inside the domain.
        /// </summary>
        public HImage GrayRangeRect(int maskHeight, int maskWidth) => Per((ch, i) =>
        {
            if (!Domain.Contains(K(i / Width, i % Width)))
            {
                return ch[i];
            }
            byte[] w = Window(ch, i / Width, i % Width, maskHeight, maskWidth).ToArray();
            return (byte)(w.Max() - w.Min());
        });

        /// <summary>
        /// Mean grey value of the window part inside the image, from an integral image, inside
        /// the domain.
        /// </summary>
        public HImage MeanImage(int maskWidth, int maskHeight)
        {
            var sums = new Dictionary<byte[], long[]>();
            foreach (byte[] ch in Channels)
            {
                long[] t = new long[(Width + 1) * (Height + 1)];
                for (int r = 0; r < Height; r++)
                {
                    for (int c = 0; c < Width; c++)
                    {
                        t[(r + 1) * (Width + 1) + c + 1] = ch[r * Width + c] + t[r * (Width + 1) + c + 1] + t[(r + 1) * (Width + 1) + c] - t[r * (Width + 1) + c];
                    }
                }
                sums[ch] = t;
            }
            return Per((ch, i) =>
            {
                int r = i / Width, c = i % Width;
                if (!Domain.Contains(K(r, c)))
                {
                    return ch[i];
                }
                int r1 = Math.Max(r - maskHeight / 2, 0), r2 = Math.Min(r + maskHeight - maskHeight / 2, Height), c1 = Math.Max(c - maskWidth / 2, 0), c2 = Math.Min(c + maskWidth - maskWidth / 2, Width);
                long[] t = sums[ch];
                long sum = t[r2 * (Width + 1) + c2] - t[r1 * (Width + 1) + c2] - t[r2 * (Width + 1) + c1] + t[r1 * (Width + 1) + c1];
                return (byte)Math.Round((double)sum / ((r2 - r1) * (c2 - c1)));
            });
        }

        /// <summary>
        /// Grows the domain by n pixels, ring by ring, each new pixel taking the mean of its
        /// neighbours already in the domain.
        /// </summary>
        public HImage ExpandDomainGray(int n)
        {
            byte[][] chs = Channels.Select(ch => (byte[])ch.Clone()).ToArray();
            var domain = new HashSet<long>(Domain);
            IEnumerable<long> edge = domain;
            for (int step = 0; step < n; step++)
            {
                var ring = new Dictionary<long, List<long>>();
                foreach (long k in edge)
                {
                    foreach (long m in new[] { K(Row(k) + 1, Col(k)), K(Row(k) - 1, Col(k)), K(Row(k), Col(k) + 1), K(Row(k), Col(k) - 1) })
                    {
                        if (Inside(m) && !domain.Contains(m))
                        {
                            if (!ring.ContainsKey(m))
                            {
                                ring[m] = new List<long>();
                            }
                            ring[m].Add(k);
                        }
                    }
                }
                if (ring.Count == 0)
                {
                    break;
                }
                foreach (KeyValuePair<long, List<long>> p in ring)
                {
                    foreach (byte[] ch in chs)
                    {
                        ch[Row(p.Key) * Width + Col(p.Key)] = (byte)Math.Round(p.Value.Average(k => (double)ch[Row(k) * Width + Col(k)]));
                    }
                }
                domain.UnionWith(ring.Keys);
                edge = ring.Keys;
            }
            return new HImage(Width, Height, chs, domain);
        }

        /// <summary>
        /// "dark": pixels at or below the threshold image less offset; "light": at or above it
        /// plus offset.
        /// </summary>
        public HRegion DynThreshold(HImage thresholdImage, HTuple offset, string lightDark)
        {
            var s = new HashSet<long>(Domain.Where(k => thresholdImage.Domain.Contains(k) && (lightDark == "dark" ? Get(0, k) <= thresholdImage.Get(0, k) - offset.D : Get(0, k) >= thresholdImage.Get(0, k) + offset.D)));
            return new HRegion(new[] { s });
        }

        /// <summary>
        /// Cuts out the rectangle at its full size; the part outside this image is 0 and out of
        /// the domain, so crop coordinates are image coordinates less row1, column1.
        /// </summary>
        public HImage CropRectangle1(HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            int r1 = Round(row1.D), c1 = Round(column1.D), w = Round(column2.D) - c1 + 1, h = Round(row2.D) - r1 + 1;
            byte[][] chs = Channels.Select(ch => new byte[w * h]).ToArray();
            var domain = new HashSet<long>();
            foreach (long k in Domain.Where(k => Row(k) >= r1 && Row(k) < r1 + h && Col(k) >= c1 && Col(k) < c1 + w))
            {
                long m = K(Row(k) - r1, Col(k) - c1);
                domain.Add(m);
                for (int ch = 0; ch < chs.Length; ch++)
                {
                    chs[ch][Row(m) * w + Col(m)] = Get(ch, k);
                }
            }
            return new HImage(w, h, chs, domain);
        }

        public HImage PaintRegion(HRegion region, HTuple grayval, string type)
        {
            HashSet<long> s = Union(region.All);
            return Per((ch, i) => s.Contains(K(i / Width, i % Width)) ? (byte)grayval.D : ch[i]);
        }

        public HImage Decompose3(out HImage image2, out HImage image3)
        {
            image2 = AccessChannel(2);
            image3 = AccessChannel(3);
            return AccessChannel(1);
        }

        /// <summary>
        /// "hsv", from this red image and the green and blue ones: hue, saturation and value, each
        /// scaled to 0..255.
        /// </summary>
        public HImage TransFromRgb(HImage imageGreen, HImage imageBlue, out HImage imageResult2, out HImage imageResult3, string colorSpace)
        {
            int n = Width * Height;
            byte[] h = new byte[n], s = new byte[n], v = new byte[n];
            for (int i = 0; i < n; i++)
            {
                double r = Channels[0][i], g = imageGreen.Channels[0][i], b = imageBlue.Channels[0][i];
                double max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
                double hue = d == 0 ? 0 : max == r ? (g - b) / d : max == g ? 2 + (b - r) / d : 4 + (r - g) / d;
                h[i] = (byte)Math.Round((hue + 6) % 6 * 255 / 6 % 255);
                s[i] = (byte)(max == 0 ? 0 : Math.Round(255 * d / max));
                v[i] = (byte)max;
            }
            imageResult2 = new HImage(Width, Height, new[] { s }, Domain);
            imageResult3 = new HImage(Width, Height, new[] { v }, Domain);
            return new HImage(Width, Height, new[] { h }, Domain);
        }
    }

    /// <summary>
    /// A 2D affine transform of (row, column): row' = m0 row + m1 column + m2,
    /// column' = m3 row + m4 column + m5.
    /// </summary>
    public class HHomMat2D
    {
        internal double[] M = { 1, 0, 0, 0, 1, 0 };

        public void HomMat2dIdentity()
        {
            M = new double[] { 1, 0, 0, 0, 1, 0 };
        }

        /// <summary>
        /// Adds a turn by phi about (row, column): row' = cos dr - sin dc, column' = sin dr + cos dc.
        /// </summary>
        public HHomMat2D HomMat2dRotate(HTuple phi, HTuple row, HTuple column)
        {
            double c = Math.Cos(phi.D), s = Math.Sin(phi.D), pr = row.D, pc = column.D;
            double[] r = { c, -s, pr - c * pr + s * pc, s, c, pc - s * pr - c * pc };
            return new HHomMat2D { M = new[] { r[0] * M[0] + r[1] * M[3], r[0] * M[1] + r[1] * M[4], r[0] * M[2] + r[1] * M[5] + r[2], r[3] * M[0] + r[4] * M[3], r[3] * M[1] + r[4] * M[4], r[3] * M[2] + r[4] * M[5] + r[5] } };
        }

        public HHomMat2D HomMat2dInvert()
        {
            double det = M[0] * M[4] - M[1] * M[3];
            double a = M[4] / det, b = -M[1] / det, d = -M[3] / det, e = M[0] / det;
            return new HHomMat2D { M = new[] { a, b, -a * M[2] - b * M[5], d, e, -d * M[2] - e * M[5] } };
        }

        internal double[] Apply(double row, double column) => new[] { M[0] * row + M[1] * column + M[2], M[3] * row + M[4] * column + M[5] };

        /// <summary>
        /// Every target pixel takes the source pixel that the inverse transform points at.
        /// </summary>
        HashSet<long> Map(HashSet<long> region)
        {
            var s = new HashSet<long>();
            if (region.Count == 0)
            {
                return s;
            }
            int[] b = HObject.Box(region);
            double[][] corners = { Apply(b[0], b[1]), Apply(b[0], b[3]), Apply(b[2], b[1]), Apply(b[2], b[3]) };
            HHomMat2D inv = HomMat2dInvert();
            for (int r = (int)Math.Floor(corners.Min(p => p[0])) - 1; r <= (int)Math.Ceiling(corners.Max(p => p[0])) + 1; r++)
            {
                for (int c = (int)Math.Floor(corners.Min(p => p[1])) - 1; c <= (int)Math.Ceiling(corners.Max(p => p[1])) + 1; c++)
                {
                    double[] p = inv.Apply(r, c);
                    if (region.Contains(HObject.K(HObject.Round(p[0]), HObject.Round(p[1]))))
                    {
                        s.Add(HObject.K(r, c));
                    }
                }
            }
            return s;
        }

        public HRegion AffineTransRegion(HRegion region, string interpolate) => region.IsInitialized() ? new HRegion(region.Regions.Select(Map)) : new HRegion();

        /// <summary>
        /// Same size; pixels from outside the source are 0, and the domain turns with the image.
        /// </summary>
        public HImage AffineTransImage(HImage image, string interpolation, string adaptImageSize)
        {
            HHomMat2D inv = HomMat2dInvert();
            int w = image.Width, h = image.Height;
            byte[][] chs = image.Channels.Select(ch => new byte[w * h]).ToArray();
            for (int r = 0; r < h; r++)
            {
                for (int c = 0; c < w; c++)
                {
                    double[] p = inv.Apply(r, c);
                    long k = HObject.K(HObject.Round(p[0]), HObject.Round(p[1]));
                    for (int ch = 0; ch < chs.Length && image.Inside(k); ch++)
                    {
                        chs[ch][r * w + c] = image.Get(ch, k);
                    }
                }
            }
            return new HImage(w, h, chs, Map(image.Domain));
        }
    }
}
