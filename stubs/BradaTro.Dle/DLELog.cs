// Stand-in for the DLE archive engine's logging object (native COM, DLELogClass), which cannot be had
// here. Log spools the item (its properties and a copy of its files) for DLEManageClass.Transfer.
namespace BradaTro.Dle
{
	using System;
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Xml;

	public class DLELogClass
	{
		const string _cat = "DLE";
		string spool;

		public void Initialize(string ini, int instanceId)
		{
			spool = DleSpool.Open(ini, instanceId);
		}

		/// <summary>
		/// Writes the item into a new spool folder: item.xml with the properties, and a copy of every
		/// *_FilePath file (the property then names the copy). The caller deletes its files on return.
		/// </summary>
		public void Log(IDLEPropertyBag bag)
		{
			DLEPropertyBagClass pb = bag as DLEPropertyBagClass;
			if (spool == null || pb == null) throw new COMException("DLE: not initialized or no property bag", DleSpool.E_FAIL);

			string id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N");
			string tmp = Path.Combine(spool, id + DleSpool.TmpExt);
			Directory.CreateDirectory(tmp);
			try
			{
				using (XmlTextWriter w = new XmlTextWriter(Path.Combine(tmp, DleSpool.ItemFile), Encoding.UTF8))
				{
					w.Formatting = Formatting.Indented;
					w.WriteStartElement("DLEItem");
					foreach (string name in pb.names)
					{
						object v = pb.values[name];
						if (name.EndsWith("_FilePath") && v is string)
						{
							File.Copy((string)v, Path.Combine(tmp, Path.GetFileName((string)v)));
							v = Path.GetFileName((string)v);
						}
						WriteProperty(w, name, v);
					}
					w.WriteEndElement();
				}
				Directory.Move(tmp, Path.Combine(spool, id));
				Trace.WriteLine("Item spooled: " + id, _cat);
			}
			catch (IOException e)
			{
				Directory.Delete(tmp, true);
				throw new COMException("DLE: cannot spool the item: " + e.Message, DleSpool.E_FAIL);
			}
		}

		static void WriteProperty(XmlWriter w, string name, object v)
		{
			w.WriteStartElement("Property");
			w.WriteAttributeString("Name", name);
			object[,] rows = v as object[,];
			if (rows != null)
			{
				for (int r = 0; r < rows.GetLength(0); r++)
				{
					w.WriteStartElement("Row");
					for (int c = 0; c < rows.GetLength(1); c++) w.WriteElementString("Value", Text(rows[r, c]));
					w.WriteEndElement();
				}
			}
			else if (v == null || v is DBNull) w.WriteAttributeString("Null", "true");
			else w.WriteString(Text(v));
			w.WriteEndElement();
		}

		static string Text(object v)
		{
			if (v is DateTime) return XmlConvert.ToString((DateTime)v, XmlDateTimeSerializationMode.RoundtripKind);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// The spool folder shared by the logging and the transfer side: Spool/&lt;instance&gt; beside the
	/// engine's settings file (ProductPath\registrykey.ini).
	/// </summary>
	internal static class DleSpool
	{
		internal const int E_FAIL = unchecked((int)0x80004005);
		internal const string ItemFile = "item.xml";
		internal const string TmpExt = ".tmp";

		internal static void Check(string ini)
		{
			if (!File.Exists(ini)) throw new COMException("DLE: settings file not found: " + ini, unchecked((int)0x80070002));
		}

		internal static string Open(string ini, int instanceId)
		{
			Check(ini);
			string dir = Path.Combine(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ini)), "Spool"), instanceId.ToString());
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
