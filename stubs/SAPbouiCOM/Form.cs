// Stand-in for the UI API's forms and items (SAPbouiCOM), on Windows Forms: a form built
// from a .b1f view and the items that the add-on's forms use.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

namespace SAPbouiCOM
{
    /// <summary>
    /// Builds a Windows Forms window from a .b1f view element, with one control per item element
    /// chosen by its type attribute. Each control is wrapped in a class that the add-on reaches
    /// through Item.Specific. A button press goes to the client's item event before any ClickBefore
    /// handler runs, and closing the window raises the client's form-close event.
    /// </summary>
    public enum BoSearchKey
    {
        psk_Index,
        psk_ByDescription
    }

    public enum BoExpandType
    {
        et_ValueDescription
    }

    public delegate void _IButtonEvents_ClickBeforeEventHandler(object sboObject, SBOItemEventArg pVal, out bool BubbleEvent);

    public class SBOItemEventArg
    {
    }

    public class Form
    {
        internal readonly System.Windows.Forms.Form Window = new System.Windows.Forms.Form();
        internal readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        private readonly string uniqueID;

        internal Form(XmlElement view)
        {
            this.uniqueID = view.GetAttribute("uid");
            this.Window.Name = this.uniqueID;
            this.Window.Text = view.GetAttribute("title");
            this.Window.ClientSize = new Size(int.Parse(view.GetAttribute("width")), int.Parse(view.GetAttribute("height")));
            this.Window.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            foreach (XmlElement element in view.SelectNodes("item"))
            {
                Item item = new Item(this, element);
                this.Items.Add(element.GetAttribute("uid"), item);
            }
            this.Window.FormClosed += (sender, e) => Framework.Application.SBO_Application.RaiseItemEvent(this.uniqueID, BoEventTypes.et_FORM_CLOSE);
        }

        public int Left
        {
            get { return this.Window.Left; }
            set { this.Window.Left = value; }
        }

        public int Top
        {
            get { return this.Window.Top; }
            set { this.Window.Top = value; }
        }

        public int Width
        {
            get { return this.Window.Width; }
        }

        public int Height
        {
            get { return this.Window.Height; }
        }

        public string Title
        {
            get { return this.Window.Text; }
            set { this.Window.Text = value; }
        }

        /// <summary>
        /// SuspendLayout only defers the layout of child controls and does not stop repainting,
        /// whereas Freeze(true) in the UI API keeps the form from being redrawn until
        /// Freeze(false).
        /// </summary>
        public void Freeze(bool newVal)
        {
            if (newVal)
            {
                this.Window.SuspendLayout();
            }
            else
            {
                this.Window.ResumeLayout();
            }
        }

        public void Select()
        {
            this.Window.Activate();
        }

        public void Close()
        {
            this.Window.Close();
        }

        // A button press goes to the client's item event first; only if that lets it bubble
        // do the button's own ClickBefore handlers run.
        internal void Press(Button button)
        {
            if (Framework.Application.SBO_Application.RaiseItemEvent(this.uniqueID, BoEventTypes.et_ITEM_PRESSED))
            {
                button.RaiseClickBefore();
            }
        }
    }

