/*
 * Runs a wizard that gathers a PCI or PXIe device's IDs, its interrupt and geographical-address
 * register sequences and an output folder, then writes a template-based .inf, a .ini module
 * description and renamed copies of the kernel driver files into that folder.
 * wizard_SelectedPageChanging routes between pages, validates input and moves one shared set of
 * grid TextBlocks between the four step pages, pointing m_stepsBeingEdited at the matching Steps
 * list. Step buttons set m_stepsBeingEdited and m_StepOperation before opening a dialog, and
 * AddStep inserts by those fields. StepToString writes steps out; StringToStep parses them back
 * when an existing .ini is imported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Security.Principal;
using System.Windows.Forms;
using System.Reflection;
using System.Windows.Media;
using System.Collections;
using System.Diagnostics;
using ActiproSoftware.Windows.Controls.Wizard;
using Connectivity.CommonOsAbstractions;

namespace ModularDriverWizard
{

    /// <summary>
    /// Interaction logic for wizardwindows.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        // This matches the ini file grid view rows.
        const int nRows = 8;
        /// <summary>
        /// Number of step rows visible under the header row; AddStep and the scroll helpers use it
        /// to keep the selected step on screen, e.g. seven rows show steps IdxMappedToRow1 through
        /// IdxMappedToRow1 + 6.
        /// </summary>
        const int nDisplayRows = nRows - 1;
        const int nColumns = 6;
        /// <summary>
        /// One TextBlock per grid cell: row 0 holds the header blocks declared in XAML and rows 1
        /// to 7 are created in the constructor. The same body blocks are shared by all four step
        /// grids, so no XAML step grid may have more than nRows rows or nColumns columns, or the
        /// loops that index tb go out of range.
        /// </summary>
        TextBlock[,] tb = new TextBlock[nRows, nColumns];
        /// <summary>
        /// Source files read or copied during file creation; the names carry no directory, so they
        /// resolve against the process's current directory rather than the executable's folder.
        /// </summary>
        string m_templateInfFile = "agPcieDriverTemplate.inf";
        string m_kernelDriverFile = "agModInst.sys";
        string m_kernelDriverFileX64 = "agModInstX64.sys";
        string m_kernelResourcesDll = "agModInstResources.dll";
        /// <summary>
        /// Cleared by the constructor when any source file is missing; while false,
        /// wizard_SelectedPageChanging cancels every page change, forward or back.
        /// </summary>
        private bool FoundPrerequisites = true;
        /// <summary>
        /// Placeholder vendor name and ID: the Vendor ID page refuses to continue while the name
        /// still equals m_defaultVendorName, and cbIsAgilent_Checked restores both when
        /// m_IsForAgilentUsers is false.
        /// </summary>
        private const string m_defaultVendorName = "VendorName";
        private const string m_defaultVendorID = "FFFF";

        /// <summary>
        /// Fixed vendor name and ID that replace and lock the vendor fields when
        /// m_IsForAgilentUsers is true; m_AgilentVendorID is also compared against entered IDs to
        /// raise a warning on the ID pages.
        /// </summary>
        private string m_AgilentVendorName = "Keysight Technologies";
        private string m_AgilentVendorID = "15BC";

        /// <summary>
        /// When true, the vendor fields are locked to the fixed values, Page_SpecifyDevice routing
        /// depends on the interrupt checkboxes, and CreateIniFile leaves out the interrupt
        /// sequences if cbNonDmaIntUsesAgilentRegisters is checked.
        /// </summary>
        private bool m_IsForAgilentUsers = false;


        /// <summary>
        /// Step lists for the four editing pages. m_interruptDetectSteps holds the detect sequence
        /// currently chosen in lbInterruptDetectSequence and is also an element of
        /// m_interruptDetectSequences.
        /// </summary>
        private Steps m_interruptDetectSteps;
        private Steps m_interruptRemoveSteps;
        private Steps m_interruptFailSafeSteps;
        private Steps m_readGeographicAddressSteps;
        /// <summary>
        /// Ordered list of Steps, one per interrupt detect sequence; its index matches the list box
        /// index and the InterruptDetect&lt;n&gt; key written out. The constructor seeds it with
        /// m_interruptDetectSteps, so Sequence 0 exists from the start.
        /// </summary>
        private System.Collections.ArrayList m_interruptDetectSequences;
        /// <summary>
        /// Target list for AddStep, grid clicks and scrolling; set on entering a step page in
        /// wizard_SelectedPageChanging and by every step button handler before a dialog opens.
        /// </summary>
        private Steps m_stepsBeingEdited;
        /// <summary>
        /// Tells AddStep whether to insert after or before the selected step, or to only redraw for
        /// an edit; set together with m_stepsBeingEdited by the button handlers.
        /// </summary>
        private StepOperation m_StepOperation;

        /// <summary>
        /// The user's Documents folder: the default parent of the output folder and the folder
        /// browser's fallback starting point.
        /// </summary>
        private string m_UserDocumentsDir;

        /// <summary>
        /// Every line of the last .ini chosen with the import button; ValidateIniFile scans it for
        /// section headers, and CreateIniFile copies its FunctionList and Type lines whenever it is
        /// not null.
        /// </summary>
        private string[] importedINIFile = null;


        /// <summary>
        /// Subkey and flags fields inserted into every HKR line for the interrupt sequences; each
        /// ends with a comma because lines are built by concatenation, e.g.
        /// HKR,InterruptDetectQuiesce,NumDetectSequences,0x00010000,2.
        /// </summary>
        private string IntSequenceSubkeyString = "InterruptDetectQuiesce,";
        private string RegFlagForString = "0x00010000,";
        /// <summary>
        /// Set when DPInst is launched; while true and the process has not exited, leaving
        /// Page_FilesCreated is refused.
        /// </summary>
        private bool m_DPInstStarted = false;
        /// <summary>
        /// Set by adding the registry value or launching DPInst; decides whether Page_Last shows
        /// the reboot button.
        /// </summary>
        private bool m_AddedRegistryKeyOrRanDPInst = false;

        /// <summary>
        /// Handle of the launched DPInst process, polled with HasExited when leaving
        /// Page_FilesCreated.
        /// </summary>
        private System.Diagnostics.Process pDPInst;

        /// <summary>
        /// Wires control events, creates the four empty step lists with the first detect list as
        /// Sequence 0, reports any missing source file, seeds the output folder and builds the
        /// grid's body cells. An exception anywhere is shown in a message box and construction
        /// stops at that point, leaving the window open with whatever was already set up.
        /// </summary>
        public Window1()
        {
            try
            {
                InitializeComponent();
                tbAgilentConfidential.Visibility = Visibility.Hidden;

                // Set up event handlers.
                wizard.Help += new RoutedEventHandler(wizard_Help);

                wizard.PageSequenceType = WizardPageSequenceType.Stack;

                // The two status-offset handlers fill in the matching enable offset, and the two
                // BAR selection handlers copy the status BAR choice to the enable BAR list.
                mtbInterruptStatusOffset.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbInterruptStatusOffset_TextChanged);
                lbxInterruptStatusBar.SelectionChanged += new SelectionChangedEventHandler(lbxInterruptStatusBar_SelectionChanged);
                mtbDmaInterruptStatusOffset.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbDmaInterruptStatusOffset_TextChanged);
                cbxDmaInterruptStatus.SelectionChanged += new SelectionChangedEventHandler(cbxDmaInterruptStatus_SelectionChanged);
                // Checked and Unchecked share one handler, so the MSI controls are re-evaluated on
                // every change of either interrupt checkbox.
                cbNonDmaInterrupts.Checked += new RoutedEventHandler(cbNonDmaInterrupts_Checked);
                cbNonDmaInterrupts.Unchecked += new RoutedEventHandler(cbNonDmaInterrupts_Checked);
                cbDmaInterrupts.Checked += new RoutedEventHandler(cbDmaInterrupts_Checked);
                cbDmaInterrupts.Unchecked += new RoutedEventHandler(cbDmaInterrupts_Checked);
                cbNonDmaIntUsesAgilentRegisters.Checked += new RoutedEventHandler(cbNonDmaIntUsesAgilentRegisters_Checked);

                // Both transitions of these two checkboxes go to handlers that set the other box
                // to the opposite state, so after any change exactly one of them is checked.
                cbCombinedDmaGpInt.Checked += new RoutedEventHandler(cbCombinedDmaGpInt_Checked);
                cbCombinedDmaGpInt.Unchecked += new RoutedEventHandler(cbCombinedDmaGpInt_Checked);
                cbSeparateDmaInt.Checked += new RoutedEventHandler(cbSeparateDmaInt_Checked);
                cbSeparateDmaInt.Unchecked += new RoutedEventHandler(cbSeparateDmaInt_Checked);

                m_interruptFailSafeSteps = new Steps();
                m_interruptDetectSteps = new Steps();
                m_readGeographicAddressSteps = new Steps();
                m_interruptRemoveSteps = new Steps();

                m_interruptDetectSequences = new System.Collections.ArrayList();
                m_interruptDetectSequences.Add(m_interruptDetectSteps);
                // Selecting a list entry makes that sequence the current detect list and redraws
                // the grid from it.
                lbInterruptDetectSequence.SelectionChanged += new SelectionChangedEventHandler(lbInterruptDetectSequence_SelectionChanged);

                // Start of initializing global file names
                if (!System.IO.File.Exists(m_templateInfFile))
                {
                    // Each missing file gets its own message and clears FoundPrerequisites; the
                    // later checks still run, so every missing file is reported in one pass.
                    FoundPrerequisites = false;
                    System.Windows.Forms.MessageBox.Show(String.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_templateInfFile));
                    Repaint();
                }
                if (!System.IO.File.Exists(m_kernelDriverFile))
                {
                    FoundPrerequisites = false;
                    System.Windows.Forms.MessageBox.Show(String.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelDriverFile));
                    Repaint();
                }

                if (!System.IO.File.Exists(m_kernelDriverFileX64))
                {
                    FoundPrerequisites = false;
                    System.Windows.Forms.MessageBox.Show(String.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelDriverFileX64));
                    Repaint();
                }


                if (!System.IO.File.Exists(m_kernelResourcesDll))
                {
                    FoundPrerequisites = false;
                    System.Windows.Forms.MessageBox.Show(String.Format("Cannot find {0}. Cancel the Wizard and try re-installing Keysight IO Libraries.", m_kernelResourcesDll));
                    Repaint();
                }

                // End of global file name strings

                this.mtbDeviceModelName.TextChanged += new EventHandler<ActiproSoftware.Windows.StringPropertyChangedRoutedEventArgs>(mtbDeviceModelName_TextChanged);
                // All page routing, validation and file creation hang off this event.
                wizard.SelectedPageChanging += new EventHandler<WizardSelectedPageChangeEventArgs>(this.wizard_SelectedPageChanging);

                m_UserDocumentsDir = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                // Default output folder is Documents plus the current prefix;
                // mtbDeviceModelName_TextChanged later replaces just the last part of this path
                // with the new prefix.
                tbDirName.Text = m_UserDocumentsDir + @"\" + mtbFileNamePrefix.Text;
                UpdateStorageLocationPaths();

                // initialize the grid
                tb[0, 0] = this.tbAccess;
                // Row 0 is the XAML header; each body cell below takes its column's header width
                // so the columns line up.
                tb[0, 1] = this.tbWidth;
                tb[0, 2] = this.tbSpace;
                tb[0, 3] = this.tbOffset;
                tb[0, 4] = this.tbMask;
                tb[0, 5] = this.tbValue;
                // Body rows run from 1 to the grid's last row; each cell gets its row's click
                // handler, so a click anywhere in a row selects the step shown there. The bounds
                // come from gridInterruptDetect, and the other step grids reuse these same cells.
                for (int r = 1; r < this.gridInterruptDetect.RowDefinitions.Count; r++)
                {
                    for (int c = 0; c < gridInterruptDetect.ColumnDefinitions.Count; c++)
                    {
                        tb[r, c] = new TextBlock();
                        tb[r, c].Height = this.tbAccess.Height;
                        tb[r, c].Background = Brushes.White;
                        tb[r, c].Width = tb[0, c].Width;
                        if (r == 1)
                        {
                            tb[r, c].MouseLeftButtonDown += Row1_MouseLeftButtonDown;
                        }
                        if (r == 2)
                        {
                            tb[r, c].MouseLeftButtonDown += Row2_MouseLeftButtonDown;
                        }
                        if (r == 3)
                        {
                            tb[r, c].MouseLeftButtonDown += Row3_MouseLeftButtonDown;
                        }
                        if (r == 4)
                        {
                            tb[r, c].MouseLeftButtonDown += Row4_MouseLeftButtonDown;
                        }
                        if (r == 5)
                        {
                            tb[r, c].MouseLeftButtonDown += Row5_MouseLeftButtonDown;
                        }
                        if (r == 6)
                        {
                            tb[r, c].MouseLeftButtonDown += Row6_MouseLeftButtonDown;
                        }

                        if (r == 7)
                        {
                            tb[r, c].MouseLeftButtonDown += Row7_MouseLeftButtonDown;
                        }

                        // Grid.Row and Grid.Column are attached properties stored on the cell, so
                        // they still apply after PopulateGrid adds the cell to a different grid.
                        Grid.SetRow(tb[r, c], r);
                        Grid.SetColumn(tb[r, c], c);
                    }
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
            }
        }


        #region utilities
        /// <summary>
        /// Returns whether the current Windows identity is in the built-in Administrators role; the
        /// Welcome page refuses to advance when it is not.
        /// </summary>
        internal bool IsRunAsAdmin()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(id);
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }


        /// <summary>
        /// Opens the help topic for the current page by matching the page's Name exactly; a page
        /// not listed gets no help, topic names use %20 for spaces, and the control argument passed
        /// to WizardHelp.ShowHelp is null.
        /// </summary>
        private void wizard_Help(object sender, RoutedEventArgs e)
        {
            WizardPage page = this.wizard.SelectedPage;
            System.Windows.Forms.Control control = null;
            WizardHelp wizHelp = new WizardHelp();

            if (page.Name == "Page_Welcome")
            {
                wizHelp.ShowHelp(control, "Welcome.htm");
            }
            else if (page.Name == "Page_SpecifyInterruptRegisterType")
            {
                wizHelp.ShowHelp(control, "Specify%20Interrupt%20Register%20Type.htm");
            }
            else if (page.Name == "Page_SpecifyDevice")
            {
                wizHelp.ShowHelp(control, "Specify%20Hardware.htm");
            }
            else if (page.Name == "Page_VendorID_DeviceID")
            {
                wizHelp.ShowHelp(control, "Enter%20Vendor%20and%20Device%20Information.htm");
            }
            else if (page.Name == "Page_Subsystem_VendorID_Subsystem_ID")
            {
                wizHelp.ShowHelp(control, "Enter%20Subsystem%20Vendor%20ID%20and%20Subsystem%20ID%20Information.htm");
            }
            else if (page.Name == "Page_SpecifyAcrLocation")
            {
                wizHelp.ShowHelp(control, "Specify%20Signature%20ACR%20Location.htm");
            }
            else if (page.Name == "Page_AgilentDma")
            {
                wizHelp.ShowHelp(control, "Agilent%20DMA.htm");
            }
            else if (page.Name == "Page_PerChannelDmaInfo")
            {
                wizHelp.ShowHelp(control, "Enter%20DMA%20Channel%20Information.htm");
            }
            else if (page.Name == "Page_UsesAgilentInterruptStatus")
            {
                wizHelp.ShowHelp(control, "Agilent%20Device%20Interrupt%20Handling.htm");
            }
            else if (page.Name == "Page_InterruptDetect")
            {
                wizHelp.ShowHelp(control, "Interrupt%20Detection.htm");
            }
            else if (page.Name == "Page_InterruptRemove")
            {
                wizHelp.ShowHelp(control, "Interrupt%20Removal.htm");
            }
            else if (page.Name == "Page_InterruptFailSafe")
            {
                wizHelp.ShowHelp(control, "Interrupt%20Disable.htm");
            }
            else if (page.Name == "Page_GeographicalAddress")
            {
                wizHelp.ShowHelp(control, "PXIe%20Read%20Geographical%20Address%20Step.htm");
            }
            else if (page.Name == "Page_ModelNameAndPath")
            {
                wizHelp.ShowHelp(control, "Enter%20Model%20Name%20and%20Path.htm");
            }
            else if (page.Name == "Page_FilesCreated")
            {
                wizHelp.ShowHelp(control, "Files%20Created.htm");
            }
            else if (page.Name == "Page_Last")
            {
                wizHelp.ShowHelp(control, "Wizard%20Completed.htm");
            }
        }

        /// <summary>
        /// Derives the output .inf and .ini names from the prefix, e.g. prefix ABC gives ABC.inf
        /// and ABC.ini.
        /// </summary>
        private void UpdateStorageLocationPaths()
        {
            this.tbNewInfName.Text = mtbFileNamePrefix.Text + ".inf";
            this.tbNewIniName.Text = mtbFileNamePrefix.Text + ".ini";
        }

        /// <summary>
        /// Mirrors the trimmed model name into the file prefix and swaps the last part of the
        /// output folder for it, e.g. folder C:\Work\Old with model ABC becomes C:\Work\ABC. Folder
        /// text with no backslash is left unchanged. Because the last part is always replaced, a
        /// folder picked with Browse is renamed on the next model-name edit.
        /// </summary>
        private void mtbDeviceModelName_TextChanged(object sender, RoutedEventArgs e)
        {
            this.mtbFileNamePrefix.Text = mtbDeviceModelName.Text.Trim();
            int lastIndexPathSeparator = this.tbDirName.Text.LastIndexOf('\\');
            if (lastIndexPathSeparator >= 0)
            {
                string NewDir = this.tbDirName.Text.Substring(0, lastIndexPathSeparator);
                NewDir += "\\";
                NewDir += this.mtbFileNamePrefix.Text;
                this.tbDirName.Text = NewDir;
            }
            UpdateStorageLocationPaths();
        }

        /// <summary>
        /// Makes the list box's sequence the current detect list and the editing target, then
        /// redraws the grid. A cleared selection (index -1) is forced back to Sequence 0. prevSteps
        /// and m_interruptDetectSteps come from the same index, so the grid shows the newly
        /// selected sequence.
        /// </summary>
        private void lbInterruptDetectSequence_SelectionChanged(object sender, RoutedEventArgs e)
        {
            int i = lbInterruptDetectSequence.SelectedIndex;
            if (i < 0)
            {
                i = 0;
                lbInterruptDetectSequence.SelectedIndex = 0;
            }
            Steps prevSteps = (Steps)m_interruptDetectSequences[i];
            m_interruptDetectSteps = (Steps)m_interruptDetectSequences[lbInterruptDetectSequence.SelectedIndex];
            m_stepsBeingEdited = m_interruptDetectSteps;
            UpdateGridTextBlocks(prevSteps);
        }

        /// <summary>
        /// Checks the model name and output folder before any file is written: the name must have
        /// no invalid file-name characters, the folder is created if absent, old .inf and .ini
        /// files there are deleted, and a probe .inf is written and removed. Each failure shows a
        /// message and returns false, which keeps the user on the model-name page.
        /// </summary>
        private bool ValidateModelNameAndPath()
        {
            // Check that ModelName does not have illegal file name characters.
            string DeviceModelName = mtbDeviceModelName.Text.Trim();
            // The model name becomes every output file's prefix, so each character from
            // Path.GetInvalidFileNameChars is tested; only the first offending one is reported.
            char[] illegalChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < illegalChars.Length; i++)
            {
                if (DeviceModelName.Contains(illegalChars[i]))
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("ModuleName \"{0}\" has illegal character:{1}", DeviceModelName, illegalChars[i]));
                    Repaint();
                    return false;
                }
            }

            // confirm that directory exists, and create it if necessary.
            if (!System.IO.Directory.Exists(tbDirName.Text))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(tbDirName.Text);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} trying to create directory {1}.", e.Message, tbDirName.Text));
                    Repaint();
                    return false;
                }
            }
            // confirm that file(s) are accessible (not read-only)
            string NewInfName = tbDirName.Text + @"\" + tbNewInfName.Text;
            // Existing output files are deleted here so a read-only or locked file is caught while
            // the user can still change the folder or name.
            if (System.IO.File.Exists(NewInfName))
            {
                try
                {
                    System.IO.File.Delete(NewInfName);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} trying to delete file {1}.", e.Message, NewInfName));
                    Repaint();
                    return false;
                }
            }
            string NewIniFileName = tbDirName.Text + @"\" + tbNewIniName.Text;
            if (System.IO.File.Exists(NewIniFileName))
            {
                try
                {
                    System.IO.File.Delete(NewIniFileName);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} trying to delete file {1}.", e.Message, NewIniFileName));
                    Repaint();
                    return false;
                }
            }
            StreamWriter outputStream;
            try
            {
                // Writes three comment lines to the .inf path and deletes the file again; an
                // exception from either step shows that the folder cannot take the real files.
                outputStream = new StreamWriter(tbDirName.Text + @"\" + tbNewInfName.Text);

                if (outputStream == null)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("Error creating file {0}.", tbNewInfName.Text));
                    Repaint();
                    return false;
                }
                outputStream.WriteLine("; This is an Keysight IO Libraries Driver Wizard created file.");
                outputStream.WriteLine("; It is an INF file used to associate the kernel driver with a module or chassis.");
                outputStream.WriteLine("; ");
                outputStream.Close();
                System.IO.File.Delete(tbDirName.Text + @"\" + tbNewInfName.Text);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} creating file {1}.", e.Message, tbNewInfName.Text));
                Repaint();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the shared body TextBlocks from grid. It must run on the old page's grid before
        /// PopulateGrid adds the same cells to the new one, since a WPF element can have only one
        /// logical parent.
        /// </summary>
        private void DepopulateGrid(Grid grid)
        {
            for (int r = 1; r < grid.RowDefinitions.Count; r++)
            {
                for (int c = 0; c < grid.ColumnDefinitions.Count; c++)
                {
                    grid.Children.Remove(tb[r, c]);
                }
            }
        }

        /// <summary>
        /// Adds the shared body TextBlocks to grid; the loops use this grid's own row and column
        /// counts, so each step grid needs no more rows or columns than tb holds.
        /// </summary>
        private void PopulateGrid(Grid grid)
        {
            for (int r = 1; r < grid.RowDefinitions.Count; r++)
            {
                for (int c = 0; c < grid.ColumnDefinitions.Count; c++)
                {
                    grid.Children.Add(tb[r, c]);
                }
            }
        }
        #endregion

        #region 'Steps' user interface
        /// <summary>
        /// Prefixes non-empty text with 0x for display, e.g. FF becomes 0xFF; null and empty are
        /// returned unchanged so blank fields stay blank.
        /// </summary>
        private string AddHexPrefix(string s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return s;
            }
            if (s.Length == 0)
            {
                return s;
            }
            return "0x" + s;
        }

        /// <summary>
        /// Names the address space for the grid: 0 to 5 give BAR0 to BAR5, and any larger number
        /// gives CFG, matching StringToStep, which stores configuration space as 6.
        /// </summary>
        private string BarNumToString(int barNum)
        {
            if (barNum <= 5)
            {
                return String.Format("BAR{0:D}", barNum);
            }
            return "CFG";
        }
        /// <summary>
        /// Redraws the seven body rows from steps, starting at steps.IdxMappedToRow1 and
        /// highlighting steps.SelectedMapIdx. It writes to the shared tb cells, so the result shows
        /// on whichever grid currently holds them.
        /// </summary>
        public void UpdateGridTextBlocks(Steps steps)
        {
            ArrayList ar = steps.ArrayList;
            for (int displayRow = 1; displayRow < nRows; displayRow++)
            {
                SequenceStep ss;
                // Rows past the end of the list are blanked and unhighlighted; e.g. with 3 steps
                // and IdxMappedToRow1 = 0, rows 4 to 7 are empty.
                if (steps.IdxMappedToRow1 + displayRow - 1 >= ar.Count)
                {
                    tb[displayRow, 0].Text = null;
                    tb[displayRow, 1].Text = null;
                    tb[displayRow, 2].Text = null;
                    tb[displayRow, 3].Text = null;
                    tb[displayRow, 4].Text = null;
                    tb[displayRow, 5].Text = null;

                    for (int dispCol = 0; dispCol < nColumns; dispCol++)
                    {
                        tb[displayRow, dispCol].Foreground = Brushes.Black;
                        tb[displayRow, dispCol].Background = Brushes.White;
                    }
                }
                else
                {
                    // Display row r shows step IdxMappedToRow1 + r - 1, e.g. with IdxMappedToRow1
                    // = 2, row 1 shows step 2 and row 7 shows step 8.
                    ss = (SequenceStep)ar[steps.IdxMappedToRow1 + displayRow - 1];
                    if (ss != null)
                    {
                        tb[displayRow, 0].Text = ss.AccessString;
                        tb[displayRow, 1].Text = ss.DataWidth.ToString();
                        tb[displayRow, 2].Text = BarNumToString(ss.BarNum);
                        tb[displayRow, 3].Text = AddHexPrefix(ss.ByteOffset);
                        tb[displayRow, 4].Text = AddHexPrefix(ss.MaskString);
                        tb[displayRow, 5].Text = AddHexPrefix(ss.ValueString);
                        // Only the selected step is drawn white on dark blue; every other row is
                        // reset to black on white so an earlier highlight does not linger.
                        if (steps.SelectedMapIdx == steps.IdxMappedToRow1 + displayRow - 1)
                        {
                            for (int dispCol = 0; dispCol < nColumns; dispCol++)
                            {
                                tb[displayRow, dispCol].Foreground = Brushes.White;
                                tb[displayRow, dispCol].Background = Brushes.DarkBlue;
                            }
                        }
                        else
                        {
                            for (int dispCol = 0; dispCol < nColumns; dispCol++)
                            {
                                tb[displayRow, dispCol].Foreground = Brushes.Black;
                                tb[displayRow, dispCol].Background = Brushes.White;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts newStep into m_stepsBeingEdited according to m_StepOperation and redraws. Into
        /// an empty list the step is always added at index 0 and selected, whatever the operation;
        /// for EditStep on a non-empty list nothing is inserted and only the grid is redrawn.
        /// </summary>
        public void AddStep(SequenceStep newStep)
        {
            ArrayList ar = null;
            Steps steps;
            int selectedAr;

            steps = m_stepsBeingEdited;
            ar = steps.ArrayList;
            selectedAr = steps.SelectedMapIdx;

            if (ar.Count == 0)
            {
                ar.Add(newStep);
                steps.IdxMappedToRow1 = 0;
                steps.SelectedMapIdx = 0;
            }

            else if (m_StepOperation == StepOperation.AddStepAfter)
            {
                // Inserts after the selected step, moves the selection onto the new step and
                // scrolls one row if it would fall below the last visible row. E.g. SelectedMapIdx
                // 6 and IdxMappedToRow1 0: the step goes to index 7, selection becomes 7,
                // firstSelectableMaxIdx = 7 - 6 = 1, so IdxMappedToRow1 becomes 1 and rows show
                // steps 1 to 7 with the new one at the bottom.
                ar.Insert(selectedAr + 1, newStep);
                steps.SelectedMapIdx++;
                int firstSelectableMaxIdx = steps.SelectedMapIdx - (nDisplayRows - 1);
                if (steps.IdxMappedToRow1 < firstSelectableMaxIdx)
                {
                    steps.IdxMappedToRow1++;
                }
            }
            else if (m_StepOperation == StepOperation.AddStepBefore)
            {
                // Inserts at the selected index, pushing the selected step down; SelectedMapIdx is
                // unchanged, so the highlight lands on the new step. With no selection (-1) the
                // step goes to index 0 and nothing is selected.
                ar.Insert(Math.Max(selectedAr, 0), newStep);
            }
            UpdateGridTextBlocks(steps);
        }

        /// <summary>
        /// Returns the text after the first X in either case, e.g. 0x1F or 0X1F gives 1F; text with
        /// no X is returned unchanged, so bare hex passes through.
        /// </summary>
        private string StripLeadingHexFormat(string s)
        {
            int hexIdx = s.ToUpper().IndexOf("X");
            if (hexIdx >= 0)
            {
                return s.Substring(hexIdx + 1);
            }
            return s;
        }

        /// <summary>
        /// Parses one step in the form StepToString writes into step, returning false after a
        /// message on the first bad token. E.g. 'c32  bar2 0x10 0xff 0x1' becomes C32 BAR2 0X10
        /// 0XFF 0X1: a Compare of width 32 on BAR2 with offset 10, mask FF and compare value 1.
        /// IsGeoAddrStep decides whether M means a masked geographical-address read or a masked
        /// read-write, since StepToString writes both as M.
        /// </summary>
        private bool StringToStep(string sStep, SequenceStep step, bool IsGeoAddrStep)
        {
            int i = 0;

            // Runs of whitespace become one space so Split(' ') yields one token per field;
            // callers trim first, because a leading space would leave an empty first token.
            Regex regex = new Regex(@"\s+");
            sStep = regex.Replace(sStep, @" ");
            sStep = sStep.ToUpper();
            string[] tokens = sStep.Split(' ');
            for (int token = 0; token < tokens.Length; token++)
            {
                string t = tokens[token];
                i = 0;
                // The first token is one access letter followed by the width, e.g. W16: R, W, C, M
                // and N pick the access type and 8, 16, 32 or 64 the data width. Any characters
                // after the width digits are ignored.
                if (token == 0)
                {
                    // tokens[0] has AccessType and DataWidth
                    if (t[i] == 'R')
                    {
                        step.AccessType = SequenceStepAccessType.Read;
                    }
                    else if (t[i] == 'W')
                    {
                        step.AccessType = SequenceStepAccessType.Write;
                    }
                    else if (t[i] == 'C')
                    {
                        step.AccessType = SequenceStepAccessType.Compare;
                    }
                    else if (t[i] == 'M')
                    {
                        if (IsGeoAddrStep)
                        {
                            step.AccessType = SequenceStepAccessType.MaskedReadOfGeoAddr;
                        }
                        else
                        {
                            step.AccessType = SequenceStepAccessType.MaskedRW;
                        }
                    }
                    else if (t[i] == 'N')
                    {
                        step.AccessType = SequenceStepAccessType.NotEqualsCompare;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(String.Format("Unrecognized AccessType: {0}, step:{1}", t[i], sStep));
                        return false;
                    }
                    i++;
                    if (t[i] == '8')
                    {
                        step.DataWidth = 8;
                        i++;
                    }
                    else if ((t[i] == '1') && (t[i + 1] == '6'))
                    {
                        step.DataWidth = 16;
                        i = i + 2;

                    }
                    else if ((t[i] == '3') && (t[i + 1] == '2'))
                    {
                        step.DataWidth = 32;
                        i = i + 2;

                    }
                    else if ((t[i] == '6') && (t[i + 1] == '4'))
                    {
                        step.DataWidth = 64;
                        i = i + 2;

                    }
                    else
                    {
                        System.Windows.MessageBox.Show(String.Format("Unrecognized Data Width in .INI file step: {0}", sStep));
                        return false;
                    }
                }
                else if (token == 1)
                { // tokens[1] has address space
                    // The address-space token must be exactly BAR0 to BAR5 or CFG; CFG is stored
                    // as BarNum 6, which StepToString and BarNumToString turn back into CFG.
                    if (t == "BAR0")
                    {
                        step.BarNum = 0;
                    }
                    else if (t == "BAR1")
                    {
                        step.BarNum = 1;
                    }
                    else if (t == "BAR2")
                    {
                        step.BarNum = 2;
                    }
                    else if (t == "BAR3")
                    {
                        step.BarNum = 3;
                    }
                    else if (t == "BAR4")
                    {
                        step.BarNum = 4;
                    }
                    else if (t == "BAR5")
                    {
                        step.BarNum = 5;
                    }
                    else if (t == "CFG")
                    {
                        step.BarNum = 6;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(String.Format("Unrecognized Address Space in .INI file step:{0}", sStep));
                        return false;
                    }
                }
                else if (token == 2)
                { // tokens[2] has byte offset
                    // The offset is kept as bare hex text without 0x, e.g. 0X500 becomes 500;
                    // StepToString adds the 0x back when writing.
                    step.ByteOffset = StripLeadingHexFormat(t);
                }
                else if (token == 3)
                { // tokens[3] has AndMask or CompareValue or Geo value with write step
                    // Token 3 is the mask for Compare, NotEqualsCompare, MaskedRW and masked
                    // geographical reads, but the written value for Write; a Read step with a
                    // fourth token is rejected.
                    if (step.AccessType == SequenceStepAccessType.Compare)
                    {
                        step.StaticMask = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.Write)
                    {
                        step.WriteCompareValue = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
                    {
                        step.StaticMask = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
                    {
                        step.StaticMask = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.MaskedRW)
                    {
                        step.StaticMask = StripLeadingHexFormat(t);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(String.Format("Too many parameters in .INI file step:{0}", sStep));
                        return false;
                    }
                }
                else if (token == 4)
                { // tokens[4] has CompareValue
                    // Token 4 is the compare or merge value for the four masked types; Read and
                    // Write steps with a fifth token are rejected.
                    if (step.AccessType == SequenceStepAccessType.Compare)
                    {
                        step.WriteCompareValue = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
                    {
                        step.WriteCompareValue = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
                    {
                        step.WriteCompareValue = StripLeadingHexFormat(t);
                    }
                    else if (step.AccessType == SequenceStepAccessType.MaskedRW)
                    {
                        step.WriteCompareValue = StripLeadingHexFormat(t);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(String.Format("Too many parameters in .INI file step:{0}", sStep));
                        return false;
                    }
                }
                else
                {
                    // A sixth token is always rejected, so a step has at most five fields.
                    System.Windows.MessageBox.Show(String.Format("Too many parameters in .INI file step:{0}", sStep));
                    return false;
                }
            }
            // Reaching here means every present token parsed; missing trailing tokens are not an
            // error, so R32 BAR0 alone is accepted and leaves ByteOffset as it was.
            return true;
        }

        /// <summary>
        /// Serializes step in the .ini and .inf form, ending with a semicolon, e.g. a Read gives
        /// R32 BAR0 0x500; and a Compare with a static mask gives C32 BAR0 0x504 0xFF 0x1;. Offset,
        /// mask and value are each written after a literal 0x.
        /// </summary>
        private string StepToString(SequenceStep step)
        {
            string s = "";
            if (step.AccessType == SequenceStepAccessType.Read)
            {
                s = "R";
            }
            else if (step.AccessType == SequenceStepAccessType.Write)
            {
                s = "W";
            }
            else if (step.AccessType == SequenceStepAccessType.Compare)
            {
                s = "C";
            }
            else if (step.AccessType == SequenceStepAccessType.NotEqualsCompare)
            {
                s = "N";
            }
            else if (step.AccessType == SequenceStepAccessType.MaskedRW)
            {
                s = "M";
            }
            else if (step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
            {
                s = "M";
            }
            // The width follows the access letter with no space, e.g. R plus 32 gives R32.
            s += step.DataWidth.ToString();
            s += " ";
            if (step.BarNum == 6)
            {
                // Configuration space
                s += "CFG";
            }
            else
            {
                s = s + "BAR" + step.BarNum.ToString();
            }
            s += " 0x";
            s += step.ByteOffset;
            // Only the masked and compare types carry a mask field; Read and Write steps have
            // none.
            if (step.AccessType == SequenceStepAccessType.MaskedRW ||
                step.AccessType == SequenceStepAccessType.Compare ||
                step.AccessType == SequenceStepAccessType.NotEqualsCompare ||
                step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
            {
                // A static mask is written as hex; otherwise the mask is written as M@BAR<n>
                // 0x<offset>, naming the register the mask comes from, e.g. C32 BAR0 0x10 M@BAR1
                // 0x20 0x1;.
                if (step.UseStaticMask == true)
                {
                    s += " 0x";
                    s += step.StaticMask;
                }
                else
                {
                    s += " ";
                    s = s + "M@BAR" + step.DynamicMaskBarNum.ToString();
                    s += " 0x";
                    s += step.DynamicMaskOffset;
                }
            }
            // Every type except Read ends with the written or compared value.
            if (step.AccessType == SequenceStepAccessType.Write ||
                step.AccessType == SequenceStepAccessType.MaskedRW ||
                step.AccessType == SequenceStepAccessType.Compare ||
                step.AccessType == SequenceStepAccessType.NotEqualsCompare ||
                step.AccessType == SequenceStepAccessType.MaskedReadOfGeoAddr)
            {
                s += " 0x";
                s += step.WriteCompareValue;
            }
            s += ";";
            return s;
        }

        /// <summary>
        /// Copies agModInst.sys and agModInstX64.sys into the output folder as &lt;prefix&gt;.sys
        /// and &lt;prefix&gt;X64.sys. An existing target is replaced unless the output folder is
        /// the executable's folder and the prefix is agModInst, where the target carries the
        /// installed file's own name and is left alone. A failure shows a message and returns
        /// false.
        /// </summary>
        private bool CreateKernelDriverSysFile()
        {
            string newKernelDriverName;

            // Add the kernel driver
            // "agModInst.sys already exists; don't overwrite it with itself.
            string agInstalledExe = Assembly.GetExecutingAssembly().Location;
            string agInstallDir = System.IO.Path.GetDirectoryName(agInstalledExe);
            newKernelDriverName = tbDirName.Text;
            newKernelDriverName = newKernelDriverName + @"\" + mtbFileNamePrefix.Text + ".sys";

            try
            {
                if (File.Exists(newKernelDriverName))
                {
                    if ((agInstallDir != tbDirName.Text) || (mtbFileNamePrefix.Text != "agModInst"))
                    {
                        File.Delete(newKernelDriverName); System.IO.File.Copy(m_kernelDriverFile, newKernelDriverName);
                    }

                }
                else
                {
                    System.IO.File.Copy(m_kernelDriverFile, newKernelDriverName);
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} creating {1}", e.Message, newKernelDriverName)); Repaint();
                return false;
            }

            // Same rule for the 64-bit driver; with prefix agModInst the target is
            // agModInstX64.sys, the 64-bit source's own name.
            newKernelDriverName = tbDirName.Text;
            newKernelDriverName = newKernelDriverName + @"\" + mtbFileNamePrefix.Text + "X64.sys";
            try
            {
                if (File.Exists(newKernelDriverName))
                {
                    if ((agInstallDir != tbDirName.Text) || (mtbFileNamePrefix.Text != "agModInst"))
                    {
                        File.Delete(newKernelDriverName); System.IO.File.Copy(m_kernelDriverFileX64, newKernelDriverName);
                    }

                }
                else
                {
                    System.IO.File.Copy(m_kernelDriverFileX64, newKernelDriverName);
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} creating {1}", e.Message, newKernelDriverName)); Repaint();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies agModInstResources.dll to &lt;prefix&gt;Resources.dll in the output folder.
        /// Unlike the .sys copies, an existing target is kept whenever the output folder is the
        /// executable's folder, whatever the prefix.
        /// </summary>
        private bool CreateKernelDriverResourcesDll()
        {
            string newDllName;

            // Add the kernel resources DLL
            // If it already exists in the install directory, don't overwrite it with itself.
            string agInstalledExe = Assembly.GetExecutingAssembly().Location;
            string agInstallDir = System.IO.Path.GetDirectoryName(agInstalledExe);
            newDllName = tbDirName.Text;
            newDllName = newDllName + @"\" + mtbFileNamePrefix.Text + "Resources.dll";

            try
            {
                if (File.Exists(newDllName))
                {
                    if (agInstallDir != tbDirName.Text)
                    {
                        File.Delete(newDllName); System.IO.File.Copy(m_kernelResourcesDll, newDllName);
                    }

                }
                else
                {
                    System.IO.File.Copy(m_kernelResourcesDll, newDllName);
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Exception {0} creating {1}", e.Message, newDllName)); Repaint();
                return false;
            }


            return true;
        }


        /// <summary>
        /// Writes the interrupt sequences as HKR lines under the InterruptDetectQuiesce subkey: the
        /// sequence count, one InterruptDetect&lt;n&gt; line per sequence in list order, then
        /// InterruptQuiesce and EmergencyDisarm. An empty step list still produces a line with an
        /// empty quoted string.
        /// </summary>
        private void AddInterruptSequencesToInfFile(StreamWriter sw)
        {
            string s;

            // Start of write software key's 'NumDetectSequences'
            s = "HKR,";
            s += IntSequenceSubkeyString;
            s += "NumDetectSequences,";
            s += RegFlagForString;
            s += m_interruptDetectSequences.Count.ToString();
            sw.WriteLine(s);
            // End of write software key's 'NumDetectSequences'

            // Start of write software key's 'InterruptDetect<n>'
            for (int idx = 0; idx < m_interruptDetectSequences.Count; idx++)
            {
                // Steps are joined with nothing between them beyond each step's own semicolon,
                // e.g. HKR,InterruptDetectQuiesce,InterruptDetect0,0x00010000,"R32 BAR0 0x500;C32
                // BAR0 0x504 0xFF 0x1;".
                s = "HKR,";
                s += IntSequenceSubkeyString;
                s += "InterruptDetect" + idx.ToString() + ",";
                s += RegFlagForString;
                s += "\"";
                Steps steps = (Steps)m_interruptDetectSequences[idx];
                for (int i = 0; i < steps.ArrayList.Count; i++)
                {
                    SequenceStep ss = (SequenceStep)steps.ArrayList[i];
                    s += StepToString(ss);
                }
                s += "\"";
                sw.WriteLine(s);
            }
            // End of write software key's 'InterruptDetect<n>'

            // Start of write software key's 'InterruptQuiesce'
            s = "HKR,";
            // The quiesce line takes its steps from m_interruptRemoveSteps, the list edited on
            // Page_InterruptRemove.
            s += IntSequenceSubkeyString;
            s += "InterruptQuiesce,";
            s += RegFlagForString;
            s += "\"";
            Steps removeSteps = m_interruptRemoveSteps;
            for (int i = 0; i < removeSteps.ArrayList.Count; i++)
            {
                SequenceStep ss = (SequenceStep)removeSteps.ArrayList[i];
                s += StepToString(ss);
            }
            s += "\"";
            sw.WriteLine(s);
            // End of write software key's 'InterruptQuiesce'

            // Start of write software key's 'EmergencyDisarm'
            s = "HKR,";
            // EmergencyDisarm takes its steps from m_interruptFailSafeSteps, the list edited on
            // Page_InterruptFailSafe.
            s += IntSequenceSubkeyString;
            s += "EmergencyDisarm,";
            s += RegFlagForString;
            s += "\"";
            Steps failSafeSteps = m_interruptFailSafeSteps;
            for (int i = 0; i < failSafeSteps.ArrayList.Count; i++)
            {
                SequenceStep ss = (SequenceStep)failSafeSteps.ArrayList[i];
                s += StepToString(ss);
            }
            s += "\"";
            sw.WriteLine(s);
            // End of write software key's 'EmergencyDisarm'
        }
        /// <summary>
        /// Writes the output in the order .inf, .ini, kernel drivers, resources DLL, and stops at
        /// the first step that returns false; files already written stay on disk. Exceptions from
        /// CreateDirectory or the writers are not caught here and reach the catch in
        /// wizard_SelectedPageChanging.
        /// </summary>
        private bool CreateFiles()
        {
            if (!System.IO.Directory.Exists(tbDirName.Text))
            {
                System.IO.Directory.CreateDirectory(tbDirName.Text);
            }

            // Create .inf file
            if (!CreateInfFile())
            {
                return false;
            }


            // Create .ini file
            if (!CreateIniFile())
            {
                return false;
            }

            // Add the kernel driver
            if (!CreateKernelDriverSysFile())
            {
                return false;
            }

            // Add the kernel resources DLL
            if (!CreateKernelDriverResourcesDll())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the device-specific HKR lines at the point CreateInfFile chooses: the interrupt
        /// sequences when non-DMA interrupts are checked, and a PXIeSlotDetect line under a
        /// GeographicalAddress subkey when the device has geographical-address lines.
        /// </summary>
        private void AddKeys(StreamReader sr, StreamWriter sw)
        {
            System.Nullable<bool> b = cbNonDmaInterrupts.IsChecked;
            if (((bool)b) && (b.HasValue))
            {
                AddInterruptSequencesToInfFile(sw);
            }

            // The geographical-address line uses the same quoted, semicolon-joined step format as
            // the interrupt lines, e.g. HKR,GeographicalAddress,PXIeSlotDetect,0x00010000,"M32
            // BAR0 0x10 0xF 0x0;".
            System.Nullable<bool> geob = cbDevHasGeoAddrLines.IsChecked;
            if (((bool)geob) && (geob.HasValue))
            {
                string s = "HKR,";

                s += "GeographicalAddress,";
                s += "PXIeSlotDetect,";
                s += RegFlagForString;
                s += "\"";
                Steps steps = m_readGeographicAddressSteps;
                for (int i = 0; i < steps.ArrayList.Count; i++)
                {
                    SequenceStep ss = (SequenceStep)steps.ArrayList[i];
                    s += StepToString(ss);
                }
                s += "\"";
                sw.WriteLine(s);
            }
        }

        /// <summary>
        /// Copies the template .inf line by line into the output folder, rewriting the lines it
        /// recognizes: the model and prefix placeholders, the hardware ID line, vendor name, class
        /// name, DriverVer and the two class GUID lines. Extra registry lines are inserted right
        /// after the security line. Open or write failures throw and reach the page-change
        /// handler's catch.
        /// </summary>
        private bool CreateInfFile()
        {
            int idx;
            StreamReader sr = new StreamReader(m_templateInfFile);
            if (sr == null)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Error opening file {0}.", m_templateInfFile));
                Repaint();
                return false;
            }
            // The StreamWriter constructor overwrites any existing file at this path.
            StreamWriter sw = new StreamWriter(tbDirName.Text + @"\" + tbNewInfName.Text);
            if (sw == null)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Error creating file {0}.", tbNewInfName.Text));
                Repaint();
                return false;
            }

            sw.WriteLine("; This file was created by the Keysight Modular Driver Wizard.");
            sw.WriteLine("; ");


            string s, s2;
            // Template markers: the first two are replaced anywhere in a line, the others identify
            // whole lines to rewrite. Matching is exact and case-sensitive, so any change to these
            // template lines stops their rewrite.
            string searchForModelName = "agModelNameGoesHere";
            string searchForInstall = "agFileNamePrefixGoesHere";
            string searchForModel = @"%AgModInst% = AgInstall,PCI\VEN_15bc&DEV_1237";
            string searchForVendor = @"Vendor      = ""Keysight Technologies""";
            string searchForAgSignedClassName = @"AgClassName  = ""Keysight Modular Hardware""";
            string searchForDriverVer = @"DriverVer = ";
            string searchForSecurity = @"HKR,,Security,,%AgSecDesc%";

            // The template's class GUID lines are matched only at line start and replaced by fixed
            // lines carrying a different GUID.
            string agClassGuidString = @"ClassGuid = {4F9D39F3-40FD-4915-8A1F-30C8A785A51C}";
            string agAgClassGuidString = @"AgClassGuid  = ""{4F9D39F3-40FD-4915-8A1F-30C8A785A51C}""";

            s = sr.ReadLine();
            while (s != null)
            {
                // The security line is written as is, then any MSI lines and the AddKeys output
                // follow it directly, placing these keys in the same section. The next template
                // line is then read and processed normally; if the template ends there, the method
                // returns early.
                if (s.IndexOf(searchForSecurity) >= 0)
                {
                    sw.WriteLine(s);
                    // MSI keys are written only while the MSI choice is enabled, which
                    // EnableSpecificatiionOfMSI ties to the interrupt checkboxes, and its first
                    // item is not the one selected.
                    if ((rblMsiInterrupt.IsEnabled) && (rblMsiInterrupt.SelectedIndex != 0))
                    {
                        // Specify that Agent Server supports MSI's
                        sw.WriteLine("HKR, Interrupt Management,, 0x00000010");
                        sw.WriteLine("HKR, Interrupt Management\\MessageSignaledInterruptProperties,,0x00000010");
                        sw.WriteLine("HKR, Interrupt Management\\MessageSignaledInterruptProperties, MSISupported, 0x00010001, 1");
                    }
                    AddKeys(sr, sw);
                    s = sr.ReadLine();
                    if (s == null)
                    {
                        sr.Close();
                        sw.Close();
                        return true;
                    }
                }

                // Both placeholders are replaced in every line before the whole-line matches
                // below, so those matches see the substituted text.
                s2 = s.Replace(searchForModelName, mtbDeviceModelName.Text);
                s = s2;

                s2 = s.Replace(searchForInstall, mtbFileNamePrefix.Text);
                s = s2;

                // Rebuilds the hardware ID: text before 15bc&DEV_1237 is kept and the rest of the
                // template line is dropped. With vendor ABCD, device 1234, subsystem ID 5678,
                // subsystem vendor 9ABC, revision 01 and subsystem info checked, the ID ends
                // VEN_ABCD&DEV_1234&SUBSYS_56789ABC&REV_01, written by the shared WriteLine below.
                if (s.IndexOf(searchForModel) >= 0)
                {
                    idx = s.IndexOf("15bc&DEV_1237");
                    s2 = s.Substring(0, idx);
                    s2 += mtbVendorID.Text;
                    s2 += "&DEV_";
                    s2 += mtbDeviceID.Text;
                    System.Nullable<bool> b = cbUseSubsystemInfo.IsChecked;
                    if (((bool)b) && (b.HasValue))
                    {
                        s2 += "&SUBSYS_";
                        s2 += mtbSubsystemID.Text;
                        s2 += mtbSubVendorID.Text;
                        s2 += "&REV_";
                        s2 += mtbRevisionID.Text;

                    }
                    else
                    {
                        // Without subsystem info, a line with SUBSYS_00000000 and the revision is
                        // written here, and the shared WriteLine below then writes the
                        // vendor-and-device-only form too, so two model lines result.
                        sw.WriteLine(s2 + "&SUBSYS_00000000&REV_" + mtbRevisionID.Text);
                    }
                }
                else if (s.IndexOf(searchForVendor) >= 0)
                {
                    // Keeps the text up to the quoted vendor name, then appends the entered name
                    // and a closing quote.
                    idx = s.IndexOf("Keysight Technologies");
                    s2 = s.Substring(0, idx);
                    s2 += mtbVendorName.Text;
                    s2 += "\"";
                }
                else if (s.IndexOf(searchForAgSignedClassName) >= 0)
                {
                    // The class display name is replaced by a fixed string, keeping the key and
                    // the opening quote.
                    idx = s.IndexOf("Keysight Modular");
                    s2 = s.Substring(0, idx);
                    s2 += "Keysight-VISA Modular Devices\"";
                }

                else if (s.IndexOf(searchForDriverVer) == 0)
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(m_kernelDriverFile);
                    string fileVersion = myFileVersionInfo.FileVersion; //ex: 17.0.200.0:1012
                    string ioLibVer = fileVersion.Substring(fileVersion.IndexOf(':') + 1);

                    // DriverVer = 12/23/2008,17.0.0.0:1012
                    s2 = String.Format("DriverVer = {0:d2}/{1:d2}/{2:d2},{3}", DateTime.Today.Month, DateTime.Today.Day, DateTime.Today.Year, ioLibVer);
                }
                else if (s.IndexOf(agClassGuidString) == 0)
                {
                    s2 = "ClassGuid = {662B7EC3-EF13-416b-A099-66B87D1B1C9E}";
                }
                else if (s.IndexOf(agAgClassGuidString) == 0)
                {
                    s2 = @"AgClassGuid = ""{662B7EC3-EF13-416b-A099-66B87D1B1C9E}""";
                }
                else
                {
                    s2 = s;
                }

                // Every line handled in the loop is written here once, rewritten or as read.
                sw.WriteLine(s2);
                s = sr.ReadLine();
            }
            sr.Close();
            sw.Close();

            return true;
        }


        /// <summary>
        /// Writes the same sequences as AddInterruptSequencesToInfFile in .ini key = value form,
        /// e.g. NumDetectSequences = 2, then InterruptDetect0 = "R32 BAR0 0x500;C32 BAR0 0x504 0xFF
        /// 0x1;", InterruptQuiesce and EmergencyDisarm. ValidateIniFile reads these keys back from
        /// the section named by VISARegistration.
        /// </summary>
        private void AddInterruptSequencesToIniFile(StreamWriter sw)
        {
            string s;

            // Start of write 'NumDetectSequences'
            sw.WriteLine(String.Format("NumDetectSequences = {0:D}", m_interruptDetectSequences.Count));
            // End of write 'NumDetectSequences'
            // Start of write 'InterruptDetect<n>'
            for (int idx = 0; idx < m_interruptDetectSequences.Count; idx++)
            {
                s = String.Format("InterruptDetect{0:D} = \"", idx);
                Steps steps = (Steps)m_interruptDetectSequences[idx];
                for (int i = 0; i < steps.ArrayList.Count; i++)
                {
                    SequenceStep ss = (SequenceStep)steps.ArrayList[i];
                    s += StepToString(ss);
                }
                s += "\"";
                sw.WriteLine(s);
            }
            // End of write 'InterruptDetect<n>'

            // Start of write 'InterruptQuiesce'
            s = "InterruptQuiesce = \"";
            Steps removeSteps = m_interruptRemoveSteps;
            for (int i = 0; i < removeSteps.ArrayList.Count; i++)
            {
                SequenceStep ss = (SequenceStep)removeSteps.ArrayList[i];
                s += StepToString(ss);
            }
            s += "\"";
            sw.WriteLine(s);
            // End of write 'InterruptQuiesce'

            // Start of write 'EmergencyDisarm'
            s = "EmergencyDisarm = \"";
            Steps failSafeSteps = m_interruptFailSafeSteps;
            for (int i = 0; i < failSafeSteps.ArrayList.Count; i++)
            {
                SequenceStep ss = (SequenceStep)failSafeSteps.ArrayList[i];
                s += StepToString(ss);
            }
            s += "\"";
            sw.WriteLine(s);
            // End of write 'EmergencyDisarm'
        }

        /// <summary>
        /// Copies each imported line that contains tag anywhere and has an '=' after its first
        /// character, so several lines can match, including ones where tag appears inside another
        /// key or a value. importedINIFile must be non-null.
        /// </summary>
        private void WriteImportedIniTagLine(StreamWriter sw, string tag)
        {
            for (int i = 0; i < importedINIFile.Length; i++)
            {
                if ((importedINIFile[i].IndexOf(tag) >= 0) &&
                    (importedINIFile[i].IndexOf('=') > 0))
                {
                    sw.WriteLine(importedINIFile[i]);
                }
            }
        }

        /// <summary>
        /// Writes the module description: a [Module] section with name, vendor, codes and
        /// registration mode, then, for non-DMA interrupts, a section named after the model that
        /// holds the interrupt sequences. PXIeSlotDetect is appended last, so it lands in whichever
        /// section was opened last. Exceptions from the writer propagate to the caller.
        /// </summary>
        private bool CreateIniFile()
        {
            string s;
            // An existing .ini at this path is overwritten.
            StreamWriter sw = new StreamWriter(tbDirName.Text + @"\" + tbNewIniName.Text);
            if (sw == null)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Error creating file {0}.", tbNewIniName.Text));
                Repaint();
                return false;
            }
            sw.WriteLine(";=============================================================================");
            sw.WriteLine(";");
            sw.WriteLine(";  This is a Module Description File generated by the Keysight Modular Driver Wizard.");
            sw.WriteLine(";");
            sw.WriteLine(";=============================================================================");
            sw.WriteLine();

            sw.WriteLine(@"[Module]");
            sw.WriteLine("ModuleName = \"" + mtbDeviceModelName.Text + "\"");
            sw.WriteLine("ModuleVendor = \"" + mtbVendorName.Text + "\"");
            // When an .ini was imported, its FunctionList and Type lines are carried over
            // verbatim.
            if (importedINIFile != null)
            {
                WriteImportedIniTagLine(sw, "FunctionList");
                WriteImportedIniTagLine(sw, "Type");
            }
            // Codes are written with 0x before the typed hex, e.g. device ID 1234 gives ModelCode
            // = 0x1234; ValidateFunctionList strips the 0x again on import.
            sw.WriteLine(String.Format("ModelCode = 0x{0}", mtbDeviceID.Text));
            sw.WriteLine(String.Format("ManufCode = 0x{0}", mtbVendorID.Text));
            System.Nullable<bool> ss = cbUseSubsystemInfo.IsChecked;
            if (((bool)ss) && (ss.HasValue))
            {
                sw.WriteLine(String.Format("SubsystemManufCode = 0x{0}", mtbSubVendorID.Text));
                sw.WriteLine(String.Format("SubsystemModelCode = 0x{0}", mtbSubsystemID.Text));
            }
            // VISARegistration names the section holding the interrupt sequences: the model name
            // when non-DMA interrupts are used, Simple otherwise, which ValidateIniFile treats as
            // having no sequences.
            System.Nullable<bool> nd = cbNonDmaInterrupts.IsChecked;
            if (((bool)nd) && (nd.HasValue))
            {
                sw.WriteLine("VISARegistration = " + this.mtbDeviceModelName.Text);
            }
            else
            {
                sw.WriteLine("VISARegistration = Simple");
            }

            System.Nullable<bool> dg = cbDevHasGeoAddrLines.IsChecked;
            if (((bool)dg) && (dg.HasValue))
            {
                sw.WriteLine("PXIExpressEnabled = True");
            }

            System.Nullable<bool> ni = cbNonDmaInterrupts.IsChecked;
            if (((bool)ni) && (ni.HasValue))
            {
                // Opens the [<model name>] section that VISARegistration points at.
                sw.WriteLine("");
                sw.WriteLine(String.Format("[{0}]", mtbDeviceModelName.Text));
                System.Nullable<bool> intr = cbNonDmaInterrupts.IsChecked;
                if (((bool)intr) && (intr.HasValue))
                {
                    // With m_IsForAgilentUsers set and cbNonDmaIntUsesAgilentRegisters checked,
                    // the section header is written but no sequences go into it.
                    if (m_IsForAgilentUsers)
                    {
                        System.Nullable<bool> dma = cbNonDmaIntUsesAgilentRegisters.IsChecked;
                        if (!(((bool)dma) && (dma.HasValue)))
                        {
                            AddInterruptSequencesToIniFile(sw);
                        }
                    }
                    else
                    {
                        AddInterruptSequencesToIniFile(sw);
                    }
                }
            }

            // The line goes into the model section if one was opened above, else into [Module];
            // ValidateIniFile searches every section, so either placement is found on import.
            if (cbDevHasGeoAddrLines.IsChecked.Value)
            {
                sw.WriteLine("");
                s = "PXIeSlotDetect = ";
                s += "\"";
                Steps steps = m_readGeographicAddressSteps;
                for (int i = 0; i < steps.ArrayList.Count; i++)
                {
                    SequenceStep step = (SequenceStep)steps.ArrayList[i];
                    s += StepToString(step);
                }
                s += "\"";
                sw.WriteLine(s);
            }

            sw.Close();
            return true;
        }

        /// <summary>
        /// Picks the page after the ID pages by priority: DMA setup if DMA interrupts are checked,
        /// else interrupt detection if non-DMA interrupts are, else geographical address if the
        /// device has those lines, else the model-name page.
        /// </summary>
        private void GetNewPage(WizardSelectedPageChangeEventArgs e)
        {
            if (cbDmaInterrupts.IsChecked.Value)
            {
                e.NewSelectedPage = Page_AgilentDma;
            }
            else if (cbNonDmaInterrupts.IsChecked.Value)
            {
                // device has non-DMA interrupts, but doesn't have DMA
                e.NewSelectedPage = Page_InterruptDetect;
            }
            else if (cbDevHasGeoAddrLines.IsChecked.Value)
            {
                e.NewSelectedPage = Page_GeographicalAddress;
            }
            else
            {
                e.NewSelectedPage = Page_ModelNameAndPath;
            }
        }
        /// <summary>
        /// Runs before every page change: validates the page being left, may redirect
        /// e.NewSelectedPage to skip pages, cancels on bad input, then detaches the step grid from
        /// the old page and attaches and redraws it on the new one. A validation failure returns
        /// before that grid work, so the cells stay where they were. Exceptions are shown, not
        /// rethrown.
        /// </summary>
        private void wizard_SelectedPageChanging(object sender, WizardSelectedPageChangeEventArgs e)
        {
            bool Forward = true;

            try
            {
                // Missing source files block every move, forward or back.
                if (FoundPrerequisites == false)
                {
                    e.Cancel = true;
                    return;
                }

                // Most checks below run only when moving forward, so going Back skips them.
                if ((e.SelectionFlags & WizardPageSelectionFlags.MovingForward) != 0)
                {
                    Forward = true;
                }
                else
                {
                    Forward = false;
                }

                // "old" and "new" here refer to the way the framework has determined
                // which page in the non-linear sequence it will really choose.
                if (e.OldSelectedPage == Page_Welcome)
                {
                    // Leaving the Welcome page in either direction requires an administrator
                    // identity; otherwise the move is cancelled.
                    if (IsRunAsAdmin() == false)
                    {
                        System.Windows.MessageBox.Show("Must run Wizard as Administrator");
                        e.Cancel = true;
                        return;
                    }
                }
                else if (e.OldSelectedPage == Page_SpecifyDevice)
                {
                    if (Forward)
                    {
                        // With m_IsForAgilentUsers set, the vendor fields are locked to the fixed
                        // values. With neither interrupt kind, or with non-DMA interrupts not
                        // using cbNonDmaIntUsesAgilentRegisters, the Vendor ID page is next; in
                        // the other cases the framework's next page stays and the two
                        // register-layout checkbox captions are set to match the interrupt kinds
                        // chosen.
                        if (m_IsForAgilentUsers)
                        {
                            mtbVendorID.Text = m_AgilentVendorID;
                            mtbVendorID.IsEnabled = false;
                            mtbVendorName.Text = m_AgilentVendorName;
                            mtbVendorName.IsEnabled = false;
                            System.Nullable<bool> dma = cbDmaInterrupts.IsChecked;
                            if ((!(bool)dma) && (dma.HasValue))
                            {
                                System.Nullable<bool> intr = cbNonDmaInterrupts.IsChecked;
                                if ((!(bool)intr) && (intr.HasValue))
                                { e.NewSelectedPage = Page_VendorID_DeviceID; }
                            }
                            System.Nullable<bool> dma2 = cbDmaInterrupts.IsChecked;
                            if ((!(bool)dma2) && (dma2.HasValue))
                            {
                                System.Nullable<bool> intr2 = cbNonDmaInterrupts.IsChecked;
                                if (((bool)intr2) && (intr2.HasValue))
                                {
                                    System.Nullable<bool> dmaRc = cbNonDmaIntUsesAgilentRegisters.IsChecked;
                                    if ((!(bool)dmaRc) && (dmaRc.HasValue))
                                    { e.NewSelectedPage = Page_VendorID_DeviceID; }
                                }
                            }
                            
                            System.Nullable<bool> dma3 = cbDmaInterrupts.IsChecked;
                            if ((!(bool)dma3) && (dma3.HasValue))
                            {
                                System.Nullable<bool> intr2 = cbNonDmaInterrupts.IsChecked;
                                if (((bool)intr2) && (intr2.HasValue))
                                {
                                    System.Nullable<bool> dmaRc = cbNonDmaIntUsesAgilentRegisters.IsChecked;
                                    if (((bool)dmaRc) && (dmaRc.HasValue))
                                    { 
                                        cbSeparateDmaInt.Content = "General purpose interrupts use the INTSTAT register definition";
                                        cbCombinedDmaGpInt.Content = "General purpose interrupts use the DMA__GP__INTSTAT register definition";
                                    }
                                }
                            }
                            System.Nullable<bool> dma4 = cbDmaInterrupts.IsChecked;
                            if (((bool)dma4) && (dma4.HasValue))
                            {
                                System.Nullable<bool> intr4 = cbNonDmaInterrupts.IsChecked;
                                if ((!(bool)intr4) && (intr4.HasValue))
                                { 
                                    cbSeparateDmaInt.Content = "DMA interrupts use the DMAINTSTAT register definition";
                                    cbCombinedDmaGpInt.Content = "DMA interrupts use the DMA__GP__INTSTAT register definition";
                                }
                            }
                            System.Nullable<bool> dma5 = cbDmaInterrupts.IsChecked;
                            if (((bool)dma5) && (dma5.HasValue))
                            {
                                System.Nullable<bool> intr5 = cbNonDmaInterrupts.IsChecked;
                                if (((bool)intr5) && (intr5.HasValue))
                                {
                                    cbSeparateDmaInt.Content = "Non-DMA and DMA interrupts use separate INTSTAT and DMAINTSTAT register sets";
                                    cbCombinedDmaGpInt.Content = "Non-DMA and DMA interrupts use the combined DMA__GP__INSTAT register set";
                                }
                            }

                        }
                        else
                        {
                            // Without m_IsForAgilentUsers, the Vendor ID page is always next.
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                        }
                    }
                }
                else if (e.OldSelectedPage == Page_SpecifyInterruptRegisterType)
                {
                    // Sets the register group box headers and the status page description for the
                    // chosen layout; the checkbox handlers keep the two options opposite, so one
                    // of the two blocks applies.
                    System.Nullable<bool> divideBoth = cbCombinedDmaGpInt.IsChecked;
                    if (((bool)divideBoth) && (divideBoth.HasValue))
                    {
                        // combined DMA & GP interrupts use common interrupt register set.
                        gbxDmaIntStatLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
                        gbxDmaIntEnableLocation.Header = "DMA/General-Purpose Combined Interrupt-Enable Register Location";
                        gbxInterruptStatusLocation.Header = "DMA/General-Purpose Combined Interrupt-Status Register Location";
                        gbxInterruptEnableLocation.Header = "DMA/General-Purpose Combined Interrupt-Enable Register Location";
                        Page_UsesAgilentInterruptStatus.Description = "Specify location of the combined DMA/General-Purpose interrupt register (DMA interrupts are not used).";
                    }

                    System.Nullable<bool> sepDmaTwo = cbSeparateDmaInt.IsChecked;
                    if (((bool)sepDmaTwo) && (sepDmaTwo.HasValue))
                    {
                        // there are separate interrupt register sets
                        gbxDmaIntStatLocation.Header = "DMA Interrupt Status Register location";
                        gbxDmaIntEnableLocation.Header = "DMA Interrupt Enable Register location";
                        gbxInterruptStatusLocation.Header = "Interrupt Status Register location";
                        gbxInterruptEnableLocation.Header = "Interrupt Enable Register location";
                        Page_UsesAgilentInterruptStatus.Description = "Specify location of general purpose (non-DMA) interrupt register.";
                    }

                }

                else if (e.OldSelectedPage == Page_VendorID_DeviceID)
                {
                    // Forward from the IDs page needs non-empty vendor and device IDs, vendor and
                    // model names changed from their placeholders, and both names non-blank after
                    // trimming; each failure keeps the user here.
                    if (Forward)
                    {
                        if (this.mtbVendorID.Text == string.Empty)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a 16-bit Vendor ID (4 hex digits)");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }
                        if (mtbVendorName.Text == m_defaultVendorName)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must change the Vendor Name");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }
                        if (this.mtbDeviceID.Text == string.Empty)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a 16-bit Device ID (4 hex digits)");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }
                        if (mtbDeviceModelName.Text == "ModelName")
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must change the Model Name");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }
                        if (mtbVendorName.Text.Trim().Length < 1)
                        {
                            System.Windows.Forms.MessageBox.Show("You must enter Vendor Name >= 1 characters");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }

                        if (mtbDeviceModelName.Text.Trim().Length < 1)
                        {
                            System.Windows.Forms.MessageBox.Show("You must enter Device Model Name >= 1 characters");
                            Repaint();
                            e.NewSelectedPage = Page_VendorID_DeviceID;
                            e.Cancel = true;
                            return;
                        }
                        // A vendor ID equal to m_AgilentVendorID, or a vendor name containing
                        // either checked word in any case, only shows a warning; the move still
                        // goes ahead.
                        if ((mtbVendorID.Text.ToUpper() == m_AgilentVendorID)
                            || (mtbVendorName.Text.ToUpper().Contains("KEYSIGHT"))
                            || (mtbVendorName.Text.ToUpper().Contains("AGILENT")))
                        {
                            System.Windows.Forms.MessageBox.Show(@"If you are a Keysight module developer creating files for an Keysight module, "
                                + @"use the internal KtModularDriverWizard.exe.");
                            Repaint();
                        }

                        // With subsystem info unchecked, the next page is the ACR page if ACRs are
                        // used, else GetNewPage's choice; with it checked, the framework's next
                        // page is left as is.
                        System.Nullable<bool> sub = cbUseSubsystemInfo.IsChecked;
                        if (!(((bool)sub) && (sub.HasValue)))
                        {
                            System.Nullable<bool> ss = cbUsesAcrs.IsChecked;
                            if (((bool)ss) && (ss.HasValue))
                            { e.NewSelectedPage = Page_SpecifyAcrLocation; }
                            else { GetNewPage(e); }
                        }
                    }
                }
                else if (e.OldSelectedPage == Page_Subsystem_VendorID_Subsystem_ID)
                {
                    // Both subsystem IDs must be non-empty; the warning check uses the subsystem
                    // vendor ID and the vendor name.
                    if (Forward)
                    {
                        if (this.mtbSubVendorID.Text == string.Empty)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a 16 bit Subsystem Vendor ID value (4 hex digits)");
                            Repaint();
                            e.NewSelectedPage = Page_Subsystem_VendorID_Subsystem_ID;
                            e.Cancel = true;
                            return;
                        }
                        if (this.mtbSubsystemID.Text == string.Empty)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a 16 bit Subsystem ID value (4 hex digits)");
                            Repaint();
                            e.NewSelectedPage = Page_Subsystem_VendorID_Subsystem_ID;
                            e.Cancel = true;
                            return;
                        }
                        if ((mtbSubVendorID.Text.ToUpper() == m_AgilentVendorID)
                            || (mtbVendorName.Text.ToUpper().Contains("KEYSIGHT"))
                            || (mtbVendorName.Text.ToUpper().Contains("AGILENT")))
                        {
                            System.Windows.Forms.MessageBox.Show(@"If you are a Keysight module developer creating files for an Keysight module, "
                                + @"use the internal KtModularDriverWizard.exe.");
                            Repaint();
                        }
                        // Same routing as the IDs page: ACR page if ACRs are used, else
                        // GetNewPage.
                        System.Nullable<bool> ss = cbUsesAcrs.IsChecked;
                        if (((bool)ss) && (ss.HasValue))
                        { e.NewSelectedPage = Page_SpecifyAcrLocation; }
                        else { GetNewPage(e); }
                    }
                }
                else if (e.OldSelectedPage == Page_SpecifyAcrLocation)
                {
                    if (Forward)
                    {
                        GetNewPage(e);
                    }
                }

                else if (e.OldSelectedPage == Page_AgilentDma)
                {
                    // The DMA status offset must have at least one non-blank character; it is
                    // trimmed in place so the field keeps the cleaned value.
                    if (Forward)
                    {
                        if (String.IsNullOrEmpty(mtbDmaInterruptStatusOffset.Text))
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a valid DMA Interupts Status Offset value (>= 1 hex digit)");
                            Repaint();
                            e.NewSelectedPage = e.OldSelectedPage;
                            e.Cancel = true;
                            return;
                        }

                        mtbDmaInterruptStatusOffset.Text = mtbDmaInterruptStatusOffset.Text.Trim();
                        if (mtbDmaInterruptStatusOffset.Text.Length < 1)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a valid DMA Interupts Status Offset value (>= 1 hex digit)");
                            Repaint();
                            e.NewSelectedPage = e.OldSelectedPage;
                            e.Cancel = true;
                            return;
                        }

                        // After DMA setup: the interrupt status page if non-DMA interrupts are
                        // also used, else geographical address or the model-name page.
                        System.Nullable<bool> nd = cbNonDmaInterrupts.IsChecked;
                        if (((bool)nd) && (nd.HasValue))
                        {
                            e.NewSelectedPage = Page_UsesAgilentInterruptStatus;
                        }
                        else
                        {
                            System.Nullable<bool> dg = cbDevHasGeoAddrLines.IsChecked;
                            if (((bool)dg) && (dg.HasValue))
                            {
                                e.NewSelectedPage = Page_GeographicalAddress;
                            }
                            else
                            {
                                e.NewSelectedPage = Page_ModelNameAndPath;
                            }
                        }
                    }
                }

                else if (e.OldSelectedPage == Page_UsesAgilentInterruptStatus)
                {
                    if (Forward)
                    {
                        // The status offset must be non-empty before leaving this page.
                        if (mtbInterruptStatusOffset.Text.Length < 1)
                        {
                            System.Windows.Forms.MessageBox.Show(@"You must enter a valid Status Offset value (>= 1 hex digit)");
                            Repaint();
                            e.NewSelectedPage = Page_UsesAgilentInterruptStatus;
                            e.Cancel = true;
                            return;
                        }
                        // With cbNonDmaIntUsesAgilentRegisters checked, the sequence pages are
                        // skipped for geographical address or the model-name page; otherwise
                        // interrupt detection is next.
                        System.Nullable<bool> usesDmaRc = cbNonDmaIntUsesAgilentRegisters.IsChecked;
                        if (((bool)usesDmaRc) && (usesDmaRc.HasValue))
                        {
                            System.Nullable<bool> dg = cbDevHasGeoAddrLines.IsChecked;
                            if (((bool)dg) && (dg.HasValue))
                            {
                                e.NewSelectedPage = Page_GeographicalAddress;
                            }
                            else
                            {
                                e.NewSelectedPage = Page_ModelNameAndPath;
                            }
                        }
                        else
                        {
                            e.NewSelectedPage = Page_InterruptDetect;
                        }
                    }
                }

                else if (e.OldSelectedPage == Page_InterruptDetect)
                {
                    // Only the currently selected detect sequence is checked: it must have at
                    // least one step, and at least one of its steps must be a Compare or
                    // NotEqualsCompare.
                    if (Forward)
                    {
                        if (m_interruptDetectSteps.ArrayList.Count == 0)
                        {
                            System.Windows.Forms.MessageBox.Show("You must specify an interrupt detect sequence, and one step must be either a Compare or a NotEqualsCompare");
                            Repaint();
                            e.Cancel = true;
                            return;
                        }

                        // At least one step in the group must be either
                        // a Compare step or a Not Equals Compare step.
                        bool foundCompareType = false;
                        for (int i = 0; i < m_interruptDetectSteps.ArrayList.Count; i++)
                        {
                            SequenceStep step = (SequenceStep)m_interruptDetectSteps.ArrayList[i];
                            if ((step.AccessType == SequenceStepAccessType.Compare) ||
                                (step.AccessType == SequenceStepAccessType.NotEqualsCompare))
                            {
                                foundCompareType = true;
                                break;
                            }

                        }
                        if (foundCompareType == false)
                        {
                            System.Windows.Forms.MessageBox.Show("At least one step in an interrupt detect sequence must be a Compare or NotEqualsCompare");
                            Repaint();
                            e.Cancel = true;
                            return;
                        }

                    }
                }
                else if (e.OldSelectedPage == Page_InterruptFailSafe)
                {
                    // Leaving the disarm page: geographical address next if the device has those
                    // lines, else the model-name page.
                    if (Forward)
                    {
                        System.Nullable<bool> dg = cbDevHasGeoAddrLines.IsChecked;
                        if (((bool)dg) && (dg.HasValue))
                        {
                            e.NewSelectedPage = Page_GeographicalAddress;
                        }
                        else
                        {
                            e.NewSelectedPage = Page_ModelNameAndPath;
                        }
                    }
                }

                else if (e.OldSelectedPage == Page_ModelNameAndPath)
                {
                    // Validation and file creation both run here, so the files exist before
                    // Page_FilesCreated is shown; either failure keeps the user on this page.
                    if (Forward)
                    {
                        if (ValidateModelNameAndPath() == false)
                        {
                            e.NewSelectedPage = Page_ModelNameAndPath;
                            e.Cancel = true;
                            return;
                        }
                        if (CreateFiles() == false)
                        {
                            e.NewSelectedPage = Page_ModelNameAndPath;
                            e.Cancel = true;
                            return;
                        }
                        e.NewSelectedPage = Page_FilesCreated;
                    }
                }


                else if (e.OldSelectedPage == Page_GeographicalAddress)
                {
                    if (Forward)
                    {
                        // A device with geographical-address lines needs at least one read step
                        // before moving on.
                        if (m_readGeographicAddressSteps.ArrayList.Count == 0)
                        {
                            System.Windows.MessageBox.Show("If device has Geographical Address lines, you must enter a step to read the Geographical Address");
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                else if ((e.OldSelectedPage == Page_FilesCreated) && (m_DPInstStarted == true))
                {
                    // Once DPInst has been launched, leaving the files page in either direction
                    // waits for it to exit; after it has, the flag clears and later moves are not
                    // checked.
                    if (pDPInst.HasExited == true)
                    {
                        m_DPInstStarted = false;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("DPInst has not yet finished. You may have to navigate through the Windows Found New Hardware Wizard.");
                        e.Cancel = true;
                        return;
                    }
                }

                // Clean up page before leaving.
                if ((e.OldSelectedPage == Page_InterruptDetect) &&
               (e.NewSelectedPage != e.OldSelectedPage))
                {
                    // The shared cells are detached only when the page really changes, not when
                    // validation redirected back to the same page.
                    DepopulateGrid(gridInterruptDetect);
                }
                else if ((e.OldSelectedPage == Page_InterruptRemove) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    DepopulateGrid(gridInterruptRemove);
                }
                else if ((e.OldSelectedPage == Page_InterruptFailSafe) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    DepopulateGrid(gridInterruptFailSafe);
                }
                else if ((e.OldSelectedPage == Page_GeographicalAddress) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    DepopulateGrid(gridGeographicalAddress);
                }

                // Prepare for newly selected page
                if ((e.NewSelectedPage == Page_InterruptDetect) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    // On entering a step page, the shared cells join its grid, m_stepsBeingEdited
                    // points at its list, and the grid is redrawn from that list, keeping the
                    // list's own scroll position and selection.
                    PopulateGrid(gridInterruptDetect);
                    m_stepsBeingEdited = m_interruptDetectSteps;
                    UpdateGridTextBlocks(m_interruptDetectSteps);
                }
                else if ((e.NewSelectedPage == Page_InterruptRemove) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    PopulateGrid(gridInterruptRemove);
                    m_stepsBeingEdited = m_interruptRemoveSteps;
                    UpdateGridTextBlocks(m_interruptRemoveSteps);
                }
                else if ((e.NewSelectedPage == Page_InterruptFailSafe) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    PopulateGrid(gridInterruptFailSafe);
                    m_stepsBeingEdited = m_interruptFailSafeSteps;
                    UpdateGridTextBlocks(m_interruptFailSafeSteps);
                }
                else if ((e.NewSelectedPage == Page_GeographicalAddress) &&
                    (e.NewSelectedPage != e.OldSelectedPage))
                {
                    PopulateGrid(gridGeographicalAddress);
                    m_stepsBeingEdited = m_readGeographicAddressSteps;
                    UpdateGridTextBlocks(m_readGeographicAddressSteps);
                }
                else if (e.NewSelectedPage == Page_ModelNameAndPath)
                {
                    // Refreshes every output file name from the current prefix each time this page
                    // is entered.
                    tbNewKernelDriverName.Text = mtbFileNamePrefix.Text + @".sys";
                    tbNewKernelDriverX64Name.Text = mtbFileNamePrefix.Text + @"X64.sys";
                    tbNewKernelDriverResources.Text = mtbFileNamePrefix.Text + @"Resources.dll";
                    tbNewInfName.Text = mtbFileNamePrefix.Text + @".inf";
                    tbNewIniName.Text = mtbFileNamePrefix.Text + @".ini";
                }
                else if (e.NewSelectedPage == Page_FilesCreated)
                {
                    // Copies the names onto the summary page and builds the two button captions
                    // from the vendor, model and prefix.
                    tbKernelDriverName.Text = tbNewKernelDriverName.Text + @"  <== Keysight generic kernel driver";
                    tbKernelDriverX64Name.Text = tbNewKernelDriverX64Name.Text + @"  <== Keysight generic kernel driver ";
                    tbKernelDriverResources.Text = tbNewKernelDriverResources.Text;
                    tbInfName.Text = tbNewInfName.Text;
                    tbIniName.Text = tbNewIniName.Text;
                    tbAddRegistryEntry.Text = String.Format("Click to add a \"Library = AgPXIePMu.dll\" registry value in HKLM\\Software\\PXISA\\Services\\{0}\\{1}"
                       , mtbVendorName.Text, mtbDeviceModelName.Text);
                    tbInstallKernelDriver.Text = String.Format(@"Click to use DPInst to install the kernel driver module. If you need to uninstall, you can run DPInst /u {0}.inf"
                       , mtbFileNamePrefix.Text);
                    
                }
                else if (e.NewSelectedPage == Page_Last)
                {
                    // The reboot controls show only if a registry value was written or DPInst was
                    // launched during this run.
                    if (m_AddedRegistryKeyOrRanDPInst)
                    {
                        this.btnRebootNow.Visibility = Visibility.Visible;
                        this.tbRebootNow.Visibility = Visibility.Visible;
                        Page_Last.Description = "Click on \"Reboot now\" for the changes to take effect.";
                    }
                    else
                    {
                        this.btnRebootNow.Visibility = Visibility.Hidden;
                        this.tbRebootNow.Visibility = Visibility.Hidden;
                        Page_Last.Description = "Click on Finish.";
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in routing, validation or file creation is shown here; e.Cancel is
                // not set by this path.
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Removes the selected step and clears the selection. With no selection or an empty list
        /// it only redraws; with a selection past the end it also clears the selection.
        /// IdxMappedToRow1 is not adjusted.
        /// </summary>
        private void DeleteStep(Steps steps)
        {
            if (steps.SelectedMapIdx == -1)
            {
                UpdateGridTextBlocks(steps);
                return;
            }

            if (steps.ArrayList.Count == 0)
            {
                UpdateGridTextBlocks(steps);
                return;
            }

            if (steps.SelectedMapIdx > steps.ArrayList.Count - 1)
            {
                steps.SelectedMapIdx = -1;
                UpdateGridTextBlocks(steps);
                return;
            }

            steps.ArrayList.RemoveAt(steps.SelectedMapIdx);
            steps.SelectedMapIdx = -1;
            UpdateGridTextBlocks(steps);
        }
        #endregion

        #region 'Steps' button logic

        /// <summary>
        /// All step buttons follow one pattern: point m_stepsBeingEdited at the page's list, set
        /// m_StepOperation, open the step dialog with this window and a new or selected step, and
        /// disable this window. The handler neither waits for the dialog nor inserts the step
        /// itself.
        /// </summary>
        private void btnInterruptDetectAddStepBefore_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptDetectSteps;
            m_StepOperation = StepOperation.AddStepBefore;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptDetectAddStepAfter_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptDetectSteps;
            m_StepOperation = StepOperation.AddStepAfter;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        /// <summary>
        /// Edit passes the selected step object itself to the dialog; nothing happens with no
        /// selection or an empty list.
        /// </summary>
        private void btnInterruptDetectEditStep_Click(object sender, RoutedEventArgs e)
        {
            if (m_interruptDetectSteps.SelectedMapIdx < 0)
            {
                return;
            }

            if (m_interruptDetectSteps.ArrayList.Count == 0)
            {
                return;
            }

            SequenceStep ss = (SequenceStep)m_interruptDetectSteps.ArrayList[m_interruptDetectSteps.SelectedMapIdx];
            m_stepsBeingEdited = m_interruptDetectSteps;
            m_StepOperation = StepOperation.EditStep;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptDetect, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptDetectDeleteStep_Click(object sender, RoutedEventArgs e)
        {
            DeleteStep(m_interruptDetectSteps);
        }

        /// <summary>
        /// Adds an empty detect sequence, allowed only when the current one is non-empty and ends
        /// with a Compare or NotEqualsCompare step. The new entry is numbered with the old item
        /// count, e.g. Sequence 2 after two entries, and selecting it makes the new sequence
        /// current through lbInterruptDetectSequence_SelectionChanged.
        /// </summary>
        private void btnInterruptDetectAddSequence_Click(object sender, RoutedEventArgs e)
        {
            if (m_interruptDetectSteps.ArrayList.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot add sequence until existing sequence has either a Compare or a NotEqualsCompare");
                Repaint();
                return;
            }
            SequenceStep ss = (SequenceStep)m_interruptDetectSteps.ArrayList[m_interruptDetectSteps.ArrayList.Count - 1];

            if ((ss.AccessType != SequenceStepAccessType.Compare) &&
                (ss.AccessType != SequenceStepAccessType.NotEqualsCompare))
            {
                System.Windows.Forms.MessageBox.Show("last step in an interrupt detect sequence must be either a Compare or a NotEqualsCompare");
                Repaint();
                return;
            }

            Steps steps = new Steps();
            m_interruptDetectSequences.Add(steps);
            // Clears all body cells directly; the bounds match rows 1 to 7 and the six columns of
            // tb.
            for (int r = 1; r <= 7; r++)
            {
                for (int c = 0; c < 6; c++)
                {
                    tb[r, c].Text = "";
                }
            }
            UpdateGridTextBlocks(steps);
            this.lbInterruptDetectSequence.Items.Add(String.Format("Sequence {0:D}", this.lbInterruptDetectSequence.Items.Count));
            this.lbInterruptDetectSequence.SelectedIndex = this.lbInterruptDetectSequence.Items.Count - 1;
            lbInterruptDetectSequence.ScrollIntoView(lbInterruptDetectSequence.Items[lbInterruptDetectSequence.SelectedIndex]);
        }

        /// <summary>
        /// Removes the selected detect sequence from both the list and the list box, refusing
        /// Sequence 0 and the last remaining entry, then renumbers later entries so each label
        /// matches its index, e.g. removing Sequence 1 of 0 to 3 relabels the old 2 and 3 as
        /// Sequence 1 and 2.
        /// </summary>
        private void btnInterruptDetectRemoveSequence_Click(object sender, RoutedEventArgs e)
        {
            int i = lbInterruptDetectSequence.SelectedIndex;
            if (i == 0)
            {
                System.Windows.Forms.MessageBox.Show("Can not remove Sequence 0");
                Repaint();
                return;

            }
            if (this.lbInterruptDetectSequence.Items.Count == 1)
            {
                System.Windows.Forms.MessageBox.Show("Can not remove Sequence 0");
                Repaint();
                return;
            }

            m_interruptDetectSequences.RemoveAt(i);
            this.lbInterruptDetectSequence.Items.RemoveAt(i);
            for (int idx = i; idx < this.lbInterruptDetectSequence.Items.Count; idx++)
            {
                this.lbInterruptDetectSequence.Items[idx] = "Sequence " + idx.ToString();
            }
            // Selects the previous entry if a selection past 0 remains, else Sequence 0, and
            // scrolls it into view.
            if (lbInterruptDetectSequence.SelectedIndex > 0)
            {
                lbInterruptDetectSequence.SelectedIndex = i - 1;
            }
            else
            {
                lbInterruptDetectSequence.SelectedIndex = 0;
            }
            lbInterruptDetectSequence.ScrollIntoView(lbInterruptDetectSequence.Items[lbInterruptDetectSequence.SelectedIndex]);
        }

        /// <summary>
        /// Quiesce page buttons, same pattern as the detect ones, with StepType.InterruptQuisce.
        /// </summary>
        private void btnInterruptRemoveAddStepBefore_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptRemoveSteps;
            m_StepOperation = StepOperation.AddStepBefore;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptRemoveAddStepAfter_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptRemoveSteps;
            m_StepOperation = StepOperation.AddStepAfter;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptRemoveEditStep_Click(object sender, RoutedEventArgs e)
        {
            if (m_interruptRemoveSteps.SelectedMapIdx < 0)
            {
                return;
            }
            if (m_interruptRemoveSteps.ArrayList.Count == 0)
            {
                return;
            }
            SequenceStep ss = (SequenceStep)m_interruptRemoveSteps.ArrayList[m_interruptRemoveSteps.SelectedMapIdx];
            m_stepsBeingEdited = m_interruptRemoveSteps;
            m_StepOperation = StepOperation.EditStep;

            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.InterruptQuisce, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptRemoveDeleteStep_Click(object sender, RoutedEventArgs e)
        {
            DeleteStep(m_interruptRemoveSteps);
        }

        /// <summary>
        /// Disarm page buttons, same pattern, with StepType.FailSafe.
        /// </summary>
        private void btnInterruptFailSafeAddStepBefore_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptFailSafeSteps;
            m_StepOperation = StepOperation.AddStepBefore;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.FailSafe, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptFailSafeAddStepAfter_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_interruptFailSafeSteps;
            m_StepOperation = StepOperation.AddStepAfter;
            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.FailSafe, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptFailSafeEditStep_Click(object sender, RoutedEventArgs e)
        {
            if (m_interruptFailSafeSteps.SelectedMapIdx < 0)
            {
                return;
            }
            if (m_interruptFailSafeSteps.ArrayList.Count == 0)
            {
                return;
            }
            SequenceStep ss = (SequenceStep)m_interruptFailSafeSteps.ArrayList[m_interruptFailSafeSteps.SelectedMapIdx];
            m_stepsBeingEdited = m_interruptFailSafeSteps;
            m_StepOperation = StepOperation.EditStep;

            WindowSpecifyStepWithMask w3 = new WindowSpecifyStepWithMask(this, StepType.FailSafe, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnInterruptFailSafeDeleteStep_Click(object sender, RoutedEventArgs e)
        {
            DeleteStep(m_interruptFailSafeSteps);
        }

        /// <summary>
        /// Geographical-address steps open WindowSpecifyGeoAddrStep instead, and a new step starts
        /// as a Read.
        /// </summary>
        private void btnGeoAddrAddStepBefore_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_readGeographicAddressSteps;
            m_StepOperation = StepOperation.AddStepBefore;
            ss.AccessType = SequenceStepAccessType.Read;
            WindowSpecifyGeoAddrStep w3 = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnGeoAddrAddStepAfter_Click(object sender, RoutedEventArgs e)
        {
            SequenceStep ss = new SequenceStep();
            m_stepsBeingEdited = m_readGeographicAddressSteps;
            m_StepOperation = StepOperation.AddStepAfter;
            ss.AccessType = SequenceStepAccessType.Read;
            WindowSpecifyGeoAddrStep w3 = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnGeoAddrEditStep_Click(object sender, RoutedEventArgs e)
        {
            if (m_readGeographicAddressSteps.SelectedMapIdx < 0)
            {
                return;
            }
            if (m_readGeographicAddressSteps.ArrayList.Count == 0)
            {
                return;
            }
            SequenceStep ss = (SequenceStep)m_readGeographicAddressSteps.ArrayList[m_readGeographicAddressSteps.SelectedMapIdx];
            m_stepsBeingEdited = m_readGeographicAddressSteps;
            m_StepOperation = StepOperation.EditStep;
            WindowSpecifyGeoAddrStep w3 = new WindowSpecifyGeoAddrStep(this, StepType.GeographicalAddress, ss);
            w3.Visibility = Visibility.Visible;
            this.IsEnabled = false;
        }

        private void btnGeoAddrDeleteStep_Click(object sender, RoutedEventArgs e)
        {
            DeleteStep(m_readGeographicAddressSteps);
        }

        /// <summary>
        /// Selects the step under a clicked body row: row r maps to step IdxMappedToRow1 + r - 1,
        /// e.g. IdxMappedToRow1 = 2 and row 3 give step 4. Clicking the highlighted row or a row
        /// past the last step does nothing.
        /// </summary>
        private void ProcessMouseDownClickOnGridRow(int row)
        {
            Steps steps = m_stepsBeingEdited;
            int rowOfSelectedStep = steps.SelectedMapIdx - steps.IdxMappedToRow1;
            if (rowOfSelectedStep != (row - 1))
            {
                int stepIdx = steps.IdxMappedToRow1 + row - 1;
                if (stepIdx >= steps.ArrayList.Count)
                {
                    return;
                }
                steps.SelectedMapIdx = stepIdx;
                UpdateGridTextBlocks(steps);
            }
        }
        /// <summary>
        /// One handler per body row, each passing its fixed row number; the constructor attaches
        /// them row by row.
        /// </summary>
        private void Row1_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(1);
        }
        private void Row2_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(2);
        }

        private void Row3_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(3);
        }

        private void Row4_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(4);
        }

        private void Row5_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(5);
        }

        private void Row6_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(6);
        }
        private void Row7_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            ProcessMouseDownClickOnGridRow(7);
        }
        /// <summary>
        /// Scrolls the visible window one step down, only when the list has more than seven steps
        /// and the last step is not yet on the bottom row; e.g. with 10 steps IdxMappedToRow1 stops
        /// at 3, showing steps 3 to 9.
        /// </summary>
        private void ShiftLogicalViewDown()
        {
            Steps steps = m_stepsBeingEdited;
            if (steps.ArrayList.Count <= nDisplayRows)
            {
                return;
            }
            if (steps.ArrayList.Count > (steps.IdxMappedToRow1 + nDisplayRows))
            {
                steps.IdxMappedToRow1++;
            }
            UpdateGridTextBlocks(steps);
        }
        /// <summary>
        /// Scrolls one step up until IdxMappedToRow1 reaches 0; lists of seven or fewer steps never
        /// scroll.
        /// </summary>
        private void ShiftLogicalViewUp()
        {
            Steps steps = m_stepsBeingEdited;
            if (steps.ArrayList.Count <= nDisplayRows)
            {
                return;
            }
            if (steps.IdxMappedToRow1 >= 1)
            {
                steps.IdxMappedToRow1--;
            }
            UpdateGridTextBlocks(steps);
        }
        /// <summary>
        /// A negative wheel delta scrolls down the list, any other delta scrolls up.
        /// </summary>
        private void Grid_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
            {
                ShiftLogicalViewDown();
            }
            else
            {
                ShiftLogicalViewUp();
            }
        }

        /// <summary>
        /// The Down and Up arrow keys scroll the same way; other keys are ignored.
        /// </summary>
        private void Grid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Down)
            {
                ShiftLogicalViewDown();
            }
            else if (e.Key == System.Windows.Input.Key.Up)
            {
                ShiftLogicalViewUp();
            }
        }
        #endregion

        /// <summary>
        /// Lets the user pick the output folder, starting from the current one if it exists, else
        /// Documents; OK replaces the folder and refreshes the file names.
        /// </summary>
        private void btnINFDirBrowse_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog w = new FolderBrowserDialog();
            w.Description = "Select folder (directory) to place the .INI and .INF files";
            if (Directory.Exists(tbDirName.Text))
            {
                w.SelectedPath = tbDirName.Text;
            }
            else
            {
                w.SelectedPath = m_UserDocumentsDir;
            }
            if (w.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbDirName.Text = w.SelectedPath;
                UpdateStorageLocationPaths();
            }
        }

        /// <summary>
        /// Shows a file dialog opened on the output folder so the created files can be looked at;
        /// the choice is discarded.
        /// </summary>
        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog w = new System.Windows.Forms.OpenFileDialog();
            w.InitialDirectory = tbDirName.Text;
            w.ShowDialog();
        }

        /// <summary>
        /// Fills the enable offset as the status offset plus 4, both in hex, e.g. 1C gives 20. Text
        /// that is not valid hex makes Convert.ToInt32 throw.
        /// </summary>
        private void mtbInterruptStatusOffset_TextChanged(object sender, RoutedEventArgs e)
        {
            if (mtbInterruptStatusOffset.Text != string.Empty)
            {
                int status = System.Convert.ToInt32(mtbInterruptStatusOffset.Text, 16);
                this.mtbIntEnableOffset.Text = String.Format("{0:x}", status + 4);
            }
        }

        /// <summary>
        /// Same plus-4 rule for the DMA registers, e.g. 100 gives 104.
        /// </summary>
        private void mtbDmaInterruptStatusOffset_TextChanged(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(mtbDmaInterruptStatusOffset.Text))
            {
                return;
            }

            if (mtbDmaInterruptStatusOffset.Text.Length >= 1)
            {
                int status = System.Convert.ToInt32(mtbDmaInterruptStatusOffset.Text, 16);
                this.mtbDmaInterruptEnableOffset.Text = String.Format("{0:x}", status + 4);
            }
        }
        /// <summary>
        /// SubKeyExists
        /// -------------------
        /// 
        /// This function returns true if 'subKeyName' string 
        /// exactly matches one of the subkey names in 'regKey'.
        /// 
        ///  NOTE: This is case insensitive!
        /// </summary>
        /// <param name="regKey"></param>
        /// <param name="subKeyName"></param>
        /// <returns></returns>
        private bool SubKeyExists(RegistryKey regKey,
                                  string subKeyName)
        {
            // GetSubKeyNames lists only the direct children of regKey, so this checks one level.
            string[] subKeyNames = regKey.GetSubKeyNames();
            bool subKeyExists = false;

            foreach (string s in subKeyNames)
            {
                if (s.ToLower() == subKeyName.ToLower())
                {
                    subKeyExists = true;
                    break;
                }
            }

            return subKeyExists;
        }
        /// <summary>
        /// Writes a PXI services registration under HKLM for the entered vendor and model: builds
        /// PXISA\Services\Peripheral Modules\&lt;vendor&gt;\&lt;model&gt; one level at a time, sets
        /// Version, and sets Library to the driver DLL path unless a value whose name starts with
        /// library exists. Only the first registry read is guarded; later failures throw out of the
        /// handler.
        /// </summary>
        private void btnAddRegistryEntry_Click(object sender, RoutedEventArgs e)
        {
            string rootKeyName = "Software";
            string rootKeyName64 = @"Software\Wow6432Node";
            string pPMsubkey = "PeripheralModuleDriverPath";
            string resourceDllPath = null;
            string dfltResourceDllPath = @"C:\Program Files\Common Files\Agilent\PXI\Drivers\AgPXIePMu.dll";
            // A 64-bit process on OS major version 6 or later uses the Wow6432Node view and the
            // Program Files (x86) default; a 32-bit process keeps Software and the plain default.
            int winMajorVers = Environment.OSVersion.Version.Major;
            if (winMajorVers >= 6 && IntPtr.Size == 8)
            { // if running 64-bit on win7...
                rootKeyName = rootKeyName64;
                dfltResourceDllPath = @"C:\Program Files (x86)\Common Files\Agilent\PXI\Drivers\AgPXIePMu.dll";
            }
            try
            {
                // Determine path in Software\PXISA\CurrentVersion\Agilent Technologies\PeripheralModuleDriverPath
                RegistryKey agKey;
                // The DLL path is read from PeripheralModuleDriverPath under a fixed vendor key in
                // PXISA\CurrentVersion, falling back to the default when the key or value is
                // missing.
                agKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName + @"\PXISA\CurrentVersion\Agilent Technologies", false);
                if (agKey != null)
                {
                    resourceDllPath = (string)agKey.GetValue(pPMsubkey, dfltResourceDllPath);
                    agKey.Close();
                }
                else
                {
                    resourceDllPath = dfltResourceDllPath;
                }
            }
            catch // there could be an exception if the CurrentVerion path doesn't exist on a machine.
            {
                resourceDllPath = dfltResourceDllPath;
            }


            RegistryKey key;

            // If the registry subkey doesn't exist, make it.
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName, true);
            // Each level is created if absent before the next is opened for write, so every
            // OpenSubKey below finds its key.
            if (!SubKeyExists(key, "PXISA"))
            {
                key.CreateSubKey("PXISA");
            }
            key.Close();

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName + @"\PXISA", true);
            if (!SubKeyExists(key, "Services"))
            {
                key.CreateSubKey("Services");
            }
            key.Close();

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName + @"\PXISA\Services", true);
            if (!SubKeyExists(key, "Peripheral Modules"))
            {
                key.CreateSubKey("Peripheral Modules");
            }
            key.Close();


            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName + @"\PXISA\Services\Peripheral Modules", true);
            if (!SubKeyExists(key, mtbVendorName.Text))
            {
                key.CreateSubKey(mtbVendorName.Text);
            }
            key.Close();

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName + @"\PXISA\Services\Peripheral Modules\" + mtbVendorName.Text, true);
            if (!SubKeyExists(key, mtbDeviceModelName.Text))
            {
                key.CreateSubKey(mtbDeviceModelName.Text);
            }
            key.Close();

            string skeyName;
            // "HKLM\Software\PXISA\Services\Peripheral Modules\Keysight Technologies\M9701A" 
            skeyName = rootKeyName + @"\PXISA\Services\Peripheral Modules\" + mtbVendorName.Text + @"\" + mtbDeviceModelName.Text;
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(skeyName, true);
            string[] subkeyNames = key.GetValueNames();
            bool libKeyExists = false;
            // Library counts as present if any value name starts with library in any case, e.g.
            // LibraryPath.
            for (int name = 0; name < subkeyNames.Length; name++)
            {
                if (subkeyNames[name].ToLower().IndexOf("library") == 0)
                {
                    libKeyExists = true;
                }
            }
            //  Create required registry value "Version" ==> 65536 in above *Device* subkey
            //  Create Library = "Path to library AgPXIePMu"

            // Version and Library should appear before PeripheralModuleKeys in registry.
            key.SetValue("Version", 65536);
            // Version is written every time; Library is written only when no such value exists,
            // and the message says which happened.
            string displayString = "Registry string value HKLM\\" + skeyName + "\\Library = \"" + resourceDllPath + "\"";
            if (libKeyExists)
            {
                System.Windows.MessageBox.Show("\"Library\" value already exists.");
            }
            else
            {
                key.SetValue("Library", resourceDllPath);
                System.Windows.MessageBox.Show(displayString + " created.");
            }
            key.Close();

            // Marks that a reboot should be offered on the last page.
            m_AddedRegistryKeyOrRanDPInst = true;
        }

        /// <summary>
        /// Explains why s failed IsValidHexString, reporting only the first problem: no lowercase
        /// 0x prefix, fewer than 1 or more than 4 digits, or a non-hex character with its position.
        /// E.g. 0x12345 has length 7 and gets the 1-4 digits message; 0x1G reports G at position 3.
        /// </summary>
        private void ShowHexStringProblemToUser(string parameter, string s)
        {
            if (s.IndexOf("0x") != 0)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Parameter:{0} must begin with 0x, cannot be {1}", parameter, s));
                Repaint();
                return;
            }
            if (s.Length < 3)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Parameter:{0} must contain at least 1 hex digit, cannot be {1}", parameter, s));
                Repaint();
                return;
            }
            if (s.Length > 6)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Parameter:{0} must contain 1-4 hex digits, cannot be {1}", parameter, s));
                Repaint();
                return;
            }
            for (int i = 2; i < s.Length; i++)
            {
                char c = s[i];
                if ((c < '0') || (c > '9'))
                {
                    if ((c < 'a') || (c > 'f'))
                    {
                        if ((c < 'A') || (c > 'F'))
                        {
                            System.Windows.Forms.MessageBox.Show(String.Format("Parameter:{0} value:{1} has invalid hex character:{2:c} in position {3:d}", parameter, s, c, i));
                            Repaint();
                            return;

                        }
                    }
                }

            }


        }

        /// <summary>
        /// Accepts 0x followed by 1 to 4 hex digits in any case, e.g. 0x1f becomes 0X1F and
        /// matches, while 1F and 0x12345 fail; failures are explained by ShowHexStringProblemToUser
        /// before false is returned.
        /// </summary>
        private bool IsValidHexString(string parameter, string s)
        {
            string pattern = @"^0X[A-F0-9]{1,4}$";
            Regex r = new Regex(pattern);
            // does string have just hex characters?
            if (r.IsMatch(s.ToUpper()) == false)
            {
                ShowHexStringProblemToUser(parameter, s);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the identity keys in section and, when updateState is true, copies them into the
        /// form with the 0x dropped. ModelCode must be 0x plus 1 to 4 hex digits; ManufCode need
        /// only be present. Subsystem codes are optional but must come as a valid pair,
        /// VISARegistration is allowed only for devices and DeviceList only for InternalBridge. An
        /// empty read counts as a missing key.
        /// </summary>
        private bool ValidateFunctionList(PC.Core.INIParse parse, string section, bool updateState)
        {
            string modelCodeStr;
            string manufCodeStr;
            string typeStr;
            string subsysVendor;
            string subsysModel;
            string visaRegistration;
            string deviceList;
            bool isDevice = true;

            modelCodeStr = parse.readVaue(section, "ModelCode");
            if (modelCodeStr == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("can not find ModelCode under [Module]");
                Repaint();
                return false;
            }
            if (IsValidHexString("ModelCode", modelCodeStr) == false)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("ModelCode:{0} is not a valid hex #", modelCodeStr));
                Repaint();
                return false;
            }
            if (updateState == true)
            {
                this.mtbDeviceID.Text = modelCodeStr.Substring(2);
            }
            manufCodeStr = parse.readVaue(section, "ManufCode");
            if (manufCodeStr == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("can not find ManufCode under [Module]");
                Repaint();
                return false;
            }
            if (updateState == true)
            {
                this.mtbVendorID.Text = manufCodeStr.Substring(2);
            }

            // An absent Type counts as Device; any value other than Device or InternalBridge is
            // rejected.
            typeStr = parse.readVaue(section, "Type");
            if (typeStr == string.Empty)
            {
                isDevice = true;
            }
            else if (typeStr == "Device")
            {
                isDevice = true;
            }
            else if (typeStr == "InternalBridge")
            {
                isDevice = false;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(String.Format("unknown Type:{0}", typeStr));
                Repaint();
                return false;
            }

            // Each subsystem code is validated on its own and, with updateState, turns on
            // cbUseSubsystemInfo; the pair check comes after both.
            subsysModel = parse.readVaue(section, "SubsystemModelCode");
            if (subsysModel != string.Empty)
            {
                if (IsValidHexString("SubsystemModelCode", subsysModel) == false)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("SubsystemModelCode:{0} is not a valid hex #", subsysModel));
                    Repaint();
                    return false;
                }
                if (updateState == true)
                {
                    this.cbUseSubsystemInfo.IsChecked = true;
                    this.mtbSubsystemID.Text = subsysModel.Substring(2);
                }

            }

            subsysVendor = parse.readVaue(section, "SubsystemManufCode");
            if (subsysVendor != string.Empty)
            {
                if (IsValidHexString("SubsystemManufCode", subsysVendor) == false)
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("SubsystemManufCode:{0} is not a valid hex #", subsysVendor));
                    Repaint();
                    return false;
                }
                if (updateState == true)
                {
                    this.cbUseSubsystemInfo.IsChecked = true;
                    this.mtbSubVendorID.Text = subsysVendor.Substring(2);
                    this.cbUseSubsystemInfo.IsChecked = true;
                }

            }

            if ((subsysModel != string.Empty) && (subsysVendor == string.Empty))
            {
                System.Windows.Forms.MessageBox.Show("SubsystemModelCode exists but SubsystemManufCode does not.");
                Repaint();
                return false;
            }
            if ((subsysModel == string.Empty) && (subsysVendor != string.Empty))
            {
                System.Windows.Forms.MessageBox.Show("SubsystemManufCode exists but SubsystemModelCode does not.");
                Repaint();
                return false;
            }


            // VISARegistration is allowed only when Type is absent or Device.
            visaRegistration = parse.readVaue(section, "VISARegistration");
            if (visaRegistration != String.Empty)
            {
                if (!isDevice)
                {
                    System.Windows.Forms.MessageBox.Show("VISARegistration exists but Type is not Device.");
                    Repaint();
                    return false;
                }
            }
            // DeviceList requires Type to be exactly InternalBridge.
            deviceList = parse.readVaue(section, "DeviceList");
            if (deviceList != String.Empty)
            {
                if (typeStr != "InternalBridge")
                {
                    System.Windows.Forms.MessageBox.Show("DeviceList exists but Type is not InternalBridge.");
                    Repaint();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks an .ini module description and, when updateState is true, loads it into the form
        /// and step lists. It reads ModuleName, ModuleVendor and the identity keys, then the
        /// detect, quiesce and disarm sequences from the section VISARegistration names, and
        /// finally the first PXIeSlotDetect in any section. importedINIFile must already hold the
        /// file's lines. Every step is parsed with StringToStep, so the file passes only if all do.
        /// </summary>
        private bool ValidateIniFile(string filename, bool updateState)
        {
            PC.Core.INIParse parse = new PC.Core.INIParse(filename);
            string agentIniValue = string.Empty;
            string physLocIniValue = string.Empty;
            // ModuleName is required and must be usable as a file name, since it becomes the model
            // name and output prefix.
            string moduleName = parse.readVaue("Module", "ModuleName");
            if (moduleName == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("can not find ModuleName in Module descriptor");
                Repaint();
                parse.Dispose();
                return false;
            }
            // Check that ModelName does not have illegal file name characters.
            string DeviceModelName = moduleName.Trim();
            char[] illegalChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < illegalChars.Length; i++)
            {
                if (DeviceModelName.Contains(illegalChars[i]))
                {
                    System.Windows.Forms.MessageBox.Show(String.Format("ModuleName \"{0}\" has illegal character: {1}", DeviceModelName, illegalChars[i]));
                    Repaint();
                    return false;
                }
            }

            // In the update pass the trimmed name goes into the model field, whose change handler
            // also resets the file prefix and the output folder's last part.
            if (updateState == true)
            {
                this.mtbDeviceModelName.Text = moduleName.Trim();
            }
            string moduleVendor = parse.readVaue("Module", "ModuleVendor");
            if (moduleVendor == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("can not find ModuleVendor in Module descriptor");
                Repaint();
                parse.Dispose();
                return false;
            }
            if (updateState == true)
            {
                this.mtbVendorName.Text = moduleVendor.Trim();
            }

            // No FunctionList means the keys live in [Module]; a single listed function means they
            // live in [Function0], whatever its listed name. A comma after the first character
            // marks several functions, which are rejected.
            string functionList = parse.readVaue("Module", "FunctionList");
            string section;
            if (functionList == string.Empty)
            {
                // it's a single-function module.
                section = "Module";
            }
            else
            {
                // it's a multi-function module -- ensure there is only 1 function.
                if (functionList.IndexOf(',') > 0)
                {
                    System.Windows.MessageBox.Show("Cannot import multi-function .INI files yet");
                    parse.Dispose();
                    return false;
                }
                section = "Function0";
            }

            if (!ValidateFunctionList(parse, section, updateState))
            {
                parse.Dispose();
                return false;
            }


            // None and Simple mean no interrupt section; any other value names the section holding
            // NumDetectSequences and the sequences.
            string visaRegistration = parse.readVaue(section, "VISARegistration");
            if ((visaRegistration != String.Empty) && (visaRegistration != "None") && (visaRegistration != "Simple"))
            {
                string s = parse.readVaue(visaRegistration, "NumDetectSequences");
                if (s != String.Empty)
                {

                    ArrayList ar = new ArrayList();
                    // NumDetectSequences must be a decimal integer or Convert.ToInt32 throws; zero
                    // or less skips all sequence loading, including quiesce and disarm.
                    int numDetectSequences = System.Convert.ToInt32(s);
                    if (numDetectSequences > 0)
                    {
                        for (int idx = 0; idx < numDetectSequences; idx++)
                        {
                            s = parse.readVaue(visaRegistration, String.Format("InterruptDetect{0:D}", idx));
                            if (s == string.Empty)
                            {
                                System.Windows.Forms.MessageBox.Show(String.Format("can not find InterruptDetect{0:D}", idx));
                                Repaint();
                                parse.Dispose();
                                return false;
                            }
                            // A sequence is rejected when CFG appears after its first character.
                            if (s.ToUpper().IndexOf("CFG") > 0)
                            {
                                System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
                                Repaint();
                                parse.Dispose();
                                return false;
                            }

                            ar.Add(s);
                        }

                        // Validate steps.
                        // Steps are formatted in an .ini file like this:
                        // Detect = "R32 BAR0 500 0xa0000000; R32 BAR0 0xb00 0x80000000"
                        for (int idx = 0; idx < numDetectSequences; idx++)
                        {
                            // Each sequence is split on semicolons and every non-empty part is
                            // trimmed and parsed, e.g. "R32 BAR0 0x500; C32 BAR0 0x504 0xFF 0x1;"
                            // yields two steps and a trailing empty part that is skipped.
                            s = (string)ar[idx];
                            string[] sequenceSteps = s.Split(new char[] { ';' });
                            for (int i = 0; i < sequenceSteps.Length; i++)
                            {
                                if (sequenceSteps[i] != string.Empty)
                                {
                                    sequenceSteps[i] = sequenceSteps[i].Trim();
                                    SequenceStep step = new SequenceStep();
                                    if (!StringToStep(sequenceSteps[i], step, false))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        // The update pass replaces m_interruptDetectSequences, with Sequence 0
                        // becoming m_interruptDetectSteps.
                        if (updateState == true)
                        {
                            this.cbNonDmaInterrupts.IsChecked = true;
                            this.m_interruptDetectSequences.Clear();
                            for (int idx = 0; idx < numDetectSequences; idx++)
                            {
                                Steps steps = new Steps();
                                s = (string)ar[idx];
                                string[] sequenceSteps = s.Split(new char[] { ';' });
                                for (int i = 0; i < sequenceSteps.Length; i++)
                                {
                                    if (sequenceSteps[i] != string.Empty)
                                    {
                                        sequenceSteps[i] = sequenceSteps[i].Trim();
                                        SequenceStep step = new SequenceStep();
                                        if (!StringToStep(sequenceSteps[i], step, false))
                                        {
                                            return false;
                                        }
                                        steps.ArrayList.Add(step);
                                    }
                                }
                                m_interruptDetectSequences.Add(steps);
                                if (idx == 0)
                                {
                                    m_interruptDetectSteps = steps;
                                }
                            }
                            while (lbInterruptDetectSequence.Items.Count > numDetectSequences) lbInterruptDetectSequence.Items.RemoveAt(lbInterruptDetectSequence.Items.Count - 1);
                            while (lbInterruptDetectSequence.Items.Count < numDetectSequences) lbInterruptDetectSequence.Items.Add(String.Format("Sequence {0:D}", lbInterruptDetectSequence.Items.Count));
                            // The list box is trimmed or padded to one Sequence n entry per loaded
                            // sequence, then Sequence 0 is selected, which, if the selection
                            // changes, makes it current through the selection handler.
                            lbInterruptDetectSequence.SelectedIndex = 0;
                        }
                        // InterruptQuiesce
                        s = parse.readVaue(visaRegistration, "InterruptQuiesce");
                        // InterruptQuiesce and EmergencyDisarm follow the same check-then-load
                        // pattern; each is optional, and a missing key leaves the current list
                        // untouched.
                        if ((s.Length > 0) && (s.ToUpper().IndexOf("CFG") > 0))
                        {
                            System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
                            Repaint();
                            parse.Dispose();
                            return false;
                        }
                        if (s != string.Empty)
                        {
                            agentIniValue = s;
                            string[] sequenceSteps = agentIniValue.Split(new char[] { ';' });
                            for (int i = 0; i < sequenceSteps.Length; i++)
                            {
                                if (sequenceSteps[i] != string.Empty)
                                {
                                    sequenceSteps[i] = sequenceSteps[i].Trim();
                                    SequenceStep step = new SequenceStep();
                                    if (!StringToStep(sequenceSteps[i], step, false))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }


                        if ((updateState == true) && (s != string.Empty))
                        {
                            Steps steps = new Steps();
                            agentIniValue = s;
                            string[] sequenceSteps = agentIniValue.Split(new char[] { ';' });
                            for (int i = 0; i < sequenceSteps.Length; i++)
                            {
                                if (sequenceSteps[i] != string.Empty)
                                {
                                    sequenceSteps[i] = sequenceSteps[i].Trim();
                                    SequenceStep step = new SequenceStep();
                                    if (!StringToStep(sequenceSteps[i], step, false))
                                    {
                                        return false;
                                    }
                                    steps.ArrayList.Add(step);
                                }
                            }
                            m_interruptRemoveSteps = steps;
                        }

                        // Interrupt FailSafe
                        s = parse.readVaue(visaRegistration, "EmergencyDisarm");
                        if ((s.Length > 0) && (s.ToUpper().IndexOf("CFG") > 0))
                        {
                            System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
                            Repaint();
                            parse.Dispose();
                            return false;
                        }
                        if (s != string.Empty)
                        {
                            agentIniValue = s;
                            string[] sequenceSteps = agentIniValue.Split(new char[] { ';' });
                            for (int i = 0; i < sequenceSteps.Length; i++)
                            {
                                if (sequenceSteps[i] != string.Empty)
                                {
                                    sequenceSteps[i] = sequenceSteps[i].Trim();
                                    SequenceStep step = new SequenceStep();
                                    if (!StringToStep(sequenceSteps[i], step, false))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        if ((updateState == true) && (s != string.Empty))
                        {
                            Steps steps = new Steps();
                            agentIniValue = s;
                            string[] sequenceSteps = agentIniValue.Split(new char[] { ';' });
                            for (int i = 0; i < sequenceSteps.Length; i++)
                            {
                                if (sequenceSteps[i] != string.Empty)
                                {
                                    sequenceSteps[i] = sequenceSteps[i].Trim();
                                    SequenceStep step = new SequenceStep();
                                    if (!StringToStep(sequenceSteps[i], step, false))
                                    {
                                        return false;
                                    }
                                    steps.ArrayList.Add(step);
                                }
                            }
                            m_interruptFailSafeSteps = steps;
                        }

                    }
                }

            }

            // Scans the imported lines for section headers and reads PXIeSlotDetect from each
            // section in file order; the first section that has it is parsed as
            // geographical-address steps and the scan stops, so later ones are ignored.
            for (int i = 0; i < importedINIFile.Length; i++)
            {
                string tagLn = importedINIFile[i];
                if (tagLn.IndexOf('[') == 0)
                {
                    if (tagLn.IndexOf(']') > 0)
                    {
                        string b = tagLn.Substring(1, tagLn.IndexOf(']') - 1);
                        // If there is a geo addr sequence, it has been validated.
                        physLocIniValue = parse.readVaue(b, "PXIeSlotDetect");
                        if ((physLocIniValue.Length > 0) && (physLocIniValue.ToUpper().IndexOf("CFG") > 0))
                        {
                            System.Windows.Forms.MessageBox.Show(String.Format("CFG space in a sequence is not yet supported"));
                            Repaint();
                            parse.Dispose();
                            return false;
                        }
                        if (physLocIniValue != string.Empty)
                        {
                            Steps steps = new Steps();
                            agentIniValue = physLocIniValue;
                            string[] sequenceSteps = agentIniValue.Split(new char[] { ';' });
                            for (int a = 0; a < sequenceSteps.Length; a++)
                            {
                                if (sequenceSteps[a] != string.Empty)
                                {
                                    sequenceSteps[a] = sequenceSteps[a].Trim();
                                    SequenceStep step = new SequenceStep();
                                    // true makes M parse as a masked read of the geographical
                                    // address rather than a masked read-write.
                                    if (!StringToStep(sequenceSteps[a], step, true))
                                    {
                                        return false;
                                    }
                                    steps.ArrayList.Add(step);
                                }
                            }
                            // In the check-only pass the steps are parsed and discarded; the
                            // update pass ticks cbDevHasGeoAddrLines and replaces
                            // m_readGeographicAddressSteps.
                            if (updateState == false)
                            {
                                break;
                            }
                            this.cbDevHasGeoAddrLines.IsChecked = true;
                            m_readGeographicAddressSteps = steps;
                            break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Hides and immediately reshows this window; called after each Windows Forms message box.
        /// </summary>
        private void Repaint()
        {
            this.Visibility = Visibility.Hidden;
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Imports an existing .ini: reads its lines into importedINIFile, runs ValidateIniFile
        /// once without touching the form, and only if that passes runs it again to fill the form,
        /// so an invalid file leaves the form as it was. importedINIFile keeps the lines even when
        /// validation fails.
        /// </summary>
        private void btnBrowseExistingIni_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog w = new System.Windows.Forms.OpenFileDialog();
            if (Directory.Exists(@"C:\Program Files (x86)"))
            {
                w.InitialDirectory = @"C:\Program Files (x86)";
            }
            else
            {
                w.InitialDirectory = @"C:\Program Files\";
            }
            w.Filter = "ini files (*.ini)|*.ini";
            w.RestoreDirectory = true;
            w.ShowDialog();
            // A cancelled dialog leaves FileName empty, which ends the import.
            string filename = w.FileName;
            if (filename == string.Empty)
            {
                return;
            }
            if (!System.IO.File.Exists(filename))
            {
                System.Windows.Forms.MessageBox.Show(String.Format("File {0} does not exist", filename));
                Repaint();
                return;
            }

            importedINIFile = System.IO.File.ReadAllLines(filename);
            if (!ValidateIniFile(filename, false))
            {
                System.Windows.Forms.MessageBox.Show(String.Format("File {0} is invalid", filename));
                Repaint();
                return;
            }

            ValidateIniFile(filename, true); // update the GUI.

        }

        /// <summary>
        /// Keeps the enable register's BAR on the same index as the status register's BAR.
        /// </summary>
        private void lbxInterruptStatusBar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.lbxInterruptEnableBar.SelectedIndex = this.lbxInterruptStatusBar.SelectedIndex;
        }

        /// <summary>
        /// Keeps the DMA enable register's BAR on the same index as the DMA status register's BAR.
        /// </summary>
        private void cbxDmaInterruptStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.cbxDmaInterruptEnableBar.SelectedIndex = this.cbxDmaInterruptStatus.SelectedIndex;
        }

        /// <summary>
        /// Sets the vendor fields from m_IsForAgilentUsers, not from the sender's state: fixed and
        /// locked when true, placeholders and editable when false.
        /// </summary>
        private void cbIsAgilent_Checked(object sender, RoutedEventArgs e)
        {
            if (this.m_IsForAgilentUsers)
            {
                mtbVendorID.Text = m_AgilentVendorID;
                mtbVendorID.IsEnabled = false;
                mtbVendorName.Text = m_AgilentVendorName;
                mtbVendorName.IsEnabled = false;
            }
            else
            {
                mtbVendorID.Text = m_defaultVendorID;
                mtbVendorID.IsEnabled = true;
                mtbVendorName.Text = m_defaultVendorName;
                mtbVendorName.IsEnabled = true;
            }
        }

        // windows xp can have only 32-bit drivers
        private bool IsWindowsXP()
        {

            // Windows XP reports as NT version 5.1; the result adds /LM to the DPInst arguments.
            OperatingSystem os = Environment.OSVersion;
            if ((os.Platform == PlatformID.Win32NT) &&
                (os.Version.Major == 5) &&
                (os.Version.Minor == 1))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Launches DPInst on the output folder to install the driver package. It looks first under
        /// IoRegistry.IolsInstallDir, then in system32, and on a 64-bit process with OS major
        /// version 6 or later it stops with a message asking for a signed package. The process is
        /// started without waiting; leaving Page_FilesCreated waits for it instead.
        /// </summary>
        private void btnInstallKernelDriver_Click(object sender, RoutedEventArgs e)
        {
            string DpInstSubPath = IoRegistry.IolsInstallDir + @"pnp\agModInst\DPInst.exe";

            if (!System.IO.File.Exists(DpInstSubPath))
            {
                DpInstSubPath = "C:\\Windows\\system32\\DPInst.exe";
                if (!System.IO.File.Exists(DpInstSubPath))
                {
                    System.Windows.Forms.MessageBox.Show("can not find DPInst.exe");
                    Repaint();
                    return;
                }
            }

            int winMajorVers = Environment.OSVersion.Version.Major;
            if (winMajorVers >= 6 && IntPtr.Size == 8)
            { // if running 64-bit on win7...
                System.Windows.MessageBox.Show("Wizard can not install the driver. For this Operating System, you must have an Authenticode-signed package.");
                Repaint();
                return;

            }



            m_DPInstStarted = true;
            m_AddedRegistryKeyOrRanDPInst = true;

            string arg;
            // The folder is quoted so a path with spaces stays one argument, e.g. /PATH
            // "C:\Work\ABC".
            arg = " /PATH \"" + this.tbDirName.Text + "\"";
            if (IsWindowsXP())
            {
                arg += " /LM";
            }
            pDPInst = Process.Start(DpInstSubPath, arg);
        }


        /// <summary>
        /// Delegates the reboot to SystemRebooter.RebootNow.
        /// </summary>
        private void btnRebootNow_Click(object sender, RoutedEventArgs e)
        {
            SystemRebooter.RebootNow();
        }

        /// <summary>
        /// Shows and enables the MSI choice when either interrupt checkbox is checked, else hides
        /// and disables it; CreateInfFile writes MSI keys only while it is enabled.
        /// </summary>
        private void EnableSpecificatiionOfMSI()
        {
            System.Nullable<bool> n = cbNonDmaInterrupts.IsChecked;
            System.Nullable<bool> d = cbDmaInterrupts.IsChecked;
            if (((bool)n) && (n.HasValue) || ((bool)d) && (d.HasValue))
            {
                lblMsiInterrupt.Visibility = Visibility.Visible;
                this.rblMsiInterrupt.Visibility = Visibility.Visible;
                this.rblMsiInterrupt.IsEnabled = true;
            }
            else
            {
                lblMsiInterrupt.Visibility = Visibility.Hidden;
                this.rblMsiInterrupt.Visibility = Visibility.Hidden;
                this.rblMsiInterrupt.IsEnabled = false;
            }
        }

        private void cbNonDmaInterrupts_Checked(object sender, RoutedEventArgs e)
        {
            EnableSpecificatiionOfMSI();
        }

        private void cbDmaInterrupts_Checked(object sender, RoutedEventArgs e)
        {
            EnableSpecificatiionOfMSI();
        }

        /// <summary>
        /// Keeps the two layout checkboxes opposite: checking one unchecks the other and vice
        /// versa. The other box's handler then sets this one to the value it already has, which
        /// raises no further event, so the pair settles after one round.
        /// </summary>
        private void cbSeparateDmaInt_Checked(object sender, RoutedEventArgs e)
        {
            System.Nullable<bool> b = cbSeparateDmaInt.IsChecked;
            if (((bool)b) && (b.HasValue))
            {
                this.cbCombinedDmaGpInt.IsChecked = false;
            }
            else
            {
                this.cbCombinedDmaGpInt.IsChecked = true;
            }
        }

        /// <summary>
        /// Mirror of cbSeparateDmaInt_Checked for the combined-layout checkbox.
        /// </summary>
        private void cbCombinedDmaGpInt_Checked(object sender, RoutedEventArgs e)
        {
            System.Nullable<bool> b = cbCombinedDmaGpInt.IsChecked;
            if (((bool)b) && (b.HasValue))
            {
                this.cbSeparateDmaInt.IsChecked = false;
            }
            else
            {
                this.cbSeparateDmaInt.IsChecked = true;
            }
        }

        private void cbNonDmaIntUsesAgilentRegisters_Checked(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
