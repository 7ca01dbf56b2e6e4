/*
 * Implements an OCR inspection tool that declares its parameters, loads a HALCON CNN character
 * classifier per handle name, and on each run reads characters inside the ROI and compares the
 * string with the expected word. Action drives each run: it tries Action0 at 0 degrees and, if
 * IsDouble is on, again at 180 degrees, or runs the Blob presence check when OCR is switched off.
 * Operators that share an inspection ID form a FriendData group, kept in a per-camera, per-image
 * dictionary in the base store, and one successful member makes the whole group OK. When every
 * group has been checked, a 64-entry result array is built and reported, and the groups are reset
 * for the next cycle. Register has to run before Action so that the classifier and the group entry
 * exist.
 */
using CnVisCore.Operator.API;
using CnVisXDotNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CnVisNetTool
{
    /// <summary>
    /// State for operators lives mostly in the base indexer, keyed by handle name, by a
    /// camera/image key or by operator pointer, so one instance can serve many operators; only
    /// _checkByOutside, _self and the static _isReceive are held directly.
    /// </summary>
    public class OCRCNN : ShareHandles, ITool
    {
        /// <summary>
        /// Returns the instance the constructor ran for most recently; it is null until one has
        /// been constructed.
        /// </summary>
        public static OCRCNN Self
        {
            get
            {
                return _self;
            }
        }
        public OCRCNN()
        {
            _self = this;
        }

        private static OCRCNN _self;


        /// <summary>
        /// Declares every input and output parameter with its default, range and option list. The
        /// option texts given here are what Action, Action0, Blob, DisplayError and Hide later
        /// compare against through op.R. The entries whose first flag is true (IsOK, IsNG, Words,
        /// Classes, Scores, the regions, SegmentImage, Color, ColorRegion) are the ones the run
        /// methods write.
        /// </summary>
        public void Init(nint builder)
        {
            using (CnVisToolBuilder toolBuilder = new CnVisToolBuilder(builder))
            {
                // The CNNFilePath options are file names that Register looks up in the ocr folder
                // under the application base directory.
                toolBuilder
                .AddNewParameterInfo(false, false, 0.0, "定位位置行值", "ModelRow", "double", "定位位置行值")
                .AddNewParameterInfo(false, false, 0.0, "定位位置列值", "ModelColumn", "double", "定位位置列值")
                .AddNewParameterInfo(false, false, 0.0, "定位位置角度", "ModelAngle", "double", "定位位置角度")
                .AddNewParameterInfo(false, false, "白字体", "极性", "Polarity", "bool", "输入极性")
                .AddOption("黑字体")
                .AddOption("白字体")
                .AddNewParameterInfo(false, false, 0, "预处理区域宽度", "ProWidthRegion", "int", "输入需要预处理区域的宽度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "预处理区域高度", "ProHeightRegion", "int", "输入需要预处理区域的高度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "预处理宽度", "ProWidth", "int", "输入需要预处理的宽度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "预处理高度", "ProHeight", "int", "输入需要预处理的高度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 3, "分割膨胀宽度", "DilationWidthSeg", "int", "输入需要膨胀宽度")
                .SetMaxMin(1000, -1000)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 3, "分割膨胀高度", "DilationHeightSeg", "int", "输入需要膨胀高度")
                .SetMaxMin(1000, -1000)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "识别膨胀宽度", "DilationWidth", "int", "输入需要膨胀宽度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "识别膨胀高度", "DilationHeight", "int", "输入需要膨胀高度")
                .SetMaxMin(1000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 90, "阈值滤波宽度", "ThresholdWidth", "int", "输入需要阈值滤波宽度")
                .SetMaxMin(1000, 1)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 90, "阈值滤波宽度", "ThresholdHeight", "int", "输入需要阈值滤波宽度")
                .SetMaxMin(1000, 1)
                .SetParamAdv()               
                .AddNewParameterInfo(false, false, 30, "偏移", "Offset", "int", "输入自动阈值的偏移")
                .SetMaxMin(1000, 1)
                .AddNewParameterInfo(false, false, 999999, "面积上限", "AreaMax", "int", "输入分割面积的上限")
                .SetMaxMin(5000000, 0)
                .AddNewParameterInfo(false, false, 500, "面积下限", "AreaMin", "int", "输入分割面积的下限")
                .SetMaxMin(5000000, 0)

                .AddNewParameterInfo(false, false, 45.0, "宽度", "Width", "int", "输入分割宽度")
                .SetMaxMin(5000, 1)
                .AddNewParameterInfo(false, false, 5.0, "边缘处理", "EdgeOffset", "int", "输入边缘处理的处理像素")
                .SetMaxMin(5000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 90, "高度上限", "HeightMax", "int", "输入分割高度上限")
                .SetMaxMin(5000, 1)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 20, "高度下限", "HeightMin", "int", "输入分割高度下限")
                .SetMaxMin(5000, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "Handle", "名称", "HandleName", "int", "输入名称")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "Universal_0-9_NoRej.occ", "字符识别类型", "CNNFilePath", "string", "输入训练后字符识别类型")
                .AddOption("Universal_0-9_NoRej.occ")
                .AddOption("Universal_0-9_Rej.occ")
                .AddOption("Universal_0-9A-Z_NoRej")
                .AddOption("Universal_0-9A-Z_Rej")
                .AddOption("Universal_0-9A-Z+_Rej")
                .AddOption("Universal_0-9A-Z+_NoRej")
                .AddOption("Universal_Rej.occ")
                .AddOption("Universal_NoRej.occ")
                .AddOption("Universal_A-Z+_Rej.occ")
                .AddOption("Universal_A-Z+_NoRej.occ")
                .AddNewParameterInfo(false, false, "是", "是否显示", "IsDisplay", "bool", "是否显示区域")
                .AddOption("否")
                .AddOption("是")
                .AddOption("显示原图")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "否", "相交处理", "CrossPrecess", "bool", "相交处理成同一区域")
                .AddOption("否")
                .AddOption("是")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "阈值", "处理区域模式", "ProcessRegionType", "string", "处理区域")
                .AddOption("ROI")
                .AddOption("阈值")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "'15", "实际字符串", "InputWord", "string", "输入实际字符串")
                .AddOption("'5")
                .AddOption("'75")
                .AddOption("'10")
                .AddOption("'15")
                .AddOption("'20")
                .AddOption("'25")
                .AddOption("'30")
                .AddNewParameterInfo(false, false, "是", "是否报警", "IsErrorReport", "string", "是否报警")
                .AddOption("是")
                .AddOption("否")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "是", "是否双测", "IsDouble", "string", "是否双测，0度和180度各测一次")
                .AddOption("是")
                .AddOption("否")
                .AddNewParameterInfo(false, false, 0, "处理通道", "ProcessChannel", "int", "处理彩色图片的第几个通道")

                .AddNewParameterInfo(true, false, 0, "是否识别", "IsOK", "array", "输出是否识别")
                .AddNewParameterInfo(true, false, 0, "是否未识别", "IsNG", "array", "输出是否未识别")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "否", "是否保存图片", "AccessImage", "int", "是否不保存图片来节省内存")
                .AddOption("是")
                .AddOption("否")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, -1, "序号", "InspectionID", "int", "检测的序号，相同序号表示只要一个测试正确就可以")
                .AddNewParameterInfo(false, false, "是", "是否检测OCR", "OCROpen", "int", "是否打开OCR检测，否则的话就有无检测")
                .AddOption("是")
                .AddOption("否")

                .AddNewParameterInfo(false, false, 50, "有无检测阈值下限", "BlobThreshold", "int", "当没有字体时候有无检测分割的阈值下限")
                .SetMaxMin(255, 0)

                .AddNewParameterInfo(false, false, 255, "有无检测阈值上限", "BlobThresholdMax", "int", "当没有字体时候有的阈值上限")
                .SetMaxMin(255, 0)
                .AddNewParameterInfo(false, false, 50, "有无检测最小面积", "MinAreaBlob", "int", "当没有字体时候有无检测分割的最小面积")
                .SetMaxMin(50000, 0)
                .AddNewParameterInfo(false, false, 255, "排除背景色上限", "ExcludeThresholdMax", "int", "字符检测时候排除的背景色干扰")
                .SetMaxMin(255, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "排除背景色下限", "ExcludeThresholdMin", "int", "字符检测时候排除的背景色干扰")
                .SetMaxMin(255, 0)
                .SetParamAdv()
                .AddNewParameterInfo(false, false, "否", "增强测试", "ScaleMax", "int", "排除中间等有点干扰")
                .AddOption("是")
                .AddOption("否")
                .SetParamAdv()
                .AddNewParameterInfo(false, false, 0, "色彩上限", "ColorMax", "int", "设置色彩的下限")
                .SetMaxMin(255, 0)
                .AddNewParameterInfo(false, false, 0, "色彩下限", "ColorMin", "int", "设置色彩的上限")
                .SetMaxMin(255, 0)

                .AddNewParameterInfo(false, false, "仅ROI区域", "Blob处理范围", "BlobRegion", "int", "Blob的处理范围")
                .AddOption("仅ROI区域")
                .AddOption("整幅图片")
                .AddOption("0")
                .SetParamAdv()

                .AddNewParameterInfo(false, false, "无", "颜色关系", "ColorRelation", "int", "如果测试字符和色彩的关系")
                .AddOption("或")
                .AddOption("与")
                .AddOption("无")

                .AddNewParameterInfo(false, false, 1, "其他条件", "OtherCondition", "int", "其他必须对的条件")
                .SetMaxMin(1, 0)

                .AddNewParameterInfo(true, false, 0, "输出字", "Words", "array", "输出字")
                .AddNewParameterInfo(true, false, 0, "输出分类", "Classes", "array", "输出分类")
                 .AddNewParameterInfo(true, false, 0, "输出分数", "Scores", "array", "输出的分数")
                .AddNewParameterInfo(true, true, 0, "输出区域", "SegmentRegion", "icon", "输出的区域")
                .AddNewParameterInfo(true, true, 0, "输出初始区域", "FirstRegion", "icon", "输出的初始区域")
                .AddNewParameterInfo(true, true, 0, "输出显示区域", "DisplayRegion", "icon", "输出的显示区域")

                .AddNewParameterInfo(true, true, 0, "输出图片", "SegmentImage", "icon", "输出的图片")

                 .AddNewParameterInfo(true, false, 0, "色调值", "Color", "array", "输出色调值")
                 .AddNewParameterInfo(true, true, 0, "输出色彩范围", "ColorRegion", "icon", "输出的色彩范围")
                ;

            }
        }
        /// <summary>
        /// Key of the group dictionary for the current camera and image; for example, camera 1 and
        /// image 2 give OCRHANDLE1_2, and every operator on that camera image shares it.
        /// </summary>
        string GetHandleKey(CnVisOperator op)
        {
            string imageIndex = op.GetCurrentImageIndex().ToString();
            string cameraIndex = op.GetCurrentCameraIndex().ToString();
            return "OCRHANDLE" + cameraIndex + "_" + imageIndex;
        }
        /// <summary>
        /// Builds the same key from explicit indexes, so UncheckAllCIID reaches the dictionary that
        /// GetHandleKey names for that camera and image.
        /// </summary>
        string GetHandleCIID(int cid, int iid)
        {
            string imageIndex = iid.ToString();
            string cameraIndex = cid.ToString();
            return "OCRHANDLE" + cameraIndex + "_" + imageIndex;
        }
        /// <summary>
        /// Group of operators that share one inspection ID, keyed by operator pointer. A member is
        /// Checked once it has reported in this cycle. The group counts as OK as soon as any
        /// member's Result is true, which matches the InspectionID description: one correct test
        /// per ID is enough.
        /// </summary>
        public class FriendData
        {
            Dictionary<IntPtr, Friend> _friend = new Dictionary<IntPtr, Friend>();

            /// <summary>
            /// Expected word, set from the operator that created the group in AddThis; later
            /// members do not overwrite it.
            /// </summary>
            public string Word { get => _word; set => _word = value; }
            string _word = "";
            public FriendData()
            {

            }
            public void Clear()
            {
                _friend.Clear();
            }
            /// <summary>
            /// True when no member is still unchecked; an empty group counts as checked.
            /// </summary>
            public bool IsChecked()
            {
                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    if (!entry.Value.Checked)
                    {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Same test as IsChecked but ignores the given member, which lets Action tell whether
            /// the caller is the only one still open in its group.
            /// </summary>
            public bool IsCheckedNotThis(IntPtr ptr)
            {

                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    if (ptr != entry.Value.Ptr && !entry.Value.Checked)
                    {
                        return false;
                    }
                }
                return true;

            }
            /// <summary>
            /// True if any member recorded a true Result; an empty group gives false.
            /// </summary>
            public bool GetResult()
            {
                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    if (entry.Value.Result)
                    {
                        return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Adds a member once; registering the same pointer again keeps its existing flags.
            /// </summary>
            public void EnsureContain(IntPtr thisPtr)
            {
                if (!_friend.ContainsKey(thisPtr))
                {
                    _friend.Add(thisPtr, new Friend(thisPtr));
                }
            }

            /// <summary>
            /// Pointers that were never added through EnsureContain are ignored.
            /// </summary>
            public void CheckThis(IntPtr thisPtr, bool result)
            {
                if (!_friend.ContainsKey(thisPtr))
                {
                    return;
                }
                _friend[thisPtr].Checked = true;
                _friend[thisPtr].Result = result;
            }
            public void CheckAll()
            {
                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    entry.Value.Checked = true;
                }
            }
            /// <summary>
            /// Marks every member as checked and OK; used when one member succeeds, so the rest of
            /// the ID need not pass.
            /// </summary>
            public void CheckAllOK()
            {

                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    entry.Value.Checked = true;
                    entry.Value.Result = true;
                }
            }
            /// <summary>
            /// Resets the members and the blob flags for a new cycle; the Word and the membership
            /// are kept.
            /// </summary>
            public void UncheckAll()
            {
                foreach (KeyValuePair<IntPtr, Friend> entry in _friend)
                {
                    entry.Value.Checked = false;
                    entry.Value.Result = false;
                }

                _isBlob = false;
                _blobResult = false;
            }
            bool _isBlob = false;
            public bool IsBlob { get => _isBlob; set => _isBlob = value; }

            bool _blobResult = false;
            public bool BlobResult { get => _blobResult; set => _blobResult = value; }



        }



        /// <summary>
        /// Reads a short array stored under the recheck key. It asks for a trigger when nothing
        /// valid is stored, or when the entry for this inspection ID is nonzero and the ID is below
        /// 64.
        /// </summary>
        bool NeedTrigger(CnVisOperator op)
        {
            object stored = base[GetHandleKeyRecheck(op)];
            if (stored == null)
            {
                return true;
            }
            short[] recheck;
            if (stored is short[])
            {
                recheck = stored as short[];
            }
            else
            {
                return true;
            }
            int inspectionID = GetInspectionID(op);
            if (inspectionID < 64 && recheck[inspectionID] != 0)
            {
                return true;
            }

            return false;

        }
        /// <summary>
        /// Returns the group dictionary for the given camera and image. When the slot is empty or
        /// holds another type, a new empty dictionary is stored, so callers can always enumerate
        /// the result.
        /// </summary>
        public Dictionary<int, FriendData> GetHandleByCIID(int cid, int iid)
        {
            string key = GetHandleCIID(cid, iid);
            object stored = base[key];
            Dictionary<int, FriendData> groups = new Dictionary<int, FriendData>();

            if (stored == null)
            {
                base[key] = groups;
                return groups;
            }
            if (!(stored is Dictionary<int, FriendData>))
            {
                base[key] = groups;
                return groups;
            }
            return stored as Dictionary<int, FriendData>;
        }
        /// <summary>
        /// Per-operator version of GetHandleByCIID; the returned dictionary is the stored object,
        /// so changes made to it persist between calls.
        /// </summary>
        Dictionary<int, FriendData> GetHandleByIndex(CnVisOperator op)
        {
            object stored = base[GetHandleKey(op)];
            Dictionary<int, FriendData> groups = new Dictionary<int, FriendData>();

            if (stored == null)
            {
                base[GetHandleKey(op)] = groups;
                return groups;
            }
            if (!(stored is Dictionary<int, FriendData>))
            {
                base[GetHandleKey(op)] = groups;
                return groups;
            }
            return stored as Dictionary<int, FriendData>;

        }
        /// <summary>
        /// Joins the current operator to the group of its inspection ID and creates the group with
        /// the expected word on first use. A numeric InputWord is formatted as text first, integers
        /// with d and doubles with f, so Word always holds a string.
        /// </summary>
        void AddThis(CnVisOperator op)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);

            int inspectionID = GetInspectionID(op);
            HTuple inputWord = op.GetParameter("InputWord");
            HTuple inputWords = "";
            if (inputWord.Type == HTupleType.INTEGER || inputWord.Type == HTupleType.LONG)
            {
                inputWords = inputWord.TupleString("d");
            }
            else if (inputWord.Type == HTupleType.DOUBLE)
            {
                inputWords = inputWord.TupleString("f");


            }
            else
            {
                inputWords = inputWord;
            }
            if (!groups.ContainsKey(inspectionID))
            {
                FriendData group = new FriendData();
                group.Word = inputWords.S;
                groups.Add(inspectionID, group);


            }
            groups[inspectionID].EnsureContain(op.Ptr);
        }

        /// <summary>
        /// Returns null when the operator's ID has no group, for example when Register did not run
        /// for it; every caller below treats null as nothing to do.
        /// </summary>
        FriendData GetFriend(CnVisOperator op)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);

            int inspectionID = GetInspectionID(op);
            if (!groups.ContainsKey(inspectionID))
            {
                return null;
            }
            return groups[inspectionID];

        }
        /// <summary>
        /// Records this operator's result. Once all groups in the image are checked, it reports,
        /// builds the result array through SendToPLC and resets the groups for the next cycle,
        /// unless CheckByOutside was called.
        /// </summary>
        void CheckThis(CnVisOperator op, bool result)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return;
            }
            group.CheckThis(op.Ptr, result);

            if (AllChecked(op))
            {

                op.ShowIOReport("所有ID已确认");
                SendToPLC(op);
                UncheckAll(op);
            }
        }
        /// <summary>
        /// An operator without a group counts as not checked.
        /// </summary>
        bool IsChecked(CnVisOperator op)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return false;
            }
            return group.IsChecked();
        }
        bool IsCheckedNotThis(CnVisOperator op)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return false;
            }
            return group.IsCheckedNotThis(op.Ptr);
        }
        /// <summary>
        /// False when the operator has no group, so Action then goes on to run the OCR.
        /// </summary>
        bool CheckResult(CnVisOperator op)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return false;
            }
            return group.GetResult();
        }
        /// <summary>
        /// Marks a whole group as OK, chosen by an explicit ID rather than the operator's own, and
        /// finishes the cycle if that was the last open group.
        /// </summary>
        void CheckIdAllOK(CnVisOperator op, int id)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);


            if (!groups.ContainsKey(id))
            {
                return;
            }
            groups[id].CheckAllOK();
            if (AllChecked(op))
            {

                op.ShowIOReport("所有ID已确认");
                SendToPLC(op);
                UncheckAll(op);
            }
        }
        /// <summary>
        /// Resets one group by ID without touching the others and without ending a cycle.
        /// </summary>
        void UncheckIdAllNG(CnVisOperator op, int id)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);
            if (!groups.ContainsKey(id))
            {
                return;
            }
            groups[id].UncheckAll();
        }

        /// <summary>
        /// Marks every member checked while keeping their results, then finishes the cycle as
        /// CheckThis does.
        /// </summary>
        void CheckThisAll(CnVisOperator op)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return;
            }
            group.CheckAll();
            if (AllChecked(op))
            {

                op.ShowIOReport("所有ID已确认");
                SendToPLC(op);
                UncheckAll(op);
            }
        }
        /// <summary>
        /// Records the outcome of the presence check for the group; Action calls this only when OCR
        /// is off.
        /// </summary>
        void SetBlobResult(CnVisOperator op, bool isBlob, bool result)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return;
            }
            group.BlobResult = result;
            group.IsBlob = isBlob;
        }
        /// <summary>
        /// Marks the whole group checked and OK, then finishes the cycle if every group in the
        /// image is now checked.
        /// </summary>
        void CheckThisAllOK(CnVisOperator op)
        {
            FriendData group = GetFriend(op);
            if (group == null)
            {
                return;
            }
            group.CheckAllOK();
            if (AllChecked(op))
            {

                op.ShowIOReport("所有ID已确认");
                SendToPLC(op);
                UncheckAll(op);
            }
        }
        /// <summary>
        /// Drops the group dictionary for the current image and turns automatic reset after a full
        /// cycle back on.
        /// </summary>
        void ClearAll(CnVisOperator op)
        {
            base[GetHandleKey(op)] = null;
            _checkByOutside = false;
        }
        /// <summary>
        /// Once this is set, UncheckAll(op) leaves groups checked after a cycle completes.
        /// Resetting then has to come through UncheckAllCIID or a later ClearAll.
        /// </summary>
        bool _checkByOutside = false;
        public void CheckByOutside()
        {
            _checkByOutside = true;
        }
        /// <summary>
        /// Resets every group for a camera and image given by index; it creates an empty dictionary
        /// if none exists.
        /// </summary>
        public void UncheckAllCIID(int cid, int iid)
        {
            foreach (KeyValuePair<int, FriendData> entry in GetHandleByCIID(cid, iid))
            {
                entry.Value.UncheckAll();
            }
        }
        void UncheckAll(CnVisOperator op)
        {
            if (_checkByOutside)
            {
                return;
            }
            foreach (KeyValuePair<int, FriendData> entry in GetHandleByIndex(op))
            {
                entry.Value.UncheckAll();
            }
        }
        /// <summary>
        /// True when every group in the image is checked. When the caller has the highest
        /// inspection ID, it also reports the unchecked IDs; for example, groups 2 and 5 open give
        /// 未确认ID：2,5,. Callers reach this only after finding a group, so Max always sees at least
        /// one key.
        /// </summary>
        bool AllChecked(CnVisOperator op)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);
            int inspectionID = GetInspectionID(op);
            int maxID = groups.Keys.Max();
            if (inspectionID == maxID)
            {
                string pending = "未确认ID：";
                foreach (KeyValuePair<int, FriendData> entry in groups)
                {
                    if (!entry.Value.IsChecked())
                    {
                        pending += entry.Key.ToString() + ",";
                    }
                }
                op.ShowIOReport(pending);

            }

            foreach (KeyValuePair<int, FriendData> entry in groups)
            {
                if (!entry.Value.IsChecked())
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Stores a value per operator pointer under ImageIndex; Register and Unregister reset it
        /// to 65532.
        /// </summary>
        void SetImageIndex(CnVisOperator op, ulong imageIndex)
        {
            base[op.Ptr, "ImageIndex"] = imageIndex;
        }
        /// <summary>
        /// Returns the stored value; when the slot is empty or not a ulong, it writes 65532 and
        /// returns that.
        /// </summary>
        ulong GetImageIndex(CnVisOperator op)
        {
            object stored = base[op.Ptr, "ImageIndex"];
            if (stored == null)
            {
                base[op.Ptr, "ImageIndex"] = 65532UL;
                return 65532UL;
            }
            if (stored is ulong)
            {
                return (ulong)stored;
            }
            base[op.Ptr, "ImageIndex"] = 65532UL;
            return 65532UL;

        }
        /// <summary>
        /// Key with a RECHECK prefix, read by NeedTrigger; it uses the same camera and image
        /// numbering as GetHandleKey.
        /// </summary>
        string GetHandleKeyRecheck(CnVisOperator op)
        {
            string imageIndex = op.GetCurrentImageIndex().ToString();
            string cameraIndex = op.GetCurrentCameraIndex().ToString();
            return "OCRHANDLE_RECHECK" + cameraIndex + "_" + imageIndex;
        }
        /// <summary>
        /// Checks the ROI shape, loads the classifier once per HandleName and adds the operator to
        /// its inspection group. Returns false and reports the error when a CnVisXException is
        /// raised.
        /// </summary>
        public bool Register(nint finder)
        {
            using (CnVisOperator op = new CnVisOperator(finder))
            {
                try
                {
                    // Only shape code 1 is accepted; the error text names it as the rotatable
                    // rectangle.
                    if (op.GetROIShape() != 1)
                    {
                        throw new CnVisXException("ROI类型只能是可旋转矩形");
                    }
                    string handleName = (string)op.GetParameter("HandleName");
                    // Operators with the same HandleName share one classifier. The CNNFilePath of
                    // the first one to register decides which file is loaded, and later
                    // registrations with a different file keep the existing handle.
                    if (base[handleName] == null)
                    {
                        HOperatorSet.ReadOcrClassCnn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr", (string)op.GetParameter("CNNFilePath")), out HTuple ocrHandle);
                        base[handleName] = ocrHandle;




                    }
                    // The slot is already empty here, so ClearAll only resets _checkByOutside;
                    // GetHandleByIndex inside AddThis then creates the dictionary.
                    if (base[GetHandleKey(op)] == null)
                    {
                        ClearAll(op);
                    }
                    AddThis(op);
                    SetImageIndex(op, 65532UL);
                }
                catch (CnVisXException e)
                {
                    op.ErrorReportRegister("OCR(CNN)", e.GetErrorMessage(), e.GetErrorCode());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Releases the classifier stored under HandleName and drops the group dictionary. The
        /// handle is shared by name, so other operators with the same HandleName get the handle
        /// error in Action0 until one of them registers again. Only HOperatorException is caught
        /// here.
        /// </summary>
        public void Unregister(nint finder)
        {
            using (CnVisOperator op = new CnVisOperator(finder))
            {
                try
                {
                    string handleName = (string)op.GetParameter("HandleName");
                    object stored = base[handleName];

                    if (stored != null)
                    {
                        if (stored is HTuple)
                        {
                            HOperatorSet.ClearOcrClassCnn(stored as HTuple);
                        }
                        base[handleName] = null;
                        ClearAll(op);
                    }
                    if (base[GetHandleKey(op)] != null)
                    {
                        ClearAll(op);
                    }
                    SetImageIndex(op, 65532UL);
                }
                catch (HOperatorException e)
                {
                    op.ErrorReportRegister("OCR(CNN)", e.GetErrorMessage(), e.GetErrorCode());
                }
            }
        }

        public void Cancel(nint finder)
        {
        }
        /// <summary>
        /// Builds a 64-entry array over inspection IDs 0 to 63: 0 for an OK group or an unused ID,
        /// and 1 for a group with no OK member. The report lists the digits with a comma after
        /// every tenth; for example, only group 3 failing gives Send:0001000000,0000000000 and so
        /// on. It also re-arms the _isReceive flag used by Action.
        /// </summary>
        public void SendToPLC(CnVisOperator op)
        {
            Dictionary<int, FriendData> groups = GetHandleByIndex(op);

            short[] results = new short[64];
            string report = "Send:";
            for (int id = 0; id < 64; id++)
            {
                if (groups.ContainsKey(id))
                {
                    results[id] = Convert.ToInt16(groups[id].GetResult() ? 0 : 1);
                }

                else
                {
                    results[id] = 0;
                }
                report += results[id];
                if ((id + 1) % 10 == 0)
                {
                    report += ",";
                }
            }
            _isReceive = true;
            op.ShowIOReport(report);
        }

        /// <summary>
        /// Presence test used by the colour OR shortcut in Action0. It thresholds BlobRegion
        /// between BlobThreshold and BlobThresholdMax, taking the union over the three channels for
        /// colour images, and returns true if the area limit leaves anything. Errors are reported
        /// and give false.
        /// </summary>
        bool BlobResult(CnVisOperator op)
        {
            try
            {
                HRegion region = op.RegionFromParameter("BlobRegion");
                HImage image = op.GetCurrentImage();
                HTuple threshold = op.GetParameter("BlobThreshold");
                HTuple thresholdMax = op.GetParameter("BlobThresholdMax");
                HTuple minArea = op.GetParameter("MinAreaBlob");
                HRegion segment = new HRegion();
                if (image.CountChannels() == 3)
                {
                    HImage channel1 = image.AccessChannel(1).ReduceDomain(region);
                    HImage channel2 = image.AccessChannel(2).ReduceDomain(region);
                    HImage channel3 = image.AccessChannel(3).ReduceDomain(region);
                    HRegion segment1 = channel1.Threshold(threshold, thresholdMax);
                    HRegion segment2 = channel2.Threshold(threshold, thresholdMax);
                    HRegion segment3 = channel3.Threshold(threshold, thresholdMax);
                    segment = segment1.Union2(segment2).Union2(segment3);
                }
                else
                {
                    segment = image.ReduceDomain(region).Threshold(threshold, thresholdMax);
                }
                // Threshold yields a single region, so the MinAreaBlob limit applies to the total
                // thresholded area, not to separate blobs.
                segment = segment.SelectShape("area", "and", minArea.D, 99999999);
                return !(segment.Key == IntPtr.Zero || segment.CountObj() == 0 || segment.Area == 0);
            }
            catch (CnVisXException e)
            {
                op.ErrorReport("有无检测", e.GetErrorMessage(), e.GetErrorCode());
            }

            return false;
        }


        /// <summary>
        /// Presence check used when OCR is off: it passes only when BlobRegion contains no
        /// thresholded area of at least MinAreaBlob. Finding material raises 当前位置有产品, which is
        /// reported while IsNG stays 1, and the method returns false.
        /// </summary>
        public bool Blob(nint finder)
        {
            using (CnVisOperator cv = new CnVisOperator(finder))
            {
                try
                {
                    cv.ClearParameter("Words");
                    cv.ClearParameter("Scores");
                    cv.ClearParameter("Classes");
                    cv.ClearParameterObj("SegmentRegion");
                    cv.ClearParameterObj("SegmentImage");

                    // Defaults to NG, so any exception leaves the failure state set.
                    cv.SetParameter("IsOK", 0);
                    cv.SetParameter("IsNG", 1);


                    HRegion rgOcrRegion = cv.RegionFromParameter("BlobRegion");
                    HImage imgSrc = cv.GetCurrentImage();


                    HTuple BlobThreshold = cv.GetParameter("BlobThreshold");
                    HTuple BlobThresholdMax = cv.GetParameter("BlobThresholdMax");
                    HTuple MinAreaBlob = cv.GetParameter("MinAreaBlob");








                    HRegion rgSegment = new HRegion();


                    if (imgSrc.CountChannels() == 3)
                    {
                        HImage imgSrcGray = imgSrc.AccessChannel(1).ReduceDomain(rgOcrRegion);
                        HImage imgSrcGray2 = imgSrc.AccessChannel(2).ReduceDomain(rgOcrRegion);
                        HImage imgSrcGray3 = imgSrc.AccessChannel(3).ReduceDomain(rgOcrRegion);


                        HRegion rgSegment1 = imgSrcGray.Threshold(BlobThreshold, BlobThresholdMax);

                        HRegion rgSegment2 = imgSrcGray2.Threshold(BlobThreshold, BlobThresholdMax);
                        HRegion rgSegment3 = imgSrcGray3.Threshold(BlobThreshold, BlobThresholdMax);


                        rgSegment = rgSegment1.Union2(rgSegment2).Union2(rgSegment3);
                    }
                    else
                    {
                        rgSegment = imgSrc.ReduceDomain(rgOcrRegion).Threshold(BlobThreshold, BlobThresholdMax);
                    }
                    // SegmentRegion is stored before the area filter, so it shows every
                    // thresholded pixel.
                    cv.SetParameterObj("SegmentRegion", rgSegment);






                    // As in BlobResult, the area limit is tested against the whole single
                    // thresholded region.
                    rgSegment = rgSegment.SelectShape("area", "and", MinAreaBlob.D, 99999999);





                    HTuple IsDisplay = cv.GetParameter("IsDisplay");






                    bool isEmpty = rgSegment.Key == IntPtr.Zero || rgSegment.CountObj() == 0 || rgSegment.Area == 0;
                    using (new LockCamera(cv))
                    {
                        // The region is drawn in red only when something was found, that is, in
                        // the failing case.
                        if ((string)IsDisplay != cv.R("否") && !isEmpty)
                        {
                            cv.Display(rgOcrRegion, true, "red");
                        }
                    }


                    if (!isEmpty)
                    {
                        throw new CnVisXException("当前位置有产品");
                    }
                    cv.SetParameter("IsOK", 1);
                    cv.SetParameter("IsNG", 0);
                    return true;
                }
                catch (CnVisXException e)
                {
                    cv.ErrorReport("有无检测", e.GetErrorMessage(), e.GetErrorCode());

                }
                return false;

            }
        }

        /// <summary>
        /// A non-negative InspectionID wins. The default of -1 falls back to the ROI id, so each
        /// ROI forms its own group unless IDs are set by hand.
        /// </summary>
        public int GetInspectionID(CnVisOperator op)
        {
            int a = (int)op.GetParameter("InspectionID");
            if (a >= 0)
            {
                return a;
            }
            return op.GetROIId();

        }
        /// <summary>
        /// Static, so every instance shares it; SendToPLC sets it, and Action clears it the first
        /// time input 1 or input 4 is seen on.
        /// </summary>
        static bool _isReceive = false;
        /// <summary>
        /// Runs one inspection for an operator and returns whether the tool counts as passed.
        /// </summary>
        public bool Action(IntPtr finder)
        {
            double deg = 0;
            bool finalValue = false;
            using (CnVisOperator op = new CnVisOperator(finder))
            {


                if ((string)op.GetParameter("OCROpen") == op.R("是"))
                {


                    // While running, the receive message is shown only if _isReceive was set; when
                    // both inputs are off, the flag is set again.
                    if (op.IsRunning())
                    {
                        if (op.Input(1) || op.Input(4))
                        {
                            if (_isReceive)
                            {
                                op.ShowIOReport("图片0打开，输入1信号已经触发，正在接受数据");
                                _isReceive = false;
                            }


                        }
                        else
                        {
                            _isReceive = true;
                        }
                    }
                    // If another member of the same ID has already succeeded, the whole group is
                    // marked OK and OCR is skipped for this operator.
                    if (CheckResult(op))
                    {
                        CheckThisAllOK(op);
                        return true;
                    }
                    try
                    {

                        bool isDouble = (string)op.GetParameter("IsDouble") == op.R("是");
                        // The first pass runs at 0 degrees, and with IsDouble a second pass adds
                        // 180 degrees, so upside-down text can still be read. deg keeps the angle
                        // of the last pass for DisplayError.
                        bool recognized = Action0(finder, deg);
                        if (!recognized && isDouble)
                        {
                            deg = 180;

                            recognized = Action0(finder, deg);
                        }
                        if (recognized)
                        {
                            CheckThisAllOK(op);
                            DisplayError(op, deg, true);
                            finalValue = true;
                        }
                        else
                        {
                            // A failure is raised only when this is the last finder, alarms are on
                            // and every other member of the group has already reported. Otherwise
                            // the NG is recorded and the method still returns true, so a later
                            // member can still make the ID pass.
                            bool isLastFinder = op.NextParameterFinder() == IntPtr.Zero;
                            bool isErrorReport = (string)op.GetParameter("IsErrorReport") == op.R("是");
                            if (isLastFinder && isErrorReport && IsCheckedNotThis(op))
                            {

                                DisplayError(op, deg, false);
                                CheckThis(op, false);
                                finalValue = false;
                                throw new CnVisXException("识别字符错误");
                            }



                            CheckThis(op, false);
                            finalValue = true;
                        }
                    }
                    catch (CnVisXException e)
                    {
                        op.ErrorReport("OCR(CNN)", e.GetErrorMessage(), e.GetErrorCode());
                    }
                    op.SetCompareAllSameFinderOnlyCondition("IsNG");
                    return finalValue;
                }
                else
                {
                    // With OCR off, the group is marked OK first and the result depends only on
                    // Blob, whose outcome is also stored in the group.
                    CheckThisAllOK(op);
                    bool blobResult = Blob(finder);
                    SetBlobResult(op, true, blobResult);
                    return blobResult;
                }
            }


        }
        /// <summary>
        /// Cuts the bounding box of all candidate regions into fixed-width vertical slices instead
        /// of using the blobs themselves. The width is the box width plus edge, the slice count is
        /// that width divided by mm and rounded, and slices start edge/2 left of the box. Example:
        /// box columns 100 to 190, edge 5 and mm 45 give width 95, 95/45 ≈ 2.11, so two slices at
        /// columns 97.5 to 142.5 and 142.5 to 187.5. Math.Round rounds halves to even, so 2.5 gives
        /// 2.
        /// </summary>
        HRegion SelecWidthShape(HRegion region, double mm, double edge)
        {
            HRegion slices = new HRegion();
            slices.GenEmptyObj();
            region = region.Union1();
            HTuple row1, column1, row2, column2;
            region.SmallestRectangle1(out row1, out column1, out row2, out column2);

            // The comparisons keep the smaller coordinates as the top-left corner.
            HTuple top = row2 > row1 ? row1 : row2;
            HTuple left = column2 > column1 ? column1 : column2;
            HTuple width = (column2 - column1).TupleAbs() + edge;
            HTuple height = (row2 - row1).TupleAbs();
            int num = Convert.ToInt32(Math.Round((double)(width / mm)));
            for (int i = 0; i < num; i++)
            {
                HRegion slice = new HRegion();
                HTuple sliceColumn = left - edge / 2 + i * mm;
                slice.GenRectangle1(top, sliceColumn, top + height, sliceColumn + mm);
                slices = slices.ConcatObj(slice);
            }
            return slices;


        }
        /// <summary>
        /// Draws the outcome in the window when IsDisplay is not 否. OK is always drawn; NG is drawn
        /// only by the last finder and only after the final pass (180 degrees with IsDouble, 0
        /// without), so an intermediate failure does not paint red. Any exception is swallowed and
        /// the line width is reset to 1.
        /// </summary>
        void DisplayError(CnVisOperator op, double deg, bool isOK)
        {
            HRegion roi;
            double row;
            double column;
            double phi;
            double length1;
            double length2;
            try
            {
                roi = op.GetCurrentROI();
                try
                {
                    op.Trans(ref roi);
                }
                catch (Exception)
                {
                }
                op.GetROIProperty2(out row, out column, out phi, out length1, out length2);

                // Rotation about the ROI centre by phi plus deg; its inverse maps the segment
                // region back when IsDisplay is 显示原图.
                double rad = (double)((HTuple)phi + new HTuple(deg).TupleRad());
                HHomMat2D trans = new HHomMat2D();
                trans.HomMat2dIdentity();
                trans = trans.HomMat2dRotate(rad, row, column);
                HRegion rgSegment = new HRegion(op.GetParameterObj("SegmentRegion"));
                HRegion rgDisplay = new HRegion(op.GetParameterObj("DisplayRegion"));
                HTuple IsDisplay = op.GetParameter("IsDisplay");
                bool isDisplayOn = (string)IsDisplay != op.R("否");
                bool isDouble = (string)op.GetParameter("IsDouble") == op.R("是");

                bool isLastFinder = op.NextParameterFinder() == IntPtr.Zero;


                bool needDisplay = (isDouble && deg == 180) || (!isDouble && deg == 0);

                bool needDisplayNG = isLastFinder && !isOK && needDisplay;
                if ((isOK || needDisplayNG) && isDisplayOn)
                {
                    using (new LockCamera(op))
                    {
                        op.SetLineWidth(3);
                        string color = isOK ? "green" : "red";
                        if (rgSegment.IsInitialized())
                        {
                            string words = (string)op.GetParameter("Words");
                            op.SetROIColor();
                            if ((string)IsDisplay == "显示原图")
                            {
                                rgSegment = trans.HomMat2dInvert().AffineTransRegion(rgSegment, "false");
                                op.Display(rgSegment, false, color);
                                op.Display(roi, false, color);
                            }
                            else
                            {
                                op.Display(rgDisplay, true, color);
                                op.Display(roi, false, color);
                            }
                            // The recognized text is written below the ROI centre, offset down by
                            // two half-lengths.
                            op.WriteString(Convert.ToInt32(row + length2 * 2), Convert.ToInt32(column), words);
                        }
                        else
                        {
                            op.Display(roi, false, color);
                        }
                        op.SetLineWidth(1);
                    }
                }
            }
            catch (Exception)
            {
                op.SetLineWidth(1);
            }
        }

        /// <summary>
        /// Keeps pixels whose value lies in [min, max], and for three channels a pixel qualifies if
        /// any channel does. Called with 255 and 60, it keeps pixels with at least one channel at
        /// 60 or above.
        /// </summary>
        HRegion ThresholdColor(HImage img, HTuple max, HTuple min)
        {
            HRegion region = new HRegion();
            if (img.CountChannels() == 3)
            {
                HImage channel1 = img.AccessChannel(1);
                HImage channel2 = img.AccessChannel(2);
                HImage channel3 = img.AccessChannel(3);
                HRegion rgS = channel1.Threshold(min, max);
                HRegion rgS2 = channel2.Threshold(min, max);
                HRegion rgS3 = channel3.Threshold(min, max);

                region = rgS.Union2(rgS2).Union2(rgS3);
            }

            else
            {
                region = img.Threshold(min, max);
            }
            return region;
        }
        /// <summary>
        /// One recognition pass at an extra rotation of deg degrees. It crops around the ROI,
        /// rotates the crop, optionally tests hue, segments characters, classifies each with the
        /// CNN and sets IsOK/IsNG from the word match, colour and OtherCondition. Returns the
        /// verdict; errors are reported and give false.
        /// </summary>
        public bool Action0(IntPtr finder, double deg)
        {
            using (CnVisOperator op = new CnVisOperator(finder))
            {
                try
                {
                    op.ClearParameter("Words");
                    op.ClearParameter("Scores");
                    op.ClearParameter("Classes");
                    op.ClearParameterObj("SegmentRegion");
                    op.ClearParameterObj("SegmentImage");

                    // NG by default, so early returns and exceptions leave the failure flags set.
                    op.SetParameter("IsOK", 0);
                    op.SetParameter("IsNG", 1);


                    HRegion rgOcrRegion = op.GetCurrentROI();
                    HImage imgSrc = op.GetCurrentImage();
                    // oriImg keeps every channel for the colour test, while imgSrc is narrowed to
                    // one channel.
                    HImage oriImg = imgSrc;
                      
                    HTuple imgSrcChannels = imgSrc.CountChannels();
                    if (imgSrcChannels > 1)
                    {
                        // ProcessChannel is zero-based and AccessChannel is one-based, and an
                        // out-of-range value falls back to the first channel. Example: with 3
                        // channels, ProcessChannel 2 reads channel 3, while ProcessChannel 3 would
                        // need channel 4 and reads channel 1.
                        int channel = (int)op.GetParameter("ProcessChannel");
                        channel = channel + 1;
                        if (channel > imgSrcChannels)
                        {
                           imgSrc = imgSrc.AccessChannel(1);
                        }
                        else
                        {
                            imgSrc = imgSrc.AccessChannel(channel);
                        }
                        
                    }
                    try
                    {
                        // If Trans fails, the ROI is used untransformed.
                        op.Trans(ref rgOcrRegion);
                    }
                    catch (Exception)
                    {
                    }
                    rgOcrRegion.SmallestRectangle2(out var row, out var column, out var phi, out var length1, out var length2);

                    HRegion square = new HRegion();




                    // Crops to the axis-parallel box of a square, rotated like the ROI, whose
                    // half-side equals the larger ROI half-length, so the working images stay
                    // small with room around the ROI. The ROI is shifted into crop coordinates,
                    // and results are shifted back by row1 and column1 later.
                    HTuple side = length1 > length2 ? length1 : length2;
                    square.GenRectangle2(row, column, phi, side, side);
                    square.SmallestRectangle1(out var row1, out var column1, out var row2, out var column2);

                    imgSrc = imgSrc.CropRectangle1(row1, column1, row2, column2);
                    oriImg = oriImg.CropRectangle1(row1, column1, row2, column2);
                    rgOcrRegion = rgOcrRegion.MoveRegion(-row1, -column1);

                    string handle = (string)op.GetParameter("HandleName");
                    object obj = base[handle];
                    if (obj == null || !(obj is HTuple))
                    {
                        throw new CnVisXException("句柄错误");
                    }

                    HTuple ocrHandle = obj as HTuple;
                    // An invalid handle ends the pass with false and no error report.
                    if (!IsHandleValid(ocrHandle))
                    {
                        return false;
                    }
                    // Centre and angle come from the ROI and are corrected by the model pose when
                    // ModelRow, ModelColumn and ModelAngle can be read and Trans succeeds;
                    // otherwise the ROI values are kept.
                    op.GetROIProperty2(out double centerRow, out double centerColumn, out double centerAngle, out _, out _);
                    try
                    {
                        double modelRow = (double)op.GetParameter("ModelRow").TupleReal();
                        double modelColumn = (double)op.GetParameter("ModelColumn").TupleReal();
                        double modelAngle = (double)op.GetParameter("ModelAngle").TupleReal();
                        op.Trans(modelRow, modelColumn, modelAngle, ref centerRow, ref centerColumn, ref centerAngle);
                    }
                    catch (Exception)
                    {

                    }
                    // The pivot is the centre in crop coordinates, and the angle is the ROI angle
                    // plus deg in radians. The ROI is rotated together with the image so both stay
                    // aligned.
                    double angle = (double)((HTuple)centerAngle + new HTuple(deg).TupleRad());
                    HHomMat2D trans = new HHomMat2D();
                    trans.HomMat2dIdentity();

                    trans = trans.HomMat2dRotate(angle, centerRow - row1, centerColumn - column1);
                    HImage roatImage = trans.AffineTransImage(imgSrc, "constant", "false");
                    HRegion roatROI = trans.AffineTransRegion(rgOcrRegion, "false");




                    // Background exclusion keeps pixels within [ExcludeThresholdMin,
                    // ExcludeThresholdMax], takes the largest connected part, fills its holes and
                    // intersects it with the rotated ROI. With the defaults 0 and 255, every gray
                    // value passes the threshold.
                    HTuple excludeThresholdMax = op.GetParameter("ExcludeThresholdMax");
                    HTuple excludeThresholdMin = op.GetParameter("ExcludeThresholdMin");
                    HRegion excludeRegion = roatImage.Threshold(excludeThresholdMin, excludeThresholdMax);
                    excludeRegion = excludeRegion.Connection().SelectShapeStd("max_area", 10);
                    HRegion regionIntersection = roatROI.Intersection(excludeRegion.FillUp());
                    roatImage = roatImage.ReduceDomain(regionIntersection);
                    double hue = 0;
                    double colorMax = (double)op.GetParameter("ColorMax").TupleNumber().TupleReal();
                    double colorMin = (double)op.GetParameter("ColorMin").TupleNumber().TupleReal();
                    string colorRelation = (string)op.GetParameter("ColorRelation");
                    bool colorSuccess = true;
                    // The hue test runs only for three-channel images. In the unrotated crop ROI,
                    // pixels with any channel at 60 or more are converted to HSV. The mean hue of
                    // those with saturation 80 or more is used when they cover at least half of
                    // that region, and otherwise hue is 0; for example, 1000 bright pixels need at
                    // least 500 saturated ones.
                    if (oriImg.CountChannels() == 3)
                    {
                        HRegion colorRegion = ThresholdColor(oriImg.ReduceDomain(rgOcrRegion), 255, 60);
                        op.SetParameterObj("ColorRegion", colorRegion);
                       
                        
                        oriImg = oriImg.ReduceDomain(colorRegion);


                        HImage red = oriImg.Decompose3(out HImage green, out HImage blue);
                        HImage hueImage = red.TransFromRgb(green, blue, out HImage saturation, out HImage value, "hsv");


                        long colorArea = Convert.ToInt64(colorRegion.Area.L * 0.5);



                        HRegion colorDetectRegion = saturation.Threshold(80, 255);

                        if (!colorDetectRegion.IsInitialized() || colorDetectRegion.Key == IntPtr.Zero || colorDetectRegion.Area.L < colorArea)
                        {
                            hue = 0;

                        }
                        else
                        {
                            hue = (double)colorDetectRegion.GrayFeatures(hueImage, "mean");



                        }
                        op.SetParameter("Color", hue);
                        // Passes when ColorMin <= hue < ColorMax; with both at their default of 0
                        // it cannot pass. For grayscale images colorSuccess stays true.
                        colorSuccess = hue < colorMax && hue >= colorMin;
                        bool isColorOR = colorRelation == op.R("或");
                        // With the 或 relation, a passing hue plus a positive BlobResult returns OK
                        // at once and skips OCR; a failing blob falls through to OCR.
                        if (colorSuccess && isColorOR)
                        {
                            bool blobRes = BlobResult(op);
                            if (blobRes)
                            {
                                op.SetParameter("IsOK", blobRes ? 1 : 0);
                                op.SetParameter("IsNG", blobRes ? 0 : 1);
                                return blobRes;
                            }


                        }






                    }








                    // For white text the image is inverted, so that the "dark" dynamic threshold
                    // picks up characters in both polarities.
                    bool isWhiteText = (string)op.GetParameter("Polarity") == op.R("白字体");



                    HTuple processHeight = op.GetParameter("ProHeight");

                    HTuple processWidth = op.GetParameter("ProWidth");

                    HTuple processHeightRegion = op.GetParameter("ProHeightRegion");

                    HTuple processWidthRegion = op.GetParameter("ProWidthRegion");


                    HTuple dilationWidthSeg = op.GetParameter("DilationWidthSeg");
                    HTuple dilationHeightSeg = op.GetParameter("DilationHeightSeg");

                    HTuple dilationWidth = op.GetParameter("DilationWidth");
                    HTuple dilationHeight = op.GetParameter("DilationHeight");
                    // roatImage0 is the copy used for segmentation and roatImage the one fed to
                    // the classifier. Each gets its own GrayRangeRect preprocessing, applied only
                    // when both of its sizes are nonzero.
                    HImage roatImage0 = roatImage.CopyImage();
                    if ((int)processHeight != 0 && (int)processWidth != 0)
                    {
                        roatImage = roatImage.GrayRangeRect((int)processHeight, (int)processWidth);
                    }
                    if ((int)processHeightRegion != 0 && (int)processWidthRegion != 0)
                    {
                        roatImage0 = roatImage0.GrayRangeRect((int)processHeightRegion, (int)processWidthRegion);
                    }
                    if (isWhiteText)
                    {
                        roatImage = roatImage.InvertImage();
                    }
                    if (isWhiteText)
                    {
                        roatImage0 = roatImage0.InvertImage();
                    }

                    HTuple processRegionType = op.GetParameter("ProcessRegionType");
                    HRegion rgCharacters = roatROI;
                    HRegion rgDisplay = new HRegion();
                    HRegion rgFirst = new HRegion();

                    // Threshold mode segments the characters. ROI mode keeps the whole rotated ROI
                    // as a single region, so only one classification runs and the display regions
                    // are left as constructed.
                    if ((string)processRegionType == op.R("阈值"))
                    {
                        HTuple thresholdWidth = op.GetParameter("ThresholdWidth");
                        HTuple thresholdHeight = op.GetParameter("ThresholdHeight");
                        var filterSize = thresholdWidth.TupleMax2(thresholdHeight);
                        // Widening the domain by the larger filter size plus 10 before MeanImage
                        // keeps the local mean near the ROI edge from being cut off by the domain
                        // border.
                        HImage meanImage = roatImage0.ExpandDomainGray((int)filterSize + 10);
                        meanImage = meanImage.MeanImage((int)thresholdWidth, (int)thresholdHeight);
                        // Local-mean threshold: with Offset 30, a pixel is kept when it is at
                        // least 30 darker than its mean, for example 90 or less against a mean of
                        // 120. The inversion above makes white text dark here.
                        rgCharacters = roatImage0.DynThreshold(meanImage, op.GetParameter("Offset"), "dark");
                        // The region grows when both sizes are positive and erodes by their
                        // absolute values when both are negative; mixed signs or a zero leave it
                        // unchanged.
                        if (dilationWidthSeg > 0 && dilationHeightSeg > 0)
                        {
                            rgCharacters = rgCharacters.DilationRectangle1(dilationWidthSeg, dilationHeightSeg);
                        }
                        else if (dilationWidthSeg < 0 && dilationHeightSeg < 0)
                        {
                            rgCharacters = rgCharacters.ErosionRectangle1(-dilationWidthSeg, -dilationHeightSeg);
                        }


                        rgCharacters = rgCharacters.Connection();


                        rgCharacters = rgCharacters.SelectShape(new HTuple("area"), new HTuple("and"), op.GetParameter("AreaMin"), op.GetParameter("AreaMax"));





                        // rgDisplay keeps the real blob shapes, later limited to the chosen
                        // slices, while rgCharacters is reduced to boxes for filtering and
                        // slicing.
                        rgDisplay = rgCharacters.Clone();

                        rgCharacters = rgCharacters.ShapeTrans("rectangle1");
                        rgCharacters = rgCharacters.SelectShape(new HTuple("height"), new HTuple("and"), op.GetParameter("HeightMin"), op.GetParameter("HeightMax"));

                        // Blobs that pass the height filter define only the overall box; the
                        // characters are the fixed-width slices from SelecWidthShape, sorted into
                        // reading order.
                        rgCharacters = SelecWidthShape(rgCharacters, (double)op.GetParameter("Width"), (double)op.GetParameter("EdgeOffset"));


                        rgCharacters = rgCharacters.SortRegion("character", "true", "row");
                        rgDisplay = rgDisplay.Intersection(rgCharacters.Union1());
                        rgFirst = rgDisplay.Clone();
                        // rgFirst stays in rotated crop coordinates, while rgDisplay is mapped
                        // back through the inverse rotation.
                        rgDisplay = trans.HomMat2dInvert().AffineTransRegion(rgDisplay, "false");

                    }


                    int num = rgCharacters.CountObj();
                    HTuple scores = new HTuple();
                    HTuple classes = new HTuple();
                    HTuple ocrString = "";
                    HRegion segmentRegion = new HRegion();
                    segmentRegion.GenEmptyRegion();
                    // 增强测试 paints the background region white and the segmented blobs black, so
                    // the classifier sees a two-level image.
                    if ((string)op.GetParameter("ScaleMax") == op.R("是"))
                    {
                        roatImage = roatImage.PaintRegion(regionIntersection, 255, "fill");
                        roatImage = roatImage.PaintRegion(rgFirst, 0, "fill");
                    }
                    // Each slice, in sorted order, is optionally grown or shrunk by
                    // DilationWidth/DilationHeight under the same sign rule and then classified on
                    // its own. Only the best class is taken, and classes, confidences and the
                    // string follow the slice order.
                    for (int i = 0; i < num; i++)
                    {
                        HRegion rg = rgCharacters.SelectObj(i + 1);
                        if (dilationWidth > 0 && dilationHeight > 0)
                        {
                            rg = rg.DilationRectangle1(dilationWidth, dilationHeight);
                        }
                        else if (dilationWidth < 0 && dilationHeight < 0)
                        {
                            rg = rg.ErosionRectangle1(-dilationWidth, -dilationHeight);
                        }

                        segmentRegion = segmentRegion.ConcatObj(rg);
                        HOperatorSet.DoOcrSingleClassCnn(rg, roatImage, ocrHandle, 1, out HTuple characterClass, out HTuple confidence);
                        classes.Append(characterClass);


                        scores.Append(confidence);
                        ocrString = ocrString + characterClass;

                    }



                    // Results are shifted from crop coordinates back by the crop offset.
                    segmentRegion = segmentRegion.MoveRegion(row1, column1);

                    rgDisplay = rgDisplay.MoveRegion(row1, column1);
                    rgFirst = rgFirst.MoveRegion(row1, column1);
                    // InputWord is normalized as in AddThis. The pass matches if any element
                    // equals the recognized string exactly; for example, slices read as 1 and 5
                    // give 15.
                    HTuple inputWord = op.GetParameter("InputWord");
                    HTuple inputWords = "";
                    if (inputWord.Type == HTupleType.INTEGER || inputWord.Type == HTupleType.LONG)
                    {
                        inputWords = inputWord.TupleString("d");
                    }
                    else if (inputWord.Type == HTupleType.DOUBLE)
                    {
                        inputWords = inputWord.TupleString("f");


                    }
                    else
                    {
                        inputWords = inputWord;
                    }
                    int inputWordCount = inputWords.Length;
                    bool hasInputWord = false;
                    for (int i = 0; i < inputWordCount; i++)
                    {
                        if (inputWords[i].S == (string)ocrString)
                        {
                            hasInputWord = true;
                            break;
                        }
                    }
                    // With 与 the hue test must also pass; with the other relations, colour does
                    // not affect the verdict here.
                    bool isColorAND = colorRelation == op.R("与");
                    bool colorCondition = true;
                    if (isColorAND)
                    {
                        colorCondition = colorSuccess;
                    }
                    HTuple otherCondition = op.GetParameter("OtherCondition");
                    // OtherCondition counts as satisfied when it is empty or nonzero; 0 forces NG.
                    bool otherOK = otherCondition.Length != 0 ? (double)otherCondition.TupleNumber().TupleReal() != 0 : true;





                    bool finalOK = hasInputWord && colorCondition && otherOK;






                    op.SetParameter("IsOK", finalOK ? 1 : 0);
                    op.SetParameter("IsNG", finalOK ? 0 : 1);

                    op.SetParameter("Classes", classes);
                    op.SetParameter("Scores", scores);
                    op.SetParameter("Words", ocrString);
                    op.SetParameterObj("SegmentRegion", segmentRegion);
                    // SegmentImage is stored only when not running and AccessImage is 是; otherwise
                    // it is cleared.
                    if (!op.IsRunning())
                    {
                        if ((string)op.GetParameter("AccessImage") == op.R("是"))
                        {
                            op.SetParameterObj("SegmentImage", roatImage);
                        }
                        else
                        {
                            op.ClearParameterObj("SegmentImage");
                        }
                    }
                    op.SetParameterObj("FirstRegion", rgFirst);
                    op.SetParameterObj("DisplayRegion", rgDisplay);


                    return finalOK;
                }
                catch (CnVisXException e)
                {
                    op.ErrorReport("OCR(CNN)", e.GetErrorMessage(), e.GetErrorCode());
                    return false;
                }
            }
        }


        /// <summary>
        /// Shows the threshold segmentation parameters only when ProcessRegionType is not ROI;
        /// returns true only for that parameter name.
        /// </summary>
        public bool Hide(IntPtr finder, string name)
        {
            using (CnVisOperator op = new CnVisOperator(finder))
            {
                if (name == "ProcessRegionType")
                {
                    if ((string)op.GetParameter("ProcessRegionType") == op.R("ROI"))
                    {
                        op.HideParameter("ThresholdWidth", true);
                        op.HideParameter("ThresholdHeight", true);
                        op.HideParameter("Offset", true);
                        op.HideParameter("AreaMax", true);
                        op.HideParameter("AreaMin", true);
                    }
                    else
                    {
                        op.HideParameter("ThresholdWidth", false);
                        op.HideParameter("ThresholdHeight", false);
                        op.HideParameter("Offset", false);
                        op.HideParameter("AreaMax", false);
                        op.HideParameter("AreaMin", false);
                    }


                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Display name under which the tool is listed.
        /// </summary>
        public string Name()
        {

            return "OCR(CNN)通用版";

             
        }

        public string Desc()
        {

            return "基于AI的多字节字符识别(CNN)";


        }






        /// <summary>
        /// Per-operator entry of a FriendData group: the operator pointer, whether it reported in
        /// this cycle and whether it passed.
        /// </summary>
        private class Friend
        {
            IntPtr _ptr = IntPtr.Zero;
            public IntPtr Ptr
            {
                get
                {
                    return _ptr;
                }
                set
                {
                    _ptr = value;
                }
            }
            bool _checked;
            public bool Checked
            {
                get
                {
                    return _checked;
                }
                set
                {
                    _checked = value;
                }
            }
            bool _result;
            public bool Result
            {
                get
                {
                    return _result;
                }
                set
                {
                    _result = value;
                }
            }
            public Friend(IntPtr friend)
            {
                _ptr = friend;
            }
            public Friend()
            {

            }


        }

        public void OnEasyTouch(IntPtr finder, HTuple rs, HTuple cs)
        {

        }

        public void OnEasyTouchDone(IntPtr finder, HTuple rs, HTuple cs)
        {

        }

        public void OnEasyTouchDoneHover(IntPtr finder, HTuple rs, HTuple cs, double r, double c)
        {
        }
    }
}
