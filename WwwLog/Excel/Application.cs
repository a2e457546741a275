/*
 * Wraps the Excel application through late-bound COM calls. Open resolves the path to a full path,
 * opens it through a temporary Workbooks wrapper that is disposed afterwards, and returns a
 * Workbook wrapper.
 */
using Solveto.Data;

namespace WwwLog.Excel {
    public class Application : ComLateBindObject {
        public Application() : base("Excel.Application") {}

        public Workbook Open(string path) {
            path = System.IO.Path.GetFullPath(path);
            using (ComLateBindObject workbooks = new ComLateBindObject(GetProperty("Workbooks"))) {
                return new Workbook(workbooks.InvokeMethod("Open", path));
            }
        }

        public bool Visible {
            get {return (bool)GetProperty("Visible");}
            set {SetProperty("Visible", value);}
        }

        public void Quit() {
            InvokeMethod("Quit");
        }
    }
}
