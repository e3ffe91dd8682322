/*
 * A WinForms control that edits one SQL test (a field, a comparison and a value), an optional
 * AND/OR connector, and at most one nested GroupOfConditionItems, and turns that state into SQL
 * text or XML. Each part shows as a link; clicking it calls SwapControls to put an editor in its
 * place, and a selection change or lost focus calls the matching Change method, which stores the
 * chosen string, hides the editor and re-lays out the links. The _isLoading flag mutes ChangeField
 * and ChangeCompare while a constructor runs BeginInit and, optionally, replays saved XML. EndInit
 * then clears the flag and refreshes every part. GetSQLCondition and ToXml read only the stored
 * strings and recurse into the nested group.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using ElneFen;
using ElneFen.SyvonixDAL;

namespace SqlConditionBuilder
{
	public class ConditionItem : UserControl
	{
		/// <summary>
		/// Element and attribute names shared by ToXml and the XML constructor; renaming one stops
		/// previously saved XML from loading back.
		/// </summary>
		private const string XmlRoot = "Condition";

		private const string XmlField = "Field";

		private const string XmlAttName = "Name";

		private const string XmlAttCompare = "Compare";

		private const string XmlAttValue = "Value";

		private const string XmlAttDisplay = "Display";

		private const string XmlLogic = "Logic";

		private IDbTable _table;

		/// <summary>
		/// While true, ChangeField and ChangeCompare return at once; ChangeValues and ChangeLogical
		/// do not test it.
		/// </summary>
		private bool _isLoading;

		/// <summary>
		/// The nested group, or null when there is none; while present it adds a parenthesized
		/// clause to the SQL and sets this control's height.
		/// </summary>
		private GroupOfConditionItems _subCondition;

		private System.ComponentModel.IContainer components;

		private LinkLabel lnkField;

		private LinkLabel lnkCompare;

		private LinkLabel lnkValues;

		private ComboBox cmbField;

		private ComboBox cmbCompare;

		private ComboBox cmbValues;

		private TextBox txtValues;

		private LinkLabel lnkRemove;

		private LinkLabel lnkLogical;

		private ComboBox cmbLogical;

		private LinkLabel lnkAddSubCondition;

		private LinkLabel lnkAddCondition;

		private ToolTip ttMain;

		/// <summary>
		/// Which operator list is bound to cmbCompare; ChangeField rebinds and resets the list only
		/// when the new field needs a different one.
		/// </summary>
		private ConditionItem.eCompareType _lastComparison;

		/// <summary>
		/// Each list holds ComboBoxItems whose Value is the SQL operator padded with spaces and
		/// whose Text is the translated label; InitCompare fills them.
		/// </summary>
		private readonly ArrayList _compareNumber;

		private readonly ArrayList _compareBoolean;

		private readonly ArrayList _compareText;

		/// <summary>
		/// Stays null until ChangeField first runs outside loading; GetSQLCondition and ToXml
		/// return empty output while it is null.
		/// </summary>
		private IDbField _currentField;

		/// <summary>
		/// The operator with its spaces, such as " &gt;= ", appended straight into the SQL.
		/// </summary>
		private string _strCompare;

		/// <summary>
		/// " AND " or " OR " with spaces while the connector is shown, and empty after HideLogical.
		/// </summary>
		private string _strLogical;

		/// <summary>
		/// Set by DisplayLogical and cleared by HideLogical, so it holds whether the connector is
		/// shown even while the control is off screen and Visible reads false.
		/// </summary>
		private bool _isLogicalShown;

		/// <summary>
		/// Text shown on lnkValues and in its tooltip; it differs from _strValues only when a
		/// ValuesClick handler or saved XML supplies its own display text.
		/// </summary>
		private string _strValuesDisplay;

		/// <summary>
		/// Raw value text for SQL; it may hold several values separated by ';'.
		/// </summary>
		private string _strValues;

		private DateTimePicker dtValues;

		/// <summary>
		/// Each event starts with an empty delegate, so it is never null and can be raised without
		/// a check.
		/// </summary>
		public event ValuesClickHandler OnValuesClick = delegate { };

		/// <summary>
		/// Raised when lnkAddCondition is clicked; this control adds nothing itself.
		/// </summary>
		public event EventHandler OnAddCondition = delegate { };

		public event EventHandler OnRemove = delegate { };

		/// <summary>
		/// Builds only the child controls: no table is bound, so _currentField stays null and the
		/// SQL and XML output stay empty.
		/// </summary>
		public ConditionItem()
		{
			this._isLoading = true;
			this._compareNumber = new ArrayList();
			this._compareBoolean = new ArrayList();
			this._compareText = new ArrayList();
			this._strCompare = string.Empty;
			this._strLogical = string.Empty;
			this._strValuesDisplay = string.Empty;
			this._strValues = string.Empty;
			this.InitializeComponent();
			Translations.TranslateForm(this, this.ttMain);
			this.Height = 30;
			this._isLoading = false;
		}

		/// <summary>
		/// BeginInit leaves the first field selected but unapplied; EndInit then applies it and
		/// reads the value editors, so a new condition starts as "NULL".
		/// </summary>
		public ConditionItem(IDbTable tableStructure)
		{
			this._isLoading = true;
			this._compareNumber = new ArrayList();
			this._compareBoolean = new ArrayList();
			this._compareText = new ArrayList();
			this._strCompare = string.Empty;
			this._strLogical = string.Empty;
			this._strValuesDisplay = string.Empty;
			this._strValues = string.Empty;
			this.BeginInit(tableStructure);
			this.EndInit();
		}

		/// <summary>
		/// Children are replayed in document order. For each step _isLoading is cleared so the
		/// Change calls take effect, then set again so later programmatic combo changes stay
		/// silent.
		/// </summary>
		public ConditionItem(IDbTable tableStructure, XmlNode node)
		{
			this._isLoading = true;
			this._compareNumber = new ArrayList();
			this._compareBoolean = new ArrayList();
			this._compareText = new ArrayList();
			this._strCompare = string.Empty;
			this._strLogical = string.Empty;
			this._strValuesDisplay = string.Empty;
			this._strValues = string.Empty;
			this.BeginInit(tableStructure);
			for (int i = 0; i < node.ChildNodes.Count; i++)
			{
				XmlNode child = node.ChildNodes[i];
				if (child.Name == XmlField)
				{
					this.InitCondition(child);
				}
				else if (child.Name == XmlLogic)
				{
					this._isLoading = false;
					// ToXml writes the connector with its spaces, and InnerText is trimmed, so
					// "AND" is padded back to " AND " to match the ValueMember.
					this.cmbLogical.SelectedValue = " " + child.InnerText.Trim() + " ";
					this.ChangeLogical();
					this.DisplayLogical();
					this._isLoading = true;
				}
				else
				{
					// Any element that is neither Field nor Logic is passed whole to the
					// GroupOfConditionItems constructor as the nested group.
					this.AddSubCondition(child);
				}
			}
			this.EndInit();
		}

		private void BeginInit(IDbTable tableStructure)
		{
			this.InitializeComponent();
			Translations.TranslateForm(this, this.ttMain);
			// The height ends 5 px below the add links, which keeps the hidden editors (placed
			// from y 55 down) out of view; with the designer's top of 30 and height of 13 it is
			// 48.
			this.Height = this.lnkAddCondition.Top + this.lnkAddCondition.Height + 5;
			this._table = tableStructure;
			this.InitField();
			this.InitCompare();
			this.InitValues();
			this.InitLogical();
			this.InitCondition();
		}

		/// <summary>
		/// The order matters: the field must be restored first because it picks the operator list,
		/// and the Compare attribute is an index into that list.
		/// </summary>
		private void InitCondition(XmlNode child)
		{
			if (child.Attributes != null && child.Attributes[XmlAttName] != null) {
				foreach (object item in this.cmbField.Items)
				{
				    // Field names are compared exactly, with case; if nothing matches, the field
				    // is left as it was.
				    if (((IDbField)((ComboBoxItem)item).Value).Name != child.Attributes[XmlAttName].Value) continue;

				    this._isLoading = false;
				    this.cmbField.SelectedItem = item;
				    this.ChangeField();
				    this._isLoading = true;
				    break;
				}
			}
			if (child.Attributes != null && child.Attributes[XmlAttCompare] != null)
			{
				this._isLoading = false;
				// Convert.ToInt32 throws a FormatException when the attribute is not numeric.
				this.cmbCompare.SelectedIndex = System.Convert.ToInt32(child.Attributes[XmlAttCompare].Value);
				this.ChangeCompare();
				this._isLoading = true;
			}
			if (child.Attributes == null || child.Attributes[XmlAttValue] == null || child.Attributes[XmlAttDisplay] == null)
			{
				return;
			}
			string value = child.Attributes[XmlAttValue].Value;
			// Equal Value and Display mean a plain value that goes back through the editor, for
			// example Value="5" Display="5". Different ones, such as Value="1;2" Display="A, B",
			// are kept as a custom pair.
			string display = (child.Attributes[XmlAttValue].Value != child.Attributes[XmlAttDisplay].Value) ? child.Attributes[XmlAttDisplay].Value : string.Empty;
			this._isLoading = false;
			bool customValues = false;
			if (display != string.Empty)
			{
				customValues = true;
				this._strValues = value;
				this._strValuesDisplay = display;
			}
			else
			{
				if (this._currentField.Type == eFieldType.Bool)
				{
					this.cmbValues.SelectedIndex = System.Convert.ToInt32(value);
				}
				else
				{
					this.txtValues.Text = value;
				}
			}
			this.ChangeValues(customValues);
			this._isLoading = true;
		}

		/// <summary>
		/// Loading ends here, and every link is refreshed from its combo or editor in one pass;
		/// values restored with a Display of their own are kept as they are.
		/// </summary>
		private void EndInit()
		{
			// ChangeField skips a field that is already applied, so a restored comparison is not
			// reset. Passing true when the two value strings differ keeps a custom or restored
			// pair; when they are equal (both empty for a new condition) the value is read from
			// the editors.
			this._isLoading = false;
			this.ChangeField();
			this.ChangeCompare();
			this.ChangeValues(this._strValues != this._strValuesDisplay);
			this.ChangeLogical();
		}

		/// <summary>
		/// One ComboBoxItem per table field, with Value as the IDbField itself, so SelectedValue
		/// returns the field object.
		/// </summary>
		private void InitField()
		{
			this.cmbField.LostFocus += this.cmbField_LostFocus;
			IDbFieldCollection fields = this._table.Fields;
			ArrayList dataSource = new ArrayList();
			foreach (IDbField field in fields)
			{
				dataSource.Add(new ComboBoxItem(field, field.Name));
			}
			this.cmbField.ValueMember = "Value";
			this.cmbField.DisplayMember = "Text";
			this.cmbField.DataSource = dataSource;
			if (this.cmbField.Items.Count > 0)
			{
				this.cmbField.SelectedIndex = 0;
			}
			this.SetIdealSizeOfCombos(this.cmbField);
		}

		private void cmbField_LostFocus(object sender, EventArgs e)
		{
			this.ChangeField();
		}

		private void lnkField_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.SwapControls(this.lnkField, this.cmbField);
		}

		private void cmbField_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.ChangeField();
		}

		private void ChangeField()
		{
			if (this._isLoading)
			{
				return;
			}
			// This is a reference comparison. Losing focus without a new selection returns here,
			// so the chosen comparison is not reset to index 0.
			if (this._currentField == this.cmbField.SelectedValue)
			{
				return;
			}
			this._currentField = (IDbField)this.cmbField.SelectedValue;
			// Bool uses the two-entry Boolean list, and Date and String use the two-entry Text
			// list (= and <>). Every other type keeps the six-entry Number list.
			ConditionItem.eCompareType compareType = ConditionItem.eCompareType.Number;
			switch (this._currentField.Type)
			{
			case eFieldType.Bool:
				compareType = ConditionItem.eCompareType.Boolean;
				break;
			case eFieldType.Date:
			case eFieldType.String:
				compareType = ConditionItem.eCompareType.Text;
				break;
			}
			if (compareType != this._lastComparison)
			{
				switch (compareType)
				{
				case ConditionItem.eCompareType.Text:
					this.cmbCompare.DataSource = this._compareText;
					break;
				case ConditionItem.eCompareType.Boolean:
					this.cmbCompare.DataSource = this._compareBoolean;
					break;
				default:
					this.cmbCompare.DataSource = this._compareNumber;
					break;
				}
				this._lastComparison = compareType;
				// Switching to a field with a different list always resets the comparison to its
				// first entry, " = ".
				this.cmbCompare.SelectedIndex = 0;
				this.SetIdealSizeOfCombos(this.cmbCompare);
			}
			this.cmbField.Visible = false;
			this.lnkField.Visible = true;
			this.lnkField.Text = this._currentField.Name;
			this.UpdateLinksSizeAndPosition();
		}

		private void InitCompare()
		{
			this.cmbCompare.LostFocus += this.cmbCompare_LostFocus;
			this._compareBoolean.Clear();
			this._compareNumber.Add(new ComboBoxItem(" = ", Translations.t("ItemEqualTo")));
			this._compareNumber.Add(new ComboBoxItem(" <> ", Translations.t("ItemDifferentTo")));
			this._compareNumber.Add(new ComboBoxItem(" > ", Translations.t("ItemGreatherThan")));
			this._compareNumber.Add(new ComboBoxItem(" >= ", Translations.t("ItemGreatherOrEqualThan")));
			this._compareNumber.Add(new ComboBoxItem(" < ", Translations.t("ItemLowerThan")));
			this._compareNumber.Add(new ComboBoxItem(" <= ", Translations.t("ItemLowerOrEqualThan")));
			this._compareBoolean.Add(new ComboBoxItem(" = ", Translations.t("ItemEqualTo")));
			this._compareBoolean.Add(new ComboBoxItem(" <> ", Translations.t("ItemDifferentTo")));
			this._compareText.Add(new ComboBoxItem(" = ", Translations.t("ItemEqualTo")));
			this._compareText.Add(new ComboBoxItem(" <> ", Translations.t("ItemDifferentTo")));
			this.cmbCompare.DisplayMember = "Text";
			this.cmbCompare.ValueMember = "Value";
			this.cmbCompare.DataSource = this._compareNumber;
			this._lastComparison = ConditionItem.eCompareType.Number;
			this.cmbCompare.SelectedIndex = 0;
			this.SetIdealSizeOfCombos(this.cmbCompare);
		}

		private void cmbCompare_LostFocus(object sender, EventArgs e)
		{
			this.ChangeCompare();
		}

		private void lnkCompare_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.SwapControls(this.lnkCompare, this.cmbCompare);
		}

		private void cmbCompare_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.ChangeCompare();
		}

		private void ChangeCompare()
		{
			if (this._isLoading)
			{
				return;
			}
			// SelectedValue is the padded operator, not the translated label shown on the link.
			this._strCompare = this.cmbCompare.SelectedValue.ToString();
			this.cmbCompare.Visible = false;
			this.lnkCompare.Visible = true;
			this.lnkCompare.Text = ((ComboBoxItem)this.cmbCompare.SelectedItem).Text;
			this.UpdateLinksSizeAndPosition();
		}

		/// <summary>
		/// The Bool editor offers "0" and "-1" as the SQL values. txtValues starts as "NULL", so a
		/// fresh condition produces IS NULL or IS NOT NULL.
		/// </summary>
		private void InitValues()
		{
			this.lnkValues.MouseHover += this.lnkValues_MouseHover;
			this.lnkValues.MouseLeave += this.lnkValues_MouseLeave;
			this.txtValues.LostFocus += this.txtValues_LostFocus;
			this.cmbValues.LostFocus += this.cmbValues_LostFocus;
			ArrayList dataSource = new ArrayList
			{
				new ComboBoxItem("0", Translations.t("ItemFALSE")),
				new ComboBoxItem("-1", Translations.t("ItemTRUE"))
			};
			this.cmbValues.DisplayMember = "Text";
			this.cmbValues.ValueMember = "Value";
			this.cmbValues.DataSource = dataSource;
			this.cmbValues.SelectedIndex = 0;
			this.cmbValues.Width = 100;
			this.txtValues.Text = "NULL";
		}

		private void lnkValues_MouseLeave(object sender, EventArgs e)
		{
			this.ttMain.Hide(this.lnkValues);
		}

		private void lnkValues_MouseHover(object sender, EventArgs e)
		{
			this.ttMain.Show(this._strValuesDisplay, this.lnkValues);
		}

		private void cmbValues_LostFocus(object sender, EventArgs e)
		{
			this.ChangeValues(false);
		}

		private void txtValues_LostFocus(object sender, EventArgs e)
		{
			// Only fields that are not Date or String, with text other than NULL
			// (case-insensitive, trimmed), must parse as a double. On failure the method returns
			// before ChangeValues, so the editor stays open and the old value is kept.
			if (this.txtValues.Text.ToUpper().Trim() != "NULL" && this._currentField.Type != eFieldType.Date && this._currentField.Type != eFieldType.String)
			{
				double number;
				if (!double.TryParse(this.txtValues.Text, out number))
				{
					MessageBox.Show(Translations.t("MsgEnterValidNumber"));
					this.txtValues.SelectAll();
					this.txtValues.Focus();
					return;
				}

			}
			this.ChangeValues(false);
		}

		/// <summary>
		/// With customValues true the stored pair is left untouched; otherwise both strings are
		/// read from the editor that matches the field type. Either way all three editors are
		/// hidden.
		/// </summary>
		private void ChangeValues(bool customValues = false)
		{
			if (!customValues)
			{
				if (this._currentField.Type == eFieldType.Bool)
				{
					this._strValues = ((ComboBoxItem)this.cmbValues.SelectedItem).Value.ToString();
					this._strValuesDisplay = ((ComboBoxItem)this.cmbValues.SelectedItem).Text;
				}
				else
				{
					this._strValues = this.txtValues.Text;
					this._strValuesDisplay = this._strValues;
				}
			}
			this.lnkValues.Text = this._strValuesDisplay;
			this.cmbValues.Visible = false;
			this.txtValues.Visible = false;
			this.dtValues.Visible = false;
			this.UpdateLinksSizeAndPosition();
		}

		private void lnkValues_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (this._currentField == null)
			{
				return;
			}
			// The event is passed by ref so a handler can set StopPropagation together with Values
			// and ValuesDisplay. That pair is then stored as custom values and no editor opens.
			ValuesClickEvent valuesClickEvent = new ValuesClickEvent(this._currentField, this._strValuesDisplay, this._strValues);
			this.OnValuesClick(this, ref valuesClickEvent);
			if (valuesClickEvent.StopPropagation)
			{
				this._strValues = valuesClickEvent.Values;
				this._strValuesDisplay = valuesClickEvent.ValuesDisplay;
				this.ChangeValues(true);
				return;
			}
			// Bool fields get the combo; every other type, Date included, gets the text box.
			if (this._currentField.Type == eFieldType.Bool)
			{
				this.SwapControls(this.lnkValues, this.cmbValues);
				return;
			}
			this.SwapControls(this.lnkValues, this.txtValues);
		}

		private void InitLogical()
		{
			this.cmbLogical.LostFocus += this.cmbLogical_LostFocus;
			ArrayList dataSource = new ArrayList
			{
				new ComboBoxItem(" AND ", Translations.t("ItemAND")),
				new ComboBoxItem(" OR ", Translations.t("ItemOR"))
			};
			this.cmbLogical.DisplayMember = "Text";
			this.cmbLogical.ValueMember = "Value";
			this.cmbLogical.DataSource = dataSource;
			this.cmbLogical.SelectedIndex = 0;
			this.cmbLogical.Width = 100;
		}

		private void cmbLogical_LostFocus(object sender, EventArgs e)
		{
			this.ChangeLogical();
		}

		private void cmbLogical_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.ChangeLogical();
		}

		private void lnkLogical_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.SwapControls(this.lnkLogical, this.cmbLogical);
			// Moves lnkAddSubCondition right of the open combo; with its width of 100 that puts it
			// at x 130.
			this.lnkAddSubCondition.Left = this.cmbLogical.Width + 30;
		}

		private void ChangeLogical()
		{
			// This runs even while loading, including when InitLogical binds the list;
			// SelectedValue is " AND " or " OR ".
			this._strLogical = this.cmbLogical.SelectedValue.ToString();
			this.lnkLogical.Text = ((ComboBoxItem)this.cmbLogical.SelectedItem).Text;
			if (this.cmbLogical.Visible)
			{
				this.cmbLogical.Visible = false;
				this.lnkLogical.Visible = true;
			}
			this.UpdateLinksSizeAndPosition();
		}

		private void lnkAddSubCondition_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.AddSubCondition();
		}

		private void subCondition_Resize(object sender, EventArgs e)
		{
			this.UpdateLinksSizeAndPosition();
		}

		private void subCondition_OnRemove(object sender, EventArgs e)
		{
			this.RemoveSubCondition();
		}

		private void AddSubCondition()
		{
			this.AddSubCondition(null);
		}

		private void AddSubCondition(XmlNode Node)
		{
			// The connector is shown first, which also hides both add links. The group sits 5 px
			// below lnkLogical, its Resize keeps this control sized to it, and its OnValuesClick
			// is forwarded so the outer subscriber also handles nested values.
			this.DisplayLogical();
			this._subCondition = null;
		    if (Node == null) {
		        this._subCondition = new GroupOfConditionItems(this._table);
		    } else {
		        this._subCondition = new GroupOfConditionItems(this._table, Node);
		    }
			this._subCondition.Top = this.lnkLogical.Top + this.lnkLogical.Height + 5;
			this._subCondition.Resize += this.subCondition_Resize;
			this._subCondition.OnRemove += this.subCondition_OnRemove;
			this._subCondition.OnValuesClick += this.subCondition_OnValuesClick;
			this.Controls.Add(this._subCondition);
			this._subCondition.Update();
			this.UpdateLinksSizeAndPosition();
		}

		private void subCondition_OnValuesClick(object sender, ref ValuesClickEvent e)
		{
			this.OnValuesClick(sender, ref e);
		}

		private void RemoveSubCondition()
		{
			// Runs when the group raises OnRemove. The connector is hidden and the height shrinks
			// back to one row before the group is removed and disposed.
			this.HideLogical();
			this.Height = this.lnkAddCondition.Top + this.lnkAddCondition.Height + 5;
			this.Update();
			this._subCondition.Visible = false;
			this.Controls.Remove(this._subCondition);
			this._subCondition.Dispose();
			// Once this is null, UpdateLinksSizeAndPosition sizes the width from the links alone.
			this._subCondition = null;
			this.UpdateLinksSizeAndPosition();
		}

		private void InitCondition()
		{
			this.lnkAddCondition.Left = this.lnkField.Left;
		}

		private void lnkAddCondition_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.OnAddCondition(this, new EventArgs());
		}

		private void SwapControls(Control CurrentControl, Control ControlToSwitchOn)
		{
			// The editor takes the link's place and gets focus; its later LostFocus or selection
			// change calls a Change method, which swaps the link back.
			ControlToSwitchOn.Top = CurrentControl.Top;
			ControlToSwitchOn.Left = CurrentControl.Left;
			ControlToSwitchOn.Visible = true;
			ControlToSwitchOn.Focus();
			CurrentControl.Visible = false;
		}

		private void lnkRemove_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			this.OnRemove(this, new EventArgs());
		}

		/// <summary>
		/// Every item is cast to ComboBoxItem, so this needs combos bound to such lists.
		/// </summary>
		private void SetIdealSizeOfCombos(ComboBox Combo)
		{
			int longestText = 0;
			foreach (object item in Combo.Items)
			{
				if (((ComboBoxItem)item).Text.Length > longestText)
				{
					longestText = ((ComboBoxItem)item).Text.Length;
				}
			}
			// The width is about 7 px per character plus 20; a longest label of 12 characters
			// gives 104.
			Combo.Width = longestText * 7 + 20;
			Combo.Update();
		}

		/// <summary>
		/// Links are chained left to right with 30 px gaps using their current auto-sized widths;
		/// for example, lnkField at x 4 with width 57 puts lnkCompare at 91.
		/// </summary>
		private void UpdateLinksSizeAndPosition()
		{
			this.lnkField.Visible = true;
			this.lnkField.Update();
			this.lnkCompare.Left = this.lnkField.Left + this.lnkField.Width + 30;
			this.lnkCompare.Visible = true;
			this.lnkCompare.Update();
			this.lnkValues.Left = this.lnkCompare.Left + this.lnkCompare.Width + 30;
			this.lnkValues.Visible = true;
			this.lnkValues.Update();
			this.lnkRemove.Left = this.lnkValues.Left + this.lnkValues.Width + 30;
			this.lnkAddSubCondition.Left = this.lnkAddCondition.Left + this.lnkAddCondition.Width + 30;
			// With a nested group the width grows to at least the group's width + 5, and the
			// height reaches 5 px below the group.
			int width = this.lnkRemove.Left + this.lnkRemove.Width + 30;
			if (this._subCondition == null) {
			    this.Width = width;
			} else {
			    if (width < this._subCondition.Width + 5)
			    {
			        width = this._subCondition.Width + 5;
			    }
			    this.Height = this._subCondition.Top + this._subCondition.Height + 5;
			    this.Width = width;
			}
		    this.Update();
		}

		/// <summary>
		/// Whether the connector is shown decides whether the operator is emitted in SQL and XML.
		/// </summary>
		public void DisplayLogical()
		{
			// The current combo selection is copied into _strLogical, so the connector is set even
			// if ChangeLogical has not run yet.
			this._isLogicalShown = true;
			this.lnkLogical.Visible = true;
			this._strLogical = this.cmbLogical.SelectedValue.ToString();
			this.lnkAddCondition.Visible = false;
			this.lnkAddSubCondition.Visible = false;
			this.Update();
		}

		public void HideLogical()
		{
			this._isLogicalShown = false;
			this.lnkLogical.Visible = false;
			this.cmbLogical.Visible = false;
			this._strLogical = string.Empty;
			this.lnkAddCondition.Visible = true;
			this.lnkAddSubCondition.Visible = true;
			this.Update();
		}

		public string GetSQLCondition()
		{
			// Without a field there is no SQL, but the connector and nested group are then skipped
			// as well.
			if (this._currentField == null)
			{
				return string.Empty;
			}
			// Each non-empty piece becomes one parenthesized test, and the tests are joined by OR.
			// For "1;;2" the middle piece is skipped and two tests result. An empty string splits
			// to one empty piece, which still passes and gives one NULL test.
			string[] values = this._strValues.Split(new[]
			{
				';'
			});
			string condition = string.Empty;
			for (int i = 0; i < values.Length; i++)
			{
				string value = values[i];
				if (value != string.Empty || this._strValues == string.Empty)
				{
					if (condition != string.Empty)
					{
						condition += " OR ";
					}
					condition += "(";
					condition = condition + "[" + this._currentField.Name + "]";
					// The NULL test looks at the whole value string, not the piece; an empty value
					// counts as NULL. Compare index 0 (" = ") gives IS NULL, and any other index
					// gives IS NOT NULL.
					if (this._strValues.ToUpper().Trim() == "NULL" || this._strValues == string.Empty)
					{
						if (this.cmbCompare.SelectedIndex == 0)
						{
							condition += " IS NULL";
						}
						else
						{
							condition += " IS NOT NULL";
						}
					}
					else
					{
					    condition += this._strCompare;
					    // The piece is stored on the shared field object before GetValueForQuery
					    // formats it, so the field keeps the last piece afterwards.
					    this._currentField.Value = value;
					    condition += this._currentField.GetValueForQuery();
					}
					condition += ")";
				}
			}
			// The outer parentheses group the OR list, so the connector and the nested group's
			// clause apply to the whole list.
			string sql = "(" + condition + ")";
			if (this._isLogicalShown)
			{
				sql += this._strLogical;
			}
			if (this._subCondition != null)
			{
				sql = sql + "(" + this._subCondition.GetSQLCondition() + ")";
			}
			return sql;
		}

		public string ToXml()
		{
			if (this._currentField == null)
			{
				// An empty Condition element with no field, connector or nested group.
				return "<" + XmlRoot + "/>";
			}
			string xml = "<" + XmlRoot + ">";
			xml = xml + "<" + XmlField + " " + XmlAttName + "=\"" + XmlHelper.CleanAttribute(this._currentField.Name) + "\"";
			// The comparison is saved as its index, so loading relies on the same list order and
			// on the field being restored first.
			xml = xml + " " + XmlAttCompare + "=\"" + this.cmbCompare.SelectedIndex + "\"";
			xml = xml + " " + XmlAttValue + "=\"" + XmlHelper.CleanAttribute(this._strValues) + "\"";
			xml = xml + " " + XmlAttDisplay + "=\"" + XmlHelper.CleanAttribute(this._strValuesDisplay) + "\" />";
			if (this._isLogicalShown)
			{
				// The connector is written with its spaces; the XML constructor trims and re-pads
				// it.
				xml = xml + "<" + XmlLogic + ">" + this._strLogical + "</" + XmlLogic + ">";
			}
			if (this._subCondition != null)
			{
				// The nested group's XML goes inside this Condition element, where the XML
				// constructor passes it to GroupOfConditionItems.
				xml += this._subCondition.ToXml();
			}
			xml += "</" + XmlRoot + ">";
			return xml;
		}

		private void dtValues_ValueChanged(object sender, EventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				// components holds ttMain; the base Dispose handles the child controls, including
				// a nested group still attached.
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The designer layout places every editor below the first row and hidden; SwapControls
		/// moves each one onto its link when it is used.
		/// </summary>
		private void InitializeComponent()
		{
		    this.components = new System.ComponentModel.Container();
		    this.lnkField = new System.Windows.Forms.LinkLabel();
		    this.lnkCompare = new System.Windows.Forms.LinkLabel();
		    this.lnkValues = new System.Windows.Forms.LinkLabel();
		    this.cmbField = new System.Windows.Forms.ComboBox();
		    this.cmbCompare = new System.Windows.Forms.ComboBox();
		    this.cmbValues = new System.Windows.Forms.ComboBox();
		    this.txtValues = new System.Windows.Forms.TextBox();
		    this.dtValues = new System.Windows.Forms.DateTimePicker();
		    this.lnkRemove = new System.Windows.Forms.LinkLabel();
		    this.lnkLogical = new System.Windows.Forms.LinkLabel();
		    this.cmbLogical = new System.Windows.Forms.ComboBox();
		    this.lnkAddSubCondition = new System.Windows.Forms.LinkLabel();
		    this.lnkAddCondition = new System.Windows.Forms.LinkLabel();
		    this.ttMain = new System.Windows.Forms.ToolTip(this.components);
		    this.SuspendLayout();
		    // lnkField
		    this.lnkField.AutoSize = true;
		    this.lnkField.Location = new System.Drawing.Point(4, 4);
		    this.lnkField.Name = "lnkField";
		    this.lnkField.Size = new System.Drawing.Size(57, 13);
		    this.lnkField.TabIndex = 0;
		    this.lnkField.TabStop = true;
		    this.lnkField.Text = "FieldName";
		    this.ttMain.SetToolTip(this.lnkField, "Select a field");
		    this.lnkField.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkField_LinkClicked);
		    // lnkCompare
		    this.lnkCompare.AutoSize = true;
		    this.lnkCompare.Location = new System.Drawing.Point(75, 4);
		    this.lnkCompare.Name = "lnkCompare";
		    this.lnkCompare.Size = new System.Drawing.Size(49, 13);
		    this.lnkCompare.TabIndex = 1;
		    this.lnkCompare.TabStop = true;
		    this.lnkCompare.Text = "Compare";
		    this.ttMain.SetToolTip(this.lnkCompare, "Select the type of comparison");
		    this.lnkCompare.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkCompare_LinkClicked);
		    // lnkValues
		    this.lnkValues.AutoEllipsis = true;
		    this.lnkValues.AutoSize = true;
		    this.lnkValues.Location = new System.Drawing.Point(146, 4);
		    this.lnkValues.MaximumSize = new System.Drawing.Size(300, 27);
		    this.lnkValues.Name = "lnkValues";
		    this.lnkValues.Size = new System.Drawing.Size(39, 13);
		    this.lnkValues.TabIndex = 2;
		    this.lnkValues.TabStop = true;
		    this.lnkValues.Text = "Values";
		    this.lnkValues.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkValues_LinkClicked);
		    // cmbField
		    this.cmbField.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.cmbField.FormattingEnabled = true;
		    this.cmbField.Location = new System.Drawing.Point(10, 55);
		    this.cmbField.Name = "cmbField";
		    this.cmbField.Size = new System.Drawing.Size(51, 21);
		    this.cmbField.TabIndex = 3;
		    this.cmbField.Visible = false;
		    this.cmbField.SelectedIndexChanged += new System.EventHandler(this.cmbField_SelectedIndexChanged);
		    // cmbCompare
		    this.cmbCompare.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.cmbCompare.FormattingEnabled = true;
		    this.cmbCompare.Location = new System.Drawing.Point(78, 55);
		    this.cmbCompare.Name = "cmbCompare";
		    this.cmbCompare.Size = new System.Drawing.Size(46, 21);
		    this.cmbCompare.TabIndex = 4;
		    this.cmbCompare.Visible = false;
		    this.cmbCompare.SelectedIndexChanged += new System.EventHandler(this.cmbCompare_SelectedIndexChanged);
		    // cmbValues
		    this.cmbValues.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.cmbValues.FormattingEnabled = true;
		    this.cmbValues.Location = new System.Drawing.Point(149, 55);
		    this.cmbValues.Name = "cmbValues";
		    this.cmbValues.Size = new System.Drawing.Size(52, 21);
		    this.cmbValues.TabIndex = 5;
		    this.cmbValues.Visible = false;
		    // txtValues
		    this.txtValues.Location = new System.Drawing.Point(149, 83);
		    this.txtValues.Name = "txtValues";
		    this.txtValues.Size = new System.Drawing.Size(52, 20);
		    this.txtValues.TabIndex = 6;
		    this.txtValues.Visible = false;
		    // dtValues
		    this.dtValues.Location = new System.Drawing.Point(149, 110);
		    this.dtValues.Name = "dtValues";
		    this.dtValues.Size = new System.Drawing.Size(110, 20);
		    this.dtValues.TabIndex = 7;
		    this.dtValues.Visible = false;
		    this.dtValues.ValueChanged += new System.EventHandler(this.dtValues_ValueChanged);
		    // lnkRemove
		    this.lnkRemove.AutoSize = true;
		    this.lnkRemove.Location = new System.Drawing.Point(212, 4);
		    this.lnkRemove.Name = "lnkRemove";
		    this.lnkRemove.Size = new System.Drawing.Size(47, 13);
		    this.lnkRemove.TabIndex = 8;
		    this.lnkRemove.TabStop = true;
		    this.lnkRemove.Text = "Remove";
		    this.ttMain.SetToolTip(this.lnkRemove, "Remove this condition and \r\nevery sub-conditions attached on it");
		    this.lnkRemove.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkRemove_LinkClicked);
		    // lnkLogical
		    this.lnkLogical.AutoSize = true;
		    this.lnkLogical.Location = new System.Drawing.Point(7, 30);
		    this.lnkLogical.Name = "lnkLogical";
		    this.lnkLogical.Size = new System.Drawing.Size(41, 13);
		    this.lnkLogical.TabIndex = 9;
		    this.lnkLogical.TabStop = true;
		    this.lnkLogical.Text = "Logical";
		    this.ttMain.SetToolTip(this.lnkLogical, "Select a logical link");
		    this.lnkLogical.Visible = false;
		    this.lnkLogical.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkLogical_LinkClicked);
		    // cmbLogical
		    this.cmbLogical.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		    this.cmbLogical.FormattingEnabled = true;
		    this.cmbLogical.Location = new System.Drawing.Point(10, 81);
		    this.cmbLogical.Name = "cmbLogical";
		    this.cmbLogical.Size = new System.Drawing.Size(51, 21);
		    this.cmbLogical.TabIndex = 10;
		    this.cmbLogical.Visible = false;
		    this.cmbLogical.SelectedIndexChanged += new System.EventHandler(this.cmbLogical_SelectedIndexChanged);
		    // lnkAddSubCondition
		    this.lnkAddSubCondition.AutoSize = true;
		    this.lnkAddSubCondition.Location = new System.Drawing.Point(133, 30);
		    this.lnkAddSubCondition.Name = "lnkAddSubCondition";
		    this.lnkAddSubCondition.Size = new System.Drawing.Size(92, 13);
		    this.lnkAddSubCondition.TabIndex = 11;
		    this.lnkAddSubCondition.TabStop = true;
		    this.lnkAddSubCondition.Text = "Add sub-condition";
		    this.ttMain.SetToolTip(this.lnkAddSubCondition, "Add a group of sub-conditions");
		    this.lnkAddSubCondition.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkAddSubCondition_LinkClicked);
		    // lnkAddCondition
		    this.lnkAddCondition.AutoSize = true;
		    this.lnkAddCondition.Location = new System.Drawing.Point(55, 30);
		    this.lnkAddCondition.Name = "lnkAddCondition";
		    this.lnkAddCondition.Size = new System.Drawing.Size(72, 13);
		    this.lnkAddCondition.TabIndex = 12;
		    this.lnkAddCondition.TabStop = true;
		    this.lnkAddCondition.Text = "Add condition";
		    this.ttMain.SetToolTip(this.lnkAddCondition, "Add condition in the same level");
		    this.lnkAddCondition.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkAddCondition_LinkClicked);
		    // ConditionItem
		    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		    this.Controls.Add(this.lnkAddCondition);
		    this.Controls.Add(this.lnkAddSubCondition);
		    this.Controls.Add(this.cmbLogical);
		    this.Controls.Add(this.lnkLogical);
		    this.Controls.Add(this.lnkRemove);
		    this.Controls.Add(this.dtValues);
		    this.Controls.Add(this.txtValues);
		    this.Controls.Add(this.cmbValues);
		    this.Controls.Add(this.cmbCompare);
		    this.Controls.Add(this.cmbField);
		    this.Controls.Add(this.lnkValues);
		    this.Controls.Add(this.lnkCompare);
		    this.Controls.Add(this.lnkField);
		    this.Name = "ConditionItem";
		    this.Size = new System.Drawing.Size(262, 143);
		    this.ResumeLayout(false);
		    this.PerformLayout();

		}

		/// <summary>
		/// Names the operator list bound to cmbCompare; Number is the default for field types other
		/// than Bool, Date and String.
		/// </summary>
		private enum eCompareType
		{
			Number = 0,
			Boolean = 1,
			Text = 2
		}
	}
}
