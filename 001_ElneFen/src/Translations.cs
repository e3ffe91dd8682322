using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ElneFen
{
	/// <summary>
	/// Texts by key, read from Translations.txt in the application's folder: one "key=text" a line. An
	/// unknown key gives the key back.
	/// </summary>
	public sealed class Translations
	{
		private const string FileName	= "Translations.txt";
		private static Hashtable _texts	= null;

		public static string t(string key)
		{
			if (_texts == null)
				_texts	= Load();

			return _texts.ContainsKey(key) ? (string) _texts[key] : key;
		}

		public static void TranslateForm(Control control)
		{
			TranslateForm(control, null);
		}

		/// <summary>
		/// Gives every control whose name is a key its text, and with a tool tip, every control
		/// whose name followed by "ToolTip" is a key its tip; the others keep theirs.
		/// </summary>
		public static void TranslateForm(Control control, ToolTip toolTip)
		{
			foreach (Control child in control.Controls)
			{
				if (t(child.Name) != child.Name)
					child.Text	= t(child.Name);

				if (toolTip != null && t(child.Name + "ToolTip") != child.Name + "ToolTip")
					toolTip.SetToolTip(child, t(child.Name + "ToolTip"));

				TranslateForm(child, toolTip);
			}
		}

		private static Hashtable Load()
		{
			Hashtable texts	= new Hashtable();
			string path		= Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, FileName);

			if (!File.Exists(path))
				return texts;

			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				int separator	= line.IndexOf('=');
				if (separator > 0 && !texts.ContainsKey(line.Substring(0, separator)))
					texts.Add(line.Substring(0, separator), line.Substring(separator + 1));
			}

			return texts;
		}
	}
}
