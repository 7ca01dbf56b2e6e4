// Stand-in for the host SDK's iconic objects and regions (CnVisXDotNet.HObject, HRegion), which
// can't be had: a small working replacement. An object holds 0..n regions, each a set of pixels
// (row, column); operators on an uninitialised region give an uninitialised result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CnVisXDotNet
{
    public class HObject
    {
        static long _next;
        IntPtr _key = IntPtr.Zero;
        internal List<HashSet<long>> Regions;

        public IntPtr Key => _key;

        public bool IsInitialized() => _key != IntPtr.Zero;

        public int CountObj() => Regions == null ? 0 : Regions.Count;

        internal IEnumerable<HashSet<long>> All => Regions ?? new List<HashSet<long>>();

        internal void Set(IEnumerable<HashSet<long>> regions)
        {
            Regions = regions.ToList();
            _key = new IntPtr(Interlocked.Increment(ref _next));
        }

        internal static long K(int row, int column) => ((long)row << 32) | (uint)column;
        internal static int Row(long k) => (int)(k >> 32);
        internal static int Col(long k) => (int)k;
        internal static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

        internal static HashSet<long> Rect(int r1, int c1, int r2, int c2)
        {
            var s = new HashSet<long>();
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    s.Add(K(r, c));
                }
            }
            return s;
        }

        internal static HashSet<long> Union(IEnumerable<HashSet<long>> regions)
        {
            var s = new HashSet<long>();
            foreach (HashSet<long> r in regions)
            {
                s.UnionWith(r);
            }
            return s;
        }

        /// <summary>
        /// Row1, column1, row2, column2 of a pixel set; all 0 for an empty set.
        /// </summary>
        internal static int[] Box(HashSet<long> s)
        {
            if (s.Count == 0)
            {
                return new int[4];
            }
            return new[] { s.Min(Row), s.Min(Col), s.Max(Row), s.Max(Col) };
        }
    }

    public class HRegion : HObject
    {
        public HRegion()
        {
        }

        public HRegion(HObject obj)
        {
            if (obj.IsInitialized())
            {
                Set(obj.Regions.Select(r => new HashSet<long>(r)));
            }
        }

        internal HRegion(IEnumerable<HashSet<long>> regions)
        {
            Set(regions);
        }

        /// <summary>
        /// Applies f to the regions; an uninitialised region stays uninitialised.
        /// </summary>
        HRegion Op(Func<List<HashSet<long>>, IEnumerable<HashSet<long>>> f) => IsInitialized() ? new HRegion(f(Regions)) : new HRegion();

        HRegion Each(Func<HashSet<long>, HashSet<long>> f) => Op(rs => rs.Select(f));

        public void GenEmptyObj() => Set(new HashSet<long>[0]);

        public void GenEmptyRegion() => Set(new[] { new HashSet<long>() });

        public void GenRectangle1(HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            Set(new[] { Rect(Round(row1.D), Round(column1.D), Round(row2.D), Round(column2.D)) });
        }

        /// <summary>
        /// The rectangle that a turn by +phi about its centre (HomMat2dRotate) makes axis-parallel,
        /// length1 then lying along the columns.
        /// </summary>
        public void GenRectangle2(HTuple row, HTuple column, HTuple phi, HTuple length1, HTuple length2)
        {
            double r0 = row.D, c0 = column.D, cos = Math.Cos(phi.D), sin = Math.Sin(phi.D), l1 = length1.D, l2 = length2.D;
            int e = (int)Math.Ceiling(Math.Sqrt(l1 * l1 + l2 * l2)) + 1;
            var s = new HashSet<long>();
            for (int r = (int)r0 - e; r <= (int)r0 + e; r++)
            {
                for (int c = (int)c0 - e; c <= (int)c0 + e; c++)
                {
                    double dr = r - r0, dc = c - c0;
                    if (Math.Abs(cos * dr - sin * dc) <= l2 + 1e-9 && Math.Abs(sin * dr + cos * dc) <= l1 + 1e-9)
                    {
                        s.Add(K(r, c));
                    }
                }
            }
            Set(new[] { s });
        }

        public HRegion Clone() => Each(r => new HashSet<long>(r));

        public HRegion ConcatObj(HRegion other) => new HRegion(All.Concat(other.All));

        public HRegion SelectObj(int index) => Op(rs => new[] { rs[index - 1] });

        public HRegion MoveRegion(HTuple row, HTuple column)
        {
            int dr = Round(row.D), dc = Round(column.D);
            return Each(r => new HashSet<long>(r.Select(k => K(Row(k) + dr, Col(k) + dc))));
        }

        public HRegion Union1() => Op(rs => new[] { Union(rs) });

        public HRegion Union2(HRegion other) => Op(rs => new[] { Union(rs.Concat(other.All)) });

        public HRegion Intersection(HRegion other)
        {
            HashSet<long> o = Union(other.All);
            return Each(r => new HashSet<long>(r.Where(o.Contains)));
        }

        /// <summary>
        /// Splits every region into its 8-connected components.
        /// </summary>
        public HRegion Connection() => Op(rs => rs.SelectMany(Components));

        static IEnumerable<HashSet<long>> Components(HashSet<long> region)
        {
            var left = new HashSet<long>(region);
            foreach (long start in region.OrderBy(k => k))
            {
                if (!left.Remove(start))
                {
                    continue;
                }
                var part = new HashSet<long> { start };
                var todo = new Stack<long>(part);
                while (todo.Count > 0)
                {
                    long k = todo.Pop();
                    for (int dr = -1; dr <= 1; dr++)
                    {
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            long n = K(Row(k) + dr, Col(k) + dc);
                            if (left.Remove(n))
                            {
                                part.Add(n);
                                todo.Push(n);
                            }
                        }
                    }
                }
                yield return part;
            }
        }

        /// <summary>
        /// Fills the holes: every pixel of the bounding box that the outside can't reach.
        /// </summary>
        public HRegion FillUp() => Each(r =>
        {
            int[] b = Box(r);
            var outside = new HashSet<long>();
            var todo = new Stack<long>();
            todo.Push(K(b[0] - 1, b[1] - 1));
            while (todo.Count > 0)
            {
                long k = todo.Pop();
                int row = Row(k), col = Col(k);
                if (row < b[0] - 1 || row > b[2] + 1 || col < b[1] - 1 || col > b[3] + 1 || r.Contains(k) || !outside.Add(k))
                {
                    continue;
                }
                todo.Push(K(row + 1, col));
                todo.Push(K(row - 1, col));
                todo.Push(K(row, col + 1));
                todo.Push(K(row, col - 1));
            }
            return r.Count == 0 ? r : new HashSet<long>(Rect(b[0], b[1], b[2], b[3]).Where(k => !outside.Contains(k)));
        });

        public HRegion ShapeTrans(string type) => Each(r =>
        {
            int[] b = Box(r);
            return r.Count == 0 ? r : Rect(b[0], b[1], b[2], b[3]);
        });

        static double Feature(HashSet<long> r, string feature) => feature == "area" ? r.Count : r.Count == 0 ? 0 : Box(r)[2] - Box(r)[0] + 1;

        /// <summary>
        /// Keeps the regions whose "area" or "height" lies in min..max.
        /// </summary>
        public HRegion SelectShape(HTuple features, HTuple operation, HTuple min, HTuple max) => Op(rs => rs.Where(r =>
        {
            double v = Feature(r, features.S);
            return v >= min.D && v <= max.D;
        }));

        /// <summary>
        /// "max_area": the largest region alone.
        /// </summary>
        public HRegion SelectShapeStd(string shape, HTuple percent) => Op(rs => rs.OrderByDescending(r => r.Count).Take(1));

        /// <summary>
        /// "character": regions of one text line, from left to right.
        /// </summary>
        public HRegion SortRegion(string sortMode, string order, string rowOrCol) => Op(rs => rs.OrderBy(r => Box(r)[1]).ThenBy(r => Box(r)[0]));

        /// <summary>
        /// Grows (or, with grow false, shrinks) every region by a rectangle, one axis at a time.
        /// </summary>
        HRegion Morph(HTuple width, HTuple height, bool grow) => Each(r =>
        {
            HashSet<long> s = r;
            foreach (bool alongColumns in new[] { true, false })
            {
                int n = alongColumns ? width.I : height.I;
                var next = new HashSet<long>();
                IEnumerable<long> candidates = grow ? s.SelectMany(k => Enumerable.Range(-n / 2, n).Select(d => Shift(k, alongColumns, d))) : s;
                foreach (long k in candidates)
                {
                    if (grow || Enumerable.Range(-n / 2, n).All(d => s.Contains(Shift(k, alongColumns, -d))))
                    {
                        next.Add(k);
                    }
                }
                s = next;
            }
            return s;
        });

        static long Shift(long k, bool alongColumns, int d) => alongColumns ? K(Row(k), Col(k) + d) : K(Row(k) + d, Col(k));

        public HRegion DilationRectangle1(HTuple width, HTuple height) => Morph(width, height, true);

        public HRegion ErosionRectangle1(HTuple width, HTuple height) => Morph(width, height, false);

        public void SmallestRectangle1(out HTuple row1, out HTuple column1, out HTuple row2, out HTuple column2)
        {
            row1 = new HTuple();
            column1 = new HTuple();
            row2 = new HTuple();
            column2 = new HTuple();
            foreach (HashSet<long> r in All)
            {
                int[] b = Box(r);
                row1.Append(b[0]);
                column1.Append(b[1]);
                row2.Append(b[2]);
                column2.Append(b[3]);
            }
        }

        /// <summary>
        /// The enclosing rectangle along the main axis of the second moments, with phi in the
        /// convention of GenRectangle2.
        /// </summary>
        public void SmallestRectangle2(out HTuple row, out HTuple column, out HTuple phi, out HTuple length1, out HTuple length2)
        {
            row = new HTuple();
            column = new HTuple();
            phi = new HTuple();
            length1 = new HTuple();
            length2 = new HTuple();
            foreach (HashSet<long> r in All)
            {
                double mr = r.Average(k => (double)Row(k)), mc = r.Average(k => (double)Col(k));
                double srr = r.Sum(k => (Row(k) - mr) * (Row(k) - mr)), scc = r.Sum(k => (Col(k) - mc) * (Col(k) - mc));
                double src = r.Sum(k => (Row(k) - mr) * (Col(k) - mc));
                double a = 0.5 * Math.Atan2(2 * src, scc - srr), sin = Math.Sin(a), cos = Math.Cos(a);
                double[] u = r.Select(k => (Row(k) - mr) * sin + (Col(k) - mc) * cos).ToArray();
                double[] v = r.Select(k => (Row(k) - mr) * cos - (Col(k) - mc) * sin).ToArray();
                double cu = (u.Max() + u.Min()) / 2, cv = (v.Max() + v.Min()) / 2;
                row.Append(mr + cu * sin + cv * cos);
                column.Append(mc + cu * cos - cv * sin);
                phi.Append(a);
                length1.Append((u.Max() - u.Min()) / 2);
                length2.Append((v.Max() - v.Min()) / 2);
            }
        }

        public HTuple Area
        {
            get
            {
                var t = new HTuple();
                foreach (HashSet<long> r in All)
                {
                    t.Append(r.Count);
                }
                return t;
            }
        }

        /// <summary>
        /// "mean": the mean grey value of the first channel over each region.
        /// </summary>
        public HTuple GrayFeatures(HImage image, string feature)
        {
            var t = new HTuple();
            foreach (HashSet<long> r in Regions)
            {
                long[] inside = r.Where(image.Inside).ToArray();
                t.Append(inside.Length == 0 ? 0.0 : inside.Average(k => (double)image.Get(0, k)));
            }
            return t;
        }
    }
}
