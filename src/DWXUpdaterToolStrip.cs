/*
 * Supplies menu and status strip colours to a WinForms professional renderer by overriding
 * ProfessionalColorTable properties with two shared GVar colours. Selected and pressed menu items,
 * their gradient stops, the light separator and the status strip gradient all use the selected
 * gray, so those gradients render as a flat fill. Borders and the dark separator use the dark
 * gray.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// DWの画面色を克明に指示するためのクラス
    /// </summary>
    public class DWXUpdaterToolStrip : ProfessionalColorTable
    {
      
        /// <summary>
        /// 選択項目の色
        /// </summary>
        override public Color MenuItemSelected
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        /// <summary>
        /// 選択項目の色(開始)
        /// </summary>
        override public Color MenuItemSelectedGradientBegin
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        /// <summary>
        /// 選択項目の色(終了)
        /// </summary>
        override public Color MenuItemSelectedGradientEnd
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        /// <summary>
        /// Begin, middle and end all return the same colour, so a pressed menu item shows no
        /// gradient.
        /// </summary>
        override public Color MenuItemPressedGradientBegin
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        override public Color MenuItemPressedGradientMiddle
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        override public Color MenuItemPressedGradientEnd
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }

        override public Color SeparatorDark
        {
            get { return GVar.cGUI_COLOR_MENU_DARKGRAY; }
        }
        override public Color SeparatorLight
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }
        override public Color StatusStripGradientBegin
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }
        override public Color StatusStripGradientEnd
        {
            get { return GVar.cGUI_COLOR_MENU_SELECTED_GRAY; }
        }
        /// <summary>
        /// Each getter reads GVar on every call and stores nothing in this class.
        /// </summary>
        override public Color ToolStripBorder
        {
            get { return GVar.cGUI_COLOR_MENU_DARKGRAY; }
        }
        override public Color MenuItemBorder
        {
            get { return GVar.cGUI_COLOR_MENU_DARKGRAY; }
        }
        override public Color MenuBorder
        {
            get { return GVar.cGUI_COLOR_MENU_DARKGRAY; }
        }
    }
}
