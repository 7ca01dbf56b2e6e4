// Stand-in for the host SDK's control tuple (CnVisXDotNet.HTuple), which can't be had: a list of
// int, long, double or string elements with the operators and tuple functions that OCRCNN calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CnVisXDotNet
{
    public enum HTupleType
    {
        INTEGER,
        LONG,
        DOUBLE,
        STRING
    }

    public class HTuple
    {
        readonly List<object> _v = new List<object>();

        public HTuple()
        {
        }

        public HTuple(string s)
        {
            _v.Add(s);
        }

        public HTuple(double d)
        {
            _v.Add(d);
        }

        HTuple(IEnumerable<object> values)
        {
            _v.AddRange(values);
        }

        public static implicit operator HTuple(int i) => new HTuple(new object[] { i });
        public static implicit operator HTuple(long l) => new HTuple(new object[] { l });
        public static implicit operator HTuple(double d) => new HTuple(d);
        public static implicit operator HTuple(string s) => new HTuple(s);
        public static implicit operator HTuple(IntPtr p) => new HTuple(new object[] { p.ToInt64() });
        public static explicit operator int(HTuple t) => t.I;
        public static explicit operator long(HTuple t) => t.L;
        public static explicit operator double(HTuple t) => t.D;
        public static explicit operator string(HTuple t) => t.S;

        public int Length => _v.Count;

        /// <summary>
        /// The type of the first element; an empty tuple counts as a string.
        /// </summary>
        public HTupleType Type => _v.Count == 0 ? HTupleType.STRING : TypeOf(_v[0]);

        public HTuple this[int index] => new HTuple(new[] { _v[index] });

        public string S => Convert.ToString(_v[0], CultureInfo.InvariantCulture);
        public double D => Convert.ToDouble(_v[0], CultureInfo.InvariantCulture);
        public long L => Convert.ToInt64(_v[0] is double d ? Math.Truncate(d) : _v[0], CultureInfo.InvariantCulture);
        public int I => (int)L;

        public void Append(HTuple t)
        {
            _v.AddRange(t._v);
        }

        /// <summary>
        /// printf-style formatting of every element: "d" whole numbers, "f" or ".Nf" fixed point.
        /// </summary>
        public HTuple TupleString(string format)
        {
            if (format.EndsWith("d"))
            {
                return Map(o => (object)Convert.ToInt64(o, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            int dot = format.IndexOf('.');
            string digits = dot < 0 ? "6" : format.Substring(dot + 1, format.Length - dot - 2);
            return Map(o => (object)Convert.ToDouble(o, CultureInfo.InvariantCulture).ToString("F" + digits, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Strings that read as numbers become numbers; other strings stay.
        /// </summary>
        public HTuple TupleNumber() => Map(o => o is string s ? Parse(s, true) : o);

        public HTuple TupleReal() => Map(o => (object)Convert.ToDouble(o, CultureInfo.InvariantCulture));

        public HTuple TupleAbs() => Map(o => o is double d ? Math.Abs(d) : o is long l ? Math.Abs(l) : (object)Math.Abs((int)o));

        public HTuple TupleRad() => Map(o => (object)(Convert.ToDouble(o, CultureInfo.InvariantCulture) * Math.PI / 180));

        public HTuple TupleMax2(HTuple t) => Zip(this, t, (a, b) => a >= b ? a : b, (a, b) => Math.Max(a, b));

        /// <summary>
        /// The host's text for a value: a leading ' marks a string, a whole number is an integer,
        /// a decimal number a double, anything else a string.
        /// </summary>
        internal static object Parse(string s, bool numberOnly = false)
        {
            if (!numberOnly && s.StartsWith("'"))
            {
                return s.Substring(1);
            }
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return s;
        }

        /// <summary>
        /// Parses host text, commas separating the elements.
        /// </summary>
        internal static HTuple FromText(string text) => new HTuple(text.Split(',').Select(s => Parse(s.Trim())));

        static HTupleType TypeOf(object o) => o is int ? HTupleType.INTEGER : o is long ? HTupleType.LONG : o is double ? HTupleType.DOUBLE : HTupleType.STRING;

        HTuple Map(Func<object, object> f) => new HTuple(_v.Select(f));

        /// <summary>
        /// Element-wise, a single element paired with every element of the other tuple. Whole
        /// numbers stay whole (integer division as well), anything with a double is a double.
        /// </summary>
        static HTuple Zip(HTuple a, HTuple b, Func<long, long, long> whole, Func<double, double, double> real)
        {
            int n = a.Length == 1 || b.Length == 1 ? Math.Max(a.Length, b.Length) : Math.Min(a.Length, b.Length);
            var r = new List<object>();
            for (int k = 0; k < n; k++)
            {
                object x = a._v[a.Length == 1 ? 0 : k];
                object y = b._v[b.Length == 1 ? 0 : k];
                if (x is double || y is double)
                {
                    r.Add(real(Convert.ToDouble(x), Convert.ToDouble(y)));
                }
                else
                {
                    long v = whole(Convert.ToInt64(x), Convert.ToInt64(y));
                    r.Add(x is int && y is int ? (object)(int)v : v);
                }
            }
            return new HTuple(r);
        }

        public static HTuple operator +(HTuple a, HTuple b)
        {
            if (a.Type == HTupleType.STRING || b.Type == HTupleType.STRING)
            {
                return new HTuple(string.Concat(a._v.Concat(b._v).Select(o => Convert.ToString(o, CultureInfo.InvariantCulture))));
            }
            return Zip(a, b, (x, y) => x + y, (x, y) => x + y);
        }

        public static HTuple operator -(HTuple a, HTuple b) => Zip(a, b, (x, y) => x - y, (x, y) => x - y);
        public static HTuple operator *(HTuple a, HTuple b) => Zip(a, b, (x, y) => x * y, (x, y) => x * y);
        public static HTuple operator /(HTuple a, HTuple b) => Zip(a, b, (x, y) => x / y, (x, y) => x / y);
        public static HTuple operator -(HTuple a) => Zip(0, a, (x, y) => x - y, (x, y) => x - y);

        /// <summary>
        /// Compares the first elements: numbers by value, strings by text.
        /// </summary>
        static int Compare(HTuple a, HTuple b)
        {
            if (a.Type == HTupleType.STRING || b.Type == HTupleType.STRING)
            {
                return string.CompareOrdinal(a.S, b.S);
            }
            return a.D.CompareTo(b.D);
        }

        public static bool operator <(HTuple a, HTuple b) => Compare(a, b) < 0;
        public static bool operator >(HTuple a, HTuple b) => Compare(a, b) > 0;
        public static bool operator <=(HTuple a, HTuple b) => Compare(a, b) <= 0;
        public static bool operator >=(HTuple a, HTuple b) => Compare(a, b) >= 0;

        /// <summary>
        /// Equal when both have the same length and every pair of elements compares equal.
        /// </summary>
        public static bool operator ==(HTuple a, HTuple b)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }
            return a.Length == b.Length && Enumerable.Range(0, a.Length).All(k => Compare(a[k], b[k]) == 0);
        }

        public static bool operator !=(HTuple a, HTuple b) => !(a == b);

        public override bool Equals(object obj) => obj is HTuple t && this == t;

        public override int GetHashCode() => _v.Count == 0 ? 0 : S.GetHashCode();

        public override string ToString() => string.Join(",", _v.Select(o => o is string s ? "'" + s : Convert.ToString(o, CultureInfo.InvariantCulture)));
    }
}
