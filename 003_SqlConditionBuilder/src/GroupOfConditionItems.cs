/*
 * Builds one parenthesized group of conditions: a stack of ConditionItem controls inside a group
 * box, followed by an optional AND/OR connector that joins this group to the next one. The group
 * relays its items' add, remove and values-click events, and restacks the items whenever one
 * resizes. GetSQLCondition and ToXml walk the items in control order, so the order on screen is
 * the SQL and XML order. The connector is kept in _strLogical and shown as a link that swaps to a
 * combo box for editing; a non-empty _strLogical means it is shown and will be emitted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using ElneFen;
using ElneFen.SyvonixDAL;
using System.Xml;

namespace SqlConditionBuilder
{
    public class GroupOfConditionItems :  UserControl
    {
        private const string XmlRoot = "Conditions";
        private const string XmlLogic = "Logic";

        private IDbTable _Table;
        /// <summary>
        /// Stays true until a constructor finishes, so SelectedIndexChanged, which fires when Init
        /// binds the data source or when XML sets SelectedValue, does not overwrite _strLogical or
        /// swap the link and combo during setup.
        /// </summary>
        private bool _IsLoading = true;
        /// <summary>
        /// Holds the connector value with its spaces, e.g. " AND ", or empty when no connector is
        /// shown.
        /// </summary>
        private string _strLogical = string.Empty;

        private IContainer components = null;
        private GroupBox grpSubItems;
        private LinkLabel lnkLogical;
        private ComboBox cmbLogical;

        public GroupOfConditionItems()
        {
		InitializeComponent();
		Translations.TranslateForm(this);
		_IsLoading = false;
            
        }
        /// <summary>
        /// Starts a new group holding one empty condition.
        /// </summary>
        public GroupOfConditionItems (IDbTable TableStructure)
        {
            Init(TableStructure);
            AddCondition();

            _IsLoading = false;
        }

        /// <summary>
        /// Rebuilds a group from a Conditions element: a Logic child restores the connector, and
        /// every other child becomes a ConditionItem in document order.
        /// </summary>
        public GroupOfConditionItems(IDbTable TableStructure, XmlNode Node)
        {
            Init(TableStructure);
            for (int i = 0; i < Node.ChildNodes.Count; i++)
            {
                XmlNode node = Node.ChildNodes[i];
                if (node.Name == XmlLogic)
                {
                    // ToXml writes the value with its spaces, and trimming then re-padding maps a
                    // stored " AND " or "AND" back to the item value " AND ". The link text is set
                    // by hand because _IsLoading makes the change handler return early.
                    cmbLogical.SelectedValue = " " + node.InnerText.Trim() + " ";
                    if (cmbLogical.SelectedItem != null)
                        lnkLogical.Text = ((ComboBoxItem)cmbLogical.SelectedItem).Text;
                    DisplayLogical();
                }
                else
                {
                    AddCondition(node);
                }
            }

            _IsLoading = false;
        }

        private void Init (IDbTable TableStructure )
        {
            InitializeComponent();
            Translations.TranslateForm(this);
            Height = 0;

            _Table = TableStructure;


            // Item values carry leading and trailing spaces so they can be appended directly
            // between SQL fragments.
            System.Collections.ArrayList arrList = new System.Collections.ArrayList();
            arrList.Add(new ComboBoxItem(" AND ", Translations.t("ItemAND")));
            arrList.Add(new ComboBoxItem(" OR ", Translations.t("ItemOR")));

            cmbLogical.DisplayMember = "Text";
            cmbLogical.ValueMember = "Value";
            cmbLogical.DataSource = arrList;
            cmbLogical.SelectedIndex = 0;
            cmbLogical.Width = 100;
            lnkLogical.Text = ((ComboBoxItem)cmbLogical.Items[0]).Text;


        }

        public void AddCondition()
        {
            AddCondition(null);
        }
        public void DisplayLogical()
        {
            // Returns early if the connector is already shown, so repeated calls don't grow the
            // height again. _strLogical is set exactly while it is shown, whether the link or the
            // combo stands in its place, and whether or not the control is on screen.
            if (_strLogical != string.Empty) return;

            Height = Height + lnkLogical.Height + 10;
            lnkLogical.Visible = true;
            _strLogical = cmbLogical.SelectedValue.ToString();
            Update();
        }
        public void HideLogical()
        {
            // Mirrors DisplayLogical by returning early when nothing is shown, so the height is
            // not reduced twice.
            if (_strLogical == string.Empty) return;

            lnkLogical.Visible = false;
            cmbLogical.Visible = false;
            Height = Height - (lnkLogical.Height + 10);
            _strLogical = string.Empty;
            Update();
        }

        public string GetSQLCondition()
        {
            // Produces "(" plus each item's text plus ")" and then the connector, inserting
            // nothing between items; items "a" and "b" with AND shown give "(ab) AND ".
            string strSql = "(";

            for (int i = 0; i < grpSubItems.Controls.Count; i++)
            {
                ConditionItem crlItem = (ConditionItem)grpSubItems.Controls[i];
                strSql += crlItem.GetSQLCondition();

            }

            strSql += ")";

            if (_strLogical != string.Empty)
            {
                strSql += _strLogical;
            }
            return strSql;
        }

        public string ToXml()
        {
            // The connector is written after the items as a Logic element, spaces included, which
            // the XML constructor trims and re-pads.
            string strXml = "<" + XmlRoot + ">";
            for (int i = 0; i < grpSubItems.Controls.Count; i++)
            {
                ConditionItem crlItem = (ConditionItem)grpSubItems.Controls[i];
                strXml += crlItem.ToXml();
            }
            if (_strLogical != string.Empty)
            {
                strXml += "<" + XmlLogic + ">" + _strLogical + "</" + XmlLogic + ">";
            }

            strXml += "</" + XmlRoot + ">";
            return strXml;
        }

        public event ValuesClickHandler OnValuesClick;
        public event EventHandler OnRemove;
        private void lnkLogical_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Places the combo over the link and swaps their visibility, so the link acts as the
            // closed form of the combo.
            cmbLogical.Top = lnkLogical.Top;
            cmbLogical.Left = lnkLogical.Left;
            cmbLogical.Visible = true;
            lnkLogical.Visible = false;
        }

        private void cmbLogical_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_IsLoading) return;

            // Commits the choice: the link shows the new text, _strLogical takes the spaced value,
            // and the link returns in place of the combo.
            lnkLogical.Text = ((ComboBoxItem)cmbLogical.SelectedItem).Text;
            _strLogical = cmbLogical.SelectedValue.ToString();
            cmbLogical.Visible = false;
            lnkLogical.Visible = true;
        }

        private void AddCondition(XmlNode node)
        {


            // The item that was last so far gets its connector shown before a new item is placed
            // after it.
            if (grpSubItems.Controls.Count > 0)
            {
                ConditionItem crlPrevious = (ConditionItem)grpSubItems.Controls[grpSubItems.Controls.Count - 1];
                crlPrevious.DisplayLogical();
            }


            ConditionItem crlTmpItem = node == null ? new ConditionItem(_Table) : new ConditionItem(_Table, node);

            crlTmpItem.Resize += Item_Resize;
            crlTmpItem.OnAddCondition += Item_OnAddCondition;
            crlTmpItem.OnRemove += Item_OnRemove;
            crlTmpItem.OnValuesClick += Item_OnValuesClick;
            crlTmpItem.Left = 5;
            crlTmpItem.Top = grpSubItems.Height + 10;
            grpSubItems.Controls.Add(crlTmpItem);
            RecalculatePositions();
        }


        private void Item_OnAddCondition(object sender, EventArgs e)
        {
            AddCondition();
        }
        private void Item_OnRemove(object sender, EventArgs e)
        {
            ConditionItem crlItem = (ConditionItem)sender;

            // Removing an item makes a different item last, and that item loses its connector. If
            // no items remain, OnRemove tells the owner to drop the whole group, and no relayout
            // is done here.
            grpSubItems.Controls.Remove(crlItem);

            //Remove the logical from the previous item
            if (grpSubItems.Controls.Count > 0)
            {
                ConditionItem crlPrevious = (ConditionItem)grpSubItems.Controls[grpSubItems.Controls.Count - 1];
                crlPrevious.HideLogical();
                RecalculatePositions();
            }
            else
            {
                if (OnRemove != null)
                    OnRemove(this, new EventArgs());
            }
        }

        /// <summary>
        /// Forwards by ref, so a handler that replaces e is seen by the item that raised the event.
        /// </summary>
        private void Item_OnValuesClick(object sender, ref ValuesClickEvent e)
        {
            if (OnValuesClick != null)
                OnValuesClick(sender, ref e);
        }
        private void Item_Resize(object sender, EventArgs e)
        {
            RecalculatePositions();
        }

        /// <summary>
        /// Stacks items from Top 10 with 5-pixel gaps and sizes the box around them. For example,
        /// heights 30 and 40 give Tops 10 and 45, intBottom 90 and a box height of 100. The link
        /// goes 5 pixels below the box, and Height counts the link only while it is visible. A
        /// change of Height raises Resize, which lets the owner restack in turn.
        /// </summary>
        private void RecalculatePositions()
        {
            int intTop = 10;
            int intBottom = 0;
            int intRight = 0;

            Control crlCtrl;

            for (int i = 0; i < grpSubItems.Controls.Count; i++)
        {
                crlCtrl = grpSubItems.Controls[i];
            
            crlCtrl.Top = intTop;
                intTop += crlCtrl.Height + 5;
                intBottom = crlCtrl.Top + crlCtrl.Height + 5;

                if (intRight < crlCtrl.Width)
                    intRight = crlCtrl.Width;

                crlCtrl.Update();

        }

            // With no items the box is hidden at zero height, and Width falls back to the link's
            // width.
            if (intBottom == 0 || intRight == 0)
        {
                grpSubItems.Height = 0;
                grpSubItems.Visible = false;
        }
        else
        {
                grpSubItems.Height = intBottom + 10;
                grpSubItems.Width = intRight + 10; 
                grpSubItems.Visible = true;
                grpSubItems.Update();
            }

            lnkLogical.Top = grpSubItems.Top + grpSubItems.Height + 5;
            lnkLogical.Update();
            int intLogicheight = lnkLogical.Visible ? lnkLogical.Height : 0;

            Height = grpSubItems.Height + intLogicheight + 15;
            Width = intRight == 0 ? lnkLogical.Width + 5 : grpSubItems.Width + 5;
            Update();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.grpSubItems = new System.Windows.Forms.GroupBox();
            this.lnkLogical = new System.Windows.Forms.LinkLabel();
            this.cmbLogical = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // grpSubItems
            // 
            this.grpSubItems.Location = new System.Drawing.Point(4, 4);
            this.grpSubItems.Name = "grpSubItems";
            this.grpSubItems.Size = new System.Drawing.Size(118, 69);
            this.grpSubItems.TabIndex = 0;
            this.grpSubItems.TabStop = false;
            this.grpSubItems.Visible = false;
            // 
            // lnkLogical
            // 
            this.lnkLogical.AutoSize = true;
            this.lnkLogical.Location = new System.Drawing.Point(4, 80);
            this.lnkLogical.Name = "lnkLogical";
            this.lnkLogical.Size = new System.Drawing.Size(41, 13);
            this.lnkLogical.TabIndex = 1;
            this.lnkLogical.TabStop = true;
            this.lnkLogical.Text = "Logical";
            this.lnkLogical.Visible = false;
            this.lnkLogical.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkLogical_LinkClicked);
            // 
            // cmbLogical
            // 
            this.cmbLogical.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLogical.FormattingEnabled = true;
            this.cmbLogical.Location = new System.Drawing.Point(61, 80);
            this.cmbLogical.Name = "cmbLogical";
            this.cmbLogical.Size = new System.Drawing.Size(39, 21);
            this.cmbLogical.TabIndex = 2;
            this.cmbLogical.Visible = false;
            this.cmbLogical.SelectedIndexChanged += new System.EventHandler(this.cmbLogical_SelectedIndexChanged);
            // 
            // GroupOfConditionItems
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cmbLogical);
            this.Controls.Add(this.lnkLogical);
            this.Controls.Add(this.grpSubItems);
            this.Name = "GroupOfConditionItems";
            this.Size = new System.Drawing.Size(128, 105);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
