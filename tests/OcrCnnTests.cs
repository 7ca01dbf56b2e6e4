/*
 * Exercises the OCRCNN tool end to end through the Finder harness. Each test builds finders over
 * the digit images, pushes "Name=value" settings into every finder, registers them and runs
 * cycles, then checks the finder's parameters, the messages it was told and the objects it holds.
 * Settings changed after Run take effect on the next Cycle without a new Register. Parallel test
 * runs are switched off for the whole assembly, and several tests reach static state such as
 * OCRCNN.Self.
 */
using CnVisNetTool;
using CnVisXDotNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives OCRCNN as the host does: Init fills the parameter list, one finder per ROI chained in
/// order, Register, one Action per finder, Unregister at the end. digits.pgm holds white "75" and
/// "15" on dark grey; rotated.pgm holds "15" turned 20 degrees clockwise about its centre.
/// </summary>
public class OcrCnnTests : IDisposable
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// ROIs as row, column, phi, length1, length2 of a rotatable rectangle; Roi15 sits on the "15"
    /// of digits.pgm and Roi75 on the "75".
    /// </summary>
    static readonly double[] Roi15 = { 46, 168, 0, 50, 36 };
    static readonly double[] Roi75 = { 46, 50, 0, 48, 36 };
    /// <summary>
    /// xUnit makes a new instance for every test, so each test starts with a fresh tool, parameter
    /// list and finder chain.
    /// </summary>
    readonly OCRCNN tool = new OCRCNN();
    readonly ParameterList list = new ParameterList();
    readonly List<Finder> finders = new List<Finder>();

    public OcrCnnTests()
    {
        tool.Init(list.Ptr);
    }

    public void Dispose()
    {
        // Unregistering every finder clears what Register built, such as the OCR handle, so the
        // next test registers from scratch.
        finders.ForEach(f => tool.Unregister(f.Ptr));
    }

    /// <summary>
    /// digits.pgm, its pixels passed through f; magic P6 takes three bytes a pixel.
    /// </summary>
    static HImage Digits(string magic = "P5", Func<byte[], IEnumerable<byte>> f = null)
    {
        string digits = Path.Combine(Dir, "digits.pgm");
        if (f == null)
        {
            return Finder.ReadImage(digits);
        }
        // Assumes digits.pgm has a 14-byte header of the form written below ("P5\n" 3 + "220 90\n"
        // 7 + "255\n" 4), leaving 220 x 90 = 19800 grey bytes in row order.
        byte[] grey = File.ReadAllBytes(digits).Skip(14).ToArray();
        string path = Path.GetTempFileName();
        // For P5, f must give one byte per pixel; for P6 it must give three (red, green, blue).
        // The header keeps the 220 x 90 size, and the image is read before the temp file is
        // deleted.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(magic + "\n220 90\n255\n").Concat(f(grey)).ToArray());
        HImage image = Finder.ReadImage(path);
        File.Delete(path);
        return image;
    }

    Finder Add(HImage image, params double[] roi)
    {
        // RoiId follows the order of adding, 0 for the first finder, and each new finder becomes
        // the Next of the previous one, as the host chains them.
        var finder = new Finder(list) { Image = image, RoiId = finders.Count };
        finder.SetRoi(roi);
        if (finders.Count > 0)
        {
            finders.Last().Next = finder;
        }
        finders.Add(finder);
        return finder;
    }

    void Set(params string[] settings)
    {
        foreach (string s in settings)
        {
            // Splits at the first '=', so the value may itself contain '='; for example,
            // "InputWord='75,'15" sets InputWord to "'75,'15" on every finder.
            string name = s.Substring(0, s.IndexOf('='));
            finders.ForEach(f => f.SetText(name, s.Substring(name.Length + 1)));
            // Hide runs after every setting so that the tool can update each finder's hidden
            // parameters, which the ProcessRegionType test checks.
            finders.ForEach(f => tool.Hide(f.Ptr, name));
        }
    }

    /// <summary>
    /// Registers every finder, then runs one cycle; the Action results in ROI order.
    /// </summary>
    bool[] Run()
    {
        // ToList registers every finder before any assertion runs, so one failing Register doesn't
        // leave later finders unregistered.
        Assert.All(finders.Select(f => tool.Register(f.Ptr)).ToList(), Assert.True);
        return Cycle();
    }

    /// <summary>
    /// ToArray runs Action once on each finder, in ROI order, and keeps every result even after a
    /// failure.
    /// </summary>
    bool[] Cycle() => finders.Select(f => tool.Action(f.Ptr)).ToArray();

    /// <summary>
    /// Last throws if the finder was never told a send message, which fails the test.
    /// </summary>
    static string Send(Finder f) => f.Told.Last(t => t.StartsWith("IO: Send:"));

    [Fact]
    public void InitGivesEveryFinderTheDeclaredDefaults()
    {
        Finder f = Add(Digits(), Roi15);
        Assert.Equal(HTupleType.STRING, f.Get("InputWord").Type);
        Assert.Equal("15", f.Get("InputWord").S);
        Assert.Equal(HTupleType.DOUBLE, f.Get("Width").Type);
        Assert.Equal(45.0, f.Get("Width").D);
        Assert.Equal("白字体", f.Get("Polarity").S);
    }

    [Fact]
    public void RegisterReportsAWrongRoiShapeAndAMissingFont()
    {
        // Four values make an axis-parallel rectangle, which Register rejects because only a
        // rotatable rectangle is allowed.
        Finder f = Add(Digits(), 20, 180, 80, 290);
        Assert.False(tool.Register(f.Ptr));
        Assert.Contains("Register error OCR(CNN): ROI类型只能是可旋转矩形 (0)", f.Told);
        f.SetRoi(Roi15);
        // A font file that isn't there makes Register fail, and the error text carries the message
        // that ReadOcrClassCnn throws for a missing file.
        f.SetText("CNNFilePath", "Universal_0-9_Rej.occ");
        Assert.False(tool.Register(f.Ptr));
        Assert.Contains(f.Told, t => t.StartsWith("Register error OCR(CNN): 字符识别文件不存在"));
    }

    [Fact]
    public void ProcessRegionTypeHidesTheThresholdParametersInRoiMode()
    {
        Finder f = Add(Digits(), Roi15);
        string[] names = { "ThresholdWidth", "ThresholdHeight", "Offset", "AreaMax", "AreaMin" };
        Set("ProcessRegionType=ROI");
        Assert.Equal(names, f.Hidden);
        // Switching back to threshold mode must empty Hidden again.
        Set("ProcessRegionType=阈值");
        Assert.Empty(f.Hidden);
    }

    [Fact]
    public void ReadsAndJudgesTheDigits()
    {
        Finder f = Add(Digits(), Roi15);
        Assert.Equal(new[] { true }, Run());
        Assert.Equal("15", f.Get("Words").S);
        Assert.Equal(new[] { "1", "5" }, new[] { f.Get("Classes")[0].S, f.Get("Classes")[1].S });
        Assert.Equal(2, f.Get("Scores").Length);
        Assert.Equal((1, 0), (f.Get("IsOK").I, f.Get("IsNG").I));
        Assert.Contains("IO: 所有ID已确认", f.Told);
        Assert.StartsWith("IO: Send:0000000000,", Send(f));
        Assert.Contains(f.Told, t => t.StartsWith("Draw: Display green"));
        Assert.Contains("Draw: WriteString 118,168 15", f.Told);
        Assert.True(f.Objects.ContainsKey("SegmentRegion") && f.Objects.ContainsKey("FirstRegion") && f.Objects.ContainsKey("DisplayRegion"));
        Assert.False(f.Objects.ContainsKey("SegmentImage"));

        // The new InputWord and AccessImage apply on the next Cycle without a new Register; with
        // AccessImage on, the finder also holds a SegmentImage.
        Set("InputWord='75", "AccessImage=是");
        Assert.Equal(new[] { false }, Cycle());
        Assert.Equal(1, f.Get("IsNG").I);
        Assert.Contains("Error OCR(CNN): 识别字符错误 (0)", f.Told);
        Assert.StartsWith("Draw: Display red", f.Told.Last(t => t.StartsWith("Draw: Display")));
        Assert.True(f.Objects.ContainsKey("SegmentImage"));
    }

    [Theory]
    [InlineData("InputWord=15")]
    [InlineData("InputWord='75,'15")]
    public void AnyInputWordThatIsTheWholeStringPasses(string setting)
    {
        Add(Digits(), Roi15);
        Set(setting);
        Assert.Equal(new[] { true }, Run());
    }

    [Fact]
    public void ReadsDarkDigitsOnLightWithBlackPolarity()
    {
        // 255 - b inverts every grey value, turning white digits on dark grey into dark digits on
        // light grey, which black polarity must read.
        Finder f = Add(Digits("P5", p => p.Select(b => (byte)(255 - b))), Roi15);
        Set("Polarity=黑字体");
        Assert.Equal(new[] { true }, Run());
        Assert.Equal("15", f.Get("Words").S);
    }

    [Fact]
    public void ReadsTurnedTextThroughTheRoiAngleAndTheModelPose()
    {
        HImage rotated = Finder.ReadImage(Path.Combine(Dir, "rotated.pgm"));
        // The ROI of the turned finder carries the 20-degree turn as phi in radians. The moved
        // finder's ROI sits at the origin with phi 0, and its ModelRow, ModelColumn and ModelAngle
        // (in degrees) give the same pose.
        Finder turned = Add(rotated, 55, 75, 20 * Math.PI / 180, 60, 36);
        Finder moved = Add(rotated, 0, 0, 0, 60, 36);
        // With IsDouble off, the text must be read at the given angle without a second try at 180
        // degrees.
        Set("IsDouble=否", "InspectionID=-1");
        moved.SetText("ModelRow", "55");
        moved.SetText("ModelColumn", "75");
        moved.SetText("ModelAngle", "20");
        Assert.Equal(new[] { true, true }, Run());
        Assert.Equal("15", turned.Get("Words").S);
        Assert.Equal("15", moved.Get("Words").S);
    }

    [Fact]
    public void DoubleTestReadsUpsideDownTextAt180Degrees()
    {
        // Reversing the row-major pixel array turns the image by 180 degrees: pixel (r, c) moves
        // to (89 - r, 219 - c) in the 90 x 220 image, so Roi15's centre (46, 168) becomes (43,
        // 51). The default double test reads it; with IsDouble off the same ROI fails.
        Finder f = Add(Digits("P5", p => p.Reverse()), 89 - Roi15[0], 219 - Roi15[1], 0, 50, 36);
        Assert.Equal(new[] { true }, Run());
        Assert.Equal("15", f.Get("Words").S);
        Set("IsDouble=否");
        Assert.Equal(new[] { false }, Cycle());
        Assert.Equal(1, f.Get("IsNG").I);
    }

    [Fact]
    public void RoiModeReadsTheWholeRoiAsOneCharacter()
    {
        // A narrower ROI (half-lengths 22 and 30) to the right of Roi15's centre holds only the 5,
        // and ROI mode reads the whole ROI as one character.
        Finder f = Add(Digits(), 46, 190, 0, 22, 30);
        Set("ProcessRegionType=ROI", "InputWord='5");
        Assert.Equal(new[] { true }, Run());
        Assert.Equal("5", f.Get("Words").S);
    }

    [Theory]
    [InlineData("ProWidth=3", "ProHeight=3")]
    [InlineData("ProWidthRegion=5", "ProHeightRegion=5")]
    [InlineData("ScaleMax=是", "ExcludeThresholdMax=100")]
    public void PreprocessingStillReadsTheDigits(string a, string b)
    {
        Finder f = Add(Digits(), Roi15);
        // IsDouble is off, so each preprocessing pair must keep the text readable at its first
        // angle.
        Set(a, b, "IsDouble=否");
        Assert.Equal(new[] { true }, Run());
        Assert.Equal("15", f.Get("Words").S);
    }

    [Fact]
    public void ColourChecksJoinTheWordAsTheRelationSays()
    {
        // Each grey v becomes (v, v, 0), a yellow of hue 60 degrees. On a 0-255 hue scale that is
        // 42.5, hence the 40..45 range; pure green (0, v, 0) at 120 degrees gives the 85 in the
        // next test.
        Finder f = Add(Digits("P6", p => p.SelectMany(v => new[] { v, v, (byte)0 })), Roi15);
        // With relation 或 (or), a colour inside 30..60 passes the check although InputWord '75 is
        // wrong, and Words stays empty.
        Set("IsDouble=否", "ColorMin=30", "ColorMax=60", "ColorRelation=或", "InputWord='75");
        Assert.Equal(new[] { true }, Run());
        Assert.InRange(f.Get("Color").D, 40, 45);
        Assert.Equal(0, f.Get("Words").Length);
        // With 与 (and), the right word 15 is read, but a colour outside 100..200 fails the whole
        // check.
        Set("ColorRelation=与", "InputWord='15", "ColorMin=100", "ColorMax=200");
        Assert.Equal(new[] { false }, Cycle());
        Assert.Equal("15", f.Get("Words").S);
        // With 无 (none), the outcome here changes with OtherCondition alone: 0 fails and 1 passes.
        Set("ColorRelation=无", "OtherCondition=0");
        Assert.Equal(new[] { false }, Cycle());
        Set("OtherCondition=1");
        Assert.Equal(new[] { true }, Cycle());
        Set("ProcessChannel=2");
        Assert.Equal(new[] { false }, Cycle());
        Assert.Equal(0, f.Get("Classes").Length);
    }

    [Theory]
    [InlineData(40, 0)]
    [InlineData(60, 85)]
    public void ColourIsTheHueMeanOnlyWhenOverHalfTheBrightPartIsSaturated(int greenRows, double hue)
    {
        // i / 220 is the pixel's row. Rows below 23 + 48 * greenRows / 100 turn pure green and the
        // rest stay grey; in integer maths, greenRows 40 gives row 23 + 19 = 42 and greenRows 60
        // gives 23 + 28 = 51.
        Finder f = Add(Digits("P6", p => p.SelectMany((v, i) => i / 220 < 23 + 48 * greenRows / 100 ? new[] { (byte)0, v, (byte)0 } : new[] { v, v, v })), Roi15);
        Set("IsDouble=否");
        Run();
        // Precision 0 compares the values after rounding to whole numbers.
        Assert.Equal(hue, f.Get("Color").D, 0);
    }

    [Fact]
    public void PresenceCheckPassesOnlyWhereNothingBrightIs()
    {
        // An ROI with nothing bright in it; OCROpen off turns both finders into presence checks.
        Finder empty = Add(Digits(), 46, 108, 0, 18, 36);
        Finder full = Add(Digits(), Roi15);
        Set("OCROpen=否");
        Assert.Equal(new[] { true, false }, Run());
        Assert.Equal((1, 0, 0, 1), (empty.Get("IsOK").I, empty.Get("IsNG").I, full.Get("IsOK").I, full.Get("IsNG").I));
        Assert.DoesNotContain(empty.Told, t => t.StartsWith("Error"));
        Assert.Contains("Error 有无检测: 当前位置有产品 (0)", full.Told);
        Assert.Contains("Draw: Display red fill 1 region(s), area 7373", full.Told);
        // With BlobRegion set to 整幅图片 (whole image), the check looks at the whole image, so even
        // the empty ROI finds the digits and fails.
        Set("BlobRegion=整幅图片");
        Assert.Equal(new[] { false, false }, Cycle());
        Set("BlobRegion=仅ROI区域", "IsDisplay=否");
        // Told is cleared first so that earlier Draw messages don't count. The image is then
        // swapped on both finders without a new Register; digits held only in blue (0, 0, v) still
        // count as present, and with IsDisplay off nothing is drawn.
        full.Told.Clear();
        empty.Image = full.Image = Digits("P6", p => p.SelectMany(v => new[] { (byte)0, (byte)0, v }));
        Assert.Equal(new[] { true, false }, Cycle());
        Assert.DoesNotContain(full.Told, t => t.StartsWith("Draw"));
    }

    [Fact]
    public void SlicesSpanTheBoxByWidthFromHalfTheEdgeOffsetLeft()
    {
        var box = new HRegion();
        box.GenRectangle1(10, 100, 50, 300);
        // SelecWidthShape is private, so the test reaches it by reflection, passing the box, a
        // slice width of 45 and an edge offset of 5.
        MethodInfo slice = typeof(OCRCNN).GetMethod("SelecWidthShape", BindingFlags.NonPublic | BindingFlags.Instance);
        var slices = (HRegion)slice.Invoke(tool, new object[] { box, 45.0, 5.0 });
        Assert.Equal(5, slices.CountObj());
        slices.SelectObj(1).SmallestRectangle1(out HTuple r1, out HTuple c1, out HTuple r2, out HTuple c2);
        // The box spans columns 100..300. The first slice starts half the offset, 2.5 columns,
        // left of it and is 45 wide: 97.5..142.5, which appears as 98..143.
        Assert.Equal(new[] { 10, 98, 50, 143 }, new[] { r1.I, c1.I, r2.I, c2.I });
    }

    [Fact]
    public void UnregisterClearsTheModelSoRegisterReadsTheFileAgain()
    {
        Finder f = Add(Digits(), Roi15);
        Run();
        // tool["Handle"] holds the OCR handle that Register read from the font file.
        var handle = (HTuple)tool["Handle"];
        tool.Unregister(f.Ptr);
        Assert.Null(tool["Handle"]);
        Assert.False(tool.IsHandleValid(handle));
        // Register with a missing file fails, which shows that it reads the font file again
        // instead of keeping the cleared handle.
        f.SetText("CNNFilePath", "Universal_0-9_Rej.occ");
        Assert.False(tool.Register(f.Ptr));
    }

    [Fact]
    public void OneIdPassesWhenAnyMemberReadsTheWord()
    {
        Finder wrong = Add(Digits(), Roi75);
        Finder right = Add(Digits(), Roi15);
        // InspectionID 0 puts both finders in one ID. The Roi75 finder reads 75 against the
        // default InputWord 15 yet reports no error, since the Roi15 member reads the word.
        Set("InspectionID=0");
        Assert.Equal(new[] { true, true }, Run());
        Assert.DoesNotContain(wrong.Told, t => t.StartsWith("Error"));
        Assert.StartsWith("IO: Send:0", Send(right));
    }

    [Fact]
    public void OnlyTheLastMemberReportsAFailedId()
    {
        Finder first = Add(Digits(), Roi75);
        Finder last = Add(Digits(), Roi15);
        // No member reads 99. The first member still passes quietly; only the last one fails,
        // reports the error and sends a 1 as the first flag.
        Set("InspectionID=0", "InputWord='99", "IsDouble=否");
        Assert.Equal(new[] { true, false }, Run());
        Assert.DoesNotContain(first.Told, t => t.StartsWith("Error"));
        Assert.Contains("Error OCR(CNN): 识别字符错误 (0)", last.Told);
        Assert.StartsWith("IO: Send:1", Send(last));
        // With IsErrorReport off, both Actions pass and no new error is told, so the count stays
        // at the one from the previous cycle.
        Set("IsErrorReport=否");
        Assert.Equal(new[] { true, true }, Cycle());
        Assert.Equal(1, last.Told.Count(t => t.StartsWith("Error")));
    }

    [Fact]
    public void EachRoiIsItsOwnIdByDefault()
    {
        Add(Digits(), Roi75);
        Finder last = Add(Digits(), Roi15);
        // Without InspectionID, each ROI is its own ID. The last finder's send message starts with
        // 1 for ID 0, whose Roi75 reads 75 against the default InputWord 15.
        Assert.Equal(new[] { true, true }, Run());
        Assert.StartsWith("IO: Send:1000000000,", Send(last));
    }

    [Fact]
    public void OutsideCallersReachTheGroupsAndTakeOverTheReset()
    {
        Add(Digits(), Roi75);
        Add(Digits(), Roi15);
        Set("InputWord='75,'15");
        // Only Register runs here, so the groups exist before any cycle.
        Assert.All(finders.Select(f => tool.Register(f.Ptr)).ToList(), Assert.True);
        // Groups are keyed by ID; with no InspectionID set, the two ROIs form IDs 0 and 1.
        Dictionary<int, OCRCNN.FriendData> groups = OCRCNN.Self.GetHandleByCIID(0, 0);
        Assert.Equal(new[] { 0, 1 }, groups.Keys.OrderBy(k => k));
        // After CheckByOutside and a cycle, every group reports checked until UncheckAllCIID
        // resets them all.
        OCRCNN.Self.CheckByOutside();
        Assert.Equal(new[] { true, true }, Cycle());
        Assert.All(groups.Values, g => Assert.True(g.IsChecked()));
        OCRCNN.Self.UncheckAllCIID(0, 0);
        Assert.All(groups.Values, g => Assert.False(g.IsChecked()));
    }

    [Fact]
    public void InputOneIsReportedOncePerRisingSignalFromTheFirstFinder()
    {
        const string received = "IO: 图片0打开，输入1信号已经触发，正在接受数据";
        Finder first = Add(Digits(), Roi75);
        Finder second = Add(Digits(), Roi15);
        // Running is set so that input signals are handled. The first Run sees input 1 low;
        // raising it on every finder before the next Cycle is one rising edge, which is told once
        // to the first finder and never to the second.
        finders.ForEach(f => f.Running = true);
        Run();
        finders.ForEach(f => f.Inputs[1] = true);
        Cycle();
        Assert.Equal(1, first.Told.Count(t => t == received));
        Assert.DoesNotContain(received, second.Told);
    }
}
