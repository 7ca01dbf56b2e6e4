// Stand-in for the machine-vision host and its operator API (CnVisCore.Operator.API.ITool and
// CnVisXDotNet's ShareHandles, CnVisToolBuilder, CnVisOperator, LockCamera, exceptions), which can't
// be had. It keeps the state a finder pointer points at: parameters, ROI, camera image read from a
// binary PGM/PPM file, IO inputs; IO reports, error reports and the renderer's drawing calls are
// recorded as text. It does no image work of its own.
using CnVisXDotNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CnVisCore.Operator.API
{
    /// <summary>
    /// What the host calls on a tool.
    /// </summary>
    public interface ITool
    {
        void Init(IntPtr builder);
        bool Register(IntPtr finder);
        void Unregister(IntPtr finder);
        void Cancel(IntPtr finder);
        bool Action(IntPtr finder);
        bool Hide(IntPtr finder, string name);
        string Name();
        string Desc();
        void OnEasyTouch(IntPtr finder, HTuple rs, HTuple cs);
        void OnEasyTouchDone(IntPtr finder, HTuple rs, HTuple cs);
        void OnEasyTouchDoneHover(IntPtr finder, HTuple rs, HTuple cs, double r, double c);
    }
}

namespace CnVisXDotNet
{
    public class CnVisXException : Exception
    {
        readonly int _code;

        public CnVisXException(string message, int code = 0) : base(message)
        {
            _code = code;
        }

        public string GetErrorMessage() => Message;

        public int GetErrorCode() => _code;
    }

    public class HOperatorException : CnVisXException
    {
        public HOperatorException(string message, int code) : base(message, code)
        {
        }
    }

    /// <summary>
    /// One store for the whole process, shared by every tool instance.
    /// </summary>
    public class ShareHandles
    {
        static readonly Dictionary<string, object> Store = new Dictionary<string, object>();

        public object this[string key]
        {
            get
            {
                lock (Store)
                {
                    return Store.TryGetValue(key, out object v) ? v : null;
                }
            }
            set
            {
                lock (Store)
                {
                    Store[key] = value;
                }
            }
        }

        public object this[IntPtr ptr, string key]
        {
            get => this[ptr.ToInt64() + "|" + key];
            set => this[ptr.ToInt64() + "|" + key] = value;
        }

        /// <summary>
        /// True while the handle names an OCR classifier that has not been cleared.
        /// </summary>
        public bool IsHandleValid(HTuple handle) => HOperatorSet.IsOcrHandle(handle);
    }

    /// <summary>
    /// The host's parameter list of one tool, filled by the tool's Init through CnVisToolBuilder.
    /// </summary>
    public class ParameterList
    {
        internal class Parameter
        {
            public string DisplayName, Type, Description;
            public bool Output, Iconic, Advanced;
            public HTuple Default;
            public List<string> Options = new List<string>();
            public double Max, Min;
        }

        internal readonly Dictionary<string, Parameter> Items = new Dictionary<string, Parameter>();

        public IntPtr Ptr { get; }

        public ParameterList()
        {
            Ptr = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        }
    }

    public class CnVisToolBuilder : IDisposable
    {
        ParameterList _list;
        ParameterList.Parameter _last;

        public CnVisToolBuilder(IntPtr builder)
        {
            _list = (ParameterList)GCHandle.FromIntPtr(builder).Target;
        }

        /// <summary>
        /// A string default is read as host text; other defaults keep their type.
        /// </summary>
        public CnVisToolBuilder AddNewParameterInfo(bool output, bool iconic, object defaultValue, string displayName, string name, string type, string description)
        {
            HTuple value = defaultValue is string s ? HTuple.FromText(s) : defaultValue is int i ? i : (HTuple)Convert.ToDouble(defaultValue);
            _last = new ParameterList.Parameter { Output = output, Iconic = iconic, Default = value, DisplayName = displayName, Type = type, Description = description };
            _list.Items[name] = _last;
            return this;
        }

        public CnVisToolBuilder AddOption(string option)
        {
            _last.Options.Add(option);
            return this;
        }

        public CnVisToolBuilder SetMaxMin(double max, double min)
        {
            _last.Max = max;
            _last.Min = min;
            return this;
        }

        public CnVisToolBuilder SetParamAdv()
        {
            _last.Advanced = true;
            return this;
        }

        public void Dispose()
        {
            _list = null;
        }
    }