    public class Item
    {
        internal Item(Form form, XmlElement view)
        {
            System.Windows.Forms.Control control;
            switch (view.GetAttribute("type"))
            {
                case "button":
                    Button button = new Button();
                    control = new System.Windows.Forms.Button();
                    control.Click += (sender, e) => form.Press(button);
                    this.Specific = button;
                    break;
                case "combobox":
                    System.Windows.Forms.ComboBox combo = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
                    ComboBox comboBox = new ComboBox(combo);
                    foreach (XmlElement value in view.SelectNodes("validvalue"))
                    {
                        comboBox.ValidValues.Add(value.GetAttribute("value"), value.GetAttribute("description"));
                    }
                    control = combo;
                    this.Specific = comboBox;
                    break;
                case "checkbox":
                    System.Windows.Forms.CheckBox check = new System.Windows.Forms.CheckBox();
                    control = check;
                    this.Specific = new CheckBox(check);
                    break;
                case "grid":
                    System.Data.DataTable table = new System.Data.DataTable();
                    foreach (XmlElement column in view.SelectNodes("column"))
                    {
                        table.Columns.Add(column.GetAttribute("name"));
                    }
                    control = new System.Windows.Forms.DataGridView { DataSource = table, ReadOnly = true, AllowUserToAddRows = false };
                    this.Specific = new Grid(new DataTable(table));
                    break;
                default:
                    control = new System.Windows.Forms.Label();
                    this.Specific = new StaticText();
                    break;
            }
            control.Name = view.GetAttribute("uid");
            control.Text = view.GetAttribute("caption");
            control.Bounds = new Rectangle(int.Parse(view.GetAttribute("left")), int.Parse(view.GetAttribute("top")), int.Parse(view.GetAttribute("width")), int.Parse(view.GetAttribute("height")));
            form.Window.Controls.Add(control);
        }

        public object Specific { get; private set; }
    }

    public class Button
    {
        public event _IButtonEvents_ClickBeforeEventHandler ClickBefore;

        internal void RaiseClickBefore()
        {
            bool BubbleEvent;
            // BubbleEvent is never read after the handlers run, so a handler that sets it to false
            // cancels nothing in this stub, unlike the UI API, where false stops the click from
            // going on.
            this.ClickBefore?.Invoke(this, new SBOItemEventArg(), out BubbleEvent);
        }
    }

    public class StaticText
    {
    }

    public class CheckBox
    {
        private readonly System.Windows.Forms.CheckBox control;

        internal CheckBox(System.Windows.Forms.CheckBox control)
        {
            this.control = control;
        }

        public bool Checked
        {
            get { return this.control.Checked; }
            set { this.control.Checked = value; }
        }
    }

    public class ComboBox
    {
        private readonly System.Windows.Forms.ComboBox control;

        internal ComboBox(System.Windows.Forms.ComboBox control)
        {
            this.control = control;
            this.ValidValues = new ValidValues(control);
        }

        public ValidValues ValidValues { get; private set; }

        public BoExpandType ExpandType { get; set; }

        public ValidValue Selected
        {
            get { return (ValidValue)this.control.SelectedItem; }
        }

        public void Select(object SearchKey, BoSearchKey SearchType)
        {
            this.control.SelectedItem = SearchType == BoSearchKey.psk_ByDescription
                ? this.control.Items.Cast<ValidValue>().First(value => value.Description == (string)SearchKey)
                : this.control.Items[Convert.ToInt32(SearchKey)];
        }
    }

    public class ValidValues
    {
        private readonly System.Windows.Forms.ComboBox control;

        internal ValidValues(System.Windows.Forms.ComboBox control)
        {
            this.control = control;
        }

        public void Add(string Value, string Description)
        {
            this.control.Items.Add(new ValidValue(Value, Description));
        }
    }

    public class ValidValue
    {
        internal ValidValue(string value, string description)
        {
            this.Value = value;
            this.Description = description;
        }

        public string Value { get; private set; }

        public string Description { get; private set; }

        public override string ToString()
        {
            return this.Description;
        }
    }

    public class Grid
    {
        internal Grid(DataTable dataTable)
        {
            this.DataTable = dataTable;
        }

        public DataTable DataTable { get; private set; }
    }

    public class DataTable
    {
        private readonly System.Data.DataTable table;

        internal DataTable(System.Data.DataTable table)
        {
            this.table = table;
            this.Rows = new DataRows(table);
        }

        public DataRows Rows { get; private set; }

        public void SetValue(int Column, int rowIndex, object Value)
        {
            this.table.Rows[rowIndex][Column] = Value ?? DBNull.Value;
        }
    }

    public class DataRows
    {
        private readonly System.Data.DataTable table;

        internal DataRows(System.Data.DataTable table)
        {
            this.table = table;
        }

        public void Add(int Count)
        {
            for (int i = 0; i < Count; i++)
            {
                this.table.Rows.Add();
            }
        }
    }
}
