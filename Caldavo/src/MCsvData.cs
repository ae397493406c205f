/*
 * Builds semicolon-separated rows in memory and writes the collected text to a file through
 * MFileIO.
 */
using UnityEngine;
using System.Text;

namespace Caldavo {
	public class MCsvData {
		private StringBuilder _builder = new StringBuilder();

		public int LineCount {get; private set;}

		private void WriteCell(string input) {
			_builder.Append(input + "; ");
		}

		/// <summary>
		/// Each cell but the last is followed by "; " and the last one ends the line, so
		/// {"a","b","c"} gives "a; b; c" plus a newline. A null array writes a single NULL row, and
		/// each call adds one to LineCount.
		/// </summary>
		public void WriteLine(string[] cells = null) {
			if(cells == null) {
				cells = new string[]{"NULL"};
			}
			for(int i = 0; i < cells.Length; i++) {
				if(i == cells.Length - 1) {
					_builder.AppendLine(cells[i]);
				} else {
					WriteCell(cells[i]);
				}
			}
			LineCount++;
		}

		public string Output() {
			return _builder.ToString();
		}

		public void Clear() {
			_builder.Length = 0;
		}

		public void Export(string filename){
			Export(filename, Application.persistentDataPath + "/");
		}

		public void Export(string filename, string path) {
			// An empty path writes nothing; the overload that takes only a filename uses the
			// persistent data path.
			if(path == string.Empty) {
				return;
			}
			MFileIO.ExportStringData(filename, Output(), path);
		}
	}
}