    /// <summary>
    /// The host-side state of one finder (one ROI of a tool); its Ptr is what the tool is handed.
    /// </summary>
    public class Finder
    {
        /// <summary>
        /// Where what the host is told is also printed as it happens (null: nowhere).
        /// </summary>
        public static TextWriter Echo;

        readonly ParameterList _list;
        public readonly Dictionary<string, HTuple> Values = new Dictionary<string, HTuple>();
        public readonly Dictionary<string, HObject> Objects = new Dictionary<string, HObject>();
        public readonly HashSet<string> Hidden = new HashSet<string>();
        public readonly List<string> Told = new List<string>();
        public readonly bool[] Inputs = new bool[9];

        /// <summary>
        /// ROI shape code (1 rotatable rectangle: row, column, phi, length1, length2; 0 axis-parallel
        /// rectangle: row1, column1, row2, column2) and its values.
        /// </summary>
        public int Shape;
        public double[] Roi;
        public int RoiId;

        /// <summary>
        /// The model pose (row, column, degrees) at which the ROI was drawn.
        /// </summary>
        public double[] DrawnPose = new double[3];
        public HImage Image;
        public int Camera;
        public ulong ImageIndex;
        public bool Running;
        public Finder Next;
        public string CompareCondition;

        public IntPtr Ptr { get; }

        public Finder(ParameterList list)
        {
            _list = list;
            Ptr = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        }

        internal static Finder Of(IntPtr ptr) => (Finder)GCHandle.FromIntPtr(ptr).Target;

        internal void Tell(string text)
        {
            Told.Add(text);
            Echo?.WriteLine(text);
        }

        /// <summary>
        /// Five values give a rotatable rectangle, four an axis-parallel one.
        /// </summary>
        public void SetRoi(params double[] values)
        {
            Shape = values.Length == 5 ? 1 : 0;
            Roi = values;
        }

        /// <summary>
        /// Sets a parameter from text as a user types it in the host.
        /// </summary>
        public void SetText(string name, string text)
        {
            if (!_list.Items.ContainsKey(name))
            {
                throw new ArgumentException("没有参数 " + name);
            }
            Values[name] = HTuple.FromText(text);
        }

        public HTuple Get(string name)
        {
            if (Values.TryGetValue(name, out HTuple v))
            {
                return v;
            }
            return _list.Items.TryGetValue(name, out ParameterList.Parameter p) ? p.Default : new HTuple();
        }

        /// <summary>
        /// The camera: reads a binary PGM (P5, grey) or PPM (P6, colour) file of 8-bit samples.
        /// </summary>
        public static HImage ReadImage(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int pos = 0;
            var fields = new List<string>();
            while (fields.Count < 4)
            {
                while (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#')
                {
                    pos = data[pos] == '#' ? Array.IndexOf(data, (byte)'\n', pos) : pos + 1;
                }
                int start = pos;
                while (!char.IsWhiteSpace((char)data[pos]))
                {
                    pos++;
                }
                fields.Add(Encoding.ASCII.GetString(data, start, pos - start));
            }
            int channels = fields[0] == "P6" ? 3 : fields[0] == "P5" ? 1 : throw new CnVisXException("不支持的图片格式 " + fields[0]);
            int w = int.Parse(fields[1]), h = int.Parse(fields[2]);
            byte[][] chs = Enumerable.Range(0, channels).Select(c => Enumerable.Range(0, w * h).Select(i => data[pos + 1 + i * channels + c]).ToArray()).ToArray();
            return new HImage(w, h, chs, HObject.Rect(0, 0, h - 1, w - 1));
        }
    }

    /// <summary>
    /// The host's API over one finder's state.
    /// </summary>
    public class CnVisOperator : IDisposable
    {
        Finder _f;

        public CnVisOperator(IntPtr finder)
        {
            _f = Finder.Of(finder);
        }

        public void Dispose()
        {
            _f = null;
        }

        public IntPtr Ptr => _f.Ptr;

        public HTuple GetParameter(string name) => _f.Get(name);

        public void SetParameter(string name, HTuple value) => _f.Values[name] = value;

        public void ClearParameter(string name) => _f.Values[name] = new HTuple();

        public HObject GetParameterObj(string name) => _f.Objects.TryGetValue(name, out HObject o) ? o : new HObject();

        public void SetParameterObj(string name, HObject value) => _f.Objects[name] = value;

        public void ClearParameterObj(string name) => _f.Objects.Remove(name);

        public void HideParameter(string name, bool hide)
        {
            if (hide)
            {
                _f.Hidden.Add(name);
            }
            else
            {
                _f.Hidden.Remove(name);
            }
        }

