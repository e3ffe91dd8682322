/*
 * Top-level condition editor: a vertical list of GroupOfConditionItems controls in a group box,
 * with an add link kept below the last group. Init must supply the table before any group is
 * created, because each group receives it and the SELECT builders read its TableName. Groups are
 * added by the link or rebuilt from XML. Each group reports resizing, its removal once it empties,
 * and values clicks, which are relayed outward. GetSQLCondition joins the groups' text inside one
 * outer pair of parentheses, and GetSQLSelect, GetSQLSelectCount and ToXml build on that same
 * order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ElneFen;
using ElneFen.SyvonixDAL;

namespace SqlConditionBuilder
{
    /// <summary>
    /// The event object is passed by ref through each relay, so a subscriber can replace it and the
    /// control that raised the event sees the replacement.
    /// </summary>
    public delegate void ValuesClickHandler(object sender, ref ValuesClickEvent e);

    public class SqlConditionBuilder : UserControl
    {
        private const string XML_ROOT = "SQLConditions";
        private const string XML_ATT_NAME = "Name";

        private IDbTable _Table;

        private IContainer components = null;
        private LinkLabel lnAddCondition;
        private GroupBox grpSubItems;

        public SqlConditionBuilder()
        {
            InitializeComponent();
            Translations.TranslateForm(this);
            // An empty builder is just the add link at the top, with the group box collapsed.
            Height = lnAddCondition.Height + 10;
            grpSubItems.Height = 0;
            lnAddCondition.Top = 0;
        }

        public void Init(IDbTable TableStructure)
        {
            _Table = TableStructure;
        }

        public void FromXml(System.Xml.XmlNode Node)
        {
            // Existing groups are removed first. Each child element then becomes one group, whose
            // connector comes from its own Logic element rather than from DisplayLogical.
            Clear();
            for (int i = 0; i < Node.ChildNodes.Count; i++)
            {
                System.Xml.XmlNode node = Node.ChildNodes[i];
                AddFromXml(node);
            }
        }

        public void Clear()
        {
            // Relayout after clearing collapses the box and moves the link back to the top.
            grpSubItems.Controls.Clear();
            RecalculatePositions();
        }

        private void AddFromXml(System.Xml.XmlNode Node)
        {
            GroupOfConditionItems crlTmpItem;

            crlTmpItem = new GroupOfConditionItems(_Table, Node);
            crlTmpItem.Resize += Item_Resize;
            crlTmpItem.OnRemove += Item_OnRemove;
            crlTmpItem.OnValuesClick += Item_OnValuesClick;
            crlTmpItem.Left = 5;
            crlTmpItem.Top = grpSubItems.Height + 10;
            grpSubItems.Controls.Add(crlTmpItem);
            RecalculatePositions();
        }


        private void lnAddCondition_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The current last group gets its connector shown before a new group, holding a single
            // empty condition, is appended after it.
            if (grpSubItems.Controls.Count > 0)
            {
                GroupOfConditionItems crlPrevious = (GroupOfConditionItems)grpSubItems.Controls[grpSubItems.Controls.Count - 1];
                crlPrevious.DisplayLogical();
            }
            GroupOfConditionItems crlTmpItem;

            crlTmpItem = new GroupOfConditionItems(_Table);
            crlTmpItem.Resize += Item_Resize;
            crlTmpItem.OnRemove += Item_OnRemove;
            crlTmpItem.OnValuesClick += Item_OnValuesClick;
            crlTmpItem.Left = 5;
            // Provisional Top; RecalculatePositions restacks every group.
            crlTmpItem.Top = grpSubItems.Height + 10;
            grpSubItems.Controls.Add(crlTmpItem);
            RecalculatePositions();

        }

        public event ValuesClickHandler OnValuesClick;

        private void Item_OnValuesClick(object sender, ref ValuesClickEvent e)
        {
            if (OnValuesClick != null)
                OnValuesClick(sender, ref e);
        }

        private void Item_OnRemove(object sender, EventArgs e)
        {
            // A group raises OnRemove when its last condition is gone. The new last group then
            // hides its connector, so no trailing AND/OR is emitted.
            GroupOfConditionItems crlItem = (GroupOfConditionItems)sender;

            grpSubItems.Controls.Remove(crlItem);

            //Remove the logical from the previous item
            if (grpSubItems.Controls.Count > 0)
            {
                GroupOfConditionItems crlPrevious = (GroupOfConditionItems)grpSubItems.Controls[grpSubItems.Controls.Count - 1];
                crlPrevious.HideLogical();
            }

            RecalculatePositions();
        }

        private void Item_Resize(object sender, EventArgs e)
        {
            RecalculatePositions();
        }


        /// <summary>
        /// Uses the same stacking as inside a group: Top 10, 5-pixel gaps, and a box sized to its
        /// content plus 10. The link sits 5 pixels below the box, and Width comes from the widest
        /// group or, when there are none, from the link.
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

            lnAddCondition.Top = grpSubItems.Top + grpSubItems.Height + 5;
            lnAddCondition.Update();
            Height = grpSubItems.Height + lnAddCondition.Height + 15;

            Width = intRight == 0 ? lnAddCondition.Width + 5 : grpSubItems.Width + 5;
            Update();
        }

        public string GetSQLCondition()
        {
            // With no groups the result is empty, so the SELECT builders leave out the WHERE
            // clause.
            if (grpSubItems.Controls.Count == 0) return String.Empty;

            // For example, groups yielding "(x) OR " and "(y)" give "((x) OR (y))".
            string strCondition = "(";

            for (int i = 0; i < grpSubItems.Controls.Count; i++)
            {
                GroupOfConditionItems crlItem = (GroupOfConditionItems)grpSubItems.Controls[i];
                strCondition += crlItem.GetSQLCondition();
            }
            strCondition += ")";

            return strCondition;
        }

        public string GetSQLSelect()
        {
            // The table name goes in square brackets; with no conditions the bare SELECT is
            // returned.
            string strStart = "SELECT * FROM [" + _Table.TableName + "]";

            string strContent = GetSQLCondition();
            if (strContent == String.Empty) return strStart;

            strStart += " WHERE " + strContent;

            return strStart;
        }
        public string GetSQLSelectCount()
        {
            // Counts the matching rows under the alias CountOfRecord, using the same WHERE as
            // GetSQLSelect.
            string strStart = "SELECT count(*) AS CountOfRecord FROM [" + _Table.TableName + "]";

            string strContent = GetSQLCondition();
            if (strContent == String.Empty) return strStart;

            strStart += " WHERE " + strContent;

            return strStart;
        }

        public string ToXml(string Name)
        {
            // With no groups this returns an empty string, not an empty root element.
            if (grpSubItems.Controls.Count == 0) return String.Empty;

            // Name passes through XmlHelper.CleanAttribute before it is placed in the quoted Name
            // attribute; each group's XML is appended as returned.
            string strXml = "<" + XML_ROOT + " " + XML_ATT_NAME + "=\"" + XmlHelper.CleanAttribute(Name) + "\">";

            for (int i = 0; i < grpSubItems.Controls.Count; i++)
            {
                GroupOfConditionItems crlItem = (GroupOfConditionItems)grpSubItems.Controls[i];
                strXml += crlItem.ToXml();
            }

            strXml += "</" + XML_ROOT + ">";

            return strXml;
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
            this.lnAddCondition = new System.Windows.Forms.LinkLabel();
            this.grpSubItems = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // lnAddCondition
            // 
            this.lnAddCondition.AutoSize = true;
            this.lnAddCondition.Location = new System.Drawing.Point(3, 51);
            this.lnAddCondition.Name = "lnAddCondition";
            this.lnAddCondition.Size = new System.Drawing.Size(72, 13);
            this.lnAddCondition.TabIndex = 0;
            this.lnAddCondition.TabStop = true;
            this.lnAddCondition.Text = "Add condition";
            this.lnAddCondition.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnAddCondition_LinkClicked);
            // 
            // grpSubItems
            // 
            this.grpSubItems.Location = new System.Drawing.Point(6, 4);
            this.grpSubItems.Name = "grpSubItems";
            this.grpSubItems.Size = new System.Drawing.Size(200, 44);
            this.grpSubItems.TabIndex = 1;
            this.grpSubItems.TabStop = false;
            this.grpSubItems.Visible = false;
            // 
            // SqlConditionBuilder
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.grpSubItems);
            this.Controls.Add(this.lnAddCondition);
            this.Name = "SqlConditionBuilder";
            this.Size = new System.Drawing.Size(217, 77);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
