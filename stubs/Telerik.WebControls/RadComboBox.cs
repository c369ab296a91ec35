// Stand-in for Telerik's RadComboBox (Telerik.WebControls), a commercial load-on-demand combo box
// that cannot be had here. It renders a plain <select>: the items a page adds, or, for a
// load-on-demand combo, every page of items its ItemsRequested handler hands out. With
// AllowCustomText it renders a text box offering the items, so that any text can be typed.
namespace Telerik.WebControls
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	public class RadComboBoxItem
	{
		private string text = "";
		private string value = "";
		private NameValueCollection customAttributes = new NameValueCollection();

		public RadComboBoxItem() {}

		public RadComboBoxItem(string text) { this.text = text; }

		public RadComboBoxItem(string text, string value) { this.text = text; this.value = value; }

		public string Text { get { return text; } set { text = value; } }

		public string Value { get { return value; } set { this.value = value; } }

		public NameValueCollection CustomAttributes { get { return customAttributes; } }
	}

	public class RadComboBoxItemCollection : CollectionBase
	{
		public RadComboBoxItem this[int index] { get { return (RadComboBoxItem)List[index]; } }

		public int Add(RadComboBoxItem item) { return List.Add(item); }
	}

	public class RadComboBoxItemsRequestedEventArgs : EventArgs
	{
		private string text;
		private int numberOfItems;
		private string message;

		public RadComboBoxItemsRequestedEventArgs(string text, int numberOfItems)
		{
			this.text = text;
			this.numberOfItems = numberOfItems;
		}

		/// <summary>The text typed into the combo.</summary>
		public string Text { get { return text; } }

		/// <summary>How many items the combo holds already.</summary>
		public int NumberOfItems { get { return numberOfItems; } }

		/// <summary>
		/// The handler may set this message, but this stub never renders it; Telerik's combo shows
		/// it to the user in its drop-down.
		/// </summary>
		public string Message { get { return message; } set { message = value; } }
	}

	public class RadComboBoxSelectedIndexChangedEventArgs : EventArgs
	{
		private string text;
		private string value;

		public RadComboBoxSelectedIndexChangedEventArgs(string text, string value)
		{
			this.text = text;
			this.value = value;
		}

		public string Text { get { return text; } }

		public string Value { get { return value; } }
	}

	public delegate void RadComboBoxItemsRequestedEventHandler(object o, RadComboBoxItemsRequestedEventArgs e);

	public delegate void RadComboBoxSelectedIndexChangedEventHandler(object o, RadComboBoxSelectedIndexChangedEventArgs e);

	public class RadComboBox : WebControl, IPostBackDataHandler
	{
		private const int MaxRequests = 200;
		private RadComboBoxItemCollection items = new RadComboBoxItemCollection();
		private int selectedIndex = -1;
		private string text = "";
		private string value = "";
		private bool changed;

		public event RadComboBoxItemsRequestedEventHandler ItemsRequested;
		public event RadComboBoxSelectedIndexChangedEventHandler SelectedIndexChanged;

		public RadComboBox() : base(HtmlTextWriterTag.Select) {}

		public RadComboBoxItemCollection Items { get { return items; } }

		public bool AutoPostBack
		{
			get { object o = ViewState["AutoPostBack"]; return o != null && (bool)o; }
			set { ViewState["AutoPostBack"] = value; }
		}

		/// <summary>Text that matches no item may be typed; the selection then follows the text.</summary>
		public bool AllowCustomText
		{
			get { object o = ViewState["AllowCustomText"]; return o != null && (bool)o; }
			set { ViewState["AllowCustomText"] = value; }
		}

		/// <summary>
		/// This stub keeps the value in view state but never renders it; Telerik's combo shows it
		/// while items load on demand.
		/// </summary>
		public string LoadingMessage
		{
			get { return (string)ViewState["LoadingMessage"]; }
			set { ViewState["LoadingMessage"] = value; }
		}

		public int SelectedIndex
		{
			get { return selectedIndex < items.Count ? selectedIndex : -1; }
			set
			{
				selectedIndex = value;
				if (SelectedItem != null)
				{
					text = SelectedItem.Text;
					this.value = SelectedItem.Value;
				}
			}
		}

		public RadComboBoxItem SelectedItem { get { return SelectedIndex < 0 ? null : items[SelectedIndex]; } }

		public string Text { get { return text; } set { text = value == null ? "" : value; } }

		public string Value { get { return value; } set { this.value = value == null ? "" : value; SelectByValue(); } }

		private void SelectByValue()
		{
			selectedIndex = -1;
			for (int i = 0; i < items.Count; i++)
			{
				if (AllowCustomText ? items[i].Text == text : items[i].Value == value)
				{
					selectedIndex = i;
					text = items[i].Text;
				}
			}
		}

		/// <summary>
		/// Asks the handler for page after page of items, as the browser control would while the
		/// user scrolls; each handler clears the list and hands out the next page.
		/// </summary>
		private void RequestAllItems()
		{
			ArrayList all = new ArrayList();
			for (int i = 0; i < MaxRequests; i++)
			{
				// The text handed to the handler is always empty here, so a handler that filters
				// on e.Text gets every item; Telerik's combo passes what the user has typed.
				RadComboBoxItemsRequestedEventArgs e = new RadComboBoxItemsRequestedEventArgs("", all.Count);
				ItemsRequested(this, e);
				if (items.Count == 0 || (all.Count > 0 && items[0].Value == ((RadComboBoxItem)all[0]).Value))
				{
					break;
				}
				all.AddRange(items);
			}
			items.Clear();
			foreach (RadComboBoxItem item in all)
			{
				items.Add(item);
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (ItemsRequested != null && items.Count == 0 && Visible)
			{
				RequestAllItems();
			}
			SelectByValue();
			if (Page != null)
			{
				Page.RegisterRequiresPostBack(this);
			}
		}

		protected override void AddAttributesToRender(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
			if (AutoPostBack && Page != null)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Page.ClientScript.GetPostBackEventReference(this, ""));
			}
			base.AddAttributesToRender(writer);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (!AllowCustomText)
			{
				base.Render(writer);
				return;
			}
			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
			writer.AddAttribute(HtmlTextWriterAttribute.Value, text);
			writer.AddAttribute("list", ClientID + "_items");
			AddAttributesToRender(writer);
			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_items");
			writer.RenderBeginTag("datalist");
			foreach (RadComboBoxItem item in items)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Value, item.Text);
				writer.RenderBeginTag(HtmlTextWriterTag.Option);
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
		}

		protected override void RenderContents(HtmlTextWriter writer)
		{
			bool found = false;
			for (int i = 0; i < items.Count; i++)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Value, items[i].Value);
				if (i == SelectedIndex)
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
					found = true;
				}
				writer.RenderBeginTag(HtmlTextWriterTag.Option);
				writer.WriteEncodedText(items[i].Text);
				writer.RenderEndTag();
			}
			if (!found && text.Length > 0)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Value, value);
				writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
				writer.RenderBeginTag(HtmlTextWriterTag.Option);
				writer.WriteEncodedText(text);
				writer.RenderEndTag();
			}
		}

		protected override object SaveViewState()
		{
			ArrayList list = new ArrayList();
			foreach (RadComboBoxItem item in items)
			{
				list.Add(new Pair(item.Text, item.Value));
			}
			return new object[] { base.SaveViewState(), list, text, value };
		}

		protected override void LoadViewState(object savedState)
		{
			object[] state = (object[])savedState;
			base.LoadViewState(state[0]);
			items.Clear();
			foreach (Pair p in (ArrayList)state[1])
			{
				items.Add(new RadComboBoxItem((string)p.First, (string)p.Second));
			}
			text = (string)state[2];
			value = (string)state[3];
			SelectByValue();
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string posted = postCollection[postDataKey];
			if (posted == null || posted == (AllowCustomText ? text : value))
			{
				return false;
			}
			if (AllowCustomText)
			{
				text = posted;
			}
			value = posted;
			SelectByValue();
			changed = true;
			return true;
		}

		public void RaisePostDataChangedEvent()
		{
			if (changed && SelectedIndexChanged != null)
			{
				SelectedIndexChanged(this, new RadComboBoxSelectedIndexChangedEventArgs(text, value));
			}
		}
	}
}