        /// <summary>
        /// The host's translation of an option text; the stand-in has one language.
        /// </summary>
        public string R(string text) => text;

        public HImage GetCurrentImage() => _f.Image;

        public ulong GetCurrentImageIndex() => _f.ImageIndex;

        public int GetCurrentCameraIndex() => _f.Camera;

        public bool IsRunning() => _f.Running;

        public bool Input(int n) => _f.Inputs[n];

        public IntPtr NextParameterFinder() => _f.Next == null ? IntPtr.Zero : _f.Next.Ptr;

        public int GetROIShape() => _f.Shape;

        public int GetROIId() => _f.RoiId;

        public HRegion GetCurrentROI()
        {
            double[] v = _f.Roi;
            var region = new HRegion();
            if (_f.Shape == 1)
            {
                region.GenRectangle2(v[0], v[1], v[2], v[3], v[4]);
            }
            else
            {
                region.GenRectangle1(v[0], v[1], v[2], v[3]);
            }
            return region;
        }

        public void GetROIProperty2(out double row, out double column, out double phi, out double length1, out double length2)
        {
            double[] v = _f.Roi;
            bool rotatable = _f.Shape == 1;
            row = rotatable ? v[0] : (v[0] + v[2]) / 2;
            column = rotatable ? v[1] : (v[1] + v[3]) / 2;
            phi = rotatable ? v[2] : 0;
            length1 = rotatable ? v[3] : (v[3] - v[1]) / 2;
            length2 = rotatable ? v[4] : (v[2] - v[0]) / 2;
        }

        /// <summary>
        /// "整幅图片" is the whole image; anything else the ROI.
        /// </summary>
        public HRegion RegionFromParameter(string name)
        {
            if ((string)GetParameter(name) != "整幅图片")
            {
                return GetCurrentROI();
            }
            var region = new HRegion();
            region.GenRectangle1(0, 0, _f.Image.Height - 1, _f.Image.Width - 1);
            return region;
        }

        /// <summary>
        /// The rigid move from the drawn model pose to the given one: turned about the drawn
        /// position, so that a ROI's phi grows by the angle, then shifted by the position.
        /// </summary>
        HHomMat2D Move(double row, double column, double deg)
        {
            double[] p = _f.DrawnPose;
            HHomMat2D m = new HHomMat2D().HomMat2dRotate(-(deg - p[2]) * Math.PI / 180, p[0], p[1]);
            m.M[2] += row - p[0];
            m.M[5] += column - p[1];
            return m;
        }

        double Real(string name) => (double)GetParameter(name).TupleReal();

        public void Trans(ref HRegion region)
        {
            region = Move(Real("ModelRow"), Real("ModelColumn"), Real("ModelAngle")).AffineTransRegion(region, "false");
        }

        public void Trans(double row, double column, double deg, ref double row1, ref double column1, ref double rad)
        {
            double[] p = Move(row, column, deg).Apply(row1, column1);
            row1 = p[0];
            column1 = p[1];
            rad += (deg - _f.DrawnPose[2]) * Math.PI / 180;
        }

        public void ShowIOReport(string text) => _f.Tell("IO: " + text);

        public void ErrorReport(string tool, string message, int code) => _f.Tell("Error " + tool + ": " + message + " (" + code + ")");

        public void ErrorReportRegister(string tool, string message, int code) => _f.Tell("Register error " + tool + ": " + message + " (" + code + ")");

        public void SetCompareAllSameFinderOnlyCondition(string name)
        {
            _f.CompareCondition = name;
        }

        public void Display(HRegion region, bool fill, string color)
        {
            _f.Tell("Draw: Display " + color + (fill ? " fill " : " margin ") + region.CountObj() + " region(s), area " + region.Area.ToString());
        }

        public void SetLineWidth(int width) => _f.Tell("Draw: SetLineWidth " + width);

        public void SetROIColor() => _f.Tell("Draw: SetROIColor");

        public void WriteString(int row, int column, string text) => _f.Tell("Draw: WriteString " + row + "," + column + " " + text);
    }

    /// <summary>
    /// Holds the camera's drawing lock while the tool draws.
    /// </summary>
    public class LockCamera : IDisposable
    {
        static readonly object Gate = new object();

        public LockCamera(CnVisOperator op)
        {
            Monitor.Enter(Gate);
        }

        public void Dispose()
        {
            Monitor.Exit(Gate);
        }
    }
}
