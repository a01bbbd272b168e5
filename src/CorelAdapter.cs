using System;
using System.IO;
using System.Reflection;

namespace Zennedex.CalligraphyMaker {
	/// <summary>
	/// Drives CorelDRAW through late binding (System.Reflection + dynamic) so the
	/// add-in has no compile-time dependency on the Corel/Corel.Interop.VGCore
	/// assemblies — it builds against nothing vendor-specific.
	/// </summary>
	public class CorelAdapter {
		private readonly dynamic _app;
		public CorelAdapter(object app) { _app = app; }

		public bool Available { get { return _app != null; } }

		public string InfoJson() {
			string app = "CorelDRAW", ver = "", major = "0";
			// Each property is read separately, so one failing read keeps its default without
			// losing the others.
			try { app = (string)_app.Name; } catch { }
			try { ver = ((string)_app.Version ?? "").Replace("Version ", ""); } catch { }
			try { major = (_app.VersionMajor ?? "0").ToString(); } catch { }
			return Json.Obj("app", Json.Str(app), "version", Json.Str(ver), "versionMajor", major, "docker", Json.Str(Docker.Version));
		}

		/// <summary>
		/// Imports the exported SVG into the ACTIVE document (a new one when Corel
		/// has none open), then fits it to 60% of the page, centres it and selects it.
		/// </summary>
		public string Insert(string path, string label) {
			if (_app == null) return "ERR:no CorelDRAW application object";
			if (!File.Exists(path)) return "ERR:file missing";
			try {
				bool created = false;
				int docs = 0;
				try { docs = (int)_app.Documents.Count; } catch { }
				if (docs == 0) { _app.CreateDocument(); created = true; }
				dynamic doc = _app.ActiveDocument;
				dynamic page = doc.ActivePage;
				double pw = page.SizeWidth;
				double ph = page.SizeHeight;
				object layer = doc.ActiveLayer;
				object flt = _app.CreateStructImportOptions();
				// Exceptions raised inside this call arrive wrapped in TargetInvocationException,
				// which the catch below unwraps.
				layer.GetType().InvokeMember("Import", BindingFlags.InvokeMethod, null, layer, new object[] { path, 0, flt });
				// This relies on the import leaving only the new shapes selected.
				dynamic sel = doc.SelectionRange;
				int n = sel.Count;
				if (n == 0) return "ERR:nothing was imported";
				// an export is normally already a grouped shape; a multi-root SVG imports as N shapes
				dynamic one = n == 1 ? sel.Shapes.Item(1)
				                     : sel.Group();
				try { one.Name = "Calligraphy Maker · " + label; } catch { }
				double w = one.SizeWidth;
				double h = one.SizeHeight;
				// Fit inside 60% of both page sides while keeping the aspect ratio. For example, a
				// 210×297 page and a 100×50 design give min(1.26, 3.564) = 1.26, so the design
				// becomes 126×63.
				double s = Math.Min(0.6 * pw / w, 0.6 * ph / h);
				// A zero-size import yields Infinity or NaN here, and the shape is then left at
				// its original size.
				if (s > 0 && !double.IsInfinity(s)) one.SetSize(w * s, h * s);
				one.CenterX = page.CenterX;
				one.CenterY = page.CenterY;
				one.CreateSelection();
				int kind = 0;
				try { kind = (int)one.Type; } catch { }
				// cdrShapeType: 3=Curve, 5=Bitmap, 7=Group
				string readable = kind == 7 ? "grouped curves" : kind == 5 ? "bitmap" : kind == 3 ? "editable curves" : "object";
				// The larger ratio is reported, so a normal fit reads 60%.
				int pct = (int)Math.Round(Math.Max(one.SizeWidth / pw, one.SizeHeight / ph) * 100);
				return "OK:" + readable + " · " + pct + "% of the page" + (created ? " (new document)" : "");
			} catch (Exception ex) {
				Exception x = ex is TargetInvocationException ? ex.InnerException ?? ex : ex;
				Log.Error("insert", x);
				return "ERR:" + x.Message;
			}
		}
	}
}
