// Stand-in for LANDETRO.WebComponents.aspnetTREE, the vendor's multi-column tree web control, which
// cannot be had here. It renders the nodes as an indented table, keeps them in view state, and
// raises SelectedNodeChanged and TreeNodeExpanded when a node's link or expander is clicked.
namespace LANDETRO.WebComponents.aspnetTREE
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	public class TreeViewNodeClickEventArgs : EventArgs
	{
		private TreeNode node;

		public TreeViewNodeClickEventArgs(TreeNode node) { this.node = node; }

		public TreeNode Node { get { return node; } }
	}

	public class TreeNode : Control, INamingContainer
	{
		private string text;
		private string key;
		private string image;
		private bool expanded;
		internal string[] Cells = new string[0];

		public TreeNode(string text, string key, bool expanded, string image)
		{
			this.text = text;
			this.key = key;
			this.expanded = expanded;
			this.image = image;
		}

		public string Key { get { return key; } }

		public string Text { get { return text; } }

		public bool Expanded { get { return expanded; } }

		public TreeNode AddNode(string text, string key)
		{
			return AddNode(text, key, false, null);
		}

		public TreeNode AddNode(string text, string key, bool expanded, string image)
		{
			TreeNode node = new TreeNode(text, key, expanded, image);
			Controls.Add(node);
			return node;
		}

		public void Expand()
		{
			expanded = true;
		}

		internal void ExpandAll()
		{
			expanded = true;
			foreach (TreeNode child in Controls)
			{
				child.ExpandAll();
			}
		}

		internal object Save()
		{
			ArrayList children = new ArrayList();
			foreach (TreeNode child in Controls)
			{
				children.Add(child.Save());
			}
			return new object[] { text, key, expanded, image, Cells, children };
		}

		internal static TreeNode Load(object saved)
		{
			object[] s = (object[])saved;
			TreeNode node = new TreeNode((string)s[0], (string)s[1], (bool)s[2], (string)s[3]);
			node.Cells = (string[])s[4];
			foreach (object child in (ArrayList)s[5])
			{
				node.Controls.Add(Load(child));
			}
			return node;
		}

		internal void Render(HtmlTextWriter writer, TreeView tree, string path, int depth)
		{
			writer.Write("<tr><td style=\"padding-left:{0}px\"><a name=\"{1}\"></a>", depth * 16, UniqueID);
			if (Controls.Count > 0)
			{
				writer.Write("<a href=\"javascript:{0}\">{1}</a> ",
					tree.Page.ClientScript.GetPostBackEventReference(tree, "expand:" + path), expanded ? "-" : "+");
			}
			if (image != null && image.Length > 0)
			{
				writer.Write("<img src=\"{0}\" alt=\"\"/> ", HttpUtility.HtmlAttributeEncode(image));
			}
			// The text is written as given: callers encode what they bind.
			writer.Write("<a href=\"javascript:{0}\">{1}</a></td>",
				tree.Page.ClientScript.GetPostBackEventReference(tree, "select:" + path), text);
			foreach (string cell in Cells)
			{
				writer.Write("<td>{0}</td>", cell);
			}
			writer.Write("</tr>");
			if (expanded)
			{
				for (int i = 0; i < Controls.Count; i++)
				{
					((TreeNode)Controls[i]).Render(writer, tree, path + "." + i, depth + 1);
				}
			}
		}
	}

	public class TreeView : WebControl, INamingContainer, IPostBackEventHandler
	{
		private ArrayList headers = new ArrayList();
		private string treeColumnText = "";

		public event EventHandler SelectedNodeChanged;
		public event EventHandler TreeNodeExpanded;

		public string TreeColumnText { get { return treeColumnText; } set { treeColumnText = value; } }

		public TreeNode AddNode(string text, string key, bool expanded, string image)
		{
			TreeNode node = new TreeNode(text, key, expanded, image);
			Controls.Add(node);
			return node;
		}

		/// <summary>
		/// Adds a column that shows the given field of each bound row, formatted with the format.
		/// </summary>
		public void AddHeader(string text, string format, Type type, string dataField, string align, Unit width)
		{
			headers.Add(new object[] { text, format, dataField, align, width.ToString() });
		}

		/// <summary>
		/// Makes a node of each row of the table; a row's parent is the one its table's
		/// self-relation names, if the table has one.
		/// </summary>
		public void DataSetBind(DataSet ds, string table, string textField, string keyField)
		{
			DataTable t = ds.Tables[table];
			DataRelation self = null;
			foreach (DataRelation r in t.ChildRelations)
			{
				if (r.ChildTable == t)
				{
					self = r;
				}
			}
			Controls.Clear();
			foreach (DataRow row in t.Rows)
			{
				if (self == null || row.GetParentRow(self) == null)
				{
					Bind(this.Controls, row, self, textField, keyField);
				}
			}
		}

		private void Bind(ControlCollection parent, DataRow row, DataRelation self, string textField, string keyField)
		{
			TreeNode node = new TreeNode(Convert.ToString(row[textField]), Convert.ToString(row[keyField]), false, null);
			node.Cells = new string[headers.Count];
			for (int i = 0; i < headers.Count; i++)
			{
				object[] h = (object[])headers[i];
				object v = row[(string)h[2]];
				string format = (string)h[1];
				node.Cells[i] = format.Length > 0 && v is IFormattable
					? ((IFormattable)v).ToString(format, null) : Convert.ToString(v);
			}
			parent.Add(node);
			if (self != null)
			{
				foreach (DataRow child in row.GetChildRows(self))
				{
					Bind(node.Controls, child, self, textField, keyField);
				}
			}
		}

		public void ExpandAll()
		{
			foreach (TreeNode node in Controls)
			{
				node.ExpandAll();
			}
		}

		private TreeNode Find(string path)
		{
			Control current = this;
			foreach (string step in path.Split('.'))
			{
				current = current.Controls[int.Parse(step)];
			}
			return (TreeNode)current;
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			int colon = eventArgument.IndexOf(':');
			TreeNode node = Find(eventArgument.Substring(colon + 1));
			TreeViewNodeClickEventArgs e = new TreeViewNodeClickEventArgs(node);
			if (eventArgument.StartsWith("expand:"))
			{
				node.Expand();
				if (TreeNodeExpanded != null)
				{
					TreeNodeExpanded(this, e);
				}
			}
			else if (SelectedNodeChanged != null)
			{
				SelectedNodeChanged(this, e);
			}
		}

		protected override object SaveViewState()
		{
			ArrayList nodes = new ArrayList();
			foreach (TreeNode node in Controls)
			{
				nodes.Add(node.Save());
			}
			return new object[] { base.SaveViewState(), nodes, headers, treeColumnText };
		}

		protected override void LoadViewState(object savedState)
		{
			object[] state = (object[])savedState;
			base.LoadViewState(state[0]);
			Controls.Clear();
			foreach (object node in (ArrayList)state[1])
			{
				Controls.Add(TreeNode.Load(node));
			}
			headers = (ArrayList)state[2];
			treeColumnText = (string)state[3];
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<table id=\"{0}\" class=\"{1}\"><tr><th>{2}</th>", ClientID, CssClass, HttpUtility.HtmlEncode(treeColumnText));
			foreach (object[] h in headers)
			{
				writer.Write("<th align=\"{0}\" width=\"{1}\">{2}</th>", h[3], h[4], HttpUtility.HtmlEncode((string)h[0]));
			}
			writer.Write("</tr>");
			for (int i = 0; i < Controls.Count; i++)
			{
				((TreeNode)Controls[i]).Render(writer, this, i.ToString(), 0);
			}
			writer.Write("</table>");
		}
	}
}
