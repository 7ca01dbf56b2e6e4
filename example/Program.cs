// The start. OCRCNN is a plug-in and its host can't be had, so this program does the host's part:
// it reads the camera image, makes one finder per ROI, lets the tool build its parameters, sets
// NAME=VALUE on every finder, registers them, runs one cycle and prints what the tool gave back.
using CnVisNetTool;
using CnVisXDotNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: example IMAGE ROI [ROI ...] [NAME=VALUE ...]");
            Console.Error.WriteLine("  IMAGE: binary PGM or PPM; ROI: row,column,phi,length1,length2 or row1,column1,row2,column2");
            return 2;
        }
        Finder.Echo = Console.Out;
        var tool = new OCRCNN();
        Console.WriteLine(tool.Name() + ": " + tool.Desc());
        var list = new ParameterList();
        tool.Init(list.Ptr);
        HImage image = Finder.ReadImage(args[0]);
        var finders = new List<Finder>();
        foreach (string roi in args.Skip(1).Where(a => !a.Contains("=")))
        {
            var finder = new Finder(list) { Image = image, RoiId = finders.Count };
            finder.SetRoi(roi.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
            if (finders.Count > 0)
            {
                finders[finders.Count - 1].Next = finder;
            }
            finders.Add(finder);
        }
        foreach (string setting in args.Skip(1).Where(a => a.Contains("=")))
        {
            string name = setting.Substring(0, setting.IndexOf('='));
            foreach (Finder finder in finders)
            {
                finder.SetText(name, setting.Substring(name.Length + 1));
                tool.Hide(finder.Ptr, name);
            }
            Console.WriteLine(name + " = " + finders[0].Get(name).ToString() + "; hidden: " + string.Join(", ", finders[0].Hidden));
        }
        foreach (Finder finder in finders)
        {
            Console.WriteLine("Register ROI " + finder.RoiId + ": " + tool.Register(finder.Ptr));
        }
        foreach (Finder finder in finders)
        {
            Console.WriteLine("Action ROI " + finder.RoiId + ": " + tool.Action(finder.Ptr));
            foreach (string name in new[] { "Words", "Classes", "Scores", "IsOK", "IsNG", "Color" })
            {
                Console.WriteLine("  " + name + " = " + finder.Get(name).ToString());
            }
        }
        foreach (Finder finder in finders)
        {
            tool.Unregister(finder.Ptr);
        }
        return 0;
    }
}
