// A stand-in for CorelDRAW's application object, which is a host program and cannot be had
// here: only the members CorelAdapter calls, all public since it binds late. Its import reads
// the file for real: an SVG gives one shape per top-level element, a PNG one bitmap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StandIn.CorelDraw
{
    /// <summary>The application; its name and version come from its creator.</summary>
    public class Application
    {
        public Application(string name, string version, int versionMajor)
        {
            Name = name;
            Version = version;
            VersionMajor = versionMajor;
        }

        public string Name { get; }
        public string Version { get; }
        public int VersionMajor { get; }
        public List<Document> Documents { get; } = new List<Document>();
        public Document ActiveDocument { get; private set; }

        /// <summary>A new A4 document, made the active one.</summary>
        public Document CreateDocument()
        {
            ActiveDocument = new Document();
            Documents.Add(ActiveDocument);
            return ActiveDocument;
        }

        /// <summary>
        /// Returns a bare object, unlike CorelDRAW, which gives a StructImportOptions object whose
        /// settings the import uses.
        /// </summary>
        public object CreateStructImportOptions()
        {
            return new object();
        }
    }

    public class Document
    {
        internal readonly List<Shape> Selection = new List<Shape>();

        public Document()
        {
            ActiveLayer = new Layer(this);
        }

        public Page ActivePage { get; } = new Page();
        public Layer ActiveLayer { get; }
        public ShapeRange SelectionRange { get { return new ShapeRange(Selection.ToList()); } }
    }

    public class Page
    {
        public double SizeWidth { get; } = 210;
        public double SizeHeight { get; } = 297;
        public double CenterX { get { return SizeWidth / 2; } }
        public double CenterY { get { return SizeHeight / 2; } }
    }

    public class Layer
    {
        private readonly Document _doc;

        internal Layer(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Reads the file and leaves only the new shapes selected; throws when it cannot.</summary>
        public void Import(string path, int filter, object options)
        {
            List<Shape> shapes;
            // The filter and options arguments are ignored, and only .svg and .png files are read;
            // CorelDRAW imports many more file types through its filters.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".svg")
            {
                XElement root = XDocument.Load(path).Root;
                double w = Length(root, "width"), h = Length(root, "height");
                shapes = root.Elements().Select(e => new Shape(_doc, e.Name.LocalName == "g" ? 7 : 3, w, h)).ToList();
            }
            else if (ext == ".png")
            {
                byte[] b = File.ReadAllBytes(path);
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                if (b.Length < 24 || !b.Take(8).SequenceEqual(signature)) throw new InvalidDataException("not a PNG file");
                shapes = new List<Shape> { new Shape(_doc, 5, BigEndian(b, 16), BigEndian(b, 20)) };
            }
            else
            {
                throw new NotSupportedException("cannot import " + ext + " files");
            }
            _doc.Selection.Clear();
            _doc.Selection.AddRange(shapes);
        }

        private static double Length(XElement root, string name)
        {
            string text = (string)root.Attribute(name) ?? "";
            return double.Parse(Regex.Match(text, @"^\s*[0-9.]+").Value, CultureInfo.InvariantCulture);
        }

        private static int BigEndian(byte[] b, int at)
        {
            return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        }
    }

    public class ShapeRange
    {
        private readonly List<Shape> _shapes;

        internal ShapeRange(List<Shape> shapes)
        {
            _shapes = shapes;
        }

        public int Count { get { return _shapes.Count; } }
        public ShapeRange Shapes { get { return this; } }

        /// <summary>The shape at index, counted from 1.</summary>
        public Shape Item(int index)
        {
            return _shapes[index - 1];
        }

        /// <summary>One group around the shapes, left selected.</summary>
        public Shape Group()
        {
            double left = _shapes.Min(s => s.CenterX - s.SizeWidth / 2), right = _shapes.Max(s => s.CenterX + s.SizeWidth / 2);
            double bottom = _shapes.Min(s => s.CenterY - s.SizeHeight / 2), top = _shapes.Max(s => s.CenterY + s.SizeHeight / 2);
            var group = new Shape(_shapes[0].Document, 7, right - left, top - bottom)
            {
                CenterX = (left + right) / 2,
                CenterY = (bottom + top) / 2,
            };
            group.CreateSelection();
            return group;
        }
    }

    public class Shape
    {
        internal readonly Document Document;

        internal Shape(Document doc, int type, double width, double height)
        {
            Document = doc;
            Type = type;
            SizeWidth = width;
            SizeHeight = height;
            CenterX = width / 2;
            CenterY = height / 2;
        }

        public string Name { get; set; }
        public int Type { get; }
        public double SizeWidth { get; private set; }
        public double SizeHeight { get; private set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        public void SetSize(double width, double height)
        {
            SizeWidth = width;
            SizeHeight = height;
        }

        /// <summary>Makes this shape the only selected one.</summary>
        public void CreateSelection()
        {
            Document.Selection.Clear();
            Document.Selection.Add(this);
        }
    }
}
